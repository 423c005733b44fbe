using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // ================================================== Entretien du PC : onglets et leur contexte
        // Contexte de l'onglet affiché (Nettoyage, Démarrage ou Sécurité) : lu par RunAntivirusScan,
        // RunCleanCare et RunStartupScan, passé à RunSecurityScan.
        static Button _capAnalyzeBtn;
        static StackPanel _capResultHost;
        static StackPanel _capStatRow;
        static TextBlock _capStatusText;
        static Action<bool> _setHeroBusy = b => { };
        static Button _capCleanBtn;
        static CareScanResult _capLastScan;
        static Button _capAvQuick, _capAvFull;
        static TextBlock _capAvStatus;
        static StackPanel _capAvResultHost;

        // Tableau de bord : une carte par catégorie, « Tout analyser » lance les cinq analyses.
        private static void BuildPcCareDashboard(StackPanel host, Brush textPrimary, Brush textSecondary)
        {
            var tab = PcCareTabs.First(t => t.Key == "dashboard");
            var scope = new DashboardScope();
            scope.allBtn = PcCareSolidBtn("Tout analyser", tab.ColorHex);
            host.Children.Add(PcCareHeader(tab.Icon, tab.ColorHex, tab.Name, tab.Subtitle, scope.allBtn));
            Action<bool> heroBusy;
            var hero = MakeHero("dashboard", out heroBusy);
            if (hero != null) host.Children.Add(hero);
            host.Children.Add(Tb("Chaque carte reprend la dernière analyse de sa catégorie. « Tout analyser » les met toutes à jour (lecture seule).",
                12, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 10)));
            var cards = new StackPanel();
            host.Children.Add(cards);
            scope.render = () =>
            {
                cards.Children.Clear();
                foreach (var t in PcCareTabs.Where(x => x.Key != "dashboard"))
                {
                    string text = _careSummary.ContainsKey(t.Key) ? _careSummary[t.Key] : "Pas encore analysé dans cette session.";
                    string kind = _careSummaryKind.ContainsKey(t.Key) ? _careSummaryKind[t.Key] : "info";
                    string accentHex = kind == "bad" ? "#D9364A" : kind == "warn" ? "#B26A00" : kind == "ok" ? "#1E8E3E" : "#8B95A8";
                    string bgHex = kind == "bad" ? "#FDECEA" : kind == "warn" ? "#FFF6E0" : kind == "ok" ? "#E9F7EF" : "#F1F3F7";
                    string pillWord = kind == "bad" ? "À corriger" : kind == "warn" ? "À revoir" : kind == "ok" ? "Conforme" : "En attente";
                    cards.Children.Add(PcCareRow(t.Icon, t.ColorHex, t.Name, text, pillWord, accentHex, bgHex, null, kind == "info"));
                }
            };
            scope.render();
            scope.allBtn.Click += scope.AnalyzeAll;
        }

        // Nettoyage : l'analyse coche les postes sûrs, « Nettoyer » supprime ceux qui restent cochés.
        private static void BuildPcCareCleanupTab(StackPanel host, Brush textPrimary, Brush textSecondary)
        {
            var tab = PcCareTabs.First(t => t.Key == "cleanup");
            var ctx = new CleanupTabScope();
            ctx.checks = new Dictionary<string, CheckBox>();
            ctx.analyzeBtn = PcCareSolidBtn("Analyser", tab.ColorHex);
            host.Children.Add(PcCareHeader(tab.Icon, tab.ColorHex, tab.Name, tab.Subtitle, ctx.analyzeBtn));
            var hero = MakeHero("cleanup", out ctx.setHeroBusy);
            if (hero != null) host.Children.Add(hero);
            ctx.statRow = new StackPanel();
            host.Children.Add(ctx.statRow);
            ctx.statusText = Tb("Cliquez sur « Analyser » pour mesurer les fichiers inutiles de ce PC (rien n'est supprimé).",
                12, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 10));
            host.Children.Add(ctx.statusText);
            ctx.resultHost = new StackPanel();
            host.Children.Add(ctx.resultHost);

            var foot = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            ctx.cleanBtn = PcCareSolidBtn("Nettoyer la sélection", "#1E8E3E");
            ctx.cleanBtn.IsEnabled = false;
            DockPanel.SetDock(ctx.cleanBtn, Dock.Right);
            foot.Children.Add(ctx.cleanBtn);
            ctx.freeText = Tb("", 12.5, FontWeights.SemiBold, textPrimary, new Thickness(0, 0, 12, 0));
            ctx.freeText.VerticalAlignment = VerticalAlignment.Center;
            foot.Children.Add(ctx.freeText);
            host.Children.Add(foot);
            ctx.refreshTotal = ctx.UpdateSelectionTotal;

            _capAnalyzeBtn = ctx.analyzeBtn;
            _capResultHost = ctx.resultHost;
            _capStatRow = ctx.statRow;
            _capStatusText = ctx.statusText;
            _setHeroBusy = ctx.setHeroBusy;
            _capCleanBtn = ctx.cleanBtn;
            _capLastScan = null;

            ctx.analyzeBtn.Click += ctx.AnalyzeClick;
            ctx.cleanBtn.Click += async (s, e) =>
            {
                if (ctx.lastScan == null) return;
                foreach (CareItem it in ctx.lastScan.Items)
                    it.IsSelected = ctx.checks.ContainsKey(it.Id) && ctx.checks[it.Id].IsChecked == true;
                _capLastScan = ctx.lastScan;
                await RunCleanCare();
            };
        }

        // Démarrage : programmes lancés avec Windows et durée des derniers démarrages.
        private static void BuildPcCareStartupTab(StackPanel host, Brush textPrimary, Brush textSecondary)
        {
            PcCareTabFrame(host, "startup", "Analyser",
                "Cliquez sur « Analyser » pour lister ce qui se lance à l'ouverture de Windows.", textSecondary);
            _capAnalyzeBtn.Click += async (s, e) => await RunStartupScan();
        }

        // Sécurité : les trois points (antivirus, pare-feu, activation) et l'analyse Windows Defender.
        private static void BuildPcCareSecurityTab(StackPanel host, Brush textPrimary, Brush textSecondary)
        {
            var tab = PcCareTabFrame(host, "security", "Vérifier",
                "Cliquez sur « Vérifier » : antivirus, pare-feu et activation de Windows (lecture seule).", textSecondary);
            _capAnalyzeBtn.Click += (s, e) => RunSecurityScan(_capAnalyzeBtn, _setHeroBusy, _capStatRow, _capStatusText, _capResultHost);

            host.Children.Add(PcCareGroupLabel("Analyse antivirus (Windows Defender)", -1, tab.ColorHex));
            var avRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            _capAvQuick = PcCareSolidBtn("Analyse rapide", tab.ColorHex);
            _capAvFull = PcCareGhostBtn("Analyse complète");
            _capAvFull.Margin = new Thickness(8, 0, 0, 0);
            avRow.Children.Add(_capAvQuick);
            avRow.Children.Add(_capAvFull);
            host.Children.Add(avRow);
            _capAvStatus = Tb("", 12, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 10));
            host.Children.Add(_capAvStatus);
            _capAvResultHost = new StackPanel();
            host.Children.Add(_capAvResultHost);
            _capAvQuick.Click += async (s, e) => await RunAntivirusScan(1);
            _capAvFull.Click += async (s, e) => await RunAntivirusScan(2);
        }

        // En-tête, animation, chiffres, état et résultats d'un onglet qui travaille sur le contexte _cap*.
        private static PcCareTabInfo PcCareTabFrame(StackPanel host, string key, string buttonText, string hint, Brush textSecondary)
        {
            var tab = PcCareTabs.First(t => t.Key == key);
            _capAnalyzeBtn = PcCareSolidBtn(buttonText, tab.ColorHex);
            host.Children.Add(PcCareHeader(tab.Icon, tab.ColorHex, tab.Name, tab.Subtitle, _capAnalyzeBtn));
            var hero = MakeHero(key, out _setHeroBusy);
            if (hero != null) host.Children.Add(hero);
            _capStatRow = new StackPanel();
            host.Children.Add(_capStatRow);
            _capStatusText = Tb(hint, 12, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 10));
            host.Children.Add(_capStatusText);
            _capResultHost = new StackPanel();
            host.Children.Add(_capResultHost);
            return tab;
        }

        // Carte d'un point de la liste de contrôle de sécurité, selon son état.
        private static Border PcCareSecCard(SecCheck c)
        {
            string color, glyph, pill;
            switch (c.State)
            {
                case SecState.Ok: color = "#1E8E3E"; glyph = "✓"; pill = ""; break;
                case SecState.Action: color = "#D9364A"; glyph = "✕"; pill = "À corriger"; break;
                case SecState.Activation: color = "#B26A00"; glyph = "!"; pill = "Activation requise"; break;
                case SecState.Error: color = "#8B95A8"; glyph = "?"; pill = "Illisible"; break;
                default: color = "#8B95A8"; glyph = "i"; pill = ""; break;
            }
            string detail = c.Detail + (c.Advice.Length > 0 ? "  →  " + c.Advice : "");
            return PcCareRow(glyph, color, c.Title, detail, pill, color, "#F7F9FC", null, c.State == SecState.Ok || c.State == SecState.Info);
        }

        private sealed partial class DashboardScope
        {
            public Button allBtn;
            public Action render;
        }

        // Portée de « Tout analyser » : la liste des programmes lue sert à chercher les résidus.
        private sealed class AnalyzeAllScope
        {
            public DashboardScope dashboard;
            public List<InstalledProgram> progs;
            public List<OrphanFolder> FindOrphans()
            {
                return PcCarePrograms.FindOrphanFolders(this.progs);
            }
        }
    }
}

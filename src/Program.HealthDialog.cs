using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // Santé d'un disque depuis une autre page (écrans bleus, disque branché) :
        // diagnostic en cache (HealthTask), puis la fenêtre de santé.
        private static async void ShowDiskHealthDialog(DiskInfo disk)
        {
            Window busy = BuildBusyDialog("Santé du disque " + disk.Number,
                disk.DisplayName + " · lecture de la santé Windows, des indicateurs S.M.A.R.T. et test de lecture rapide…");
            busy.Show();
            DiskDiagnostics diag = null;
            string error = "";
            try
            {
                diag = await HealthTask(disk);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                busy.Close();
            }
            if (diag == null)
            {
                ShowResultDialog("error", "Santé du disque illisible", "Le diagnostic du disque " + disk.Number + " n'a pas pu être fait : " + error);
                return;
            }
            BuildDiskHealthDialog(disk, diag.Health, diag.Raw, diag.Surface).ShowDialog();
        }

        // Fenêtre de santé : verdict et note, mesures, constats de l'analyse,
        // test de lecture (s'il a été fait), S.M.A.R.T. détaillé, rapport PDF.
        private static Window BuildDiskHealthDialog(DiskInfo disk, DiskHealthInfo health, SmartRawInfo raw, SurfaceTestResult surface = null)
        {
            HealthAnalysis analysis = HealthAnalyzer.FromSources(health, raw, surface, disk.Size);
            DriveIdentity ident = raw != null ? raw.Identity : null;
            SmartNvmeInfo nvme = raw != null && raw.IsNvme ? raw.Nvme : null;

            string model = ident != null && ident.Model.Length > 0 ? ident.Model.Trim() : disk.DisplayName;
            string brand = SmartRaw.BrandFromModel(model) ?? "";
            string typeText = nvme != null ? "SSD NVMe"
                : ident != null && ident.RotationRpm > 0 ? "Disque dur · " + ident.RotationRpm + " tr/min"
                : health.MediaType;
            string capText = disk.SizeFormatted;
            string serialText = ident != null && ident.Serial.Length > 0 ? ident.Serial.Trim()
                : (disk.SerialNumber ?? "").Trim().Length > 0 ? disk.SerialNumber.Trim() : "Non disponible";
            string firmwareText = ident != null && ident.Firmware.Length > 0 ? ident.Firmware.Trim()
                : disk.FirmwareVersion.Length > 0 ? disk.FirmwareVersion : "Non disponible";
            string linkText = ident != null && ident.LinkSpeed.Length > 0 ? disk.BusTypeName + " · " + ident.LinkSpeed : disk.BusTypeName;
            double? tempC = health.TemperatureC ?? (nvme != null ? nvme.TemperatureC : (double?)null);
            ulong? hours = health.PowerOnHours ?? (nvme != null ? nvme.PowerOnHours : (ulong?)null);
            ulong? cycles = health.PowerCycleCount ?? (nvme != null ? nvme.PowerCycles : (ulong?)null);
            int? wearPct = health.WearPercentUsed ?? (nvme != null ? nvme.PercentageUsed : (int?)null);
            string hoursText = hours.HasValue ? FormatHours(hours.Value) : "Non disponible";
            string cyclesText = cycles.HasValue ? cycles.Value.ToString("N0") : "Non disponible";

            Brush textPrimary = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");
            Brush textMuted = (Brush)_window.FindResource("TextMuted");

            StackPanel body, footer;
            Window dlg = MakeToolWindow("Santé du disque " + disk.Number, 720, 860, out body, out footer);

            // Le disque : illustration (SSD ou disque dur), modèle, marque, type et capacité.
            Grid idGrid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            idGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            idGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement art = BuildDiskIllustration(nvme != null || typeText == "SSD", brand);
            art.Margin = new Thickness(0, 0, 16, 0);
            idGrid.Children.Add(art);
            StackPanel idText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            idText.Children.Add(Tb(model, 17, FontWeights.Bold, Br("#132042"), new Thickness(0)));
            idText.Children.Add(Tb((brand.Length > 0 ? brand + " · " : "") + (typeText.Length > 0 ? typeText + " · " : "") + capText,
                12.5, FontWeights.SemiBold, textSecondary, new Thickness(0, 3, 0, 0)));
            Grid.SetColumn(idText, 1);
            idGrid.Children.Add(idText);
            body.Children.Add(idGrid);

            // Verdict : couleur du niveau, note sur 100 (jauge) et base de l'analyse.
            Color accent, light;
            string glyph;
            HealthColors(analysis.HasScore ? analysis.Level : HealthLevel.Unknown, out accent, out light, out glyph);
            string verdict = !analysis.HasScore ? "État inconnu"
                : analysis.Level == HealthLevel.Good ? "Bon état"
                : analysis.Level == HealthLevel.Warning ? "À surveiller"
                : "Critique";
            Viewbox verdictIcon = !analysis.HasScore ? IcoQuestion(26, accent.ToString())
                : analysis.Level == HealthLevel.Good ? IcoCheckCircle(26, accent.ToString())
                : analysis.Level == HealthLevel.Warning ? IcoWarning(26)
                : IcoClose(26, accent.ToString());
            Border verdictTile = BuildMetricTile(light.ToString(), accent.ToString(), accent.ToString(), "#132042", "#E6E9EF",
                IcoHeart(30, accent.ToString(), "#FFFFFF"), "Condition du disque", verdict,
                string.IsNullOrEmpty(analysis.SourceLine) ? "Aucune donnée réelle lisible." : analysis.SourceLine,
                analysis.HasScore ? analysis.Score / 100.0 : (double?)null, analysis.HasScore ? analysis.Score + " %" : "", verdictIcon);
            verdictTile.Margin = new Thickness(0, 0, 0, 14);
            body.Children.Add(verdictTile);

            // Mesures : température, heures, n° de série et capacité en cartes, le reste en pastilles.
            UniformGrid cards = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, -10, 4) };
            bool hot = tempC.HasValue && tempC.Value >= 55;
            Viewbox tempIcon = hot ? IcoThermometer(22, "#C77700") : tempC.HasValue ? IcoSnow(22, "#1668E3") : IcoThermometer(22, "#8A92A0");
            Border[] idCards =
            {
                IdMiniCard(hot ? "#FFF4E5" : "#EAF1FD", tempIcon, "Température", tempC.HasValue ? tempC.Value.ToString("0") + " °C" : "Non disponible", !tempC.HasValue),
                IdMiniCard("#EAF1FD", IcoBars(20, "#1668E3"), "Heures de fonctionnement", hoursText, !hours.HasValue),
                IdMiniCard("#EAF1FD", IcoTag(20, "#1668E3"), "N° de série", serialText, serialText == "Non disponible"),
                IdMiniCard("#EAF1FD", IcoDatabase(20, "#1668E3"), "Capacité", capText, false)
            };
            foreach (Border card in idCards)
            {
                card.Margin = new Thickness(0, 0, 10, 10);
                cards.Children.Add(card);
            }
            body.Children.Add(cards);
            WrapPanel chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            chips.Children.Add(Chip("Cycles d'alimentation", cyclesText, !cycles.HasValue));
            chips.Children.Add(Chip("Usure (SSD)", wearPct.HasValue ? wearPct.Value + " % utilisé" : "Non applicable", !wearPct.HasValue));
            chips.Children.Add(Chip("Type", typeText.Length > 0 ? typeText : "Non disponible", typeText.Length == 0));
            chips.Children.Add(Chip("Interface", linkText, false));
            chips.Children.Add(Chip("Firmware", firmwareText, firmwareText == "Non disponible"));
            chips.Children.Add(Chip("Santé selon Windows", health.Available ? health.LevelLabel : "Non disponible", !health.Available));
            body.Children.Add(chips);

            // Constats de l'analyse, avec leur pénalité.
            StackPanel analysisHead = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 10) };
            analysisHead.Children.Add(IconTile(26, "#EAF1FD", IcoStethoscope(16, "#1668E3")));
            TextBlock analysisLabel = Tb("ANALYSE", 11, FontWeights.Bold, textMuted, new Thickness(10, 0, 0, 0));
            analysisLabel.VerticalAlignment = VerticalAlignment.Center;
            analysisHead.Children.Add(analysisLabel);
            body.Children.Add(analysisHead);
            if (analysis.Findings.Count == 0)
            {
                HealthFinding none = new HealthFinding
                {
                    Title = analysis.HasScore ? "Aucune anomalie détectée" : "Aucune donnée réelle lisible",
                    Detail = analysis.HasScore ? "" : "Windows et le disque n'ont fourni aucun indicateur : aucune conclusion n'est tirée."
                };
                body.Children.Add(BuildFindingRow(none, analysis.HasScore));
            }
            foreach (HealthFinding f in analysis.Findings)
                body.Children.Add(BuildFindingRow(f, false));
            foreach (string w in health.Warnings)
                body.Children.Add(Tb("⚠ " + w, 11.5, FontWeights.Normal, BrH("#9A5B00"), new Thickness(18, 0, 0, 8)));
            if (!string.IsNullOrEmpty(health.Note))
                body.Children.Add(Tb(health.Note, 11.5, FontWeights.Normal, textSecondary, new Thickness(18, 0, 0, 8)));

            // Test de lecture.
            if (surface != null && surface.Ran)
            {
                body.Children.Add(Tb("TEST DE LECTURE", 11, FontWeights.Bold, textMuted, new Thickness(0, 8, 0, 8)));
                body.Children.Add(Tb(surface.Regions + " zones de " + (surface.RegionBytes / (1024 * 1024)) + " Mo lues sur tout le disque  ·  "
                    + surface.ReadErrors + " illisible(s)  ·  " + surface.SlowReads + " lente(s)  ·  "
                    + surface.ThroughputMBs.ToString("0") + " Mo/s en moyenne  ·  lecture la plus lente " + surface.MaxMs.ToString("0") + " ms"
                    + (surface.TimedOut ? "  ·  interrompu au délai maximal (disque lent)" : ""),
                    12, FontWeights.Normal, surface.ReadErrors > 0 ? BrH("#C41E3A") : textPrimary, new Thickness(0, 0, 0, 14)));
            }

            // S.M.A.R.T. détaillé (repliable) ; la carte « Détail S.M.A.R.T. » le déplie.
            Action expandSmart = AddSmartSection(body, raw, textPrimary, textSecondary);

            List<Button> actions = new List<Button>();
            if (expandSmart != null)
                actions.Add(ActionCard("Détail S.M.A.R.T.", "Afficher le détail", IcoChevron(14, "#1668E3"), false, (s, e) => expandSmart()));
            actions.Add(ActionCard("Actualiser", "Relancer l'analyse", IcoRefresh(16, "#1668E3"), false, (s, e) => { dlg.Close(); OnDiskHealthClick(disk, false); }));
            actions.Add(ActionCard("Rapport PDF", "Enregistrer le rapport", IcoDoc(16, "#FFFFFF"), true, (s, e) => ExportHealthReport(dlg, disk, health, raw, surface, analysis, ident,
                model, brand, typeText, capText, serialText, firmwareText, linkText, tempC, hoursText, cyclesText, wearPct)));
            actions.Add(ActionCard("Fermer", "Retour", IcoClose(16, "#6B7280"), false, (s, e) => dlg.Close()));
            foreach (Button action in actions)
            {
                action.Width = 152;
                action.Margin = new Thickness(8, 0, 0, 0);
                footer.Children.Add(action);
            }
            return dlg;
        }
    }
}

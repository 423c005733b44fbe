using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DiskCloner
{
    public static partial class Program
    {
        async static void DoPcCareFix(object sender, RoutedEventArgs e)
        {
            var allBtn = (Button)sender;
            allBtn.IsEnabled = false;
            var resultHost = new StackPanel();
            Action render = () =>
            {
                resultHost.Children.Clear();
                var tabs = new[] { new[] { "cleanup", "🧹", "#1565C0" }, new[] { "startup", "🚀", "#2563EB" }, new[] { "security", "🛡️", "#1E8E3E" }, new[] { "programs", "🗑️", "#D9364A" }, new[] { "hardware", "🔧", "#7C3AED" } };
                foreach (var t in tabs)
                {
                    var info = PcCareTabs.First(x => x.Key == t[0]);
                    string text = _careSummary.ContainsKey(t[0]) ? _careSummary[t[0]] : "Pas encore analysé dans cette session.";
                    string kind = _careSummaryKind.ContainsKey(t[0]) ? _careSummaryKind[t[0]] : "info";
                    string accentHex = kind == "bad" ? "#D9364A" : kind == "warn" ? "#B26A00" : kind == "ok" ? "#1E8E3E" : "#8B95A8";
                    string bgHex = kind == "bad" ? "#FDECEA" : kind == "warn" ? "#FFF6E0" : kind == "ok" ? "#E9F7EF" : "#F1F3F7";
                    string pillWord = kind == "bad" ? "À corriger" : kind == "warn" ? "À revoir" : kind == "ok" ? "Conforme" : "En attente";
                    resultHost.Children.Add(PcCareRow(t[1], t[2], info.Name, text, pillWord, accentHex, bgHex, null, kind == "info"));
                }
            };

            var overlay = ShowStepsOverlay(
                "Maintenance approfondie de Windows",
                "Balayage complet : nettoyage du disque, des applications fantômes et analyse profonde du matériel. Rien ne démarre ni ne se modifie automatiquement.",
                resultHost, allBtn, hasCancel: false);
            allBtn.Content = "Analyse de toutes les sections…";
            allBtn.Opacity = 0.6;

            StepsWindow win;
            var cleanupStep = new StepsWindow.Step { Title = "Nettoyage des dossiers temporaires", Detail = "Fichiers inutiles, corbeille, caches de mise à jour…" };
            var programsStep = new StepsWindow.Step { Title = "Recherche des applications fantômes", Detail = "Résidus laissés par des programmes déjà désinstallés…" };
            cleanupStep.Log.Add("On supprime uniquement les fichiers temporaires : rien de ce qui appartient à Windows n'est touché.");
            programsStep.Log.Add("Cette liste ne sert pas à installer ni supprimer quoi que ce soit.");
            _careSteps.Clear();
            _careSteps.Add(cleanupStep);
            _careSteps.Add(programsStep);
            win = new StepsWindow(new List<StepsWindow.Step> { cleanupStep, programsStep }, null);
            win.Show();
            CareScanResult cScan = await Task.Run(() => PcCareCleanup.Scan(null));
            DescribeCleanup(cScan);
            _care.Cleanup = cScan; _care.CleanupDone = true;
            SaveState();
            UpdatePcCareSummary("cleanup");
            var startupItems = await Task.Run(() => PcCareStartup.Inspect());
            List<SecCheck> secChecks = await Task.Run(() => PcCareSecurity.Inspect());
            var installedProgs = await Task.Run(() => PcCarePrograms.ListInstalled());
            var orphans = await Task.Run(() => PcCarePrograms.FindOrphanFolders(installedProgs));
            _careScan = cScan;
            _care.Startup = startupItems;
            _care.StartupDone = true;
            _care.Security = secChecks;
            _care.SecurityDone = true;
            _care.Programs = installedProgs;
            _care.ProgramsDone = true;
            _care.Orphans = orphans;
            SaveState();

            programsStep.Log.Add(installedProgs.Count + " applications listées dans le menu Windows.");
            if (orphans.Count == 0) programsStep.Log.Add("Aucun dossier orphelin trouvé.");
            else programsStep.Log.Add(orphans.Count + " dossier(s) orphelin(s) trouvé(s).");

            cleanupStep.State = StepsWindow.StepState.Done;
            cleanupStep.Title = "Nettoyage terminé";
            cleanupStep.Detail = Plural(cScan.TotalFiles) + " à retirer — environ " + Readable(cScan.TotalBytes);

            programsStep.State = StepsWindow.StepState.Done;
            programsStep.Title = "Analyse des applications terminée";
            programsStep.Detail = orphans.Count == 0 ? Plural(installedProgs.Count) + " trouvées, rien de suspect" : Plural(installedProgs.Count) + " trouvées — " + Plural(orphans.Count) + " dossier(s) fantôme(s)";

            render();
            SaveApps(orphans.Select(o => o.Path).ToList());

            allBtn.IsEnabled = true;
            allBtn.Content = "Tout analyser";
            allBtn.Opacity = 1.0;
        }
    }
}

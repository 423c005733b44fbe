/*
 * Runs the full maintenance scan from a button: cleanup first, then startup items, security
 * checks, installed programs and orphan folders, each on a pool thread and awaited in turn. The
 * cleanup result is stored in `_care` and saved before the other scans start, and the other
 * results are stored together and saved afterwards. When the scans finish, a summary row is drawn
 * for each of five tabs from `_careSummary` and `_careSummaryKind` into the host passed to the
 * overlay. The button stays disabled from the start until the last step.
 */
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
            // Redraws one row per tab from the current summaries; a tab with no summary shows a
            // waiting text and the "info" kind.
            Action render = () =>
            {
                resultHost.Children.Clear();
                var tabs = new[] { new[] { "cleanup", "🧹", "#1565C0" }, new[] { "startup", "🚀", "#2563EB" }, new[] { "security", "🛡️", "#1E8E3E" }, new[] { "programs", "🗑️", "#D9364A" }, new[] { "hardware", "🔧", "#7C3AED" } };
                foreach (var t in tabs)
                {
                    // Each tab key must exist in `PcCareTabs`; `First` throws when no entry
                    // matches.
                    var info = PcCareTabs.First(x => x.Key == t[0]);
                    string text = _careSummary.ContainsKey(t[0]) ? _careSummary[t[0]] : "Pas encore analysé dans cette session.";
                    string kind = _careSummaryKind.ContainsKey(t[0]) ? _careSummaryKind[t[0]] : "info";
                    // Maps the kind to colours and a pill label; any kind other than bad, warn or
                    // ok falls back to grey and "En attente", and only the "info" kind sets the
                    // last flag passed to `PcCareRow`.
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

            StepsWindow win = StepsOpen("Maintenance approfondie de Windows", "Analyse en lecture seule.",
                new[] { "Nettoyage des dossiers temporaires", "Recherche des applications fantômes" },
                "On supprime uniquement les fichiers temporaires : rien de ce qui appartient à Windows n'est touché. " +
                "La liste des applications ne sert pas à installer ni supprimer quoi que ce soit.");
            // The step is reported with -1 while it runs, then again with 1 once its result text
            // is known.
            win.Step(0, "Fichiers inutiles, corbeille, caches de mise à jour…", -1);
            CareScanResult cScan = await Task.Run(() => PcCareCleanup.Scan(null));
            win.Step(0, DescribeCleanup(cScan), 1);
            // The cleanup result is committed and saved on its own, before the remaining scans
            // run.
            _care.Cleanup = cScan; _care.CleanupDone = true;
            SaveState();
            UpdatePcCareSummary("cleanup");
            win.Step(1, "Nettoyage terminé : " + Plural(cScan.TotalFiles) + " fichier(s) à retirer — environ " + Readable(cScan.TotalBytes) +
                ". Résidus laissés par des programmes déjà désinstallés…", -1);
            var startupItems = await Task.Run(() => PcCareStartup.Inspect());
            List<SecCheck> secChecks = await Task.Run(() => PcCareSecurity.Inspect());
            var installedProgs = await Task.Run(() => PcCarePrograms.ListInstalled());
            // The orphan search takes the installed-programs list, so it must run after
            // `ListInstalled`.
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

            UpdatePcCareSummary("startup");
            UpdatePcCareSummary("security");
            UpdatePcCareSummary("programs");
            win.Finish();
            win.Close();

            // The summaries are rendered only after all scans have updated `_careSummary` and the
            // steps window has closed.
            render();
            SaveApps(orphans.Select(o => o.Path).ToList());

            // Restores the button's enabled state, label and opacity that were changed at the
            // start.
            allBtn.IsEnabled = true;
            allBtn.Content = "Tout analyser";
            allBtn.Opacity = 1.0;
        }
    }
}

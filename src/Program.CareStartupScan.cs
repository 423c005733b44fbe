/*
 * Reads the programs set to launch at Windows startup and recent boot durations, then fills the
 * care panel's stat row, status text and result list. RunStartupScan disables the analyze button
 * and marks the hero area busy. It runs both reads one after the other on the thread pool and
 * restores the controls in a finally block before building the display. It also writes the
 * "startup" entry of the shared _careSummary and _careSummaryKind dictionaries and updates the
 * startup badge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DiskCloner
{
    public static partial class Program
    {
        static async Task RunStartupScan()
        {
            // When the license check fails, it returns before touching any control, so the panel
            // keeps its previous content.
            if (!EnsureLicensed()) return;
            _capAnalyzeBtn.IsEnabled = false;
            _capResultHost.Children.Clear();
            _capStatRow.Children.Clear();
            _capStatusText.Text = "Analyse en cours…";
            _setHeroBusy(true);

            List<StartupItem> items = null;
            List<BootTiming> boots = null;
            try
            {
                items = await Task.Run(() => PcCareStartup.Scan());
                // The argument 5 is passed through to ReadBootTimings, and the status line below
                // reports however many timings come back.
                boots = await Task.Run(() => PcCareStartup.ReadBootTimings(5));
            }
            finally { _setHeroBusy(false); _capAnalyzeBtn.IsEnabled = true; }

            int thirdParty = items.Count(it => !it.IsMicrosoft);
            _careSummary["startup"] = items.Count + " élément(s) au démarrage, dont " + thirdParty + " hors Microsoft.";
            // More than five non-Microsoft entries marks the summary as a warning, and five or
            // fewer counts as ok.
            _careSummaryKind["startup"] = thirdParty > 5 ? "warn" : "ok";
            UpdateCareBadgeStartup(thirdParty);

            // Uses the first timing returned, converted from milliseconds to seconds with one
            // decimal: 12345 ms gives 12.3 s, with the decimal separator of the current culture.
            string dernier = boots.Count > 0 ? (boots[0].Milliseconds / 1000.0).ToString("0.0") + " s" : "inconnu";
            _capStatRow.Children.Add(PcCareStatRow(
                PcCareStat("Éléments", items.Count.ToString(), "#2563EB"),
                PcCareStat("Hors Microsoft", thirdParty.ToString(), thirdParty > 5 ? "#B26A00" : "#1E8E3E"),
                PcCareStat("Dernier démarrage", dernier, "#7C3AED")));
            _capStatusText.Text = boots.Count > 0
                ? "Mesuré sur les " + boots.Count + " derniers démarrages (moyenne " + (boots.Average(t => t.Milliseconds) / 1000.0).ToString("0.0") + " s)."
                : "Aucune mesure de démarrage disponible : ce journal Windows exige les droits administrateur (déjà requis par l'application), réessayez après un redémarrage.";

            if (items.Count == 0)
            {
                _capResultHost.Children.Add(PcCareRow("✓", "#1E8E3E", "Aucun programme au démarrage", "Windows démarre sans rien lancer automatiquement.", "", "", ""));
            }
            else
            {
                // Third-party entries are listed first, each group under a label with its count,
                // and a label is added only when its group is non-empty.
                var thirdGroup = items.Where(it => !it.IsMicrosoft).ToList();
                var msGroup = items.Where(it => it.IsMicrosoft).ToList();
                if (thirdGroup.Count > 0)
                    _capResultHost.Children.Add(PcCareGroupLabel("Programmes tiers", thirdGroup.Count, "#2563EB"));
                foreach (var it in thirdGroup) _capResultHost.Children.Add(BuildStartupRow(it));
                if (msGroup.Count > 0)
                {
                    _capResultHost.Children.Add(PcCareGroupLabel("Composants Microsoft", msGroup.Count, "#8B95A8"));
                    foreach (var it in msGroup) _capResultHost.Children.Add(BuildStartupRow(it));
                }
            }
        }
    }
}

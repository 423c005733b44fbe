/*
 * Runs the PC-care scans from the dashboard and from the cleanup tab. Each scan runs on the thread
 * pool through Task.Run while a StepsWindow shows the active stage. After each await, the result
 * is written into the shared Program._careSummary and _careSummaryKind dictionaries under a fixed
 * key, and the matching badge is updated. The cleanup tab builds one checkbox row per found item,
 * keyed by item Id, and recomputes the selected byte total whenever a box changes. CleanScope
 * holds the state of a cleaning run: the selected items, their byte total, and the current step
 * index and fraction that the log and progress callbacks update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DiskCloner {
public static partial class Program {
    private sealed partial class DashboardScope {
        /// <summary>
        /// Runs five scans strictly one after another, so each step of the window is reached in
        /// order; the button is disabled for the whole run to stop a second overlapping analysis.
        /// </summary>
        public async void AnalyzeAll(object sender, RoutedEventArgs args) {
            if (!Program.EnsureLicensed()) {
                return;
            }
            this.allBtn.IsEnabled = false;
            this.allBtn.Content = "Analyse en cours…";
            string title = "Analyse complète du PC";
            string subtitle = "Six contrôles en lecture seule : rien n\'est modifié ni supprimé.";
            StepsWindow steps = Program.StepsOpen(title, subtitle, new string[]{ "Nettoyage (fichiers inutiles)", "Programmes au démarrage", "Sécurité", "Programmes installés", "Batterie et fiabilité" }, null);
            try {
                AnalyzeAllScope scope = new AnalyzeAllScope();
                scope.dashboard = this;

                steps.Step(0, "Recherche des fichiers temporaires, caches et journaux…", -1.0);
                // The empty log delegate discards the cleanup scan's progress messages, so only
                // the coarse step text is shown here.
                CareScanResult cleanup = await Task.Run(() => PcCareCleanup.Scan(delegate(string m) {
                }));
                // Math.Max clamps a negative total to zero before the cast, because casting a
                // negative long to ulong would wrap to a huge value.
                Program._careSummary["cleanup"] = cleanup.Items.Count.ToString() + " élément(s), " + PartitionInfo.FormatBytes((ulong)Math.Max(0L, cleanup.TotalBytes)) + " récupérables.";
                Program._careSummaryKind["cleanup"] = (cleanup.Items.Count > 0 ? "warn" : "ok");
                Program.UpdateCareBadge(cleanup.Items.Count);

                steps.Step(1, "Lecture des programmes lancés au démarrage…", -1.0);
                List<StartupItem> startup = await Task.Run(() => PcCareStartup.Scan());
                int nonMicrosoft = startup.Count((StartupItem it) => !it.IsMicrosoft);
                Program._careSummary["startup"] = startup.Count.ToString() + " élément(s) au démarrage, dont " + nonMicrosoft.ToString() + " hors Microsoft.";
                // More than five non-Microsoft entries gives a warning: six gives "warn", five
                // stays "ok".
                Program._careSummaryKind["startup"] = (nonMicrosoft > 5 ? "warn" : "ok");
                Program.UpdateCareBadgeStartup(nonMicrosoft);

                steps.Step(2, "Vérification des protections de Windows…", -1.0);
                List<SecCheck> security = await Task.Run(() => PcCareSecurity.Scan());
                // Only checks whose Status is exactly "bad" count; the summary kind becomes "bad"
                // if at least one does.
                int badCount = security.Count((SecCheck s) => s.Status == "bad");
                Program._careSummary["security"] = (badCount > 0 ? badCount.ToString() + " point(s) à corriger sur " + security.Count.ToString() + "." : "Tout est conforme (" + security.Count.ToString() + " vérifications).");
                Program._careSummaryKind["security"] = (badCount > 0 ? "bad" : "ok");
                Program.UpdateCareBadgeSecurity(badCount);

                steps.Step(3, "Liste des programmes installés et recherche des résidus…", -1.0);
                // progs is stored on the scope object before FindOrphans is started on that same
                // object, so the two awaits must stay in this order.
                scope.progs = await Task.Run(() => PcCarePrograms.Scan());
                List<OrphanFolder> orphans = await Task.Run(new Func<List<OrphanFolder>>(scope.FindOrphans));
                Program._careSummary["programs"] = scope.progs.Count.ToString() + " programme(s) installé(s), " + orphans.Count.ToString() + " dossier(s) possible(s) résidu(s).";
                Program._careSummaryKind["programs"] = (orphans.Count > 0 ? "warn" : "ok");
                Program.UpdateCareBadgePrograms(orphans.Count);

                steps.Step(4, "Rapport de batterie et historique de fiabilité…", -1.0);
                BatteryReport battery = await Task.Run(() => PcCareHardware.GetBatteryReport());
                // Reads at most 20 history entries, and only errors from the last 30 days are
                // counted, so older errors in those 20 are ignored.
                List<ReliabilityEvent> events = await Task.Run(() => PcCareHardware.ReadReliabilityHistory(20));
                int recentErrors = events.Count((ReliabilityEvent ev) => ev.IsError && ev.When >= DateTime.Now.AddDays(-30.0));
                string batteryText = battery.HasBattery ? ("batterie à " + battery.WearPercent.ToString() + " % d\'usure") : "pas de batterie";
                Program._careSummary["hardware"] = batteryText + ", " + recentErrors.ToString() + " erreur(s) systèDashboardScope récente(s).";
                // Warns when a present battery has 30 % wear or more, or when there are five or
                // more recent errors; a PC without a battery is judged on errors alone.
                Program._careSummaryKind["hardware"] = ((battery.HasBattery && battery.WearPercent >= 30) || recentErrors >= 5 ? "warn" : "ok");
                Program.UpdateCareBadgeHardware(recentErrors);

                this.render();
                steps.Finish();
            } finally {
                steps.Close();
                this.allBtn.IsEnabled = true;
                this.allBtn.Content = "Tout analyser";
            }
        }
    }

    private sealed partial class CleanupTabScope {
        public Button analyzeBtn;
        public Action<bool> setHeroBusy;
        public StackPanel statRow;
        public TextBlock statusText;
        public StackPanel resultHost;
        public TextBlock freeText;
        public Button cleanBtn;
        public Dictionary<string,CheckBox> checks;
        public CareScanResult lastScan;
        public Action refreshTotal;
        public CleanupTabScope() {
        }
        /// <summary>
        /// Sums the byte size of every checked item by looking up its Id in lastScan; with two
        /// checked items of 1,000 and 500 bytes it reports 2 items and 1,500 bytes. First throws if
        /// a checkbox Id has no item in lastScan. With nothing checked, the text is cleared and the
        /// clean button is disabled.
        /// </summary>
        public void UpdateSelectionTotal() {
            long total = 0L;
            int count = 0;
            foreach (KeyValuePair<string,CheckBox> kv in this.checks) {
                if (kv.Value.IsChecked.GetValueOrDefault()) {
                    count ++;
                    total += this.lastScan.Items.First((CareItem it) => it.Id == kv.Key).Bytes;
                }
            }
            this.freeText.Text = count > 0 ? (count.ToString() + " élément(s) sélectionné(s) — " + PartitionInfo.FormatBytes((ulong)Math.Max(0L, total))) : "";
            this.cleanBtn.IsEnabled = count > 0;
        }

        /// <summary>
        /// Clears the previous results and checkbox map before scanning, so an old selection cannot
        /// refer to items from an earlier scan.
        /// </summary>
        public async void AnalyzeClick(object sender, RoutedEventArgs args) {
            if (!Program.EnsureLicensed()) {
                return;
            }
            this.analyzeBtn.IsEnabled = false;
            this.resultHost.Children.Clear();
            this.statRow.Children.Clear();
            this.checks.Clear();
            this.statusText.Text = "Analyse en cours…";
            this.setHeroBusy(true);
            CareScanResult scan = null;
            StepsWindow steps = Program.StepsOpenDelayed("Recherche des fichiers inutiles", "Analyse en lecture seule : rien n\'est supprimé.", new string[]{ "Fichiers temporaires", "Corbeille", "Journaux et rapports d\'erreurs", "Cache de Windows Update", "Caches des navigateurs", "Miniatures" }, null, 1500);
            Action<string> scanLog = (string m) => {
                // Maps a log message to a step index by its prefix; a message matching none of
                // these returns -1 and is not shown in the window.
                int step = m.StartsWith("Fichiers temporaires") ? 0 : (m.StartsWith("Corbeille") ? 1 : (m.StartsWith("Journaux") ? 2 : (m.StartsWith("Cache de Windows Update") ? 3 : (m.StartsWith("Cache des navigateurs") ? 4 : (m.StartsWith("Miniatures") ? 5 : -1)))));
                if (step >= 0) {
                    steps.Step(step, m, -1.0);
                }
            };
            try {
                try {
                    scan = await Task.Run(() => PcCareCleanup.Scan(scanLog));
                    steps.Finish();
                } catch (Exception ex) {
                    scan = new CareScanResult();
                    scan.Error = ex.Message;
                }
            } finally {
                steps.Close();
                this.setHeroBusy(false);
                this.analyzeBtn.IsEnabled = true;
            }
            // A successful scan must leave Error non-null, since its Length is read here; an empty
            // string means no error.
            if (scan.Error.Length > 0) {
                this.statusText.Text = "Erreur : " + scan.Error;
                return;
            }
            // lastScan is set before any checkbox is created, so UpdateSelectionTotal can always
            // find the items that the boxes refer to.
            this.lastScan = scan;
            Program.UpdateCareBadge(scan.Items.Count);
            Program._careSummary["cleanup"] = scan.Items.Count.ToString() + " élément(s), " + PartitionInfo.FormatBytes((ulong)Math.Max(0L, scan.TotalBytes)) + " récupérables.";
            Program._careSummaryKind["cleanup"] = (scan.Items.Count > 0 ? "warn" : "ok");
            this.statRow.Children.Add(Program.PcCareStatRow(new Border[]{ Program.PcCareStat("Éléments trouvés", scan.Items.Count.ToString(), "#1565C0"), Program.PcCareStat("Espace récupérable", PartitionInfo.FormatBytes((ulong)Math.Max(0L, scan.TotalBytes)), "#1E8E3E") }));
            if (scan.Items.Count == 0) {
                this.statusText.Text = "Rien à nettoyer : ce PC est déjà propre.";
                // refreshTotal is still called on an empty result because the checkbox map was
                // cleared above.
                this.refreshTotal();
                return;
            }
            this.statusText.Text = "Coché = recommandé sans risque. Décochez tout ce que vous ne voulez pas supprimer.";
            // A single handler serves both Checked and Unchecked, so every toggle recomputes the
            // total.
            RoutedEventHandler onToggle = (object s, RoutedEventArgs a) => this.refreshTotal();
            foreach (CareItem item in scan.Items) {
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
                grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = new GridLength(1.0, GridUnitType.Star)});
                // Each box starts checked only for items marked safe by default; the others show
                // the "à vérifier" tag and must be ticked by hand.
                CheckBox box = new CheckBox() {Style = (Style)Program._window.FindResource("LightCheck"), IsChecked = new bool?(item.SafeByDefault), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)};
                box.Checked += onToggle;
                box.Unchecked += onToggle;
                // Items are keyed by Id, so a repeated Id would replace the earlier box in the map
                // while both rows stay on screen.
                this.checks[item.Id] = box;
                Grid.SetColumn(box, 0);
                grid.Children.Add(box);
                Border row = Program.PcCareRow(Program.CleanupIcon(item.Id), item.SafeByDefault ? "#1E8E3E" : "#B26A00", item.Title, item.Detail, item.SafeByDefault ? "" : "à vérifier", "#B26A00", "#FFF6E0", null, false);
                row.Margin = new Thickness(0);
                TextBlock size = new TextBlock() {Text = item.SizeText, FontSize = 13.0, FontWeight = FontWeights.Bold, Foreground = Program.BrH("#1565C0"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)};
                // Assumes the row built by PcCareRow has a Grid as its child; an extra auto-width
                // column is added and the size text is placed at column index 2.
                Grid rowGrid = (Grid)row.Child;
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
                Grid.SetColumn(size, 2);
                rowGrid.Children.Add(size);
                Grid.SetColumn(row, 1);
                grid.Children.Add(row);
                Border wrapper = new Border() {Margin = new Thickness(0, 0, 0, 8)};
                wrapper.Child = grid;
                this.resultHost.Children.Add(wrapper);
            }
            this.refreshTotal();
        }

        internal sealed class CleanScope {
            public CleanupTabScope owner;
            public List<CareItem> selected;
            public long cleanTotal;
            public int cleanIdx;
            public double cleanFrac;
            public StepsWindow clw;
            public Action<string> clLog;
            public Action<long> clProg;
            public CleanScope() {
            }
            /// <summary>
            /// Items without a checkbox in the owner's map count as not selected.
            /// </summary>
            public bool IsSelected(CareItem it) {
                if (owner.checks.ContainsKey(it.Id)) {
                    return owner.checks[it.Id].IsChecked.GetValueOrDefault();
                }
                return false;
            }
            /// <summary>
            /// Finds the selected item whose cleaning message matches exactly, or a recycle-bin
            /// item for any message starting with "Vidage". It moves the current step to that
            /// item's index and keeps the last known fraction. The first match wins, and messages
            /// matching no item are ignored.
            /// </summary>
            public void OnCleanLog(string m) {
                for (int i = 0; i < this.selected.Count; i ++) {
                    if ((m == ("Nettoyage : " + this.selected[i].Title + "…")) || (this.selected[i].IsRecycleBin && m.StartsWith("Vidage"))) {
                        this.cleanIdx = i;
                        this.clw.Both(i, this.cleanFrac, m);
                        return;
                    }
                }
            }
            /// <summary>
            /// The fraction is done divided by cleanTotal, capped at 1: 3,000 of 4,000 bytes gives
            /// 0.75, and 5,000 gives 1.0. A zero total gives 0 instead of dividing by zero. It is
            /// stored in cleanFrac so that a later step switch in OnCleanLog reuses it.
            /// </summary>
            public void OnCleanProgress(long done) {
                double fraction = this.cleanTotal > 0L ? Math.Min(1.0, (double)done / (double)this.cleanTotal) : 0.0;
                this.cleanFrac = fraction;
                this.clw.Both(this.cleanIdx, fraction, PartitionInfo.FormatBytes((ulong)Math.Max(0L, done)) + " sur " + PartitionInfo.FormatBytes((ulong)Math.Max(0L, this.cleanTotal)) + " traités");
            }
            /// <summary>
            /// Hands the selected items and the two stored callbacks to the cleaner; clLog and
            /// clProg must be set before this runs.
            /// </summary>
            public CareCleanResult RunClean() {
                return PcCareCleanup.Clean(this.selected, this.clLog, this.clProg);
            }
        }
    }
}
}

/*
 * Builds the WPF pages of the copy-repair workflow as a small state machine keyed by _rpState:
 * choose a disk, analyze it, show findings, edit a plan, then run and show the result. Every page
 * is rebuilt from nothing through BuildDiagPage, and button handlers change the shared static
 * state first and rebuild afterwards. RpStartAnalyze checks the disk again with RepairGuard and
 * clears the earlier report. It then starts RpAnalyzeJob on a background task with its own
 * cancellation token. While that runs, the analyzing page installs _rpTick, which redraws progress
 * from _rpPhase, _rpScanFrac and _rpScanText each time it is invoked. On the plan page, unchecked
 * actions are kept in _rpOff, and RpRefreshPlanPanel refills the stored summary panel after each
 * checkbox change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DiskCloner.Recovery;
using DiskCloner.Repair;
using DiskCloner.Rescue;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Returns one frozen brush per hex string from the _rcBrushes cache, so repeated calls
        /// with the same colour return the same instance. A frozen WPF brush cannot be modified
        /// afterwards and can be shared across threads.
        /// </summary>
        static Brush RcFrozen(string hex)
        {
            Brush b;
            if (!_rcBrushes.TryGetValue(hex, out b))
            {
                b = BrH(hex);
                // The brush is frozen before it is cached, so no caller can change the shared
                // instance.
                b.Freeze();
                _rcBrushes[hex] = b;
            }
            return b;
        }

        /// <summary>
        /// Describes where a candidate's content lives. A single inline segment means the data sits
        /// in the MFT record. Otherwise the text gives the segment count and, only when the first
        /// segment is real disk data (not inline, not zero-filled), its starting byte offset with
        /// digit grouping from RcCulture. For example, 3 segments starting at 1048576 give "3
        /// zone(s) sur le support, à partir de l’octet 1 048 576.", and an empty list gives "0
        /// zone(s) sur le support.".
        /// </summary>
        static string RcLocation(FsCandidate c)
        {
            List<ContentSegment> segs = c.Segments();
            if (segs.Count == 1 && segs[0].Inline != null) return "Contenu stocké dans la table des fichiers (MFT).";
            return segs.Count + " zone(s) sur le support"
                + (segs.Count > 0 && segs[0].Inline == null && !segs[0].Zero ? ", à partir de l’octet " + segs[0].SourceOffset.ToString("N0", RcCulture) : "")
                + ".";
        }

        /// <summary>
        /// Builds a key/value row: the key sits in a fixed 110-pixel muted column, and the value is
        /// semibold and wraps in the remaining star column.
        /// </summary>
        static FrameworkElement RcKvSmall(string k, string v)
        {
            Grid g = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(new TextBlock { Text = k, Foreground = BrH(RcMut), FontSize = 12.5 });
            TextBlock val = new TextBlock { Text = v, Foreground = BrH(RcInk), FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(val, 1);
            g.Children.Add(val);
            return g;
        }

        /// <summary>
        /// Builds the undo-journal path under CommonApplicationData\DiskClonerES\Reparation, named
        /// after the current map file with a second-resolution timestamp, in the form
        /// name-yyyyMMdd-HHmmss.annulation.
        /// </summary>
        static string RpUndoPath(DiskInfo d)
        {
            // Stripping the extension twice turns a name like "disque2.map.txt" into "disque2".
            // When no map file is recorded yet, "copie" is used instead.
            string name = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(_rpMapFile.Length > 0 ? _rpMapFile : "copie"));
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "DiskClonerES", "Reparation", name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".annulation");
        }

        static void BuildRepairPage(StackPanel body, DockPanel foot)
        {
            // Clears any progress delegate left by an earlier page, so it no longer updates
            // controls that are being thrown away. The analyzing page installs a new one.
            _rpTick = null;
            // States 1 to 5 select a page. Any other value, including 0, falls through to the
            // result page.
            if (_rpState == 1) BuildRpChoose(body);
            else if (_rpState == 2) BuildRpAnalyzing(body, foot);
            else if (_rpState == 3) BuildRpFindings(body);
            else if (_rpState == 4) BuildRpPlan(body);
            else if (_rpState == 5) BuildRpRunning(body);
            else BuildRpResult(body, foot);
        }

        // ── Étape 1 : choisir la copie (repère matériel ①)
        static void BuildRpChoose(StackPanel body)
        {
            // The header's refresh action clears the error and the quick-diagnostic caches,
            // reloads the disk list, and then rebuilds this page.
            body.Children.Add(DgPageHeader(delegate { _rpError = ""; _dgQuick.Clear(); _dgQuickLoading.Clear(); RefreshDisksAsync(delegate { BuildDiagPage(); }); }));
            body.Children.Add(DgModeCards());
            body.Children.Add(DgStepper(RpSteps, 0));
            if (_rpError.Length > 0) body.Children.Add(RcNote(_rpError, false));

            StackPanel col, panel;
            body.Children.Add(DgTwoColumns(out col, out panel));

            // Disks reporting size 0 are left out, and the rest are listed by disk number.
            var disks = _allDisks.Where(d => d.Size > 0).OrderBy(d => d.Number).ToList();
            col.Children.Add(DgSectionLabel("Disques (une copie de sauvetage est reconnue grâce à sa carte)"));
            List<FrameworkElement> tiles = new List<FrameworkElement>();
            foreach (DiskInfo d in disks)
            {
                // Per-disk local captured by the tile's click delegate below.
                DiskInfo disk = d;
                string cloneFile;
                long clonedBytes;
                // An empty return string means the disk is accepted as a rescue copy, and the out
                // values then hold its map file and cloned byte count. Any other string is the
                // reason for refusal.
                string rejection = RepairGuard.Check(d, RsDir(), out cloneFile, out clonedBytes);
                // The tile is highlighted when its number matches the disk already selected.
                DgTileData tile = RsTile(d, _rpDisk != null && _rpDisk.Number == d.Number);
                if (rejection.Length == 0)
                {
                    tile.Pill = "Copie reconnue"; tile.PillKind = "ok";
                    // The date shown is the last write time of the map file found by RepairGuard.
                    tile.Note = "Copie de sauvetage : " + RescueReportData.Sz(clonedBytes) + " d'origine, carte du "
                        + File.GetLastWriteTime(cloneFile).ToString("d MMM HH:mm", RcCulture) + ".";
                }
                else { tile.Enabled = false; tile.Note = d.IsProtected ? "Disque du PC : jamais réparé par cet outil." : "Pas une copie de sauvetage de ce logiciel."; tile.NoteColor = RcMut; }
                // Clicks are ignored while a repair run is active. Otherwise the disk becomes the
                // selection, any error is cleared, and the page is redrawn so the right panel
                // reflects the choice.
                tiles.Add(DgTile(tile, delegate
                {
                    if (_rpRunning) return;
                    _rpDisk = disk; _rpError = "";
                    BuildDiagPage();
                }));
            }
            // The empty-list message is added, and the tile grid is still added below it, with no
            // tiles.
            if (disks.Count == 0)
                col.Children.Add(new TextBlock { Text = "Aucun disque détecté.", Foreground = BrH(RcMut), Margin = new Thickness(2, 4, 0, 12) });
            col.Children.Add(DgTileGrid(tiles));
            col.Children.Add(DgHelpBox());
            // Starts quick diagnostics for the disks listed on this page, passing number, size,
            // bus type and model for each.
            DgLoadQuick(disks.Select(d => new Diag.DiagFacts { Number = d.Number, Size = d.Size, BusType = d.BusType, Model = d.FriendlyName }));

            panel.Children.Add(new TextBlock { Text = _rpDisk != null ? "Réparation de la copie " + _rpDisk.Number : "Réparation d'une copie", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            panel.Children.Add(new TextBlock { Text = _rpDisk != null ? _rpDisk.DisplayName + " · " + _rpDisk.SizeFormatted : "Choisissez la copie faite par le clone de sauvetage.", Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12) });
            panel.Children.Add(DgGreenNote("Le disque abîmé n'est pas touché : tout se fait sur la copie."));
            panel.Children.Add(DgGreenNote("Journal d'annulation : chaque secteur modifié est d'abord sauvegardé."));
            panel.Children.Add(DgGreenNote("Une réparation n'est proposée que si une preuve la justifie."));
            Button analyze = DgPanelButton(_rpDisk != null ? "Analyser la copie " + _rpDisk.Number : "Analyser la copie", true);
            // Analysis needs a selected disk and no repair run in progress.
            analyze.IsEnabled = _rpDisk != null && !_rpRunning;
            analyze.Click += delegate { RpStartAnalyze(); };
            panel.Children.Add(analyze);
        }

        // ── Étape 2 : analyse de la copie (lecture seule, annulable)
        static void RpStartAnalyze()
        {
            // Refuses to start while a repair run or any other operation holds the busy flag.
            if (_rpRunning || _isBusy) { ShowToast("warning", "Une opération est déjà en cours", "Attendez la fin de l’opération en cours."); return; }
            DiskInfo d = _rpDisk;
            string err, map;
            long cloned;
            // The guard runs again here because the disk list may have changed since the tiles
            // were drawn. On refusal, the reason is shown on the still-current choose page and
            // nothing starts.
            err = RepairGuard.Check(d, RsDir(), out map, out cloned);
            if (err.Length > 0) { _rpError = err; BuildDiagPage(); return; }
            _rpMapFile = map; _rpCloned = cloned;
            // Drops the previous report, summary and unchecked actions, so a new analysis never
            // shows stale findings or carries over plan choices.
            _rpRep = null; _rpError = ""; _rpSum = null;
            _rpOff.Clear();
            _rpRunning = true; _rpState = 2;
            // A scan fraction of -1 means no percentage is known yet. The progress delegate then
            // shows the step number instead.
            _rpPhase = "table"; _rpScanFrac = -1; _rpScanText = "";
            // A new token source is created for each analysis. The token is taken before the
            // rebuild, so the Stop button on the new page cancels this run.
            _rpCts = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken tok = _rpCts.Token;
            // Switching to state 2 and rebuilding first puts the analyzing page and its progress
            // delegate in place before the job starts.
            BuildDiagPage();
            // The background job gets the disk, the cloned byte count and the token. This method
            // returns at once without waiting.
            System.Threading.Tasks.Task.Factory.StartNew(new RpAnalyzeJob { d = d, sb = cloned, tok = tok }.Run);
        }

        // État « analyse en cours » : repère ②, progression chiffrée, message serein.
        static void BuildRpAnalyzing(StackPanel body, DockPanel foot)
        {
            body.Children.Add(RcTitle("Analyse de la copie " + (_rpDisk == null ? "" : _rpDisk.Number.ToString()), "Lecture seule : rien n’est écrit pendant l’analyse."));
            StepsRow steps = new StepsRow("Table de partitions", "Recherche des partitions", "Secteurs de démarrage");
            body.Children.Add(steps.Root);

            TextBlock big = new TextBlock { FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1D5BD8"), Margin = new Thickness(0, 4, 0, 2) };
            TextBlock what = new TextBlock { Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(big);
            body.Children.Add(what);
            // The progress bar is two star-sized columns whose weights give the filled fraction.
            // The track spans both columns, and the blue fill sits in column 0.
            Grid barrow = new Grid { Height = 12, Margin = new Thickness(0, 0, 0, 14) };
            // The 0.0001 offset keeps both weights above zero. At 25 %, for example, the weights
            // become 25.0001 and 75.0001.
            ColumnDefinition c1 = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            ColumnDefinition c2 = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            barrow.ColumnDefinitions.Add(c1);
            barrow.ColumnDefinitions.Add(c2);
            Border track = new Border { Background = BrH("#EEF1F6"), BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
            Grid.SetColumnSpan(track, 2);
            barrow.Children.Add(track);
            barrow.Children.Add(new Border { Background = BrH("#1D5BD8"), CornerRadius = new CornerRadius(6) });
            body.Children.Add(barrow);
            body.Children.Add(RcNote("La recherche des partitions ne se fait que si la table est introuvable ; elle peut durer longtemps sur un grand disque. Elle peut être arrêtée.", true));

            _rpTick = delegate
            {
                // "table" maps to step 0 and "scan" to step 1. Any other phase counts as step 2,
                // the boot-sector check.
                int st = _rpPhase == "table" ? 0 : (_rpPhase == "scan" ? 1 : 2);
                steps.Set(st);
                // A percentage appears only during the scan once a fraction is known. For example,
                // 0.437 gives Floor(43.7) = "43 %". Otherwise the text reads "Étape n sur 3".
                big.Text = st == 1 && _rpScanFrac >= 0 ? Math.Floor(_rpScanFrac * 100).ToString("0") + " %" : "Étape " + (st + 1) + " sur 3";
                what.Text = st == 1 ? (_rpScanText.Length > 0 ? _rpScanText : "Recherche des partitions…")
                    : st == 0 ? "Lecture de la table de partitions et de sa copie de secours…"
                    : "Contrôle du secteur de démarrage de chaque partition…";
                // Without a scan fraction, the bar sits mid-way through the current third: step 0
                // gives 0.5/3 ≈ 0.17, step 2 gives 2.5/3 ≈ 0.83, and step 1 gives 1/3. With a
                // known scan fraction, that fraction fills the whole bar.
                double frac = (st == 1 && _rpScanFrac >= 0) ? _rpScanFrac : (st + (st == 1 ? 0.0 : 0.5)) / 3.0;
                c1.Width = new GridLength(frac * 100 + 0.0001, GridUnitType.Star);
                c2.Width = new GridLength((1 - frac) * 100 + 0.0001, GridUnitType.Star);
            };
            // Draws once straight away so the page does not open blank.
            _rpTick();
            Button stop = RcButton("Arrêter", false);
            // Stop only requests cancellation. The analysis job has to observe the token to end.
            stop.Click += delegate { if (_rpCts != null) _rpCts.Cancel(); };
            DgFootButton(foot, stop, true);
        }

        // ── Étape 3 : constats (repère ③) + encadré « Réparation de la copie »
        static void BuildRpFindings(StackPanel body)
        {
            // This page expects both _rpRep and _rpDisk to be set when state 3 is reached.
            RepairReport rep = _rpRep;
            body.Children.Add(RcTitle("Constats sur la copie " + _rpDisk.Number, "Rien n’a été écrit pour l’instant."));
            body.Children.Add(DgStepper(RpSteps, 1));

            StackPanel col, panel;
            body.Children.Add(DgTwoColumns(out col, out panel));

            StackPanel card = new StackPanel();
            col.Children.Add(RcCard(card, new Thickness(0)));
            card.Children.Add(RcSection("Ce que l’analyse a trouvé"));
            // Separators are drawn only between rows, never above the first.
            bool first = true;
            foreach (RepairFinding f in rep.Findings)
            {
                if (!first) card.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                first = false;
                // Known states map to fixed colours and icons. Any other state gets the muted
                // colour and the "i" icon.
                string c = f.State == "ok" ? "#1E8E3E" : f.State == "fix" ? "#1D5BD8" : f.State == "warn" ? "#B45309" : f.State == "bad" ? "#C62828" : RcMut;
                string icon = f.State == "ok" ? "✓" : f.State == "fix" ? "↻" : f.State == "warn" ? "!" : f.State == "bad" ? "✕" : "i";
                // A finding with an action id is labelled repairable whatever its state. Without
                // one, the label follows the state, and warn, bad and unknown states read "Pas de
                // réparation sûre".
                string chip = f.ActionId.Length > 0 ? "Réparable" : (f.State == "ok" ? "OK" : (f.State == "info" ? "Information" : "Pas de réparation sûre"));
                Grid row = new Grid { Margin = new Thickness(14, 9, 14, 9) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Border icb = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = BrH(c),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock { Text = icon, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                row.Children.Add(icb);
                StackPanel texts = new StackPanel();
                Grid.SetColumn(texts, 1);
                texts.Children.Add(new TextBlock { Text = f.Title, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap });
                if (f.Detail.Length > 0) texts.Children.Add(new TextBlock { Text = f.Detail, FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
                row.Children.Add(texts);
                Border chipb = DgChip(chip, f.ActionId.Length > 0 ? "blue" : (f.State == "ok" ? "ok" : (f.State == "bad" ? "bad" : (f.State == "warn" ? "warn" : ""))));
                chipb.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(chipb, 2);
                row.Children.Add(chipb);
                card.Children.Add(row);
            }

            // Counts only the actions that write to the copy. Actions marked NeedsWindows are not
            // counted.
            int writes = rep.Actions.Count(a => !a.NeedsWindows);
            panel.Children.Add(new TextBlock { Text = "Réparation de la copie " + _rpDisk.Number, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(new TextBlock { Text = writes > 0 ? writes + " réparation(s) sûre(s) proposée(s), chacune avec sa preuve." : "Aucune écriture sûre à proposer.", Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(DgGreenNote("Le disque abîmé n’est pas touché."));
            panel.Children.Add(DgGreenNote("Journal d’annulation : chaque secteur modifié est d’abord sauvegardé."));
            Button fix = DgPanelButton(rep.Actions.Count > 0 ? "Préparer le plan de réparation" : "Aucune réparation à faire", true);
            // The plan button is enabled by any action, including ones that write nothing.
            fix.IsEnabled = rep.Actions.Count > 0;
            fix.Click += delegate { _rpState = 4; BuildDiagPage(); };
            panel.Children.Add(fix);
            Button other = DgPanelButton("Rechercher des fichiers sur la copie", false);
            other.Click += delegate { RpOpenRecovery(); };
            panel.Children.Add(other);
            Button reset = DgPanelButton("Choisir une autre copie", false);
            // Goes back to step 1 and drops the report, but keeps the selected disk.
            reset.Click += delegate { _rpState = 1; _rpRep = null; BuildDiagPage(); };
            panel.Children.Add(reset);
        }

        // « Rechercher des fichiers sur la copie » : ouvre la récupération sur le même disque.
        static void RpOpenRecovery()
        {
            // Only one recovery may run at a time.
            if (_rcRunning) { ShowToast("warning", "Récupération déjà en cours", "Terminez ou arrêtez-la avant d’en lancer une autre."); return; }
            // Looks up the disk by number in the current list, so recovery gets the current
            // DiskInfo object. If the disk is gone, nothing happens.
            DiskInfo d = _allDisks.FirstOrDefault(x => _rpDisk != null && x.Number == _rpDisk.Number);
            if (d == null) return;
            _rcDisk = d; _rcState = 1;
            _navRecovery.IsChecked = true;
        }

        // ── Plan : actions cochables + aperçu des écritures (repère ④)
        static void BuildRpPlan(StackPanel body)
        {
            RepairReport rep = _rpRep;
            body.Children.Add(RcTitle("Plan de réparation de la copie " + _rpDisk.Number, "Cochez ce que vous voulez faire. Rien n’est écrit tant que vous n’avez pas cliqué sur « Lancer »."));
            body.Children.Add(DgStepper(RpSteps, 2));

            StackPanel col, panel;
            body.Children.Add(DgTwoColumns(out col, out panel));

            StackPanel card = new StackPanel();
            col.Children.Add(RcCard(card, new Thickness(0)));
            card.Children.Add(RcSection("Actions proposées"));
            // The "chkdsk-fix" action is never listed, and RpRefreshPlanPanel skips it too, so it
            // cannot be chosen here.
            List<RepairAction> all = rep.Actions.Where(a => a.Id != "chkdsk-fix").ToList();
            int n = 0;
            foreach (RepairAction act in all)
            {
                n++;
                Grid row = new Grid { Margin = new Thickness(14, 9, 14, 9) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Every action starts checked unless it is in _rpOff. The handlers keep _rpOff in
                // sync and refresh only the summary panel, so the checkboxes keep their state
                // without a full rebuild.
                CheckBox cb = new CheckBox { IsChecked = !_rpOff.Contains(act), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0) };
                cb.Checked += delegate { _rpOff.Remove(act); RpRefreshPlanPanel(); };
                cb.Unchecked += delegate { _rpOff.Add(act); RpRefreshPlanPanel(); };
                row.Children.Add(cb);
                StackPanel texts = new StackPanel();
                Grid.SetColumn(texts, 1);
                // Actions are numbered from 1 in the order they are listed.
                texts.Children.Add(new TextBlock { Text = n + " · " + act.Title, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap });
                texts.Children.Add(new TextBlock { Text = act.Detail, FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
                texts.Children.Add(new TextBlock { Text = "Preuve : " + act.Proof, FontSize = 12, Foreground = BrH("#145C28"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                row.Children.Add(texts);
                // Actions that need Windows write nothing and get the "Sans écriture" chip. All
                // others are labelled safe.
                Border chip = DgChip(act.NeedsWindows ? "Sans écriture" : "Sûr", "ok");
                chip.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(chip, 2);
                row.Children.Add(chip);
                card.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                card.Children.Add(row);
            }

            // The write preview is built once from every writing action, whether checked or not.
            // The checkbox handlers do not rebuild it.
            List<RepairAction> writesAfter = rep.Actions.Where(a => !a.NeedsWindows).ToList();
            if (writesAfter.Count > 0)
            {
                StackPanel prev = new StackPanel();
                Border prevCard = RcCard(prev, new Thickness(0));
                prevCard.Margin = new Thickness(0, 12, 0, 0);
                col.Children.Add(prevCard);
                prev.Children.Add(RcSection("Aperçu des écritures"));
                foreach (RepairAction a2 in writesAfter)
                    foreach (RepairWrite wr in a2.Writes)
                    {
                        DockPanel line = new DockPanel { Margin = new Thickness(14, 5, 14, 5) };
                        TextBlock szb = new TextBlock { Text = RcSize(wr.Data.Length), Foreground = BrH(RcInk), FontWeight = FontWeights.SemiBold };
                        DockPanel.SetDock(szb, Dock.Right);
                        line.Children.Add(szb);
                        // The sector number is the byte offset divided by the report's sector
                        // size. For example, offset 1048576 with 512-byte sectors gives sector
                        // 2048.
                        line.Children.Add(new TextBlock { Text = "Secteur " + wr.Offset / rep.SectorSize + " (à " + RcSize(wr.Offset) + ") · " + wr.Why, Foreground = BrH(RcMut), TextTrimming = TextTrimming.CharacterEllipsis });
                        prev.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                        prev.Children.Add(line);
                    }
            }

            // The panel is kept so RpRefreshPlanPanel can refill it after each checkbox change.
            _rpPlanPanel = panel;
            RpRefreshPlanPanel();
        }

        // Résumé + annulation + Lancer/Retour : repère ⑤ (recalculé à chaque coche)
        static void RpRefreshPlanPanel()
        {
            StackPanel panel = _rpPlanPanel;
            // Does nothing when no plan page has been built or no report exists.
            if (panel == null || _rpRep == null) return;
            panel.Children.Clear();
            List<RepairAction> chosen = _rpRep.Actions.Where(a => a.Id != "chkdsk-fix" && !_rpOff.Contains(a)).ToList();
            // Counts chosen actions that write. For example, 3 chosen with 1 NeedsWindows gives "2
            // écriture(s) sûre(s), 1 contrôle(s) sans écriture.".
            int wr = chosen.Count(a => !a.NeedsWindows);
            panel.Children.Add(new TextBlock { Text = "Résumé", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            panel.Children.Add(new TextBlock { Text = wr + " écriture(s) sûre(s), " + (chosen.Count - wr) + " contrôle(s) sans écriture.", Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10) });
            panel.Children.Add(DgGreenNote("Journal d’annulation : « Annuler les réparations » remet les secteurs d’origine."));
            panel.Children.Add(RcNote("Les zones illisibles du disque d’origine ne peuvent pas être réparées : elles sont remplies de zéros.", true));
            // "s" is added only for more than one action: 0 and 1 give "action", and 2 gives
            // "actions".
            Button go = DgPanelButton("Lancer la réparation (" + chosen.Count + " action" + (chosen.Count > 1 ? "s" : "") + ")", true);
            // Start needs at least one chosen action. The busy flag is read only when the panel is
            // refilled, not kept up to date afterwards.
            go.IsEnabled = chosen.Count > 0 && !_isBusy;
            go.Click += delegate { RpStartRepair(); };
            panel.Children.Add(go);
            Button back = DgPanelButton("Retour aux constats", false);
            // Going back keeps _rpOff, so the choices reappear if the plan is opened again. Only a
            // new analysis clears them.
            back.Click += delegate { _rpState = 3; BuildDiagPage(); };
            panel.Children.Add(back);
        }
    }
}

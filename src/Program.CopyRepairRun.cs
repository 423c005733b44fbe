/*
 * Repairs a cloned copy disk chosen on the diagnostics page. It checks the disk twice, once before
 * and once after the confirmation dialog, then marks the app busy and runs the work on a
 * background task: raw write actions with an undo journal, a partition-table refresh, bringing the
 * disk back online, polling for partitions, and chkdsk previews. The task touches UI state only
 * through DgPost, which moves _rpStepIdx and calls the _rpTick refresher installed by
 * BuildRpRunning. RpFinished releases the busy state and saves an HTML report, then BuildRpResult
 * shows the summary with its finish, report, recovery and undo buttons. _rpState is 5 while
 * running, 6 once finished, and goes back to 1 on error or reset.
 */
using System;
using System.Linq;
using System.Management;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using DiskCloner.Repair;
using DiskCloner.Rescue;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Diagnostics navigation button; the "Voir" action of RpFinished's toast checks it to
        /// switch to the diagnostics page.
        /// </summary>
        private static System.Windows.Controls.Primitives.ToggleButton _navDiag;
        /// <summary>
        /// RpFinished checks its visibility, together with _dgMode, to choose between rebuilding
        /// the page in place and showing a toast.
        /// </summary>
        private static Grid _diagPanel;
        /// <summary>
        /// Disk under repair. It is replaced by the freshly reread instance just before writing and
        /// cleared by "Terminer".
        /// </summary>
        private static DiskInfo _rpDisk;
        /// <summary>
        /// Analysis report whose Actions are the repair candidates. It is cleared whenever the disk
        /// no longer matches, so the analysis must be rerun.
        /// </summary>
        private static DiskCloner.Repair.RepairReport _rpRep;
        /// <summary>
        /// True from launch until RpFinished; together with _isBusy it blocks a second start.
        /// </summary>
        private static bool _rpRunning;
        /// <summary>
        /// Summary filled during the run, always on the UI thread through DgPost, then read by
        /// RpSaveReport and BuildRpResult.
        /// </summary>
        private static DiskCloner.Repair.RepairSummary _rpSum;
        /// <summary>
        /// Index into _rpStepNames of the current step; every step below it is shown as done.
        /// </summary>
        private static int _rpStepIdx;
        /// <summary>
        /// Progress refresher built by BuildRpRunning. Callers null-check it because the running
        /// view may not have been built.
        /// </summary>
        private static Action _rpTick;
        /// <summary>
        /// Diagnostics sub-view; RpFinished and its toast action treat 2 as the repair view.
        /// </summary>
        private static int _dgMode;


        private static void RpStartRepair()
        {
            // Refuses to start while this repair or any other disk operation is running.
            if (_rpRunning || _isBusy)
            {
                ShowToast("warning", "Une opération est déjà en cours", "Attendez la fin de l’opération en cours.", null, null);
                return;
            }
            DiskInfo d = _rpDisk;
            DiskInfo disk;
            string guardText;
            long guardValue;
            try
            {
                // Rereads the disk by its number because the list may have changed since the
                // analysis.
                disk = DiskService.GetDisks().FirstOrDefault(x => x.Number == d.Number);
            }
            catch (Exception ex)
            {
                // Only WMI and invalid-operation failures become a "cannot reread" message; any
                // other exception propagates.
                if (!(ex is ManagementException) && !(ex is InvalidOperationException)) throw;
                _rpError = "Impossible de relire la liste des disques : " + ex.Message + " Rien n’a été écrit.";
                _rpState = 1;
                BuildDiagPage();
                return;
            }
            // All three checks must pass: the number still resolves to a disk, SameTargetDisk
            // matches it to the analysed one, and RepairGuard.Check returns an empty string,
            // meaning the disk is still accepted as the copy.
            if (disk == null || !CloneEngine.SameTargetDisk(d, disk) || RepairGuard.Check(disk, RsDir(), out guardText, out guardValue).Length > 0)
            {
                _rpError = "Le disque a changé depuis l’analyse (débranchement ou nouveau numéro) ou n’est plus reconnu comme la copie. Rien n’a été écrit : relancez l’analyse.";
                _rpState = 1;
                // Drops the report so no action list from a stale analysis can be applied.
                _rpRep = null;
                BuildDiagPage();
                return;
            }

            // "chkdsk-fix" is never run here; the result view offers it per partition. Actions in
            // _rpOff are the ones the user switched off.
            List<RepairAction> chosen = _rpRep.Actions.Where(a => a.Id != "chkdsk-fix" && !_rpOff.Contains(a)).ToList();
            // Actions that do not need Windows are the raw sector writes, applied while the disk
            // is offline.
            List<RepairAction> writeActs = chosen.Where(a => !a.NeedsWindows).ToList();
            // Of the Windows-dependent actions only "chkdsk-preview" is kept; previews run after
            // the disk is back online.
            List<RepairAction> previews = chosen.Where(a => a.NeedsWindows && a.Id == "chkdsk-preview").ToList();

            string question = "Écrire " + writeActs.Count + " réparation(s) sur la COPIE :\n\nDisque " + disk.Number + " · " + disk.DisplayName + " · " + disk.SizeFormatted
                + (string.IsNullOrEmpty(disk.SerialNumber) ? "" : " · série " + disk.SerialNumber)
                + "\n\nLe disque d’origine n’est pas touché. Un journal d’annulation est enregistré avant chaque écriture. Continuer ?";
            // Asks only when something will be written, with No as the default. A run made only of
            // previews starts without a dialog.
            if (writeActs.Count > 0 && MessageBox.Show(_window, question, "Disk Cloner", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            try
            {
                // Checks again because the modal dialog can stay open while the disk is unplugged
                // or renumbered. Here a failed reread simply counts as a changed disk.
                disk = DiskService.GetDisks().FirstOrDefault(x => x.Number == d.Number);
            }
            catch (Exception ex)
            {
                if (!(ex is ManagementException) && !(ex is InvalidOperationException)) throw;
                disk = null;
            }
            if (disk == null || !CloneEngine.SameTargetDisk(d, disk) || RepairGuard.Check(disk, RsDir(), out guardText, out guardValue).Length > 0)
            {
                _rpError = "Le disque a changé pendant la confirmation. Rien n’a été écrit : relancez l’analyse.";
                _rpState = 1;
                _rpRep = null;
                BuildDiagPage();
                return;
            }

            // Keeps the fresh instance so the task uses the current number and size.
            _rpDisk = disk;
            d = disk;
            // These flags make other operations refuse, and PreventSleep keeps the machine awake.
            // RpFinished undoes all of this.
            _isBusy = true;
            _busyDisks.Clear();
            _busyDisks.Add(d.Number);
            NativeMethods.PreventSleep(true);
            _rpRunning = true;
            _rpState = 5;
            _rpStepNames.Clear();
            _rpStepIdx = 0;
            _rpStepNote = "";
            // Step order is one entry per write, then the reread step, then one per preview. The
            // task uses index i for writes, writeActs.Count for the reread and writeActs.Count+1+k
            // for preview k. For example, 2 writes and 1 preview give steps 0 and 1 for writes, 2
            // for the reread and 3 for the preview.
            foreach (RepairAction act in writeActs) _rpStepNames.Add(act.Title);
            _rpStepNames.Add("Windows relit les partitions");
            foreach (RepairAction act in previews) _rpStepNames.Add(act.Title);

            RepairSummary sum = new RepairSummary { Started = DateTime.Now, Machine = Environment.MachineName, Disk = d, Before = _rpRep, UndoPath = RpUndoPath(d) };
            _rpSum = sum;
            _rpReportPath = "";
            // The destination key and the report are captured here on the UI thread, so the task
            // never reads the shared fields.
            string key = RescueGuard.DestinationKey(d);
            RepairReport before = _rpRep;
            BuildDiagPage();

            // Worker task; every change to shared state or to the summary goes through DgPost.
            Task.Factory.StartNew(() =>
            {
                string fatal = null;
                bool failed = false;
                try
                {
                    if (writeActs.Count > 0)
                    {
                        // The disk stays offline while raw writes are applied and is set back
                        // online in the second block.
                        DiskService.SetOffline(d.Number, true);
                        using (var repairDisk = new DiskRepairDisk(d))
                        using (var journal = new UndoJournal(sum.UndoPath, key))
                        {
                            // Apply reports progress from the worker; only the step index i is
                            // used, and it is marshalled to the UI.
                            List<RepairItemResult> res = RepairExecutor.Apply(writeActs, repairDisk, journal, (i, tot, t) =>
                            {
                                DgPost(() =>
                                {
                                    _rpStepIdx = i;
                                    if (_rpTick != null) _rpTick();
                                });
                            }, CancellationToken.None);
                            // Any failed item marks the run as failed, which later makes every
                            // preview be skipped.
                            failed = res.Any(x => !x.Ok);
                            DgPost(() => sum.Results.AddRange(res));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while going offline, opening or writing lands here. The next block
                    // still runs, so the disk is refreshed and brought back online.
                    fatal = ex.Message;
                    failed = true;
                }

                try
                {
                    int idx = writeActs.Count;
                    DgPost(() =>
                    {
                        _rpStepIdx = idx;
                        if (_rpTick != null) _rpTick();
                    });
                    // Refresh failures are ignored; the polling below shows whether partitions
                    // reappear.
                    try { NativeMethods.RefreshPartitionTable(d.Number); }
                    catch (Exception) { }

                    string onlineNote = "";
                    try
                    {
                        // A refusal here is kept in onlineNote, which stops the polling, skips the
                        // previews and is shown on the result page.
                        DiskService.SetOffline(d.Number, false);
                    }
                    catch (Exception ex)
                    {
                        onlineNote = "Mise en ligne refusée par Windows (" + ex.Message + ") : mettez la copie en ligne depuis la Gestion des disques.";
                    }

                    // Polls up to 20 times, one second apart, until at least one allocated
                    // partition is seen. If the analysis found no partitions it stops after the
                    // first read. seen stays -1 when the last read failed.
                    int seen = -1;
                    for (int n = 0; n < 20 && onlineNote.Length == 0; n++)
                    {
                        try
                        {
                            seen = PartitionService.GetPartitions(d.Number, d.Size).Count(x => !x.IsUnallocated);
                        }
                        catch (Exception)
                        {
                            seen = -1;
                        }
                        if (seen > 0 || before.Partitions.Count == 0) break;
                        Thread.Sleep(1000);
                    }
                    DgPost(() =>
                    {
                        sum.PartitionsSeen = seen;
                        if (onlineNote.Length > 0) sum.Note = onlineNote;
                    });

                    for (int k = 0; k < previews.Count; k++)
                    {
                        RepairAction pa = previews[k];
                        int stepIdx = writeActs.Count + 1 + k;
                        DgPost(() =>
                        {
                            _rpStepIdx = stepIdx;
                            _rpStepNote = "";
                            if (_rpTick != null) _rpTick();
                        });
                        // The step is still marked current before being skipped, so the progress
                        // list keeps advancing.
                        if (failed || onlineNote.Length > 0) continue;

                        // Numbers the partition by its position in the analysis report. An offset
                        // that is not found gives FindIndex -1, so the label reads "Partition 0".
                        string label = "Partition " + (before.Partitions.FindIndex(x => x.Offset == pa.PartitionOffset) + 1);
                        string why;
                        // When no letter is found, the reason from LetterFor is recorded with exit
                        // code -2, which the result view shows as a failure.
                        string letter = RepairWin.LetterFor(d, pa.PartitionOffset, out why);
                        if (letter.Length == 0)
                        {
                            ChkdskRun skip = new ChkdskRun { Partition = label, ExitCode = -2, Output = why };
                            DgPost(() => sum.Chkdsk.Add(skip));
                        }
                        else
                        {
                            // false asks for a preview without correction. Each output line
                            // becomes the step note, cut to 90 characters plus an ellipsis.
                            ChkdskRun run = RepairWin.RunChkdsk(letter, label, false, (line, pct) =>
                            {
                                DgPost(() =>
                                {
                                    _rpStepNote = line.Length > 90 ? line.Substring(0, 90) + "…" : line;
                                    if (_rpTick != null) _rpTick();
                                });
                            }, CancellationToken.None);
                            DgPost(() => sum.Chkdsk.Add(run));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors from both blocks are joined with " ; ".
                    fatal = fatal == null ? ex.Message : fatal + " ; " + ex.Message;
                }
                // Posted on every path, so the busy state is always released.
                DgPost(() => RpFinished(sum, fatal));
            });
        }

        private static void BuildRpRunning(StackPanel body)
        {
            body.Children.Add(RcTitle("Réparation en cours", "Copie " + _rpDisk.Number + " · ne débranchez pas le disque."));
            StackPanel list = new StackPanel();
            body.Children.Add(RcCard(list, new Thickness(0)));
            List<Border> dots = new List<Border>();
            List<TextBlock> tags = new List<TextBlock>();
            // Builds one row per step name: a numbered dot, the title and a status tag. A
            // separator is added between rows but not after the last one.
            for (int i = 0; i < _rpStepNames.Count; i++)
            {
                Grid row = new Grid { Margin = new Thickness(14, 9, 14, 9) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                TextBlock num = new TextBlock { Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Border dot = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Left, Child = num };
                row.Children.Add(dot);
                TextBlock name = new TextBlock { Text = _rpStepNames[i], Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(name, 1);
                row.Children.Add(name);
                TextBlock tag = new TextBlock { FontSize = 12, Foreground = BrH(RcMut) };
                Grid.SetColumn(tag, 2);
                row.Children.Add(tag);
                list.Children.Add(row);
                if (i < _rpStepNames.Count - 1)
                    list.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                dots.Add(dot);
                tags.Add(tag);
            }

            TextBlock big = new TextBlock { FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1D5BD8"), Margin = new Thickness(0, 14, 0, 4) };
            body.Children.Add(big);
            Grid bar = new Grid { Height = 10, Margin = new Thickness(0, 0, 0, 6) };
            // The progress bar is two star columns whose widths hold the filled and remaining
            // shares. The small epsilon keeps both weights above zero.
            ColumnDefinition c1 = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            ColumnDefinition c2 = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            bar.ColumnDefinitions.Add(c1);
            bar.ColumnDefinitions.Add(c2);
            Border track = new Border { Background = BrH("#EEF1F6"), BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            // The fill border has no column set, so it sits in column 0 and its width follows c1.
            bar.Children.Add(new Border { Background = BrH("#1D5BD8"), CornerRadius = new CornerRadius(5) });
            body.Children.Add(bar);
            TextBlock note = new TextBlock { Foreground = BrH(RcMut), FontSize = 12, TextWrapping = TextWrapping.Wrap };
            body.Children.Add(note);
            body.Children.Add(RcNote("Windows ne donne pas de pourcentage pour la plupart de ces étapes : l’état réel est relu à chaque fois. Le contrôle Windows (aperçu) peut durer longtemps sur un grand volume.", true));

            // The closure captures the dots, tags and bar columns built above, so it only works
            // for this built view until the page is rebuilt.
            _rpTick = () =>
            {
                int count = _rpStepNames.Count;
                for (int i = 0; i < count; i++)
                {
                    // Steps before the index are green with a check mark, the current step is
                    // blue, and later steps are grey.
                    bool done = i < _rpStepIdx;
                    bool current = i == _rpStepIdx;
                    dots[i].Background = BrH(done ? "#1E8E3E" : current ? "#1D5BD8" : "#C9D3E2");
                    ((TextBlock)dots[i].Child).Text = done ? "✓" : (i + 1).ToString();
                    tags[i].Text = done ? "fait" : current ? "en cours" : "";
                }
                // Example with 4 steps and index 2: the counter shows "3 / 4", frac is 0.5 and
                // both columns get weight 50.0001. The counter is capped at count.
                big.Text = Math.Min(_rpStepIdx + 1, count) + " / " + count;
                double frac = count == 0 ? 0 : Math.Min(1.0, (double)_rpStepIdx / count);
                c1.Width = new GridLength(frac * 100 + 0.0001, GridUnitType.Star);
                c2.Width = new GridLength((1 - frac) * 100 + 0.0001, GridUnitType.Star);
                note.Text = _rpStepNote;
            };
            // Called once here so the view is correct before the first progress post.
            _rpTick();
        }

        /// <summary>
        /// Runs on the UI thread through DgPost.
        /// </summary>
        private static void RpFinished(RepairSummary sum, string fatal)
        {
            // Releases the busy flags and sleep prevention before saving, so a report failure
            // cannot leave the app busy.
            _rpRunning = false;
            _rpState = 6;
            NativeMethods.PreventSleep(false);
            _busyDisks.Clear();
            _isBusy = false;
            try
            {
                sum.Ended = DateTime.Now;
                // A fatal error is added as a failed result item, so it appears in the report and
                // the result list.
                if (fatal != null)
                    sum.Results.Add(new RepairItemResult { Title = "Erreur inattendue", Text = fatal, Ok = false });
                RpSaveReport();
            }
            catch (Exception ex)
            {
                // A save failure is shown as a note on the result page.
                _rpError = "Le rapport n'a pas pu être enregistré : " + ex.Message;
            }
            // Disk state changed (offline, then online), so the disk list is refreshed.
            RefreshDisksAsync(null);
            // If the user is already on the repair view, the page is rebuilt; otherwise a toast
            // offers a "Voir" action that switches to it.
            if (_diagPanel.Visibility == Visibility.Visible && _dgMode == 2)
            {
                BuildDiagPage();
                return;
            }
            ShowToast(sum.Failed > 0 ? "warning" : "success", "Réparation de la copie terminée", sum.Title, "Voir", () =>
            {
                _dgMode = 2;
                _navDiag.IsChecked = true;
                BuildDiagPage();
            });
        }

        private static void RpSaveReport()
        {
            if (_rpSum == null) return;
            Directory.CreateDirectory(DgReportDir());
            // The file name holds the disk number and the start time down to the minute. A second
            // report for the same disk in the same minute overwrites the first.
            _rpReportPath = Path.Combine(DgReportDir(), "Reparation-Disque" + _rpSum.Disk.Number + "-" + _rpSum.Started.ToString("yyyy-MM-dd-HHmm") + ".html");
            // UTF8Encoding(true) writes a byte-order mark before the HTML.
            File.WriteAllText(_rpReportPath, _rpSum.ToHtml(DgLogoUri()), new UTF8Encoding(true));
        }

        private static void BuildRpResult(StackPanel body, DockPanel foot)
        {
            RepairSummary sum = _rpSum;
            // With no summary, falls back to the choose view.
            if (sum == null)
            {
                _rpState = 1;
                BuildRpChoose(body);
                return;
            }
            body.Children.Add(RcTitle(sum.Undone ? "Réparations annulées" : "Réparation terminée", "Copie " + sum.Disk.Number + " · " + sum.Disk.DisplayName));
            // Banner colours follow the summary level: "ok" is green, "bad" is red, and anything
            // else is neutral.
            string fg = sum.Level == "ok" ? "#145C28" : sum.Level == "bad" ? "#8E1B1B" : "#34415C";
            string bg = sum.Level == "ok" ? "#E7F5EC" : sum.Level == "bad" ? "#FDECEC" : "#EEF1F6";
            string border = sum.Level == "ok" ? "#1E8E3E" : sum.Level == "bad" ? "#C62828" : RcSoft;
            StackPanel banner = new StackPanel();
            banner.Children.Add(new TextBlock { Text = sum.Title, FontWeight = FontWeights.Bold, FontSize = 17, Foreground = BrH(fg), TextWrapping = TextWrapping.Wrap });
            banner.Children.Add(new TextBlock { Text = sum.Detail, Foreground = BrH(fg), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            body.Children.Add(new Border { Background = BrH(bg), BorderBrush = BrH(border), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 12), Child = banner });
            if (sum.Note.Length > 0)
                body.Children.Add(RcNote(sum.Note, false));
            if (_rpError.Length > 0)
                body.Children.Add(RcNote(_rpError, false));

            StackPanel card = new StackPanel();
            body.Children.Add(RcCard(card, new Thickness(0)));
            card.Children.Add(RcSection("Ce qui a été fait"));
            if (sum.Results.Count == 0)
                card.Children.Add(new TextBlock { Text = "Aucune écriture.", Foreground = BrH(RcMut), Margin = new Thickness(14, 2, 14, 12) });
            // Shows one row per write result, marked "Confirmé" or "Échec" from Ok.
            foreach (RepairItemResult item in sum.Results)
            {
                card.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                DockPanel row = new DockPanel { Margin = new Thickness(14, 8, 14, 8) };
                Border chip = DgChip(item.Ok ? "Confirmé" : "Échec", item.Ok ? "ok" : "bad");
                DockPanel.SetDock(chip, Dock.Right);
                row.Children.Add(chip);
                StackPanel texts = new StackPanel();
                texts.Children.Add(new TextBlock { Text = item.Title, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap });
                texts.Children.Add(new TextBlock { Text = item.Time.ToString("HH:mm:ss") + " · " + item.Text, FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
                row.Children.Add(texts);
                card.Children.Add(row);
            }

            foreach (ChkdskRun p in sum.Chkdsk)
            {
                ChkdskRun run = p;
                card.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                StackPanel block = new StackPanel { Margin = new Thickness(14, 8, 14, 8) };
                DockPanel head = new DockPanel();
                // Exit codes 0 and 1 count as OK. Code -2 (no drive letter), or code 3 on a fixing
                // run, counts as failure. Anything else is "À décider".
                bool ok = p.ExitCode == 0 || p.ExitCode == 1;
                bool bad = !ok && (p.ExitCode == -2 || (p.ExitCode == 3 && p.Fix));
                Border chip = DgChip(ok ? "OK" : bad ? "Échec" : "À décider", ok ? "ok" : bad ? "bad" : "warn");
                DockPanel.SetDock(chip, Dock.Right);
                head.Children.Add(chip);
                head.Children.Add(new TextBlock { Text = "Contrôle Windows · " + p.Partition + (p.Fix ? " (correction)" : " (aperçu, sans option de correction)"), FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap });
                block.Children.Add(head);
                block.Children.Add(new TextBlock { Text = p.Meaning, FontSize = 12, Foreground = BrH(RcMut) });
                // Long output keeps only its last 3000 characters, prefixed with "[…]".
                block.Children.Add(new TextBox
                {
                    Text = p.Output.Length > 3000 ? "[…]\n" + p.Output.Substring(p.Output.Length - 3000) : p.Output,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11.5,
                    MaxHeight = 110,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Background = BrH("#F3F6FB"),
                    BorderThickness = new Thickness(0),
                    Margin = new Thickness(0, 6, 0, 0)
                });
                // Offers a fix only for preview runs with code 2 or 3, and only while the repairs
                // have not been undone. It is disabled while another operation is busy.
                if ((p.ExitCode == 2 || p.ExitCode == 3) && !p.Fix && !sum.Undone)
                {
                    Button fix = RcButton("Corriger cette partition avec chkdsk…", false);
                    fix.HorizontalAlignment = HorizontalAlignment.Left;
                    fix.Margin = new Thickness(0, 8, 0, 0);
                    fix.IsEnabled = !_isBusy;
                    // The handler uses the local run, so each button fixes its own partition.
                    fix.Click += (s, e) => RpRunChkdskFix(run);
                    block.Children.Add(fix);
                }
                card.Children.Add(block);
            }

            body.Children.Add(RcNote("Travaillez sur la copie, jamais sur le disque abîmé. « Annuler les réparations » remet les secteurs d’origine qui ont été écrits. Le contrôle Windows avec correction (chkdsk /f) n’est PAS couvert par cette annulation.", true));

            Button finish = RcButton("Terminer", false);
            // Clears the repair state and returns to the choose view.
            finish.Click += (s, e) =>
            {
                _rpState = 1;
                _rpRep = null;
                _rpSum = null;
                _rpDisk = null;
                _rpError = "";
                BuildDiagPage();
            };
            DgFootButton(foot, finish, true);

            // The report button appears only when a report path was set.
            if (_rpReportPath.Length > 0)
            {
                Button open = RcButton("Ouvrir le rapport", false);
                open.Click += (s, e) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(_rpReportPath) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        // Only launch errors of these three kinds become an error toast; others
                        // propagate.
                        if (!(ex is System.ComponentModel.Win32Exception) && !(ex is InvalidOperationException) && !(ex is IOException)) throw;
                        ShowToast("error", "Rapport non ouvert", ex.Message, null, null);
                    }
                };
                DgFootButton(foot, open, true);
            }

            Button recover = RcButton("Rechercher les fichiers", true);
            recover.Click += (s, e) => RpOpenRecovery();
            DgFootButton(foot, recover, true);

            // Undo is offered only if the repairs were not already undone and the journal file
            // exists and is larger than 64 bytes.
            bool canUndo = !sum.Undone && sum.UndoPath.Length > 0 && File.Exists(sum.UndoPath) && new FileInfo(sum.UndoPath).Length > 64;
            if (canUndo)
            {
                Button undo = RcButton("Annuler les réparations", false);
                undo.IsEnabled = !_isBusy;
                undo.Click += (s, e) => RpUndo();
                DgFootButton(foot, undo, true);
            }
        }
    }
}

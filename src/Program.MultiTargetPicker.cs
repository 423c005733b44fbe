/*
 * Lets the user choose target disks for a multi-disk clone or image deploy session, and runs a
 * single target row to completion. PickTargetDisksAsync refreshes the disk list unless preparation
 * is skipped, then filters it against the session context: the source or image, disks held by
 * other rows, and disks already finished. It shows the remaining disks as clickable cards in a
 * modal window and returns the chosen disks, or null. RunRowAsync links a per-row cancellation
 * source to the session's and builds a shrink plan when the target is smaller than the source. It
 * then awaits the clone or deploy through OpGuard, copies the outcome into the row and sets the
 * row's visual state. Both methods read the shared _allDisks, _goneDisks and c.Rows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Returns null when no disk is usable or the dialog is closed without OK. The multi flag
        /// decides whether clicking a card adds to the selection or replaces it. A non-null
        /// replacing row frees that row's disk for reuse and changes the dialog's wording.
        /// </summary>
        static async Task<List<DiskInfo>> PickTargetDisksAsync(MultiCtx c, MultiRow replacing, bool multi)
        {
            List<DiskInfo> disks = _allDisks;
            if (!_multiSkipPrep)
            {
                // The wait cursor is cleared in finally, so a failing refresh cannot leave it
                // stuck.
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    // The cached _allDisks list is passed as the fallback value for the refresh.
                    disks = await AwaitOrTimeout(Task.Run(() => DiskService.GetDisks()), 20, _allDisks);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
                // A null result from the refresh still falls back to the cached list, so the loop
                // below always has a list to walk.
                if (disks == null) disks = _allDisks;
            }

            var usable = new List<KeyValuePair<DiskInfo, string>>();
            var alreadyDone = new List<KeyValuePair<DiskInfo, string>>();
            foreach (DiskInfo d in disks)
            {
                // Protected disks and disks held by other rows are skipped. The row being replaced
                // does not count as holding its disk.
                if (d.IsProtected || DiskInUse(c, d.Number, replacing)) continue;
                if (c.Deploy)
                {
                    // In deploy mode, a disk must hold at least MinTargetBytes and must match the
                    // image's sector size. An image SectorSize of 0 disables the sector check. For
                    // example, an image recorded with 4096-byte sectors excludes a disk with
                    // 512-byte logical sectors.
                    if (d.Size < (ulong)c.Image.MinTargetBytes || (c.Image.SectorSize > 0 && (int)d.LogicalSectorSize != c.Image.SectorSize)) continue;
                }
                else
                {
                    // In clone mode, the source itself and any disk with a different logical
                    // sector size are excluded.
                    if (d.Number == c.Source.Number) continue;
                    if (d.LogicalSectorSize != c.Source.LogicalSectorSize) continue;
                }

                // A smaller disk stays selectable in clone mode and only gets a warning note. The
                // size difference is handled by the shrink plan in RunRowAsync.
                string note = !c.Deploy && d.Size < c.Source.Size ? SmallerDiskNote(c.Source, d) : "";
                string serial = d.SerialNumber == null ? "" : d.SerialNumber.Trim();
                bool sameSerial = false;
                foreach (MultiRow row in c.Rows)
                {
                    // Only successful rows on the same disk number are compared, and the row being
                    // replaced is ignored.
                    if (row == replacing || !row.Success || row.Disk.Number != d.Number) continue;
                    string rowSerial = row.Disk.SerialNumber == null ? "" : row.Disk.SerialNumber.Trim();
                    // A matching non-empty trimmed serial marks the disk as already cloned. A
                    // different or empty serial only appends a warning. For example, two disks
                    // that both report an empty serial still get the warning instead of being
                    // blocked.
                    if (serial.Length > 0 && serial == rowSerial)
                        sameSerial = true;
                    else
                        note = note + (note.Length > 0 ? "  " : "") + "Même numéro qu'un disque déjà terminé : assurez-vous que c'est bien un NOUVEAU disque.";
                }

                if (sameSerial)
                    alreadyDone.Add(new KeyValuePair<DiskInfo, string>(d, "Déjà cloné dans cette session (même numéro de série) : retirez-le."));
                else
                    usable.Add(new KeyValuePair<DiskInfo, string>(d, note));
            }

            // The warning dialog also appears when the only matching disks are already cloned
            // ones.
            if (usable.Count == 0)
            {
                ShowResultDialog("warning", "Aucun disque disponible", "Branchez le ou les disques à copier (au moins aussi grands que " + (c.Deploy ? "l'image" : "la source") + "), attendez qu'ils apparaissent, puis cliquez de nouveau.");
                return null;
            }

            StackPanel body, buttons;
            var dlg = MakeToolWindow(replacing != null ? "Choisir le disque de remplacement" : "Ajouter des disques", 640, 600, out body, out buttons);
            Brush textPrimary = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");
            body.Children.Add(Tb(replacing != null
                    ? "Disque à utiliser à la place de « Disque " + replacing.Disk.Number + " ». Les autres disques continuent sans interruption."
                    : "Cochez les disques à ajouter. Ils démarrent tout de suite et sont indépendants de ceux déjà en cours.",
                12.5, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 12)));

            var selected = new List<DiskInfo>();
            var cards = new List<KeyValuePair<Border, DiskInfo>>();
            Button ok = MakeFlatButton("Continuer", Color.FromRgb(196, 30, 58), Colors.White);
            bool accepted = false;
            // Enables OK only while something is selected and repaints each card's border to show
            // the selection. It runs after every card click and once before the dialog opens.
            Action update = () =>
            {
                ok.IsEnabled = selected.Count > 0;
                foreach (var card in cards)
                    card.Key.BorderBrush = selected.Contains(card.Value) ? BrH(AccentHex) : BrH("#E1E7F0");
            };

            foreach (var entry in usable)
            {
                DiskInfo disk = entry.Key;
                var card = new Border
                {
                    BorderBrush = BrH("#E1E7F0"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 11, 14, 11),
                    Margin = new Thickness(0, 0, 0, 8),
                    Background = Brushes.White,
                    Cursor = Cursors.Hand
                };
                var content = new StackPanel();
                content.Children.Add(Tb("Disque " + disk.Number + " — " + disk.DisplayName, 13.5, FontWeights.SemiBold, textPrimary, new Thickness(0)));
                content.Children.Add(Tb(DiskSubtitle(disk), 11.5, FontWeights.Normal, textSecondary, new Thickness(0, 2, 0, 0)));
                if (entry.Value.Length > 0)
                    content.Children.Add(Tb("⚠ " + entry.Value, 11.5, FontWeights.SemiBold, BrH("#9A5B00"), new Thickness(0, 5, 0, 0)));
                card.Child = content;
                card.MouseLeftButtonUp += (s, e) =>
                {
                    if (selected.Contains(disk))
                        selected.Remove(disk);
                    else
                    {
                        // In single mode, picking another card replaces the previous choice.
                        // Clicking a selected card deselects it in either mode.
                        if (!multi) selected.Clear();
                        selected.Add(disk);
                    }
                    update();
                };
                cards.Add(new KeyValuePair<Border, DiskInfo>(card, disk));
                body.Children.Add(card);
            }

            // Already-cloned disks are shown dimmed, with no click handler, so they cannot be
            // selected.
            foreach (var entry in alreadyDone)
            {
                var card = new Border
                {
                    BorderBrush = BrH("#E1E7F0"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 11, 14, 11),
                    Margin = new Thickness(0, 0, 0, 8),
                    Background = Brushes.White,
                    Opacity = 0.62
                };
                var content = new StackPanel();
                content.Children.Add(Tb("Disque " + entry.Key.Number + " — " + entry.Key.DisplayName, 13.5, FontWeights.SemiBold, textPrimary, new Thickness(0)));
                content.Children.Add(Tb(entry.Value, 11.5, FontWeights.SemiBold, BrH("#1E8E3E"), new Thickness(0, 4, 0, 0)));
                card.Child = content;
                body.Children.Add(card);
            }

            Button cancel = MakeFlatButton("Annuler", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            cancel.Margin = new Thickness(0, 0, 10, 0);
            accepted = false;
            cancel.Click += (s, e) => dlg.Close();
            ok.Click += (s, e) =>
            {
                // This guard only matters if OK is somehow clicked while disabled.
                if (selected.Count == 0) return;
                accepted = true;
                dlg.Close();
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);
            update();
            dlg.ShowDialog();
            // ShowDialog blocks until the window closes. Only the OK handler sets accepted, so
            // closing through Cancel or the window frame returns null.
            return accepted ? selected : null;
        }

        /// <summary>
        /// Runs one target row. Any exception becomes a failed row, and the row is always marked
        /// Done with a final visual state.
        /// </summary>
        static async Task RunRowAsync(MultiCtx c, MultiRow row)
        {
            try
            {
                // The linked source lets the session cancel every row, while a single row can
                // still be cancelled without touching the others.
                row.Cts = CancellationTokenSource.CreateLinkedTokenSource(c.Cts.Token);
                uint diskNumber = row.Disk.Number;
                // In deploy mode there is no source. The lost check below never consults
                // sourceNumber then, because it tests !deployMode first.
                uint sourceNumber = c.Source == null ? uint.MaxValue : c.Source.Number;
                bool deployMode = c.Deploy;
                CloneProgressState st = row.State;
                // A vanished target counts as lost at once in deploy mode, but only when the copy
                // state cannot wait in clone mode. A vanished source always counts as lost while
                // cloning.
                Func<bool> lost = () => (_goneDisks.Contains(diskNumber) && (deployMode || !st.CanWait)) || (!deployMode && _goneDisks.Contains(sourceNumber));
                // Reports -1 outside the copy phase or while waiting, and bytes copied otherwise.
                Func<long> progress = () => st.Phase == "copy" && !st.Waiting ? st.BytesCopied : -1L;
                // Excludes disk loss, so a pulled disk is reported as a disconnection rather than
                // a user cancel.
                Func<bool> userCancel = () => c.Cts != null && c.Cts.IsCancellationRequested && !lost();
                Func<bool> stop = () => lost() || userCancel();
                CancellationTokenSource myCts = row.Cts;
                Action abort = () =>
                {
                    // Any exception from Cancel is ignored, so aborting never throws.
                    try { myCts.Cancel(); } catch { }
                };

                ShrinkPlan plan = null;
                // A shrink plan is built only when cloning to a smaller disk with a shrink base
                // available. A plan error fails the row before any data is written.
                if (!c.Deploy && c.ShrinkBase != null && row.Disk.Size < c.Source.Size)
                {
                    plan = ShrinkClone.ForTarget(c.ShrinkBase, (long)row.Disk.Size);
                    if (plan.Error.Length > 0)
                    {
                        row.Success = false;
                        row.Error = plan.Error;
                        row.Done = true;
                        SetRowState(row, "fail", "Échec");
                        return;
                    }
                }

                if (!c.Deploy)
                {
                    // If OpGuard gives up, the fallback builds a failed result carrying its
                    // reason. Cancelled is set from whether the user cancelled at that moment.
                    CloneResult res = await OpGuard.Await<CloneResult>(
                        CloneEngine.CloneAsync(c.Source, row.Disk, c.Smart, st, myCts.Token, plan),
                        stop, progress, abort, 6, 120,
                        why => new CloneResult { Success = false, Cancelled = userCancel(), ErrorMessage = why });
                    row.Success = res.Success;
                    row.Cancelled = res.Cancelled;
                    row.Error = res.ErrorMessage;
                    row.Seconds = res.ElapsedSeconds;
                    row.AvgMBs = res.AverageMBs;
                    row.Verified = res.Verified;
                    row.Identity = res.Identity;
                }
                else
                {
                    ImageResult res = await OpGuard.Await<ImageResult>(
                        ImageEngine.DeployAsync(c.ImagePath, row.Disk, st, myCts.Token),
                        stop, progress, abort, 6, 120,
                        why => new ImageResult { Success = false, Cancelled = userCancel(), ErrorMessage = why });
                    row.Success = res.Success;
                    row.Cancelled = res.Cancelled;
                    row.Error = res.ErrorMessage;
                    row.Seconds = res.ElapsedSeconds;
                    row.AvgMBs = res.AverageMBs;
                    row.Verified = res.Verified;
                    row.Identity = res.Identity;
                }

                // A failure while a disk is lost is never shown as a cancel. An empty error or one
                // mentioning cancellation is replaced by the disconnection message.
                if (!row.Success && lost())
                {
                    row.Cancelled = false;
                    if (string.IsNullOrEmpty(row.Error) || row.Error.IndexOf("annul", StringComparison.OrdinalIgnoreCase) >= 0)
                        row.Error = "Le disque a été débranché ou ne répond plus.";
                }
            }
            catch (Exception ex)
            {
                // Cancelled keeps whatever value it had before the exception.
                row.Success = false;
                row.Error = ex.Message;
            }

            row.Done = true;
            if (row.Success)
            {
                // On success, the row shows the finalising state with its bar set to 1 rather than
                // a finished state.
                SetRowState(row, "run", "Finalisation");
                row.Bar.Value = 1;
            }
            else
            {
                SetRowState(row, row.Cancelled ? "warn" : "fail", row.Cancelled ? "Annulé" : "Échec");
            }
        }
    }
}

/*
 * Runs one copy per target disk in parallel from the multi-disk window, then finalizes each disk
 * once its copy succeeds. ShowMultiTargetDialog refreshes the disk list before opening the window,
 * unless a preview directory is set or preparation is skipped. StartMultiRow marks a row's disk as
 * busy and drives RunMultiRowFull, which waits for an optional copy slot, runs the copy and, on
 * success, calls FinalizeMultiRow. The number of simultaneous copies is limited by c.CopySlots
 * when that semaphore exists, while c.Gate lets only one finalization run at a time. The rows
 * share _busyDisks, _acts and _goneDisks with the rest of the program.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // ===== COPIE MULTIPLE — UNE COPIE PAR DISQUE, TOUTES EN PARALLÈLE =====
        // Fenêtre optionnelle : on prépare plusieurs disques cibles et on regarde l'avancement
        // de chacun sur sa propre barre.

        public static async void ShowMultiTargetDialog(bool deploy)
        {
            // Blocks re-entry while the first call is still awaiting the disk list; the finally
            // block clears the flag on every path.
            if (_multiOpening) return;
            _multiOpening = true;
            try
            {
                if (_isBusy) { ShowResultDialog("warning", "Opération en cours", "Attendez la fin de l'opération en cours."); return; }
                if (_multiPreviewDir == null && !_multiSkipPrep)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    List<DiskInfo> disks = null;
                    try
                    {
                        // Disk enumeration runs off the UI thread with a 15-second limit. A null
                        // result leaves _allDisks and the monitor unchanged.
                        disks = await AwaitOrTimeout<List<DiskInfo>>(Task.Run(delegate { return DiskService.GetDisks(); }), 15, null);
                    }
                    finally { Mouse.OverrideCursor = null; }
                    if (disks != null) { _allDisks = disks; if (_monitor != null) _monitor.SetKnown(disks); }
                }
                ShowMultiTargetDialogCore(deploy);
            }
            catch (Exception ex)
            {
                // The inner finally has already reset the cursor for enumeration errors; this
                // reset covers errors raised later, such as from ShowMultiTargetDialogCore.
                Mouse.OverrideCursor = null;
                // Toute erreur d'init est tracée et le bouton est rendu.
                try
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "multi-diagnostic.txt"), DateTime.Now.ToString("s") + "  ERREUR à l'ouverture : " + ex + "\r\n");
                }
                catch { }
                // Each report write has its own try, so a failed write still lets the error dialog
                // appear. Without a preview directory, the file goes to the temp folder.
                try { File.WriteAllText(Path.Combine(_multiPreviewDir ?? Path.GetTempPath(), "preview_multi_erreur.txt"), ex.ToString()); } catch { }
                try { ShowResultDialog("error", "Fenêtre impossible à ouvrir", "La fenêtre « plusieurs disques » n'a pas pu s'ouvrir : " + ex.Message + "\n\nUn rapport a été enregistré dans « multi-diagnostic.txt » à côté du programme."); } catch { }
            }
            finally { _multiOpening = false; }
        }

        /// <summary>
        /// Because this is async void, no caller can observe an exception, so every failure is
        /// caught here and turned into a row failure. The disk stays in _busyDisks for the whole
        /// copy and finalization.
        /// </summary>
        private static async void StartMultiRow(MultiCtx c, MultiRow r)
        {
            _busyDisks.Add(r.Disk.Number);
            r.Busy = true;
            r.Act = ActBegin(c.Deploy ? "Déploiement" : "Clonage", r.Disk, r.State, c.TotalBytes, false);
            try
            {
                await RunMultiRowFull(c, r);
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Error = ex.Message;
                ShowRowFailure(c, r);
            }
            // Busy markers are cleared whether the row succeeded or failed; CloseSessionIfIdle
            // then decides whether the session can end.
            r.Busy = false;
            _busyDisks.Remove(r.Disk.Number);
            if (r.Success)
            {
                try { PlayCompletionSound(); } catch { }
            }
            CloseSessionIfIdle(c);
        }

        // Copie puis finalisation d'une ligne ; une place libre est attendue si le nombre de copies simultanées est limité.
        private static async Task RunMultiRowFull(MultiCtx c, MultiRow r)
        {
            // The slot is released only if WaitAsync actually returned. A cancellation during the
            // wait throws before this flag is set, so the semaphore count is never raised above
            // its limit.
            bool slotTaken = false;
            try
            {
                try
                {
                    if (c.CopySlots != null)
                    {
                        // When no slot is free, the row is shown as queued. Its position is the
                        // number of other queued activities plus one: with two already queued, it
                        // shows 3.
                        if (c.CopySlots.CurrentCount == 0)
                        {
                            SetRowState(r, "idle", "En attente");
                            r.Detail.Text = "En attente d'une place (les autres copies sont en cours)…";
                            if (r.Act != null)
                            {
                                r.Act.State = ActState.Queued;
                                r.Act.QueuePos = _acts.Count(delegate(ActivityItem x) { return x.State == ActState.Queued && x != r.Act; }) + 1;
                                ActRender();
                            }
                        }
                        // The session token makes a cancel end the wait with
                        // OperationCanceledException, which is recorded below as a cancelled row.
                        await c.CopySlots.WaitAsync(c.Cts.Token);
                        slotTaken = true;
                        ActStart(r.Act, r.State);
                        r.Detail.Text = r.Disk.SizeFormatted + "  ·  " + r.Disk.BusTypeName;
                    }
                    await RunRowAsync(c, r);
                }
                catch (OperationCanceledException)
                {
                    r.Success = false;
                    r.Cancelled = true;
                    r.Done = true;
                }
                catch (Exception ex)
                {
                    r.Success = false;
                    r.Error = ex.Message;
                    r.Done = true;
                }
            }
            finally
            {
                // The slot is freed before finalization, so the next queued copy can start while
                // this disk waits for the Gate.
                if (slotTaken) c.CopySlots.Release();
            }
            // Any row not marked successful skips finalization and shows its failure, whether it
            // was cancelled, threw, or was left unsuccessful by RunRowAsync.
            if (!r.Success)
            {
                ShowRowFailure(c, r);
                return;
            }
            try
            {
                await FinalizeMultiRow(c, r);
            }
            catch (Exception ex)
            {
                // Catches errors that escape FinalizeMultiRow, such as those from the UI updates
                // made before the Gate is taken. The copy itself is complete, so the row is marked
                // for checking rather than failed.
                r.Outcome = "Copie terminée, finalisation interrompue : " + ex.Message;
                SetRowState(r, "warn", "Terminé, à vérifier");
                r.Handled = true;
                ActFinish(r.Act, ActState.Done, "Copie terminée — finalisation à vérifier");
            }
        }

        // Finalisation : réparation du démarrage, remise en ligne, puis (option) toute la capacité du disque.
        private static async Task FinalizeMultiRow(MultiCtx c, MultiRow r)
        {
            // Finalization is shown as the last stage: step 3 of 3 for a deployment, step 4 of 4
            // for a clone.
            SetRowState(r, "run", "Finalisation · étape " + (c.Deploy ? 3 : 4) + "/" + (c.Deploy ? 3 : 4));
            // The progress fractions below use this count: two steps, or three when the partition
            // is also enlarged.
            int steps = _settings.AutoMaximizeWindows ? 3 : 2;
            r.Bar.Value = 0;
            r.Pct.Text = "0 sur " + steps;
            r.Speed.Text = "";
            r.Eta.Text = "";
            r.Detail.Foreground = (Brush)_window.FindResource("TextSecondary");
            // CurrentCount is read only to choose the message; WaitAsync below is what serializes
            // finalizations.
            r.Detail.Text = c.Gate.CurrentCount == 0 ? "Copie terminée — en attente de son tour pour la finalisation..." : "Copie terminée — finalisation...";
            await c.Gate.WaitAsync();
            try
            {
                SetRowState(r, "run", "Démarrage");
                r.Bar.Value = 0;
                r.Pct.Text = "1 sur " + steps;
                r.Detail.Text = "Réparation du démarrage...";
                ActNote(r.Act, "Finalisation : réparation du démarrage…");
                uint n = r.Disk.Number;
                DiskInfo disk = r.Disk;
                IdentityResult ident = r.Identity;
                bool deploy = c.Deploy;
                UnattendSettings ua = c.Unattend;
                // A disk already reported as unplugged aborts before any write. The catch below
                // turns this into a "to check" row.
                if (_goneDisks.Contains(n))
                    throw new InvalidOperationException("Disque " + n + " débranché : rien n'a été modifié.");
                if (!_multiSkipPrep)
                {
                    // Re-reads the disks to confirm the same physical disk still carries number n.
                    // If enumeration times out (null), the check is skipped and finalization
                    // proceeds.
                    List<DiskInfo> now = await AwaitOrTimeout<List<DiskInfo>>(Task.Run(delegate { return DiskService.GetDisks(); }), 20, null);
                    DiskInfo current = null;
                    if (now != null)
                    {
                        foreach (DiskInfo x in now) if (x.Number == n) current = x;
                    }
                    if (now != null && (current == null || !SameDiskIdentity(current, disk)))
                        throw new InvalidOperationException("Disque " + n + " débranché ou remplacé par un autre : rien n'a été modifié.");
                }
                // The refresh result is ignored; only a wait of up to 30 seconds is applied.
                await AwaitOrTimeout(Task.Run(delegate { NativeMethods.RefreshPartitionTable(n); return true; }), 30, false);
                BootRepairResult repairTimeout = new BootRepairResult();
                repairTimeout.Success = false;
                repairTimeout.Message = "délai dépassé (le disque ne répond plus ?)";
                // On timeout, the prepared failure result is used, so the row ends with a boot
                // warning instead of hanging. Deployments also pass the unattend settings.
                BootRepairResult repair = await AwaitOrTimeout(Task.Run(delegate { return deploy ? BootRepair.Repair(n, true, ua) : BootRepair.Repair(n); }), 600, repairTimeout);
                // The identity note's return value is discarded; the call is only awaited, with a
                // 120-second limit.
                await AwaitOrTimeout(Task.Run(delegate { return IdentityNoteAfterRepair(disk, ident, repair); }), 120, "");

                SetRowState(r, "run", "Remise en ligne");
                r.Bar.Value = 1.0 / steps;
                r.Pct.Text = "2 sur " + steps;
                r.Detail.Text = "Remise en ligne du disque...";
                // An empty string means the disk is back online. On timeout, the message becomes
                // the error and also prevents the capacity step.
                string onlineError = await AwaitOrTimeout(Task.Run(delegate { return FinalizeDestinationOnline(n); }), 180, "délai dépassé (le disque ne répond plus ?)");
                string maxNote = "";
                if (_settings.AutoMaximizeWindows && onlineError.Length == 0)
                {
                    SetRowState(r, "run", "Capacité");
                    // Fixed thirds are used here because this branch only runs when steps is 3.
                    r.Bar.Value = 2.0 / 3.0;
                    r.Pct.Text = "3 sur 3";
                    r.Detail.Text = "Utilisation de toute la capacité du disque...";
                    ActNote(r.Act, "Finalisation : agrandissement de la partition…");
                    MaximizeResult maxTimeout = new MaximizeResult();
                    maxTimeout.Success = false;
                    maxTimeout.Message = "délai dépassé";
                    MaximizeResult max = await AwaitOrTimeout(Task.Run(delegate
                    {
                        return DiskMaximizer.Run(disk, null, true, -1L, _settings.AutoMergeRecovery, delegate(string ph, double fr)
                        {
                            _window.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                // The callback runs on a worker thread, so updates go through the
                                // dispatcher. The fraction is clamped to the range 0 to 1 and
                                // mapped into the last third; for example, fr 0.5 gives 2/3 + 1/6
                                // ≈ 0.83.
                                r.Bar.Value = 2.0 / 3.0 + Math.Max(0d, Math.Min(1d, fr)) / 3d;
                                r.Detail.Text = ph;
                            }));
                        });
                    }), 600, maxTimeout);
                    // The leading warning sign is what the success test below uses to detect a
                    // failed enlargement.
                    maxNote = max.Success ? (max.Skipped ? "capacité déjà complète" : "capacité entière utilisée") : "⚠ " + max.Message;
                }
                string bootNote = repair == null ? ""
                    : repair.NotApplicable ? "démarrage : non applicable"
                    : repair.Success ? "démarrage réparé"
                    : "⚠ démarrage : " + repair.Message;
                // Success requires three things: the disk is back online, boot repair is absent,
                // not applicable or successful, and there is no capacity warning. A null repair
                // counts as acceptable.
                bool ok = onlineError.Length == 0 && (repair == null || repair.NotApplicable || repair.Success) && !maxNote.StartsWith("⚠");
                r.Outcome = "Réussi (" + FormatDuration(r.Seconds) + ", " + r.AvgMBs.ToString("0") + " Mo/s" + (r.Verified ? ", vérifié" : "") + ") — " + bootNote
                    + (maxNote.Length > 0 ? " — " + maxNote : "")
                    + (onlineError.Length == 0 ? "" : " — ⚠ pas remis en ligne : " + onlineError);
                SetRowState(r, ok ? "done" : "warn", ok ? "Terminé — vous pouvez le retirer" : "Terminé, à vérifier");
                r.Detail.Text = FormatDuration(r.Seconds) + "  ·  " + r.AvgMBs.ToString("0") + " Mo/s" + (r.Verified ? "  ·  vérifié" : "") + (maxNote.Length > 0 ? "  ·  " + maxNote : "");
                r.Detail.Foreground = (Brush)_window.FindResource("TextSecondary");
                r.Card.BorderBrush = BrH(ok ? "#BFE3CB" : "#F0D9A6");
                r.Bar.Value = 1;
                r.Pct.Text = "100 %";
                r.Speed.Text = "";
                r.Eta.Text = "";
                // Only deployments are written to the deploy log, together with the boot note;
                // clones are not logged here.
                if (c.Deploy)
                    DeployLog.Append(Path.GetFileName(c.ImagePath), "Disque " + disk.Number + " - " + disk.DisplayName, disk.SizeFormatted, r.Seconds, r.AvgMBs, true, r.Verified, bootNote, "");
            }
            catch (Exception ex)
            {
                r.Outcome = "Copie terminée, finalisation interrompue : " + ex.Message;
                SetRowState(r, "warn", "Terminé, à vérifier");
                r.Detail.Text = "Finalisation interrompue : " + ex.Message;
            }
            finally
            {
                // Releasing in finally ensures that a failed finalization never blocks the disks
                // waiting behind it.
                c.Gate.Release();
            }
            // Reached after both complete and interrupted finalizations; either way, the activity
            // is closed as done.
            r.Handled = true;
            ActFinish(r.Act, ActState.Done, ActDoneDetail(r.AvgMBs, r.Verified));
        }
    }
}

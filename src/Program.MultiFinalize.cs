/*
 * Ends a multi-disk clone run: it stops the progress timer, refreshes each row one last time and,
 * if the source's Windows partition had been shrunk, restores its size on a background task.
 * Global busy and sleep state is always released in the finally block, so the next run can start
 * even if restoring fails. It then shows the final counts and status, with a warning dialog when
 * the restore fails, and rescans the disks.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Because the method is async void, callers cannot await it, and any exception that
        /// escapes is not seen by them, so most steps catch their own errors.
        /// </summary>
        static async void FinalizeMultiClone(MultiCtx c)
        {
            if (c.Ending) return;
            c.Ending = true;
            string shrinkNote = "";
            try
            {
                try
                {
                    // Stops the timer first so the last row refresh below is not overwritten by a
                    // later tick.
                    if (c.Timer != null) c.Timer.Stop();
                    try
                    {
                        foreach (MultiRow r in c.Rows)
                        {
                            RefreshRowUi(c, r);
                        }
                    }
                    catch {}
                    if (c.ShrinkBase != null && c.ShrinkBase.Applied)
                    {
                        ShrinkPlan bp = c.ShrinkBase; string rErr = "";
                        if (c.OverallText != null) c.OverallText.Text = "Rétablissement de la taille d'origine de la partition Windows de la source...";
                        try
                        {
                            // An empty result string means the restore succeeded; a timeout or
                            // exception becomes the error text shown to the user.
                            rErr = await AwaitOrTimeout(Task.Run(() => ShrinkClone.RestoreSource(bp)),
                                900, "délai dépassé (Windows ne répond plus)");
                        }
                        catch (Exception ex) { rErr = ex.Message; }
                        shrinkNote = rErr.Length == 0
                            ? "  La partition Windows de la source a été remise à sa taille d'origine (" + PartitionInfo.FormatBytes((ulong)bp.OldWinBytes) + ")."
                            : "  ⚠ La partition Windows de la source n'a pas pu être remise à sa taille d'origine (" + rErr + ") : agrandissez-la avec le Gestionnaire de disques (clic droit sur la partition > Étendre le volume).";
                        // The plan is kept in the context only if restoring failed.
                        if (rErr.Length == 0) c.ShrinkBase = null;
                    }
                    else c.ShrinkBase = null;
                }
                catch (Exception ex)
                {
                    // The warning prefix makes the dialog below appear.
                    shrinkNote = "  ⚠ Fin de série : " + ex.Message;
                }
            }
            finally
            {
                try { NativeMethods.PreventSleep(false); } catch { }
                _busyDisks.Clear();
                ResetLossTracking();
                _isBusy = false;
                c.Running = false;
                c.Ending = false;
                try { c.CancelBtn.Visibility = Visibility.Collapsed; } catch { }
                try { c.CloseBtn.IsEnabled = true; } catch { }
            }
            try
            {
                if (c.Clock != null && c.ElapsedText != null)
                    c.ElapsedText.Text = c.Clock.Elapsed.ToString("hh\\:mm\\:ss");
                int ok = 0, fail = 0;
                // Any row that did not succeed, including cancelled ones, counts as a failure;
                // three successes out of four rows shows "3/4".
                foreach (MultiRow r in c.Rows) { if (r.Success) ok++; else fail++; }
                if (c.CountNumber != null) c.CountNumber.Text = ok + "/" + c.Rows.Count;
                if (c.CountLabel != null) c.CountLabel.Text = "terminés avec succès";
                if (c.OverallBar != null) c.OverallBar.Value = 0;
                if (c.OverallText != null)
                    c.OverallText.Text = (fail == 0 ? "Prêt — débranchez les disques terminés, branchez les suivants puis « Ajouter des disques »." : (ok + " réussi(s), " + fail + " en échec ou annulé(s) — ajoutez ou remplacez des disques quand vous voulez.")) + shrinkNote;
                // Partition de la source jamais remise en place d'origine : signaler fort.
                if (shrinkNote.StartsWith("  ⚠"))
                    ShowResultDialog("warning", "Partition de la source à vérifier", shrinkNote.Trim());
            }
            catch {}
            // Rescans the disks after the run's disk reservations have been cleared.
            RefreshDisksAsync(null);
        }
    }
}

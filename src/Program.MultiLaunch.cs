/*
 * Starts target disks for a multi-disk session, either a freshly chosen list or a one-disk retry
 * of an ended card. Both paths use the same guard on Starting and filter the disks through
 * PrepareMultiTargetsAsync. They recheck _isBusy after awaiting, poll while Ending is set, and
 * clear Starting in a finally that calls CloseSessionIfIdle. The first path passes the whole list
 * to LaunchNewDisks. The retry path reuses the existing row, resetting its state and card before
 * calling StartMultiRow.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // ----------------------------------------------------------------------
        // Multi-disk — launch the chosen target disks.
        // ----------------------------------------------------------------------
        private static async void RunMultiSession(MultiCtx c, List<DiskInfo> chosen)
        {
            // These first checks run before the try block, so their early returns leave Starting
            // untouched and skip CloseSessionIfIdle.
            if (c.Starting) { return; }
            if (!c.Running && _isBusy)
            {
                ShowResultDialog("warning", "Opération en cours", "Attendez la fin de l'opération en cours.");
                return;
            }
            c.Starting = true;
            try
            {
                List<DiskInfo> picked = await PrepareMultiTargetsAsync(c, chosen);
                if (picked == null || picked.Count == 0) return;
                if (!c.Running && _isBusy)
                {
                    ShowResultDialog("warning", "Opération en cours", "Une autre opération vient de démarrer : rien n'a été lancé.");
                    return;
                }
                while (c.Ending)
                    await Task.Delay(300);
                // The label changes only here, just before launch, after every check has passed.
                c.CountLabel.Text = "disque en cours";
                LaunchNewDisks(c, picked);
            }
            catch (Exception ex)
            {
                try { ShowResultDialog("error", "Démarrage impossible", ex.Message); } catch { }
            }
            finally { c.Starting = false; CloseSessionIfIdle(c); }
        }

        /// <summary>Explicit one-disk retry for an ended card. Always replaces
        /// the ended card in place.</summary>
        private static async void RetryFailedRow(MultiCtx c, MultiRow row)
        {
            // A retry needs a row that is Handled, not Busy and not Success; any other card
            // returns silently without a dialog.
            if (c.Starting || row.Busy || !row.Handled || row.Success) return;
            c.Starting = true;
            try
            {
                if (c.Ending)
                {
                    ShowResultDialog("warning", "Fin de série en cours", "La partition Windows de la source est en cours de remise à sa taille d'origine : patientez quelques instants, puis relancez ce disque.");
                    return;
                }
                if (!c.Running && _isBusy)
                {
                    ShowResultDialog("warning", "Opération en cours", "Attendez la fin de l'opération en cours.");
                    return;
                }
                if (c.Running && c.Cts != null && c.Cts.IsCancellationRequested)
                {
                    ShowResultDialog("warning", "Annulation en cours", "Attendez la fin de l'annulation, puis relancez ce disque.");
                    return;
                }
                if (!c.Deploy && _goneDisks.Contains(c.Source.Number))
                {
                    ShowResultDialog("error", "Source indisponible", "Le disque source ne répond plus : rebranchez-le puis rouvrez cette fenêtre.");
                    return;
                }
                // The picker gets the row and false here; an empty or null pick ends the retry
                // quietly.
                List<DiskInfo> chosen = await PickTargetDisksAsync(c, row, false);
                if (chosen == null || chosen.Count == 0) return;

                List<DiskInfo> picked = await PrepareMultiTargetsAsync(c, chosen);
                if (picked == null || picked.Count == 0) return;
                if (!c.Running && _isBusy)
                {
                    ShowResultDialog("warning", "Opération en cours", "Une autre opération vient de démarrer.");
                    return;
                }
                // Only the first prepared disk is used, because one card holds one disk.
                DiskInfo pd = picked[0];
                while (c.Ending)
                    await Task.Delay(300);
                // A retry on an idle session first opens one through BeginMultiSession before the
                // row restarts.
                if (!c.Running) { BeginMultiSession(c); }

                // The chosen disk leaves _goneDisks so it counts as present again for this
                // attempt.
                _goneDisks.Remove(pd.Number);      // back online
                row.Disk = pd;
                InitRowState(c, row);
                // Every result field is cleared, including Handled and the row's Cts, so nothing
                // from the failed attempt carries into the new one.
                row.Done = false; row.Success = false; row.Cancelled = false; row.Verified = false; row.Error = ""; row.Outcome = ""; row.Identity = null;
                row.Seconds = 0; row.AvgMBs = 0; row.Handled = false; row.Cts = null;
                // The old activity entry is removed, and the card's text, colours, progress and
                // retry button are reset to the idle look before StartMultiRow runs.
                ActRemoveItem(row.Act);
                row.NameText.Text = "Disque " + pd.Number + " — " + pd.DisplayName;
                row.Detail.Text = pd.SizeFormatted + "  ·  " + pd.BusTypeName;
                row.Detail.ToolTip = null; row.Detail.Foreground = (Brush)_window.FindResource("TextSecondary");
                row.Card.BorderBrush = BrH("#E1E7F0");
                row.Bar.Value = 0; row.Pct.Text = "0 %"; row.Speed.Text = ""; row.Eta.Text = "";
                row.RetryBtn.Visibility = Visibility.Collapsed;
                SetRowState(row, "idle", "En attente");
                ShowRunMode(c);
                StartMultiRow(c, row);
            }
            catch (Exception ex)
            {
                try { ShowResultDialog("error", "Relance impossible", ex.Message); } catch { }
            }
            finally { c.Starting = false; CloseSessionIfIdle(c); }
        }
    }
}

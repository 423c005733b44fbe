/*
 * Runs three UI actions of the disk tool: making a disk that has no partition table visible in
 * Windows, erasing a disk (quick or full zero-fill), and refilling the capture-partition list. The
 * two disk actions share the `_isBusy` flag and the `_busyDisks` set, which mark the running
 * operation and its disk, and both end by re-enabling the erase UI and refreshing the target list.
 * Erasing follows a fixed order: take the disk offline (45 s limit), run the wipe while a timer
 * polls progress, then bring the disk back online (15 s limit). The capture list uses a counter so
 * that late results are dropped.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Async void handler. It exits silently when an operation is running, no disk is selected,
        /// the licence check fails or the user declines the dialog.
        /// </summary>
        private static async void MakeEraseTargetVisible()
        {
            if (_isBusy)
            {
                return;
            }
            DiskInfo dst = (DiskInfo)_cmbEraseTarget.SelectedItem;
            if (dst == null)
            {
                return;
            }
            if (!EnsureLicensed())
            {
                return;
            }
            string question = string.Concat(new object[]
            {
                "Rendre le disque ",
                dst.Number,
                " - ",
                dst.DisplayName,
                " (",
                dst.SizeFormatted,
                ") visible dans Windows ?\n\nCe disque n'a actuellement aucune table de partitions : Windows ne peut pas le monter. Cette action crée une table GPT, UNE partition occupant tout le disque, la formate en NTFS et lui donne une lettre — pour qu'il apparaisse directement dans l'Explorateur, prêt à l'emploi.\n\nLe disque n'a pas de données à perdre (il est déjà sans table de partitions)."
            });
            if (!ShowConfirmDialog("Rendre le disque visible", question))
            {
                return;
            }
            // The busy state is set only after confirmation, so declining leaves the UI as it was.
            _isBusy = true;
            _busyDisks.Clear();
            _busyDisks.Add(dst.Number);
            SetEraseUiEnabled(false);
            _btnInitDisk.IsEnabled = false;
            _btnInitDisk.Content = "Préparation en cours...";
            // The window has three steps, and the `Step` calls below use indices 0 to 2 in the
            // same order.
            StepsWindow iw = StepsOpen(
                "Disque rendu visible dans Windows",
                string.Concat(new object[] { "Disque ", dst.Number, " · ", dst.DisplayName, " · ", dst.SizeFormatted }),
                new string[] { "Préparation", "Table GPT, partition et formatage NTFS (diskpart)", "Contrôle du résultat" },
                NoWindowsPercentNote);
            iw.Step(0, "Préparation du disque…", -1.0);
            ConvertResult result;
            try
            {
                result = await Task.Run(() =>
                {
                    iw.Step(1, "Windows crée la table, la partition et formate le disque…", -1.0);
                    // The log callback is empty, so diskpart output is dropped; only
                    // `result.Message` reaches the user.
                    ConvertResult a = DiskConvertService.InitializeDisk(dst, "GPT", delegate(string m)
                    {
                    });
                    iw.Step(2, "Contrôle du résultat…", -1.0);
                    return a;
                });
                iw.Finish();
            }
            finally
            {
                // The window is closed whether or not the task throws.
                iw.Close();
            }
            // The UI is restored here only when the task returned normally.
            _isBusy = false;
            _busyDisks.Clear();
            SetEraseUiEnabled(true);
            _btnInitDisk.Content = "Rendre visible dans Windows (GPT, NTFS)";
            // Reloads the target list so that the disk's new layout is shown.
            RefreshEraseCombo();
            if (result.Success)
            {
                ShowResultDialog("success", "Disque visible dans Windows", result.Message);
            }
            else
            {
                ShowResultDialog("error", "Opération impossible", result.Message);
            }
        }

        /// <summary>
        /// Async void handler. Besides the busy, selection and licence checks, it also requires the
        /// confirmation checkbox and the danger dialog before touching the disk.
        /// </summary>
        private static async void StartErase()
        {
            if (_isBusy)
            {
                return;
            }
            DiskInfo dst = (DiskInfo)_cmbEraseTarget.SelectedItem;
            if (dst == null)
            {
                return;
            }
            if (_chkConfirmErase.IsChecked != true)
            {
                return;
            }
            if (!EnsureLicensed())
            {
                return;
            }
            // Only the checked full-wipe radio selects zero-filling; any other state means a quick
            // wipe of the partition tables.
            bool fullWipe = _radioFullWipe.IsChecked == true;
            string mode = fullWipe ? "un effacement complet (remplissage de zéros)" : "un effacement rapide (tables de partitions)";
            string message = "Vous êtes sur le point d'effectuer " + mode + " sur ce disque.";
            if (!ShowDangerConfirmDialog("EFFACÉ", dst, message, "OK — Effacer ce disque", true))
            {
                return;
            }
            // The panel is shown before `_isBusy` is set, so a failure to go offline only has to
            // hide it again.
            _eraseProgressPanel.Visibility = Visibility.Visible;
            _pbErase.Value = 0.0;
            _lblErasePercent.Text = "0 %";
            _lblEraseSpeed.Text = "";
            _lblEraseEta.Text = "";
            _lblEraseStatus.Text = "Préparation du disque (mise hors ligne)...";
            StepsSet(_eraseSteps, 0);
            SubStep(_pbErase, _lblErasePercent, 1, 1);
            _btnEraseCancel.IsEnabled = false;
            uint offNum = dst.Number;
            // Any exception's text becomes the result, so an empty string means the disk went
            // offline.
            string offlineError = await AwaitOrTimeout<string>(Task.Run<string>(() =>
            {
                string result;
                try
                {
                    DiskService.SetOffline(offNum, true);
                    result = "";
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
                return result;
            }), 45, "délai dépassé : le disque ne répond pas");
            // On failure the steps are reset with -1 and the method returns before any busy state
            // or sleep block was set.
            if (offlineError.Length > 0)
            {
                _eraseProgressPanel.Visibility = Visibility.Collapsed;
                StepsSet(_eraseSteps, -1);
                ShowResultDialog("error", "Impossible de préparer le disque", offlineError);
                return;
            }
            _isBusy = true;
            ResetLossTracking();
            _busyDisks.Clear();
            _busyDisks.Add(dst.Number);
            // Blocks system sleep during the wipe; it is released again after the wipe ends.
            NativeMethods.PreventSleep(true);
            SetEraseUiEnabled(false);
            SetActionButtonVisual(_btnErase, true, true, "Effacer le disque", fullWipe ? "Effacement en cours... 0 %" : "Effacement en cours...");
            _eraseProgressPanel.Visibility = Visibility.Visible;
            // Cancel is offered only for the full wipe.
            _btnEraseCancel.IsEnabled = fullWipe;
            _pbErase.Value = 0.0;
            _lblErasePercent.Text = "0 %";
            _lblEraseStatus.Text = "Effacement en cours...";
            _lblEraseSpeed.Text = "";
            _lblEraseEta.Text = "";
            StepsSet(_eraseSteps, 1);
            long totalBytes = (long)dst.Size;
            CloneProgressState state = new CloneProgressState();
            // The activity gets the progress state only for a full wipe, because the quick wipe
            // reports no byte progress.
            ActivityItem activity = ActBegin("Effacement", dst, fullWipe ? state : null, totalBytes, false);
            _cts = new CancellationTokenSource();
            ResetLossTracking();
            DispatcherTimer timer = null;
            CloneResult wipeResult;
            if (fullWipe)
            {
                // Every 300 ms the tick reads the shared `state` written by the wipe and updates
                // the bar and the button label. The percent is rounded by the "0" format, so 42.6
                // shows as "43 %".
                timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(300.0);
                timer.Tick += delegate(object sender, EventArgs e)
                {
                    double num = UpdateProgressUi(state, totalBytes, _pbErase, _lblErasePercent, _lblEraseSpeed, _lblEraseEta);
                    SetActionButtonVisual(_btnErase, true, true, "Effacer le disque", "Effacement en cours... " + num.ToString("0") + " %");
                };
                timer.Start();
                wipeResult = await GuardClone(DiskEraseEngine.FullWipeAsync(dst.Number, totalBytes, state, _cts.Token), state, uint.MaxValue);
                // Stopped as soon as the wipe task completes, so no tick runs after the final UI
                // updates.
                timer.Stop();
            }
            else
            {
                _lblEraseStatus.Text = "Suppression des tables de partitions...";
                wipeResult = await GuardClone(DiskEraseEngine.QuickWipeAsync(dst.Number, totalBytes, _cts.Token), null, uint.MaxValue);
            }
            NativeMethods.PreventSleep(false);
            _busyDisks.Clear();
            if (wipeResult.Success)
            {
                StepsSet(_eraseSteps, 2);
                SubStepDone(_pbErase, _lblErasePercent, 1, 1);
                _lblEraseStatus.Text = "Remise en ligne du disque...";
                _lblEraseSpeed.Text = "";
                _lblEraseEta.Text = "";
            }
            // Bringing the disk back online is tried after every outcome, including failure and
            // cancel. Its errors are ignored, and it is limited to 15 s.
            await RunWithTimeout(() =>
            {
                try
                {
                    DiskService.SetOffline(dst.Number, false);
                }
                catch
                {
                }
            }, 15);
            _isBusy = false;
            _btnEraseCancel.IsEnabled = false;
            // A device loss counts as Failed even when the result also says cancelled; a cancel
            // maps to Cancelled only if the device was not lost.
            ActFinish(
                activity,
                wipeResult.Success ? ActState.Done : _deviceLost ? ActState.Failed : wipeResult.Cancelled ? ActState.Cancelled : ActState.Failed,
                wipeResult.Success ? "Disque effacé" : ActFailDetail(_deviceLost, wipeResult.ErrorMessage));
            // `_endCtxNumbers` holds the erased disk only while the result dialog is open, and is
            // cleared right after it.
            HashSet<uint> endNumbers = new HashSet<uint>();
            endNumbers.Add(dst.Number);
            _endCtxNumbers = endNumbers;
            if (wipeResult.Success)
            {
                _lblEraseStatus.Text = "Terminé avec succès.";
                _pbErase.Value = 1.0;
                _lblErasePercent.Text = "100 %";
                StepsSet(_eraseSteps, 3);
                // `TailTolerated` is a success in which the last sectors could not be written; the
                // message tells the user about it.
                string doneMessage = wipeResult.TailTolerated
                    ? "Le disque a été effacé avec succès. (Les tout derniers secteurs n'ont pas pu être écrits — un cas connu avec certains adaptateurs USB — sans impact sur le résultat.)"
                    : "Le disque a été effacé avec succès.";
                ShowResultDialog("success", "Effacement terminé", doneMessage);
            }
            else if (wipeResult.Cancelled)
            {
                _lblEraseStatus.Text = "Effacement annulé.";
                ShowResultDialog("warning", "Effacement annulé", "L'effacement a été annulé avant la fin. Le disque peut être dans un état incomplet.");
            }
            else
            {
                _lblEraseStatus.Text = "Erreur pendant l'effacement.";
                ShowResultDialog("error", "Erreur pendant l'effacement", FriendlyIoErrorDetail(wipeResult.ErrorMessage));
            }
            _endCtxNumbers = null;
            SetEraseUiEnabled(true);
            ResetEraseScreen();
            ResetLossTracking();
            // The list is refreshed at once and again when the async disk rescan completes, so the
            // combo first shows the current data and then the rescanned data.
            RefreshDisksAsync(() => RefreshEraseCombo());
            RefreshEraseCombo();
        }

        /// <summary>
        /// Each call takes a new token. If the user changes the selection again during the await,
        /// the old call sees a newer token and returns. Example: call A takes 5, call B takes 6,
        /// and A resumes, sees 6 and exits.
        /// </summary>
        private static async void RefreshCapturePartitions()
        {
            DiskInfo disk = (DiskInfo)_cmbImageSource.SelectedItem;
            List<PartitionInfo> parts = new List<PartitionInfo>();
            int token = ++_capPartToken;
            if (disk != null && _radioCapturePartition.IsChecked == true)
            {
                List<PartitionInfo> all = await GetPartsAsync(disk);
                if (token != _capPartToken)
                {
                    return;
                }
                // Unallocated space is left out, so only real partitions can be captured.
                parts = all.Where(p => !p.IsUnallocated).ToList();
            }
            PartitionInfo prev = _cmbCapturePartition.SelectedItem as PartitionInfo;
            _cmbCapturePartition.ItemsSource = parts;
            if (parts.Count > 0)
            {
                // The previous choice is kept when a partition with the same number exists;
                // otherwise the first one is chosen. An empty list leaves no selection.
                PartitionInfo same = parts.FirstOrDefault(p => prev != null && p.PartitionNumber == prev.PartitionNumber);
                _cmbCapturePartition.SelectedItem = same ?? parts[0];
            }
            // Runs even when the list is empty, so the details follow the cleared list.
            UpdateImageCaptureDetails();
        }
    }
}

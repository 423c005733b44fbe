/*
 * Runs the two disk tool buttons of the main window: deploying an image file to a disk or
 * partition, and removing BitLocker protection from volumes. A deployment validates the selection,
 * checks disk health, asks for confirmation and then prepares the target offline on a worker
 * thread. It then streams the image while a dispatcher timer reads a shared progress state, and on
 * success waits for partitions, repairs boot, brings the disk online and optionally grows the
 * Windows volume. WIM/ESD images skip all this and go through OnDeployRun. The static flags
 * _isBusy, _busyDisks and _blBusy block overlapping runs, and every exit after confirmation has to
 * reset them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfApp = System.Windows.Application;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfImage = System.Windows.Controls.Image;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;


namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Runs on the UI thread as async void, so every await returns to the dispatcher. Any UI
        /// object touched after an await is still safe to update, but an exception here would not
        /// reach a caller.
        /// </summary>
        private static async void DeployButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard: a second click during a running deployment does nothing.
            if (_isBusy) return;
            // Image Windows (WIM/ESD) : appliquée par dism (OnDeployRun).
            if (ImageService.IsWim(_deployImagePath))
            {
                // Because of short-circuit evaluation, EnsureLicensed is only called once the
                // confirmation box is ticked.
                if (_chkConfirmDeploy.IsChecked != true || !EnsureLicensed()) return;
                // The "as" cast gives null when nothing is selected, and the null check that
                // follows stops the run.
                var wimTarget = _cmbImageTarget.SelectedItem as DiskInfo;
                if (wimTarget == null || !await CheckDisksHealthBeforeCloneAsync(new List<KeyValuePair<string, DiskInfo>>
                    { new KeyValuePair<string, DiskInfo>("Destination", wimTarget) })) return;
                // OnDeployRun takes over the WIM/ESD run; this handler sets none of the busy state
                // for that path.
                OnDeployRun();
                return;
            }
            // A direct cast of an empty selection is null, which the next check rejects.
            var dst = (DiskInfo)_cmbImageTarget.SelectedItem;
            if (_deployImageInfo == null || dst == null) return;
            // A partition image needs a chosen target partition. A whole-disk image instead needs
            // a disk at least MinTargetBytes large: with a 500 GB disk and a 600 GB minimum the
            // click silently returns.
            bool partitionMode = _deployImageInfo.IsPartitionImage;
            PartitionInfo dstPart = partitionMode ? (PartitionInfo)_cmbDeployTargetPartition.SelectedItem : null;
            if (partitionMode && dstPart == null) return;
            if (!partitionMode && dst.Size < (ulong)_deployImageInfo.MinTargetBytes) return; // check de sécurité (le bouton est normalement désactivé)
            if (_chkConfirmDeploy.IsChecked != true) return;

            // Le déploiement est-il débloqué ?
            if (!EnsureLicensed()) return;

            // les disques doivent être en bonne santé avant de travailler dessus
            var healthTargets = new List<KeyValuePair<string, DiskInfo>>();
            healthTargets.Add(new KeyValuePair<string, DiskInfo>("Destination", dst));
            // The wait cursor and the "checking" button text are shown only around the health
            // check. The finally block restores them whether the check passes, fails or throws.
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                SetActionButtonVisual(_btnDeploy, true, true, "Déployer l'image", "Vérification du disque...");
                if (!await CheckDisksHealthBeforeCloneAsync(healthTargets)) return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                SetActionButtonVisual(_btnDeploy, true, false, "Déployer l'image", "");
            }

            // Réponses automatiques (déploiement image Windows entière uniquement)
            UnattendSettings unattendForDeploy = null;
            // Automatic answers only apply to whole-disk deployments; partition mode never builds
            // them.
            if (!partitionMode && _chkUnattend.IsChecked == true)
            {
                unattendForDeploy = CurrentUnattend();
                string problems = UnattendBuilder.Validate(unattendForDeploy);
                // Validate returns an empty string when the settings are usable, and otherwise
                // returns text describing the problems. That text is shown and the deployment
                // stops before anything is written.
                if (problems.Length > 0)
                {
                    ShowResultDialog("warning", "Réponses automatiques invalides",
                        problems + "\n\nCorrigez-les avec le bouton « Paramètres... », ou décochez l'option.");
                    return;
                }
            }

            string confirmText;
            if (!partitionMode)
            {
                confirmText = "Vous êtes sur le point de déployer :\n\n"
                            + "Image   : " + Path.GetFileName(_deployImagePath) + " (" + _deployImageInfo.SourceName + ")\n"
                            + "Vers    : Disque " + dst.Number + " - " + dst.DisplayName + " (" + dst.SizeFormatted + ")\n\n"
                            + (unattendForDeploy != null ? "↘ Réponses automatiques : nom « " + unattendForDeploy.ComputerName
                                + " », langue " + unattendForDeploy.Language
                                + (unattendForDeploy.AccountName.Length > 0 ? ", compte « " + unattendForDeploy.AccountName + " »" : "") + ".\n\n" : "")
                            + "TOUTES LES DONNÉES du disque de destination seront définitivement perdues.\n"
                            + "Cette action est irréversible. Continuer ?";
            }
            else
            {
                confirmText = "Vous êtes sur le point de déployer :\n\n"
                            + "Image      : " + Path.GetFileName(_deployImagePath) + " (" + _deployImageInfo.SourceName + ")\n"
                            + "Vers       : " + dstPart.ChoiceLabel + " (disque " + dst.Number + " - " + dst.DisplayName + ")\n\n"
                            + "TOUTES LES DONNÉES de cette partition seront définitivement perdues. Les autres partitions du disque ne sont pas touchées.\n"
                            + "Cette action est irréversible. Continuer ?";
            }
            // Nothing has been changed on any disk up to this point, so declining here is
            // harmless.
            if (!ShowConfirmDialog("Confirmer le déploiement", confirmText))
                return;

            // From here the destination disk is claimed and sleep is blocked. Both the preparation
            // failure path and the final block undo _isBusy, _busyDisks and PreventSleep.
            _isBusy = true;
            _busyDisks.Clear(); _busyDisks.Add(dst.Number);
            NativeMethods.PreventSleep(true);
            SetDeployUiEnabled(false);
            SetActionButtonVisual(_btnDeploy, true, true, "Déployer l'image", "Préparation du disque...");
            _deployProgressPanel.Visibility = Visibility.Visible;
            // Cancel stays disabled during preparation because no CancellationTokenSource exists
            // yet for this run.
            _btnDeployCancel.IsEnabled = false;
            _pbDeploy.Value = 0;
            _lblDeployPercent.Text = "0 %";
            _lblDeployStatus.Text = "Préparation du disque de destination...";
            _lblDeploySpeed.Text = "";
            _lblDeployEta.Text = "";
            StepsSet(_deploySteps, 0);
            // The sub-progress shows 1 of 1 for the preparation step.
            SubStep(_pbDeploy, _lblDeployPercent, 1, 1);

            // ÉTAPE 1 : préparer le disque de destination
            uint offNum = dst.Number;
            // Preparation runs on a worker thread with a 45 s limit. It returns an empty string on
            // success or a French error message otherwise, and the timeout yields the given
            // message.
            string prep = await AwaitOrTimeout(Task.Run(delegate {
                // OffliningDiskNumber is set only while preparing; the finally block puts it back
                // to 0 even when a step returns early.
                DiskCopyEngine.OffliningDiskNumber = offNum;
                try
                {
                    if (!partitionMode)
                    {
                        // Only whole-disk mode reformats as MBR and waits for the disk to be
                        // logically ready. Partition mode skips both so the other partitions stay
                        // intact.
                        string ferr = DiskPartitioner.ReformatAsMbr(dst.Number);
                        if (ferr.Length > 0) return "le formatage du disque a échoué : " + ferr;
                        string lok = DiskPartitioner.WaitLogicalReady(dst.Number, 20);
                        if (lok.Length > 0) return lok;
                    }
                    bool cleared = false;
                    // Up to 8 attempts with a 1.2 s pause before each retry, so about 8.4 s of
                    // waiting at most. Each attempt calls LetterlessNonSystemPartitions with a set
                    // holding only the destination number and stops when the result is empty.
                    // Otherwise it releases exclusive locks, and PrepareDisk runs on every
                    // attempt, including the one that succeeds.
                    for (int attempt = 0; attempt < 8 && !cleared; attempt++)
                    {
                        if (attempt > 0) Thread.Sleep(1200);
                        System.Collections.Generic.HashSet<uint> exc = new System.Collections.Generic.HashSet<uint>();
                        exc.Add(dst.Number);
                        cleared = DriveUtils.LetterlessNonSystemPartitions("", exc).Count == 0;
                        if (!cleared) DiskPartitioner.ReleaseExclusiveLocks(dst.Number);
                        DiskCopyEngine.PrepareDisk(dst.Number);
                    }
                    if (!cleared)
                        return "le disque est encore verrouillé par Windows ou une autre communication Windows. Fermez tout ce qui l'utilise (explorateur de fichiers, antivirus) puis réessayez.";
                    // The disk is read again after preparation, and the run stops if it vanished
                    // or is now reported as a system disk.
                    DiskInfo chk = DriveUtils.GetDiskByNumber(dst.Number);
                    if (chk == null || chk.IsSystem)
                        return "le disque de destination ne peut pas être utilisé (disque disparu ou disque Windows).";
                    return "";
                }
                finally { DiskCopyEngine.OffliningDiskNumber = 0; }
            }), 45, "délai dépassé : le disque ne répond pas");
            // A failed preparation restores the idle state and UI before showing the error. The
            // image is never written in that case.
            if (prep.Length > 0)
            {
                NativeMethods.PreventSleep(false);
                _busyDisks.Clear(); _isBusy = false;
                _deployProgressPanel.Visibility = Visibility.Collapsed;
                SetDeployUiEnabled(true);
                UpdateDeployValidation();
                ShowResultDialog("error", "Impossible de préparer le disque", prep);
                return;
            }

            // ÉTAPE 2 : déployer l'image
            SetActionButtonVisual(_btnDeploy, true, true, "Déployer l'image", "Déploiement en cours... 0 %");
            _btnDeployCancel.IsEnabled = true;
            _lblDeployStatus.Text = "Déploiement en cours...";
            // Progress is measured against DataBytes of the image, not the disk size.
            long totalBytes = _deployImageInfo.DataBytes;
            CloneProgressState state = new CloneProgressState();
            state.PlannedBytes = totalBytes;
            var actDep = ActBegin("Déploiement", dst, state, totalBytes, false);
            // A fresh token source per run; the cancel button signals it while DeployAsync
            // observes the token.
            _cts = new CancellationTokenSource();
            ResetLossTracking();
            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(300);
            // Runs every 300 ms on the UI thread. UpdateLossIndicator is called before the Running
            // check, so device loss is shown even when no bytes are moving.
            timer.Tick += delegate
            {
                UpdateLossIndicator();
                if (!state.Running) return;
                ulong done = state.TotalDone;
                // The fraction is clamped to 0..1. If totalBytes is 0 it stays 0, and 3 GB done of
                // 2 GB planned shows 100 %.
                double fraction = totalBytes > 0 ? (double)done / totalBytes : 0;
                if (fraction > 1) fraction = 1;
                _pbDeploy.Value = fraction;
                _lblDeployPercent.Text = (fraction * 100).ToString("0") + " %";
                SetActionButtonVisual(_btnDeploy, true, true, "Déployer l'image", "Déploiement en cours... " + (fraction * 100).ToString("0") + " %");
                _lblDeploySpeed.Text = state.SpeedMBs.ToString("0") + " Mo/s";
                _lblDeployEta.Text = FormatDuration(state.EtaSeconds) + " restantes";
                // The phase chooses the status text. The table-writing and source-reading phases
                // return early, but those returns only skip the else-if checks that follow.
                if (state.Phase == ClonePhase.PreCloning) { _lblDeployStatus.Text = "Écriture de la table de partitions..."; return; }
                if (state.Phase == ClonePhase.Cloning) _lblDeployStatus.Text = "Écriture sur le disque de destination...";
                else if (state.Phase == ClonePhase.Verifying) _lblDeployStatus.Text = "Vérification des données écrites...";
                else if (state.Phase == ClonePhase.ReadingSourcePartitions) { _lblDeployStatus.Text = "Patientez un instant..."; return; }
            };
            timer.Start();

            ImageResult result;
            // Partition mode passes the target partition's byte offset so the image is written
            // inside that partition only.
            if (!partitionMode)
                result = await GuardImage(ImageEngine.DeployAsync(_deployImagePath, dst, state, _cts.Token), state);
            else
                result = await GuardImage(ImageEngine.DeployAsync(_deployImagePath, dst, (long)dstPart.Offset, state, _cts.Token), state);
            // The timer stops before the finishing steps so it cannot overwrite their status
            // texts.
            timer.Stop();

            // REMISE EN LIGNE
            var unattend = unattendForDeploy;
            BootRepairResult repair = null;
            string onlineErr = "";
            string resizeNote = "";
            MaximizeResult resizeRes = null;
            // Counts the finishing sub-steps: waiting for partitions (whole disk only), bringing
            // online, and maximizing when enabled. That gives 1 in partition mode and 2 or 3 for a
            // whole disk.
            int finTotal = (partitionMode ? 0 : 1) + 1
                + ((!partitionMode && _settings.AutoMaximizeWindows) ? 1 : 0);
            int fin = 0;
            Action stepFin = delegate {
                fin++;
                // Maps the finishing steps onto overall steps 2 to 4. With finTotal = 3, fin 1, 2
                // and 3 give 2 + 0.67, 2 + 1.33 and 2 + 2, truncated to steps 2, 3 and 4.
                StepsSet(_deploySteps, 2 + (int)((double)fin / finTotal * 2));
                SubStep(_pbDeploy, _lblDeployPercent, fin, finTotal > 0 ? finTotal : 1);
            };
            if (result.Success)
            {
                if (!partitionMode)
                {
                    uint rpt = dst.Number;
                    // Polls every 500 ms, up to 30 times (about 15 s), for the new partitions to
                    // show up. The outcome, including a timeout, is ignored and the run continues
                    // either way.
                    await AwaitOrTimeout(Task.Run(delegate {
                        for (int i = 0; i < 30; i++)
                        {
                            Thread.Sleep(500);
                            DiskInfo di = DriveUtils.GetDiskByNumber(rpt);
                            if (di != null && di.PartitionCount > 0) return true;
                        }
                        return false;
                    }), 30, false);
                    stepFin();

                    _lblDeployStatus.Text = "Réparation du démarrage...";
                    SetActionButtonVisual(_btnDeploy, true, true, "Déployer l'image", "Réparation du démarrage...");
                    repair = await Task.Run(delegate
                    {
                        // Inside this branch partitionMode is false, so partition number 0 is
                        // passed.
                        return BootRepair.Run(dst.Number, partitionMode ? (int)dstPart.PartitionNumber : 0, true, true, unattend);
                    });
                }

                stepFin();
                _lblDeployStatus.Text = "Remise en ligne du disque...";
                // Both modes bring the disk back online; an empty string means it succeeded.
                onlineErr = await Task.Run(delegate
                {
                    return BootRepair.BringOnline(dst.Number, true, null);
                });

                // Étendre Windows pour utiliser TOUT l'espace du disque de destination.
                if (!partitionMode && _settings.AutoMaximizeWindows && onlineErr.Length == 0)
                {
                    // The maximize step and its progress tick run only for a whole disk, with the
                    // setting enabled and the disk back online.
                    stepFin();
                    _lblDeployStatus.Text = "Utilisation de toute la capacité du disque...";
                    SetActionButtonVisual(_btnDeploy, true, true, "Déployer l'image", "Optimisation de l'espace...");
                    // The result is kept for MaximizeNote, which turns it into the text added to
                    // the success message.
                    resizeRes = await Task.Run(delegate { return DiskPartitioner.MaximizeWindowsVolume(dst.Number, _settings.AutoMergeRecovery); });
                    resizeNote = MaximizeNote(resizeRes);
                }
            }

            // Busy state is released before any result dialog, so the modal dialogs do not keep
            // the disks marked busy.
            NativeMethods.PreventSleep(false);
            _busyDisks.Clear(); _isBusy = false;
            _btnDeployCancel.IsEnabled = false;

            // A table adapted for a larger disk takes precedence over GptNote. These notes only
            // appear in the whole-disk success message.
            string notes = result.GptAdapted ? "\n\nLe disque de destination est plus grand : sa table de partitions a été adaptée." : (string.IsNullOrEmpty(result.GptNote) ? "" : "\n\n" + result.GptNote);
            // Summarizes the boot repair for the log: empty when none ran, otherwise not
            // applicable, repaired or failed with its message.
            string repairNoteF = repair == null ? "" : repair.NotApplicable ? "Non applicable" : repair.Success ? "Réparé" : "Échec : " + repair.Message;
            // Journal local des opérations (chemin de l'image, disque cible, résultat)
            string actImg = Path.GetFileName(_deployImagePath);
            string actTgt = "Disque " + dst.Number + " - " + dst.DisplayName;
            // Every outcome that reaches this point is logged: success, error and cancellation.
            DeployLog.Append(actImg, actTgt, dst.SizeFormatted, result.ElapsedSeconds, result.AverageMBs,
                result.Success, result.Verified, repairNoteF,
                result.Cancelled ? "Annulé" : result.ErrorMessage);
            // Device loss is checked before cancellation, so an unplugged disk is recorded as
            // failed even when the result also says cancelled.
            ActFinish(actDep, result.Success ? ActState.Done : (_deviceLost ? ActState.Failed : (result.Cancelled ? ActState.Cancelled : ActState.Failed)),
                result.Success ? ActDoneDetail(result.AverageMBs, result.Verified) : ActFailDetail(_deviceLost, result.ErrorMessage));
            // _endCtxNumbers holds the destination disk only while the result dialogs are open and
            // is set back to null afterwards.
            _endCtxNumbers = new HashSet<uint>(); _endCtxNumbers.Add(dst.Number);
            if (result.Success)
            {
                _lblDeployStatus.Text = "Terminé avec succès.";
                _pbDeploy.Value = 1;
                _lblDeployPercent.Text = "100 %";
                StepsSet(_deploySteps, 4);
                PlayCompletionSound();
                // Counts successful deployments of the current image for the badge.
                _deployedCountForImage++;
                UpdateDeployCountBadge();
                string durationLine = "Durée du déploiement : " + FormatDuration(result.ElapsedSeconds)
                    + "  ·  vitesse moyenne : " + result.AverageMBs.ToString("0") + " Mo/s";
                // VerifiedRegions is the number of regions read back and compared; without
                // verification a neutral note is shown instead.
                string verifyLine = result.Verified
                    ? "Vérification : " + result.VerifiedRegions + " zones réparties sur les données envoyées ont été relues sur le disque de destination — toutes identiques."
                    : "(La vérification n'a pas pu être menée à terme ; cela n'indique pas nécessairement un problème.)";
                bool onlineOk = onlineErr.Length == 0;
                // WindowsPnpHint is added only for whole-disk deployments.
                string onlineLine = onlineOk
                    ? "\n\nLe disque est maintenant en ligne et prêt à être utilisé." + (partitionMode ? "" : WindowsPnpHint)
                    : "\n\n⚠ Le disque n'a pas pu être remis en ligne (" + onlineErr + "). Remettez-le en ligne manuellement (clic droit dessus dans la liste) avant de l'utiliser.";
                if (partitionMode)
                {
                    ShowResultDialog("success", "Déploiement terminé",
                        "Le déploiement de la partition s'est terminé avec succès.\n"
                        + durationLine + "\n\n"
                        + verifyLine
                        + onlineLine);
                }
                else
                {
                    string message = "Le déploiement s'est terminé avec succès.\n"
                        + durationLine + "\n\n"
                        + verifyLine
                        + notes
                        + resizeNote
                        + onlineLine
                        + (repair == null || repair.NotApplicable ? "" :
                            (repair.Success ? ("\n\nDémarrage : " + repair.Message
                              + (repair.HardwareNote.Length > 0 ? "\nCompatibilité matérielle : " + repair.HardwareNote + "." : "")
                              + (repair.UnattendNote.Length > 0 ? "\nRéponses automatiques : " + repair.UnattendNote : "")
                              + (repair.Checks.Length > 0 ? "\n" + repair.Checks : ""))
                                : ("\n\n⚠ Réparation automatique du démarrage : " + repair.Message
                                   + "\n\nLes données ont bien été déployées ; réessayez la réparation avec le bouton ci-dessous (idéalement après avoir débranché le disque d'origine de l'image, s'il est branché).")));
                    uint dstForActions = dst.Number;
                    // The button text changes to "again" when the automatic repair already
                    // succeeded.
                    string resultLabel = (repair != null && repair.Success) ? "Réparer le démarrage à nouveau" : "Réparer le démarrage";
                    // The extra dialog button retries boot recovery on the captured disk number.
                    // It shows an error if recovery fails and refreshes the disk list if it
                    // succeeds.
                    ShowResultDialog("success", "Déploiement terminé", message, resultLabel, delegate
                    {
                        string recover = BootRepair.RecoverDeployTarget(dstForActions);
                        if (recover.Length > 0) ShowResultDialog("error", "Démarrage non réparé", "La réparation du démarrage a échoué : " + recover);
                        else RefreshDisksAsync(null);
                    });
                }
            }
            else if (_deviceLost)
            {
                _lblDeployStatus.Text = "Disque débranché pendant le déploiement.";
                PlayFailureSound();
                ShowResultDialog("error", "Disque débranché", "Un des disques a été débranché pendant le déploiement : l'opération a été arrêtée. Rebranchez-le solidement (idéalement sur un port USB à l'arrière de l'ordinateur) et recommencez.");
            }
            else if (result.Cancelled)
            {
                _lblDeployStatus.Text = "Déploiement annulé.";
                // After a cancellation BringOnline was never called, since it only runs on
                // success, so the disk stays offline.
                ShowResultDialog("warning", "Déploiement annulé", "Le déploiement a été annulé avant la fin. Le disque de destination peut être dans un état incomplet et reste hors ligne par sécurité.");
            }
            else
            {
                _lblDeployStatus.Text = "Erreur pendant le déploiement.";
                PlayFailureSound();
                ShowResultDialog("error", "Erreur pendant le déploiement", FriendlyIoErrorDetail(result.ErrorMessage));
            }
            // Whatever the outcome, the deploy screen, loss tracking and disk list are reset after
            // the dialogs close.
            _endCtxNumbers = null;
            SetDeployUiEnabled(true);
            ResetDeployScreen();
            ResetLossTracking();
            RefreshDisksAsync(null);
        }

        // Outil BitLocker : retire le cadenas des volumes, ce qui efface aussi le point
        // d'exclamation dans l'Explorateur de fichiers.
        private static async void BitLockerFixer_Click(object sender, RoutedEventArgs e)
        {
            // _blBusy blocks a second BitLocker run; the outer finally clears it on every exit,
            // including exceptions.
            if (_blBusy) return;
            _blBusy = true;
            try
            {
                Mouse.OverrideCursor = Cursors.AppStarting;
                List<BlVolume> found;
                // The scan runs on a worker thread, and the inner finally restores the cursor even
                // if the scan throws.
                try { found = await Task.Run(() => BitLockerFixer.ScanNeedingWork()); }
                finally { Mouse.OverrideCursor = null; }
                // An empty result with a LastError means BitLocker could not be read, which is
                // reported differently from having nothing to remove.
                if (found.Count == 0 && BitLockerFixer.Backend.LastError != null)
                {
                    ShowResultDialog("error", "Lecture de BitLocker impossible",
                        BitLockerFixer.Backend.LastError);
                    return;
                }
                if (found.Count == 0)
                {
                    ShowResultDialog("success", "Rien à retirer",
                        "Aucun volume de cet ordinateur ni aucun disque branché ne porte de cadenas BitLocker.\n\n"
                        + "Si un point d'exclamation reste affiché dans l'Explorateur, il ne vient pas de BitLocker : essayez « Vérifier la santé d'un disque ».");
                    return;
                }

                // Nothing is changed on any volume until this confirmation is accepted.
                if (!ShowConfirmDialog("Retirer le cadenas et le point d'exclamation", BlConfirmText(found),
                        "Retirer maintenant", "Annuler"))
                    return;

                // Préparation des volumes (demande du code si nécessaire)
                List<BlVolume> prepared = BlPrepare(found, v => PromptBitLockerSecret(v));
                // BlPrepare prompts for a secret through the callback. An empty result ends the
                // run without a message.
                if (prepared.Count == 0) return;

                // Errors come back as text. A volume is dropped when an error begins with its
                // Letter followed by a space, and only the remaining volumes move on to the
                // progress window.
                List<string> errors = await StartDecryptAll(prepared);
                List<BlVolume> workable = prepared.Where(t => !errors.Any(err => err.StartsWith(t.Letter + " "))).ToList();
                if (workable.Count == 0)
                {
                    ShowResultDialog("error", "Impossible de retirer le cadenas", string.Join("\n", errors.ToArray()));
                    return;
                }
                // Partial failures are shown first, then progress is tracked for the volumes that
                // did start.
                if (errors.Count > 0)
                    ShowResultDialog("warning", "Retiré en partie",
                        "Ces volumes n'ont pas pu être traités :\n" + string.Join("\n", errors.ToArray()));

                // The progress window is modal, so this handler and _blBusy stay held until the
                // window closes.
                Window win = BuildBitLockerProgressWindow(workable);
                win.ShowDialog();
                return;
            }
            catch (Exception ex)
            {
                // The dialog call is wrapped in its own try so a failure while showing the error
                // cannot escape this async void handler.
                try { ShowResultDialog("error", "Opération interrompue", ex.Message); } catch { }
            }
            finally
            {
                _blBusy = false;
                Mouse.OverrideCursor = null;
            }
        }
    }
}

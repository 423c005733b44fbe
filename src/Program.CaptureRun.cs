/*
 * Runs the capture of a whole disk or one partition into an image file from the UI, and loads what
 * the deploy tab needs about a chosen image and its target partitions. StartCapture moves through
 * guards, a source health check, a FAT32 check and a free-space check, an optional compact plan
 * that temporarily shrinks the source Windows partition, and a confirmation. It then runs
 * ImageEngine behind GuardImage while a 300 ms timer polls a shared CloneProgressState, restores
 * the source partition, and shows the result. The static fields _isBusy, _busyDisks, _cts and
 * _endCtxNumbers are shared with the rest of the program. Both loaders are async void and drop
 * results that arrive after a newer request, by comparing the path or a token once the await
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Documents;

namespace DiskCloner
{
    public static partial class Program
    {
        // Capture d'un disque (ou d'une partition) vers un fichier image.
        private static async void StartCapture()
        {
            if (_isBusy) return;
            DiskInfo src = (DiskInfo)_cmbImageSource.SelectedItem;
            if (src == null || string.IsNullOrEmpty(_captureImagePath)) return;
            bool partMode = _radioCapturePartition.IsChecked == true;
            PartitionInfo part = partMode ? (PartitionInfo)_cmbCapturePartition.SelectedItem : null;
            if (partMode && part == null) return;
            // All early returns up to here happen before _isBusy is set, so there is no UI state
            // to undo.
            if (!EnsureLicensed()) return;

            _isBusy = true;
            SetCaptureUiEnabled(false);
            SetActionButtonVisual(_btnCapture, true, true, "Créer l'image", "Vérification en cours...");
            Action restoreUi = () =>
            {
                _isBusy = false;
                SetCaptureUiEnabled(true);
                UpdateCaptureValidation();
            };
            List<KeyValuePair<string, DiskInfo>> checkList = new List<KeyValuePair<string, DiskInfo>>();
            checkList.Add(new KeyValuePair<string, DiskInfo>("Source", src));
            // Only the source disk is checked, since the destination is a file.
            if (!await CheckDisksHealthBeforeCloneAsync(checkList))
            {
                restoreUi();
                return;
            }

            bool smartSystem = _chkSmartCapture.IsChecked == true && src.IsProtected;
            string smartWarn = smartSystem ? "\n\n⚠ Capture intelligente d'un disque système : c'est la combinaison la moins éprouvée de l'application. Si possible, validez d'abord un déploiement de cette image sur un disque que vous pouvez vous permettre de refaire.\n" : "";
            // This is the raw size of the partition or disk. It feeds the FAT32 check, the
            // free-space check and the progress total, even though a smart or compact capture may
            // write less.
            long captureBytes = (long)(partMode ? part.Size : src.Size);

            // Un lecteur FAT32 ne peut pas contenir un fichier de plus de 4 Go.
            try
            {
                // GetFullPath turns a relative path into a rooted one. Any failure here or in
                // DriveInfo lands in the empty catch, and the check is skipped.
                string root = Path.GetPathRoot(Path.GetFullPath(_captureImagePath));
                if (!string.IsNullOrEmpty(root))
                {
                    DriveInfo drive = new DriveInfo(root);
                    // The threshold is 3 GiB (3,221,225,472 bytes), which leaves a margin under
                    // the 4 GB file limit. A 3.5 GiB partition is therefore refused.
                    if (drive.IsReady && string.Equals(drive.DriveFormat, "FAT32", StringComparison.OrdinalIgnoreCase) && captureBytes > 3L * 1024 * 1024 * 1024)
                    {
                        // The UI is restored before the dialog, so the user can pick another
                        // folder straight away.
                        restoreUi();
                        ShowResultDialog("warning", "Lecteur en FAT32", "Le lecteur " + root + " est formaté en FAT32 : un fichier y est limité à 4 Go, une image Windows est plus grosse.\n\nChoisissez un lecteur formaté en exFAT ou NTFS (clic droit sur la clé > Formater), ou un autre dossier.");
                        return;
                    }
                }
            }
            catch { }

            string spaceWarn = "";
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(_captureImagePath));
                if (!string.IsNullOrEmpty(root))
                {
                    DriveInfo drive = new DriveInfo(root);
                    // A shortfall only adds a warning to the confirmation and never blocks the
                    // capture, because the final size may be smaller than captureBytes.
                    if (drive.IsReady && drive.AvailableFreeSpace < captureBytes)
                    {
                        spaceWarn = "\n\n⚠ Espace disponible sur ce lecteur : " + PartitionInfo.FormatBytes((ulong)drive.AvailableFreeSpace)
                            + ", pour " + PartitionInfo.FormatBytes((ulong)captureBytes) + " à capturer. "
                            + (_chkSmartCapture.IsChecked == true && !partMode ? "La capture intelligente réduira probablement la taille finale, mais ce n'est pas garanti." : "")
                            + "\n";
                    }
                }
            }
            catch { }

            // Image compacte : reduction temporaire de la partition Windows du disque source
            ShrinkPlan compactPlan = null;
            string compactNote = "";
            if (!partMode && _chkCompactCapture.IsChecked == true)
            {
                // The analysis runs on the thread pool. It has three outcomes: an error adds a
                // note and the disk is captured at full size, not needed silently drops the plan,
                // and otherwise the shrink is described to the user.
                compactPlan = await Task.Run(() => ShrinkClone.AnalyzeCompact(src));
                if (compactPlan.Error.Length > 0)
                {
                    compactNote = "\n\n↘ Image compacte non disponible cette fois (" + compactPlan.Error + ") : le disque sera capturé à sa taille actuelle.\n";
                    compactPlan = null;
                }
                else if (!compactPlan.Needed)
                {
                    compactPlan = null;
                }
                else
                {
                    compactNote = "\n\n↘ Image compacte : la partition Windows de la source"
                        + (compactPlan.WinLetter.Length > 0 ? " (" + compactPlan.WinLetter + ":)" : "")
                        + " sera réduite TEMPORAIREMENT de " + PartitionInfo.FormatBytes((ulong)compactPlan.OldWinBytes)
                        + " à " + PartitionInfo.FormatBytes((ulong)compactPlan.NewWinBytes)
                        + " (données conservées), puis remise à sa taille d'origine. L'image pourra être déployée sur tout disque d'au moins "
                        + PartitionInfo.FormatBytes((ulong)compactPlan.CompactMinTarget) + ".\n";
                }
            }

            // The confirmation gathers the optional warnings computed above. Declining goes back
            // through restoreUi.
            string message = "Vous êtes sur le point de capturer :\n\n"
                + (partMode
                    ? "Partition : " + part.ChoiceLabel + " (disque " + src.Number + ")\n"
                    : "Disque  : " + src.Number + " - " + src.DisplayName + " (" + src.SizeFormatted + ")\n")
                + "Vers    : " + _captureImagePath + "\n"
                + smartWarn
                + spaceWarn
                + compactNote
                + "\n"
                + (compactPlan != null ? "Le contenu du disque source n'est pas modifié. Continuer ?" : "Le disque source n'est pas modifié. Continuer ?");
            if (!ShowConfirmDialog("Confirmer la capture", message))
            {
                restoreUi();
                return;
            }

            _busyDisks.Clear();
            _busyDisks.Add(src.Number);
            NativeMethods.PreventSleep(true);
            SetActionButtonVisual(_btnCapture, true, true, "Créer l'image", "Capture en cours... 0 %");
            _captureProgressPanel.Visibility = Visibility.Visible;
            _btnCaptureCancel.IsEnabled = true;
            _pbCapture.Value = 0;
            _lblCapturePercent.Text = "0 %";
            _lblCaptureStatus.Text = "Capture en cours...";
            _lblCaptureSpeed.Text = "";
            _lblCaptureEta.Text = "";
            // This is the number of preparation sub-steps given to SubStep and to the timer tick:
            // 2 when the source is shrunk first, 1 otherwise.
            int capPrepN = compactPlan != null ? 2 : 1;
            StepsSet(_captureSteps, 0);
            SubStep(_pbCapture, _lblCapturePercent, 1, capPrepN);
            long totalBytes = captureBytes;
            // The capture fills this object from another thread, and the DispatcherTimer reads it
            // on the UI thread every 300 ms to refresh the progress controls.
            CloneProgressState state = new CloneProgressState();
            ActivityItem activity = ActBegin("Image", src, state, totalBytes, false);
            _cts = new CancellationTokenSource();
            ResetLossTracking();
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(300);
            timer.Tick += (s, e) => UpdateCaptureProgress(state, totalBytes, capPrepN);
            timer.Start();

            bool smart = _chkSmartCapture.IsChecked == true && !partMode;
            state.Phase = "plan";
            string shrinkError = "";
            if (compactPlan != null)
            {
                _lblCaptureStatus.Text = "Réduction temporaire de la partition Windows du disque source...";
                SetActionButtonVisual(_btnCapture, true, true, "Créer l'image", "Réduction de la partition source...");
                // Apply returns an error string, and an empty string means the partition was
                // shrunk.
                shrinkError = await Task.Run(() => ShrinkClone.Apply(compactPlan));
            }

            ImageResult result;
            // When the shrink fails, no capture is attempted. A failed ImageResult is built so the
            // same ending code handles it.
            if (shrinkError.Length > 0)
            {
                result = new ImageResult();
                result.Success = false;
                result.ErrorMessage = shrinkError;
            }
            else if (partMode)
            {
                // Partition mode reads only the byte range from the partition offset over its
                // size, and always with smart capture off.
                result = await GuardImage(ImageEngine.CaptureAsync(src, false, _captureImagePath, (long)part.Offset, (long)part.Size, state, _cts.Token), state);
            }
            else if (compactPlan != null)
            {
                result = await GuardImage(ImageEngine.CaptureAsync(src, smart, _captureImagePath, state, _cts.Token, compactPlan), state);
            }
            else
            {
                result = await GuardImage(ImageEngine.CaptureAsync(src, smart, _captureImagePath, state, _cts.Token), state);
            }
            // The timer stops before the restore, so the progress display stays frozen while the
            // partition is enlarged again.
            timer.Stop();

            // Retour de la partition source a sa taille d'origine
            string restoreNote = "";
            // The restore depends on Applied, not on the capture outcome. A cancelled or failed
            // capture still puts the source back to its old size.
            if (compactPlan != null && compactPlan.Applied)
            {
                if (result.Success)
                {
                    StepsSet(_captureSteps, 2);
                    SubStepDone(_pbCapture, _lblCapturePercent, 1, 1);
                }
                _lblCaptureStatus.Text = "Rétablissement de la taille d'origine de la partition source...";
                SetActionButtonVisual(_btnCapture, true, true, "Créer l'image", "Rétablissement de la source...");
                string restoreError = await Task.Run(() => ShrinkClone.RestoreSource(compactPlan));
                // The restore outcome is appended to whichever final dialog is shown.
                restoreNote = restoreError.Length == 0
                    ? "\n\nLa partition Windows du disque source a été remise à sa taille d'origine (" + PartitionInfo.FormatBytes((ulong)compactPlan.OldWinBytes) + ")."
                    : "\n\n⚠ La partition Windows du disque source n'a pas pu être remise à sa taille d'origine (" + restoreError + "). Agrandissez-la avec le Gestionnaire de disques de Windows (clic droit sur la partition > Étendre le volume).";
            }

            NativeMethods.PreventSleep(false);
            _busyDisks.Clear();
            _isBusy = false;
            _btnCaptureCancel.IsEnabled = false;
            // Order matters here: a lost device reports Failed even when the result is also marked
            // cancelled, and cancellation is only checked after that.
            ActFinish(activity,
                result.Success ? ActState.Done : _deviceLost ? ActState.Failed : result.Cancelled ? ActState.Cancelled : ActState.Failed,
                result.Success ? ActDoneDetail(result.AverageMBs, false) : ActFailDetail(_deviceLost, result.ErrorMessage));
            HashSet<uint> endNumbers = new HashSet<uint>();
            endNumbers.Add(src.Number);
            _endCtxNumbers = endNumbers;

            if (result.Success)
            {
                _lblCaptureStatus.Text = "Terminé avec succès.";
                _pbCapture.Value = 1;
                _lblCapturePercent.Text = "100 %";
                StepsSet(_captureSteps, 3);
                PlayCompletionSound();
                string stats = "Durée de la capture : " + FormatDuration(result.ElapsedSeconds) + "  ·  vitesse moyenne : " + result.AverageMBs.ToString("0") + " Mo/s";
                if (result.SmartUsed)
                {
                    stats = stats + "\nCapture intelligente : " + PartitionInfo.FormatBytes((ulong)result.PlannedBytes) + " enregistrés, " + PartitionInfo.FormatBytes((ulong)result.SkippedBytes) + " d'espace libre ignorés. " + result.PlanNote;
                }
                else if (!string.IsNullOrEmpty(result.PlanNote))
                {
                    stats = stats + "\n" + result.PlanNote;
                }
                string body = "L'image a été créée avec succès.\n" + stats + "\n\nFichier : " + _captureImagePath
                    + "\n\nVous pouvez maintenant la déployer sur autant de disques que nécessaire, depuis l'onglet « Déployer une image »."
                    + FormatBadSectorNote(result.BadRegions, (long)src.Size) + restoreNote;
                // The extra button switches to deploy mode with the image just written and loads
                // its details, as if the user had picked it.
                ShowResultDialog("success", "Image créée", body, "Déployer maintenant", () =>
                {
                    _radioImageDeploy.IsChecked = true;
                    _txtDeployPath.Text = _captureImagePath;
                    _deployImagePath = _captureImagePath;
                    LoadDeployImageInfo();
                });
            }
            else if (result.Cancelled)
            {
                _lblCaptureStatus.Text = "Capture annulée.";
                ShowResultDialog("warning", "Capture annulée", "La capture a été annulée avant la fin. Aucun fichier image incomplet n'a été laissé derrière." + restoreNote);
            }
            else
            {
                _lblCaptureStatus.Text = "Erreur pendant la capture.";
                // Shrink errors are shown as returned. Capture errors go through
                // FriendlyIoErrorDetail.
                ShowResultDialog("error", "Erreur pendant la capture", (shrinkError.Length > 0 ? result.ErrorMessage : FriendlyIoErrorDetail(result.ErrorMessage)) + restoreNote);
            }
            _endCtxNumbers = null;
            SetCaptureUiEnabled(true);
            ResetCaptureScreen();
            ResetLossTracking();
            // The disk list is refreshed because the source layout may have changed through
            // shrinking and restoring.
            RefreshDisksAsync(null);
        }

        // Lecture des informations du fichier image choisi pour le déploiement.
        private static async void LoadDeployImageInfo()
        {
            // Previous image data and the deploy counter are cleared before any await, so nothing
            // stale stays usable while the read runs.
            _deployImageInfo = null;
            _deployedCountForImage = 0;
            UpdateDeployCountBadge();
            string readPath = _deployImagePath;
            _txtDeployImageInfo.Text = "Lecture de l'image…";
            // WIM files skip ImageEngine.ReadInfo. Resetting the edition index and file means the
            // edition is picked again at deploy time.
            if (ImageService.IsWim(readPath))
            {
                // Image Windows : l'édition sera choisie au déploiement (OnDeployRun).
                _lastEditionIndex = 0;
                _lastEditionImageFile = null;
                ApplySmartSourceShape(readPath);
                UpdateImageDeployDetails();
                return;
            }
            ImageInfo info = null;
            string readError = "";
            try
            {
                info = await Task.Run(() => ImageEngine.ReadInfo(readPath));
            }
            catch (Exception ex)
            {
                readError = ex.Message;
            }
            // Une autre image a été choisie entre-temps
            if (readPath != _deployImagePath) return;
            try
            {
                // Throwing here sends both failure cases into the same catch that shows the error
                // text.
                if (info == null) throw new Exception(readError.Length > 0 ? readError : "lecture impossible");
                _deployImageInfo = info;
                // The compact suffix shows the minimum target disk size recorded when a compact
                // image was made.
                _txtDeployImageInfo.Text = (_deployImageInfo.IsPartitionImage ? "Partition d'origine : " : "Disque d'origine : ")
                    + _deployImageInfo.SourceName
                    + "  ·  " + PartitionInfo.FormatBytes((ulong)_deployImageInfo.DiskBytes)
                    + "  ·  " + PartitionInfo.FormatBytes((ulong)_deployImageInfo.DataBytes) + " de données"
                    + "  ·  capturée le " + _deployImageInfo.CapturedOn.ToString("dd/MM/yyyy HH:mm")
                    + (_deployImageInfo.IsCompact ? "  ·  image compacte : disque d'au moins " + PartitionInfo.FormatBytes((ulong)_deployImageInfo.MinTargetBytes) : "");
            }
            catch (Exception ex)
            {
                _txtDeployImageInfo.Text = "⚠ Fichier image illisible : " + ex.Message;
            }
            // This runs after both success and failure, so the deploy details always match
            // _deployImageInfo, null or not.
            UpdateImageDeployDetails();
        }

        // Liste des partitions du disque cible assez grandes pour recevoir l'image de partition.
        private static async void LoadDeployTargetPartitions(DiskInfo dst)
        {
            // The previous choice is kept so that, after a reload, the partition with the same
            // number is selected again.
            PartitionInfo prev = _cmbDeployTargetPartition.SelectedItem as PartitionInfo;
            List<PartitionInfo> candidates = new List<PartitionInfo>();
            // Each call increments the token. After GetPartsAsync, only the latest call may fill
            // the list.
            int token = ++_depPartToken;
            if (dst != null && _deployImageInfo != null)
            {
                // need is the partition length stored in the image. Unallocated areas and
                // partitions smaller than need are excluded, so a 100 GB image lists only
                // partitions of at least 100 GB.
                ulong need = (ulong)_deployImageInfo.PartitionLength;
                List<PartitionInfo> parts = await GetPartsAsync(dst);
                if (token != _depPartToken) return;
                candidates = parts.Where(p => !p.IsUnallocated && p.Size >= need).ToList();
            }
            // With no target disk or no image info, the list is empty and the selection is
            // cleared.
            _cmbDeployTargetPartition.ItemsSource = candidates;
            if (candidates.Count > 0)
            {
                // Matching uses only the partition number, so a same-numbered partition on another
                // disk is also selected again.
                PartitionInfo same = candidates.FirstOrDefault(p => prev != null && p.PartitionNumber == prev.PartitionNumber);
                _cmbDeployTargetPartition.SelectedItem = same ?? candidates[0];
            }
            try
            {
                // Validation is skipped during an operation, and any exception from it is
                // swallowed.
                if (!_isBusy) UpdateDeployValidation();
            }
            catch { }
        }
    }
}

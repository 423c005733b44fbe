/*
 * Runs the whole clone operation behind the clone button. It validates the chosen pair and checks
 * both disks' health. When the destination is smaller, it analyses a shrink plan in parallel. It
 * then asks for confirmation, offers to resume an interrupted copy, and makes the destination
 * writable and offline. If needed it shrinks the source Windows partition, then runs
 * CloneEngine.CloneAsync while a 300 ms timer renders progress. On success it finalizes: restores
 * the source size, brings the destination online, repairs boot and optionally uses all the space.
 * A CloneSession object carries the disks, plan, step counts, progress state and result between
 * these background steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Runs on the UI thread and, being async void, hands control back to the dispatcher at
        /// each await. UI fields are therefore only touched between awaits, while the disk work
        /// itself is pushed to Task.Run.
        /// </summary>
        private static async void BtnClone_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            DiskInfo src = (DiskInfo)_cmbSource.SelectedItem;
            DiskInfo dst = (DiskInfo)_cmbTarget.SelectedItem;
            if (src == null || dst == null) return;
            // Pairs with different logical sector sizes, for example 512 against 4096, are refused
            // silently here.
            if (src.LogicalSectorSize != dst.LogicalSectorSize)
                return; // `clone de disques de secteurs different non propose.
            if (dst.IsProtected) // cible = le Windows actuellement demarre
            {
                ShowResultDialog("warning", "Disque Windows en cours d'utilisation",
                    "Ce disque porte le Windows actuellement en cours d'utilisation : Windows ne permet pas de l'écraser pendant qu'il fonctionne dessus." +
                    "\n\nPour restaurer ce disque, démarrez l'ordinateur depuis un autre disque (par exemple le disque cloné, ou une clé de dépannage), puis relancez le clonage : ce disque apparaîtra alors comme destination normale.");
                return;
            }
            // IsChecked is a nullable bool, so an indeterminate checkbox counts as unchecked and
            // nothing happens.
            if (_chkConfirmClone.IsChecked != true) return;
            if (!EnsureLicensed()) return; // `activation requise avant toute action

            // verifier la sante des deux disques puis preparer les tailles avant d`afficher le resume
            var busyBeforePrep = new List<KeyValuePair<string, DiskInfo>>();
            // Each disk is paired with the label the health check uses when it reports a problem.
            busyBeforePrep.Add(new KeyValuePair<string, DiskInfo>("Source", src));
            busyBeforePrep.Add(new KeyValuePair<string, DiskInfo>("Destination", dst));
            // Measures the pre-confirmation work; the elapsed time is logged once the finally
            // block has run.
            var clonePrep = Stopwatch.StartNew();
            Mouse.OverrideCursor = Cursors.Wait;
            SetActionButtonVisual(_btnClone, true, true, "Cloner le disque", "Vérification des disques..."); // verification sante

            CloneSession session = new CloneSession { src = src, dst = dst };
            ShrinkPlan shrinkPlan = null;
            bool healthy;
            try
            {
                Task<ShrinkPlan> planTask = null;
                // The shrink analysis starts only when the destination is smaller than the source,
                // and it runs concurrently with the health check. If the disks are unhealthy, the
                // plan task is never awaited and its result is dropped.
                if (dst.Size < src.Size)
                    planTask = Task.Run<ShrinkPlan>(session.AnalyzeShrink);
                healthy = await CheckDisksHealthBeforeCloneAsync(busyBeforePrep);
                if (healthy && planTask != null) shrinkPlan = await planTask;
            }
            finally
            {
                // Runs even if the health check or the analysis throws, so the wait cursor and the
                // preparing state never stay on screen. Any exception still propagates afterwards.
                Mouse.OverrideCursor = null; // ne jamais laisser le curseur d'attente ni le bouton preparation
                SetActionButtonVisual(_btnClone, true, false, "Cloner le disque", "");
            }
            StartupTrace.Log("Clonage : preparation avant confirmation = " + clonePrep.ElapsedMilliseconds + " ms");
            if (!healthy) return;

            // The extra warning appears only for smart copy of the protected disk, the one
            // carrying the running Windows.
            bool smartWarn = _chkSmartClone.IsChecked == true && src.IsProtected; // disque systeme
            string warnText = smartWarn ? "\n\n⚠ Copie intelligente d'un disque système : c'est la combinaison la moins éprouvée de l'application. Si possible, testez d'abord sur un disque que vous pouvez vous permettre de refaire. En cas de problème au démarrage, utilisez « Réparer le démarrage » (clic droit sur le disque cloné) avant de conclure à un échec.\n" : "";
            // recapitulatif des actions automatiques, pour ne plus etre surpris
            if (shrinkPlan != null)
            {
                // A plan error, such as data that cannot fit, stops everything before any
                // confirmation or write.
                if (shrinkPlan.Error.Length > 0)
                {
                    ShowResultDialog("error", "Disque de destination trop petit", shrinkPlan.Error);
                    return;
                }
                // A plan that turns out to be unnecessary is dropped, so every later step behaves
                // as a plain clone, for example prepN becomes 2 instead of 3.
                if (!shrinkPlan.Needed) shrinkPlan = null;
            }
            string shrinkText = shrinkPlan != null
                ? "\n\n↘ Le disque de destination est plus petit que la source : la partition Windows de la source" + (shrinkPlan.WinLetter.Length > 0 ? " (" + shrinkPlan.WinLetter + ":)" : "") + " sera réduite TEMPORAIREMENT de " + PartitionInfo.FormatBytes((ulong)shrinkPlan.OldWinBytes) + " à " + PartitionInfo.FormatBytes((ulong)shrinkPlan.NewWinBytes) + " (données conservées, opération officielle de Windows), puis remise à sa taille d'origine à la fin du clonage." + (shrinkPlan.Warning.Length > 0 ? "\n" + shrinkPlan.Warning : "") + "\n"
                : "";
            string confirmMsg = "Vous êtes sur le point de cloner :\n\nSource  : Disque " + src.Number + " - " + src.DisplayName + " (" + src.SizeFormatted + ")\nVers    : Disque " + dst.Number + " - " + dst.DisplayName + " (" + dst.SizeFormatted + ")\n" + warnText + shrinkText + "\nTOUTES LES DONNÉES du disque de destination seront définitivement perdues.\nCette action est irréversible. Continuer ?";
            const string actionLabel = "Cloner le disque";
            // A source on bus type 7 cloned to a destination on another bus gets the stronger
            // danger dialog. Every other pair gets the ordinary confirmation. Both texts include
            // the smart and shrink warnings.
            bool externalToInternal = src.BusType == 7 && dst.BusType != 7;
            if (externalToInternal)
            {
                string dangerMsg = "CLONAGE INVERSE : le disque externe (Disque " + src.Number + " — " + src.DisplayName + ") va REMPLACER tout le contenu du disque INTERNE de cet ordinateur (Disque " + dst.Number + "). Une perte de données est possible : vérifiez bien que c'est le bon disque." + warnText + shrinkText;
                if (!ShowDangerConfirmDialog("FORMATÉ", dst, dangerMsg,
                    "OK — Formater ce disque", true)) return;
            }
            else if (!ShowConfirmDialog("Confirmer le clonage", confirmMsg)) return;

            // reprise du clonage interrompu s`il en existe un pour cette paire (signature src+dst+plan)
            bool resumeConfirmed = false;
            // A null result means there is no saved resume point for this source and destination
            // pair.
            ResumeInfo resume = CloneEngine.FindResume(src, dst);
            if (resume != null)
            {
                string resumeMsg = "Une copie de ce disque vers ce disque a été interrompue à " + resume.Percent + " % (" + resume.SavedUtc.ToLocalTime().ToString("g") + ").\n\nReprendre fait gagner du temps : seule la fin est recopiée, après contrôle des derniers blocs déjà copiés. Ne reprenez que si le disque SOURCE n'a pas été utilisé ni modifié depuis (le logiciel vérifie, et recommence tout seul si les derniers blocs ne correspondent plus).\n\n« Recommencer » efface le point de reprise et recopie tout le disque.";
                // Choosing the second button returns false, and the journal file is deleted so the
                // engine copies the whole disk again.
                resumeConfirmed = ShowConfirmDialog("Reprendre la copie interrompue ?", resumeMsg,
                    "Reprendre", "Recommencer");
                if (!resumeConfirmed) CloneJournal.Delete(resume.Path);
            }

            // From this point on the operation counts as running. Every exit below clears
            // _busyDisks, resets _isBusy and restores sleep.
            _isBusy = true;
            ResetLossTracking(); // `nouvelle operation, nouvel etat de connexion
            _busyDisks.Clear();
            _busyDisks.Add(src.Number);
            _busyDisks.Add(dst.Number);
            NativeMethods.PreventSleep(true);
            SetCloneUiEnabled(false);
            SetActionButtonVisual(_btnClone, true, true, actionLabel, "Préparation du disque...");
            _cloneProgressPanel.Visibility = Visibility.Visible;
            // Cancel stays disabled while the destination is being prepared; it is enabled only
            // once preparation has succeeded.
            _btnCloneCancel.IsEnabled = false;
            _pbClone.Value = 0;
            _lblClonePercent.Text = "0 %";
            _lblCloneStatus.Text = "Préparation du disque de destination...";
            // etapes pendant la preparation (etape Copie arrive apres)
            int prepN = shrinkPlan != null ? 3 : 2;
            // Preparation is shown as sub-steps of step 0. With a shrink plan the bar goes 1 of 3,
            // then 2 of 3 after preparation; without one it shows 1 of 2.
            StepsSet(_cloneSteps, 0); SubStep(_pbClone, _lblClonePercent, 1, prepN);
            _lblCloneSpeed.Text = ""; _lblCloneEta.Text = "";
            // bug : echec Write-Protect -> disque reste hors ligne
            uint offNum = dst.Number;
            // These session fields must be set before the background delegates read them.
            session.shrinkPlan = shrinkPlan; session.prepN = prepN; session.offNum = offNum;
            // Runs on a worker thread, and an empty string means success. If EnsureWritable
            // returns a message, TakeOffline is skipped and that message becomes the error. If the
            // 45 timeout elapses, the delay text is returned as the error.
            string prepError = await AwaitOrTimeout<string>(Task.Run<string>(delegate {
                string w = DiskService.EnsureWritable(offNum); return w.Length > 0 ? w : session.TakeOffline(); }),
                45, "délai dépassé : le disque ne répond pas");
            // Nothing has been written to either disk yet, so the state set since _isBusy was
            // raised is simply undone.
            if (prepError.Length > 0)
            {
                NativeMethods.PreventSleep(false);
                _busyDisks.Clear(); // operation avortee
                _isBusy = false;
                _cloneProgressPanel.Visibility = Visibility.Collapsed;
                SetCloneUiEnabled(true);
                UpdateCloneValidation();
                ShowResultDialog("error", "Impossible de préparer le disque", prepError);
                return;
            }
            SetActionButtonVisual(_btnClone, true, true, actionLabel, "Clonage en cours... 0 %");
            _btnCloneCancel.IsEnabled = true;
            _lblCloneStatus.Text = "Clonage en cours...";
            if (shrinkPlan != null) SubStep(_pbClone, _lblClonePercent, 2, prepN);

            // The progress total is the full source size even when smart copy skips free space.
            long totalBytes = (long)src.Size;
            var state = new CloneProgressState();
            // Carries the user's resume choice into the engine through the shared progress state.
            state.ResumeRequested = resumeConfirmed;
            session.totalBytes = totalBytes; session.state = state;
            // Opens the activity entry that each later exit closes with ActFinish.
            ActivityItem act = ActBegin("Clonage", dst, state, totalBytes, false);
            _cts = new CancellationTokenSource();
            ResetLossTracking(); // le timer n`a pas encore sonde, ne pas le compter comme perte
            string shrinkRestoreError = "";
            if (shrinkPlan != null)
            {
                _lblCloneStatus.Text = "Réduction temporaire de la partition Windows du disque source...";
                SetActionButtonVisual(_btnClone, true, true, actionLabel, "Réduction de la partition source...");
                // ApplyShrink also returns an empty string on success. On failure the source is
                // restored if possible, and the destination is put back online without any clone.
                string redMsg = await Task.Run<string>(session.ApplyShrink);
                if (redMsg.Length > 0)
                {
                    // `reduction impossible : source intacte, aucune ecriture encore -> on annule proprement
                    string rest = await Task.Run<string>(session.RestoreSource);
                    // Exceptions are swallowed so the rest of the cleanup still runs when the disk
                    // cannot be brought back online.
                    try { DiskService.SetOffline(dst.Number, false); } catch { }
                    NativeMethods.PreventSleep(false);
                    _busyDisks.Clear();
                    _isBusy = false;
                    _btnCloneCancel.IsEnabled = false;
                    _lblCloneStatus.Text = "Réduction de la partition impossible.";
                    ActFinish(act, ActState.Failed, "Réduction de la partition source impossible");
                    ShowResultDialog("error", "Réduction impossible", redMsg +
                        (rest.Length > 0
                            ? "\n\n⚠ La partition du disque source n'a pas pu être remise à sa taille d'origine (" + rest + ") : agrandissez-la avec le Gestionnaire de disques."
                            : "\n\nLe disque source est resté inchangé. Réduisez la partition Windows à la main (clic droit sur la partition) ou choisissez un disque plus grand."));
                    SetCloneUiEnabled(true);
                    ResetLossTracking(); // `retour etat normal : reprendre le rechargement automatique
                    RefreshDisksAsync();
                    return;
                }
            }
            // The DispatcherTimer ticks on the UI thread, so OnProgressTick can update controls
            // from the shared state the engine fills.
            var smartTimer = new DispatcherTimer();
            smartTimer.Interval = TimeSpan.FromMilliseconds(300);
            smartTimer.Tick += session.OnProgressTick;
            smartTimer.Start();
            bool smart = _chkSmartClone.IsChecked == true;
            state.Phase = "plan"; // premiere phase : analyse NTFS du disque source
            // GuardClone receives the engine task, the state and the source number, and yields the
            // CloneResult used for every outcome below.
            CloneResult result = await GuardClone(CloneEngine.CloneAsync(src, dst, smart, state, _cts.Token, shrinkPlan), state, src.Number);
            smartTimer.Stop();
            NativeMethods.PreventSleep(false);
            _busyDisks.Clear();
            // etapes de fin : retablissement de la source, reparation du demarrage, remise en ligne, optimisation de l'espace
            int finN = (shrinkPlan != null && shrinkPlan.Applied ? 1 : 0) + 2 + (_settings.AutoMaximizeWindows ? 1 : 0);
            session.result = result; session.finN = finN;
            // Each call advances one finishing sub-step. The calls below are made once per counted
            // stage, in order, so they add up to finN.
            Action nextFin = session.AdvanceFinalizeStep;
            string shrinkRestoreNote = "";
            // The source partition is restored whenever the shrink was applied, including after a
            // failed or cancelled clone.
            if (shrinkPlan != null && shrinkPlan.Applied)
            {
                nextFin();
                _lblCloneStatus.Text = "Rétablissement de la taille d'origine de la partition source...";
                SetActionButtonVisual(_btnClone, true, true, actionLabel, "Rétablissement de la source...");
                shrinkRestoreError = await Task.Run<string>(session.RestoreSourceAfterClone);
                shrinkRestoreNote = shrinkRestoreError.Length == 0
                    ? "\n\nLa partition Windows du disque source a été remise à sa taille d'origine (" + PartitionInfo.FormatBytes((ulong)shrinkPlan.OldWinBytes) + ")."
                    : "\n\n⚠ La partition Windows du disque source n'a pas pu être remise à sa taille d'origine (" + shrinkRestoreError + "). Agrandissez-la avec le Gestionnaire de disques de Windows (clic droit sur la partition > Étendre le volume).";
            }

            BootRepairResult repair = null;
            string onlineError = "", maxError = ""; string cacheIsoError = ""; string identityNote = "";
            bool maxDone = false;
            // Finishing work runs only after a successful copy; on failure the destination is left
            // offline.
            if (result.Success)
            {
                uint rpt = dst.Number;
                // The result of bringing the disk online is ignored here; exceptions become false,
                // and the 30 timeout yields false too.
                await AwaitOrTimeout<bool>(Task.Run<bool>(delegate {
                    try { DiskService.SetOffline(rpt, false); return true; } catch { return false; }
                }), 30, false);
                nextFin();
                _lblCloneStatus.Text = "Réparation du démarrage...";
                SetActionButtonVisual(_btnClone, true, true, actionLabel, "Réparation du démarrage...");
                // The repair result is also kept on the session so the later repair button can
                // reuse it.
                repair = session.repair = await Task.Run<BootRepairResult>(session.RepairBoot);
                identityNote = await Task.Run<string>(session.BuildIdentityNote);
                // The returned text, empty or not, is appended as is to the success message; the
                // local ISO path is not used.
                cacheIsoError = await Task.Run<string>(delegate {
                    string localIso; return CloneEngine.CloneCacheIsoToSysMaestro(state, out localIso);
                });
                nextFin();
                _lblCloneStatus.Text = "Remise en ligne du disque...";
                onlineError = await Task.Run<string>(session.FinalizeOnline);
                // Maximizing is attempted only when it is enabled and the disk came back online.
                if (_settings.AutoMaximizeWindows && onlineError.Length == 0)
                {
                    nextFin();
                    _lblCloneStatus.Text = "Utilisation de toute la capacité du disque...";
                    SetActionButtonVisual(_btnClone, true, true, actionLabel, "Optimisation de l'espace...");
                    MaximizeResult maxRes = await Task.Run<MaximizeResult>(session.Maximize);
                    // maxDone counts only a real maximize, not a skipped one, and it selects the
                    // wording of growNote.
                    maxDone = maxRes.Success && !maxRes.Skipped;
                    maxError = MaximizeNote(maxRes);
                }
            }
            _isBusy = false;
            _btnCloneCancel.IsEnabled = false;
            // A lost device takes precedence over cancellation. An unplug that surfaces as a
            // cancelled result is therefore still recorded as Failed.
            ActFinish(act, result.Success ? ActState.Done
                : (_deviceLost ? ActState.Failed : (result.Cancelled ? ActState.Cancelled : ActState.Failed)),
                result.Success ? ActDoneDetail(result.AverageMBs, result.Verified) : ActFailDetail(_deviceLost, result.ErrorMessage));
            // `contexte pour la detection rebranchement : le disque cible est revenu EN LIGNE s`il a clone reussi -> il redevient un disque normal valide
            _endCtxNumbers = new HashSet<uint>();
            // The destination, and the source unless it carries the running Windows, are recorded
            // while the result dialogs are open. The set is cleared once the dialogs have been
            // shown.
            _endCtxNumbers.Add(dst.Number);
            if (!src.IsProtected) _endCtxNumbers.Add(src.Number);

            if (result.Success)
            {
                _lblCloneStatus.Text = "Terminé avec succès.";
                _pbClone.Value = 1;
                _lblClonePercent.Text = "100 %";
                // Step 4 marks every step as done.
                StepsSet(_cloneSteps, 4);
                PlayCompletionSound();
                string duration = "Durée de la copie : " + FormatDuration(result.ElapsedSeconds) + "  ·  vitesse moyenne : " + result.AverageMBs.ToString("0") + " Mo/s";
                // Planned and skipped bytes are shown only when smart copy was really used;
                // otherwise just the plan note is added, if there is one.
                if (result.SmartUsed) duration += "\nCopie intelligente : " + PartitionInfo.FormatBytes((ulong)result.PlannedBytes) + " copiés, " +
                    PartitionInfo.FormatBytes((ulong)result.SkippedBytes) + " d'espace libre ignorés. " + result.PlanNote;
                else if (!String.IsNullOrEmpty(result.PlanNote)) duration += "\n" + result.PlanNote;
                string verifyLine = result.Verified
                    ? "Vérification : " + result.VerifiedRegions + " zones réparties sur tout le disque ont été relues sur le disque de destination — toutes identiques aux données envoyées."
                    : "(La vérification n'a pas pu être menée à terme ; cela n'indique pas nécessairement un problème.)";
                // When the partition table was not adapted, only the optional GPT note is shown.
                string growNote = result.GptAdapted
                    ? (maxDone ? "\n\nLe disque de destination est plus grand : sa table de partitions a été adaptée."
                               : "\n\nLe disque de destination est plus grand : sa table de partitions a été adaptée. L'espace supplémentaire apparaît comme « non alloué » (vous pouvez y étendre une partition avec le Gestionnaire de disques de Windows).")
                    : (string.IsNullOrEmpty(result.GptNote) ? "" : "\n\n" + result.GptNote);
                string onlineLine = onlineError.Length == 0
                    ? "\n\nLe disque de destination est maintenant en ligne et prêt à être testé ou installé dans son ordinateur final." + cacheIsoError + WindowsPnpHint
                    : "\n\n⚠ Le disque de destination n'a pas pu être remis en ligne (" + onlineError + "). Si le disque source est encore branché, débranchez-le, puis remettez le disque cloné en ligne manuellement (clic droit dessus dans la liste) avant de l'installer." + cacheIsoError;
                string tailNote = result.TailTolerated ? "\n\n(Les tout derniers secteurs du disque n'ont pas pu être lus/écrits — un cas connu avec certains adaptateurs USB — sans impact sur les données ou partitions clonées.)" : "";
                // The bad-sector note is sized against the whole source disk.
                tailNote += FormatBadSectorNote(result.BadRegions, (long)src.Size);
                // An empty line when no repair result exists or the repair did not apply; a
                // failure tells the user to retry.
                string repairLine = repair == null || repair.NotApplicable ? ""
                    : repair.Success ? "\n\nDémarrage : " + repair.Message + (repair.Checks.Length > 0 ? "\n" + repair.Checks : "")
                    : "\n\n⚠ Réparation automatique du démarrage : " + repair.Message +
                      "\n\nLes données ont bien été copiées ; réessayez la réparation avec le bouton ci-dessous (idéalement après avoir débranché le disque source).";
                string msg = "Le clonage s'est terminé avec succès.\n" + duration + "\n\n" + verifyLine + ResilienceNote(result) + tailNote + growNote + maxError + onlineLine + repairLine + (identityNote.Length > 0 ? "\n\n" + identityNote : "") + shrinkRestoreNote;
                {
                    uint dstNumberForRepair = dst.Number;
                    // Only a clone of the protected disk offers a repair button. The request
                    // object captures the session and destination number so the callback targets
                    // the same disk after the dialog closes.
                    if (src.IsProtected)
                    {
                        string label = repair != null && repair.Success ? "Réparer le démarrage à nouveau" : "Réparer le démarrage";
                        ShowResultDialog("success", "Copie terminée", msg, label,
                            new RepairBootRequest { session = session, dstNumberForRepair = dstNumberForRepair }.OpenRepairBoot);
                    }
                    else
                    {
                        ShowResultDialog("success", "Copie terminée", msg);
                    }
                }
            }
            else if (_deviceLost)
            {
                // The lost-device case is checked before cancellation because an unplug can also
                // end the copy as cancelled.
                _lblCloneStatus.Text = "Disque débranché pendant le clonage.";
                PlayFailureSound();
                ShowResultDialog("error", "Disque débranché", "Un des disques a été débranché pendant le clonage : l'opération a été arrêtée. Rebranchez-le solidement (idéalement sur un port USB à l'arrière de l'ordinateur) et relancez le même clonage." + ResumeHint(src, dst) + shrinkRestoreNote);
            }
            else if (result.Cancelled)
            {
                // A cancelled copy plays no failure sound; like the other failure outcomes, the
                // message adds the resume hint and any note about restoring the source.
                _lblCloneStatus.Text = "Clonage annulé.";
                ShowResultDialog("warning", "Clonage annulé", "Le clonage a été annulé avant la fin. Le disque de destination peut être dans un état incomplet et reste hors ligne par sécurité." + ResumeHint(src, dst) + shrinkRestoreNote);
            }
            else
            {
                _lblCloneStatus.Text = "Erreur pendant le clonage.";
                PlayFailureSound();
                ShowResultDialog("error", "Erreur pendant le clonage", FriendlyIoErrorDetail(result.ErrorMessage) + ResumeHint(src, dst) + shrinkRestoreNote);
            }
            // The common ending for every outcome re-enables the UI, resets the clone screen and
            // loss tracking, then reloads the disk list.
            _endCtxNumbers = null;
            SetCloneUiEnabled(true);
            ResetCloneScreen();
            ResetLossTracking(); // `operation terminee : retour a l`etat normal
            RefreshDisksAsync();
        }
    }
}

/*
 * Holds the licence window's apply handler, the system-disk clone entry point and small state
 * holders for a disk clone. fh.OnApply validates the contact form, then either saves the contact
 * details alone when no key is typed or activates a key online. The network call runs on a worker
 * thread through an fi instance, and the result is shown in the feedback text afterwards.
 * OnCloneSystemDiskClick checks the selections and the licence, asks for confirmation, stages a
 * one-time boot through PeBootManager while the window is locked, then offers a reboot or shows
 * the log. CloneSession keeps the disks, plans and results of one clone so its methods can be
 * handed to workers and timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Management;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace DiskCloner
{
    public static partial class Program
    {
        private sealed partial class fh
        {
            /// <summary>
            /// Source of the key text; it is cleared only after a successful activation.
            /// </summary>
            public SecretKeyBox keyBox;
            /// <summary>
            /// Called once per apply to build the contact from the form; its Validate result
            /// decides whether anything else runs.
            /// </summary>
            public Func<LicenseContact> readContact2;
            /// <summary>
            /// Receives the validation message itself, so the form can pick which field to focus
            /// from that text.
            /// </summary>
            public Action<string> focusContact2;
            public TextBlock feedbackText;
            /// <summary>
            /// Colours used for success and failure feedback; each use wraps them in a new
            /// SolidColorBrush.
            /// </summary>
            public Color goodAccent;
            public Color badAccent;
            public Button applyBtn;
            /// <summary>
            /// Restores the apply button's caption after OnApply has replaced it with a progress
            /// label.
            /// </summary>
            public Action labelApply;
            /// <summary>
            /// Re-read after a successful activation so the displayed licence state matches the new
            /// key.
            /// </summary>
            public Action refreshStatus;

            internal async void OnApply()
            {
                // A fresh request per click carries the key and contact to the worker thread;
                // activationError starts empty so the failure text is never null.
                fi request = new fi();
                request.bts = this;
                request.activationError = "";
                request.keyText = keyBox.Text;
                request.contact2 = readContact2();
                string contactError = request.contact2.Validate();
                // Any non-empty message means invalid contact data: it is shown in the failure
                // colour and neither saving nor activation is attempted.
                if (contactError.Length > 0) {
                    feedbackText.Visibility = Visibility.Visible;
                    feedbackText.Foreground = new SolidColorBrush(badAccent);
                    feedbackText.Text = contactError;
                    focusContact2(contactError);
                    return;
                }
                // A blank or whitespace-only key means only the contact details are sent, for
                // example "   " trims to length 0.
                if (request.keyText.Trim().Length == 0) {
                    applyBtn.IsEnabled = false; applyBtn.Content = "Enregistrement…";
                    string saveError = null;
                    try {
                        // btt runs off the UI thread; after the await the handler continues on its
                        // calling context, so the controls below can be touched.
                        saveError = await Task.Run(() => request.btt());
                    } catch (Exception e) {
                        // An exception is shown like a returned message, so both failure paths use
                        // the same display.
                        saveError = e.Message;
                    } finally {
                        applyBtn.IsEnabled = true;
                        labelApply();
                    }
                    feedbackText.Visibility = Visibility.Visible;
                    // A null result from btt is the only success signal; any string, even an empty
                    // one, is displayed as an error.
                    feedbackText.Foreground = new SolidColorBrush((saveError == null) ? goodAccent : badAccent);
                    feedbackText.Text = ((saveError == null) ? "Coordonnées enregistrées." : saveError);
                    return;
                }
                applyBtn.IsEnabled = false;
                applyBtn.Content = "Vérification en ligne...";
                bool activated = false;
                try {
                    // btu trims the key and fills request.activationError through its out
                    // parameter, which becomes the message shown on failure.
                    activated = await Task.Run(() => request.btu());
                } catch (Exception e2) {
                    // A thrown exception replaces whatever activationError held, and activated
                    // stays false.
                    request.activationError = e2.Message;
                } finally {
                    // Runs on success, failure and exception alike, so the button is never left
                    // disabled with its progress caption.
                    applyBtn.IsEnabled = true;
                    labelApply();
                }
                LicenseCore.LicenseInfo info = new LicenseCore.LicenseInfo {
                    IsValid = activated, Error = request.activationError
                };
                feedbackText.Visibility = Visibility.Visible;
                if (info.IsValid) {
                    feedbackText.Foreground = new SolidColorBrush(goodAccent);
                    feedbackText.Text = "Licence enregistrée avec succès.";
                    // Clearing the key box means the next apply saves only the contact details,
                    // unless a new key is typed.
                    keyBox.Text = "";
                    refreshStatus();
                } else {
                    feedbackText.Foreground = new SolidColorBrush(badAccent);
                    feedbackText.Text = info.Error;
                }
            }
        }

        // Demande d'enregistrement de la fenêtre « Licence » : coordonnées seules, ou nouvelle clé.
        private sealed class fi
        {
            public fh bts;
            /// <summary>
            /// Written by TryActivateKey's out parameter or by the exception handler in OnApply,
            /// then read back there for display.
            /// </summary>
            public string activationError;
            public string keyText;
            public LicenseContact contact2;

            // Coordonnées envoyées au serveur de licences ; null si enregistrées, message sinon.
            public string btt()
            {
                return OnlineLicense.UpdateContactOnline(this.contact2);
            }

            // Activation en ligne de la clé saisie avec les coordonnées.
            public bool btu()
            {
                return LicenseActivator.TryActivateKey(this.keyText.Trim(), this.contact2, out this.activationError);
            }
        }

        private static async void OnCloneSystemDiskClick() {
            // Ignores the click while another operation holds _isBusy, which is set below for the
            // whole staging step.
            if (_isBusy) {
                return;
            }
            DiskInfo source = (DiskInfo) _cmbSource.SelectedItem; DiskInfo target = (DiskInfo) _cmbTarget.SelectedItem;
            if (source == null || target == null) {
                return;
            }
            // Only continues for a target flagged IsProtected; other targets return here without
            // any message.
            if (!target.IsProtected) {
                return;
            }
            if (!EnsureLicensed()) {
                return;
            }
            // In dry-run mode the wording says nothing will change and no reboot happens; the same
            // flag later stops the reboot offer.
            string whatWillHappen = PeBootManager.DryRun ? "⚠ Fonctionnalité expérimentale en cours de validation : cette étape ne fait pour l'instant qu'une SIMULATION. Aucun redémarrage n'aura lieu et aucune modification réelle ne sera faite — seul un journal détaillé des commandes qui seraient exécutées sera affiché, pour vérification avant le premier vrai essai." : "L'ordinateur va redémarrer dans un environnement spécial, terminer le clonage automatiquement, puis redémarrer tout seul vers Windows.";
            string message = "Ce disque porte le Windows actuellement en cours d'utilisation.\n\n" + whatWillHappen;
            if (!ShowDangerConfirmDialog("CLONÉ (démarrage spécial)", target, message, "OK — Préparer le clonage", true)) {
                return;
            }
            // Log lines are collected in a list and shown only after staging; the window is
            // disabled and the cursor set to wait until the finally block.
            PendingPeClone plan = PendingPeClone.FromDisks(source, target, _chkSmartClone.IsChecked == true); List<string> logLines = new List<string>(); Action<string> logger = m => logLines.Add(m); _isBusy = true; _window.IsEnabled = false; Mouse.OverrideCursor = Cursors.Wait; StepsWindow pew = StepsOpen(PeBootManager.DryRun ? "Simulation : clonage du disque système" : "Préparation du clonage du disque système", "Disque " + source.Number + " vers disque " + target.Number, new string[] {
                "Contrôles préalables", "Préparation de l'environnement de clonage", "Démarrage unique vers l'environnement"
            }, PeBootManager.DryRun ? "Simulation : aucune modification réelle n'est faite et l'ordinateur ne redémarre pas." : NoWindowsPercentNote); pew.Step(0, "Contrôle de la configuration de démarrage…");
            PeStageResult stageResult;
            try {
                stageResult = await Task.Run(() => {
                    pew.Step(1, "Préparation de l'environnement de clonage…");
                    // Staging runs on a worker thread; pew.Step is called before and after it to
                    // advance the three listed stages.
                    PeStageResult result = PeBootManager.StageOneTimeBoot(plan, logger);
                    pew.Step(2, "Programmation du démarrage unique…");
                    return result;
                });
                // Finish is reached only when staging returns; if it throws, the finally block
                // still closes the window and clears _isBusy.
                pew.Finish();
            } finally {
                pew.Close(); Mouse.OverrideCursor = null; _window.IsEnabled = true; _isBusy = false;
            }
            string log = string.Join("\n", logLines.ToArray());
            // A reboot is offered only after a real, successful staging; a successful dry run
            // falls to the warning dialog instead.
            if (stageResult.Success && !PeBootManager.DryRun) {
                if (ShowConfirmDialog("Redémarrage nécessaire", stageResult.Message + "\n\nEnregistrez vos documents ouverts : l'ordinateur va redémarrer maintenant dans l'environnement de clonage (ne pas l'éteindre pendant l'opération).\n\nJournal détaillé :\n" + log, "Redémarrer maintenant", "Plus tard")) {
                    RebootNow(ActMaxShown);
                }
            } else {
                // The result dialog uses "warning" for a successful dry run and "error" for any
                // failed staging, each with the full log.
                ShowResultDialog(stageResult.Success ? "warning" : "error", PeBootManager.DryRun ? "Simulation du clonage système (aucune modification réelle)" : "Préparation du clonage système", stageResult.Message + "\n\nJournal détaillé :\n" + log);
            }
        }

        /// <summary>
        /// State of one disk clone, filled field by field so its methods can run as worker tasks or
        /// timer handlers.
        /// </summary>
        private sealed class CloneSession {
            public DiskInfo src;
            public DiskInfo dst;
            public ShrinkPlan shrinkPlan;
            public int prepN;
            /// <summary>
            /// Disk number passed to DiskService.SetOffline by TakeOffline.
            /// </summary>
            public uint offNum;
            public long totalBytes;
            public CloneProgressState state;
            public CloneResult result;
            public int finN;
            /// <summary>
            /// Count of finalize steps reached so far; finN is the number expected.
            /// </summary>
            public int fin;
            public BootRepairResult repair;
            public CloneSession() {
            }
            public ShrinkPlan AnalyzeShrink() {
                return ShrinkClone.Analyze(this.src, (long) this.dst.Size);
            }
            /// <summary>
            /// Returns "" on success and the exception message otherwise, so callers test the
            /// length instead of catching.
            /// </summary>
            public string TakeOffline() {
                try { DiskService.SetOffline(this.offNum, true); return ""; } catch (Exception ex) { return ex.Message; }
            }
            public string ApplyShrink() {
                return ShrinkClone.Apply(this.shrinkPlan);
            }
            public string RestoreSource() {
                return ShrinkClone.RestoreSource(this.shrinkPlan);
            }
            public void OnProgressTick(object sender, EventArgs e) {
                // Phase is checked before Waiting, so "plan" and "verify" screens win over the
                // waiting text. Verify progress is done/total capped at 1: 30 of 120 zones gives
                // 0.25 and "30 sur 120 zones"; a total of 0 shows "préparation". Otherwise
                // UpdateProgressUi computes the copy percent, and the button shows it rounded,
                // such as "42 %".
                if (this.state.Phase == "plan") { StepsSet(_cloneSteps, 0); SubStep(_pbClone, _lblClonePercent, prepN, prepN); _lblCloneStatus.Text = "Analyse du disque source (espace utilisé)..."; _lblCloneSpeed.Text = ""; _lblCloneEta.Text = ""; SetActionButtonVisual(_btnClone, true, true, "Cloner le disque", "Analyse en cours..."); } else if (this.state.Phase == "verify") { StepsSet(_cloneSteps, 2); int verifyTotal = this.state.VerifyTotal; int verifyDone = this.state.VerifyDone; if (verifyTotal > 0) { _pbClone.Value = Math.Min(1.0, (double) verifyDone / (double) verifyTotal); _lblClonePercent.Text = verifyDone + " sur " + verifyTotal + " zones"; } else { _pbClone.Value = 0.0; _lblClonePercent.Text = "préparation"; } _lblCloneStatus.Text = "Vérification sur le disque de destination..."; _lblCloneSpeed.Text = ""; _lblCloneEta.Text = ""; SetActionButtonVisual(_btnClone, true, true, "Cloner le disque", "Vérification en cours..."); } else if (this.state.Waiting) { _lblCloneStatus.Text = ((this.state.Note.Length > 0) ? this.state.Note : "Le disque de destination ne répond plus : attente de son retour…"); _lblCloneSpeed.Text = ""; _lblCloneEta.Text = ""; SetActionButtonVisual(_btnClone, true, true, "Cloner le disque", "En attente du disque..."); } else { StepsSet(_cloneSteps, 1); _lblCloneStatus.Text = "Clonage en cours..." + ((this.state.Note.Length > 0) ? ("  " + this.state.Note) : ""); double num = UpdateProgressUi(this.state, this.totalBytes, _pbClone, _lblClonePercent, _lblCloneSpeed, _lblCloneEta); SetActionButtonVisual(_btnClone, true, true, "Cloner le disque", "Clonage en cours... " + num.ToString("0") + " %"); }
            }
            public void AdvanceFinalizeStep() {
                // The counter always advances, but the bar moves only for a successful clone;
                // Math.Min caps the display, so finN = 4 with fin = 5 still shows 4 of 4.
                this.fin++; if (result.Success) { StepsSet(_cloneSteps, 3); SubStep(_pbClone, _lblClonePercent, Math.Min(fin, finN), finN); }
            }
            public string RestoreSourceAfterClone() {
                return ShrinkClone.RestoreSource(this.shrinkPlan);
            }
            public BootRepairResult RepairBoot() {
                return BootRepair.Repair(this.dst.Number);
            }
            public string BuildIdentityNote() {
                return IdentityNoteAfterRepair(this.dst, this.result.Identity, this.repair);
            }
            public string FinalizeOnline() {
                return FinalizeDestinationOnline(this.dst.Number);
            }
            public MaximizeResult Maximize() {
                // Progress callbacks are queued with BeginInvoke onto the window's dispatcher.
                // Each fraction is clamped to [0, 1] and floored for the label: 0.456 shows "45
                // %", 1.2 shows "100 %".
                return DiskMaximizer.Run(this.dst, null, true, -1L, _settings.AutoMergeRecovery, new Action<string, double>((ph, fr) => {
                    _window.Dispatcher.BeginInvoke(new Action(() => {
                        _pbClone.Value = Math.Max(0.0, Math.Min(1.0, fr));
                        _lblClonePercent.Text = Math.Floor(Math.Max(0.0, Math.Min(1.0, fr)) * 100.0).ToString("0") + " %";
                        _lblCloneStatus.Text = ph;
                    }));
                }));
            }
        }

        private sealed class PartitionRefreshRequest {
            public CloneSession session;

            public uint rpt;

            public PartitionRefreshRequest() {
            }

            /// <summary>
            /// Returns true whenever the native refresh call returns without throwing; rpt is the
            /// disk number passed to it.
            /// </summary>
            public bool RefreshPartitionTable() {
                NativeMethods.RefreshPartitionTable(this.rpt);

                return true;
            }
        }

        private sealed class RepairBootRequest {
            public CloneSession session;

            public uint dstNumberForRepair;

            public RepairBootRequest() {
            }

            /// <summary>
            /// Hands the stored destination number to the same handler as the repair-boot button.
            /// </summary>
            public void OpenRepairBoot() {
                OnRepairBootClick(this.dstNumberForRepair);
            }
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;

namespace DiskCloner
{
    public static partial class Program
    {
        // Page Image, volet « Créer une image » : commandes actives ou figées pendant une capture.
        private static void SetCaptureUiEnabled(bool enabled)
        {
            _cmbImageSource.IsEnabled = enabled;
            _radioCaptureWhole.IsEnabled = enabled;
            _radioCapturePartition.IsEnabled = enabled;
            _cmbCapturePartition.IsEnabled = enabled;
            _chkSmartCapture.IsEnabled = enabled;
            _chkCompactCapture.IsEnabled = enabled;
            _btnBrowseCapture.IsEnabled = enabled;
            _radioImageCapture.IsEnabled = enabled;
            _radioImageDeploy.IsEnabled = enabled;
            _navHome.IsEnabled = enabled;
            _navClone.IsEnabled = enabled;
            _navErase.IsEnabled = enabled;
            _navParts.IsEnabled = enabled;
            _navCareGroup.IsEnabled = enabled;
            _carePanelGroup.IsEnabled = enabled;
            _btnRefresh.IsEnabled = enabled;
            if (enabled) UpdateCaptureValidation();
        }

        // Avancement de la capture (minuterie de StartCapture) : analyse du disque source,
        // attente d'un disque qui ne répond plus, puis copie vers le fichier image.
        private static void UpdateCaptureProgress(CloneProgressState state, long totalBytes, int prepN)
        {
            if (state.Phase == ClonePhase.ReadingSourcePartitions)
            {
                StepsSet(_captureSteps, 0);
                SubStep(_pbCapture, _lblCapturePercent, prepN, prepN);
                _lblCaptureStatus.Text = "Analyse du disque source (espace utilisé)...";
                _lblCaptureSpeed.Text = "";
                _lblCaptureEta.Text = "";
                SetActionButtonVisual(_btnCapture, true, true, "Créer l'image", "Analyse en cours...");
            }
            else if (state.Waiting)
            {
                _lblCaptureStatus.Text = state.Note.Length > 0 ? state.Note : "Le disque source ne répond plus : attente de son retour…";
                _lblCaptureSpeed.Text = "";
                _lblCaptureEta.Text = "";
                SetActionButtonVisual(_btnCapture, true, true, "Créer l'image", "En attente du disque...");
            }
            else
            {
                StepsSet(_captureSteps, 1);
                _lblCaptureStatus.Text = "Capture en cours..." + (state.Note.Length > 0 ? "  " + state.Note : "");
                double pct = UpdateProgressUi(state, totalBytes, _pbCapture, _lblCapturePercent, _lblCaptureSpeed, _lblCaptureEta);
                SetActionButtonVisual(_btnCapture, true, true, "Créer l'image", "Capture en cours... " + pct.ToString("0") + " %");
            }
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;

namespace DiskCloner
{
    public static partial class Program
    {
        // Avancement du clonage (minuterie de BtnClone_Click) : analyse NTFS du disque source
        // pour la copie intelligente, copie, vérification, ou attente d'un disque qui ne répond plus.
        private static void UpdateSmartProgress(CloneProgressState state, long totalBytes)
        {
            const string label = "Cloner le disque";
            if (state.Phase == ClonePhase.ReadingSourcePartitions)
            {
                StepsSet(_cloneSteps, 0);
                _lblCloneStatus.Text = "Analyse du disque source (espace utilisé)...";
                _lblCloneSpeed.Text = "";
                _lblCloneEta.Text = "";
                SetActionButtonVisual(_btnClone, true, true, label, "Analyse en cours...");
            }
            else if (state.Phase == ClonePhase.Verifying)
            {
                StepsSet(_cloneSteps, 2);
                int total = state.VerifyTotal, done = state.VerifyDone;
                if (total > 0)
                {
                    _pbClone.Value = Math.Min(1.0, (double)done / total);
                    _lblClonePercent.Text = done + " sur " + total + " zones";
                }
                else
                {
                    _pbClone.Value = 0;
                    _lblClonePercent.Text = "préparation";
                }
                _lblCloneStatus.Text = "Vérification sur le disque de destination...";
                _lblCloneSpeed.Text = "";
                _lblCloneEta.Text = "";
                SetActionButtonVisual(_btnClone, true, true, label, "Vérification en cours...");
            }
            else if (state.Waiting)
            {
                _lblCloneStatus.Text = state.Note.Length > 0 ? state.Note : "Le disque de destination ne répond plus : attente de son retour…";
                _lblCloneSpeed.Text = "";
                _lblCloneEta.Text = "";
                SetActionButtonVisual(_btnClone, true, true, label, "En attente du disque...");
            }
            else
            {
                StepsSet(_cloneSteps, 1);
                _lblCloneStatus.Text = "Clonage en cours..." + (state.Note.Length > 0 ? "  " + state.Note : "");
                double pct = UpdateProgressUi(state, totalBytes, _pbClone, _lblClonePercent, _lblCloneSpeed, _lblCloneEta);
                SetActionButtonVisual(_btnClone, true, true, label, "Clonage en cours... " + pct.ToString("0") + " %");
            }
        }
    }
}

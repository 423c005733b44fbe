using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DiskCloner
{
    public static partial class Program
    {
        // État partagé des opérations longues (clonage, effacement, capture, déploiement).
        // Un des disques de l'opération a été débranché pendant qu'elle tournait.
        private static volatile bool _deviceLost;
        // Disques de l'opération qui vient de finir : la boîte de fin se ferme si l'un d'eux disparaît.
        private static HashSet<uint> _endCtxNumbers;
        private static Window _endDialog;
        private static HashSet<uint> _endDialogNumbers;
        // Réponse de la dernière boîte de confirmation (assignée par BuildMessageDialog).
        private static bool[] _lastConfirmFlag;

        // Bouton d'action d'une page (Cloner, Effacer, Créer l'image, Déployer) :
        // enabled = l'action est possible ; busyLabel non vide = l'opération tourne et le
        // bouton affiche son avancement ; primary = le bouton porte cette opération et ne
        // répond plus aux clics tant qu'elle tourne.
        private static void SetActionButtonVisual(Button button, bool enabled, bool primary, string activeLabel, string busyLabel)
        {
            bool busy = !string.IsNullOrEmpty(busyLabel);
            button.Content = busy ? busyLabel : activeLabel;
            button.IsEnabled = enabled;
            button.IsHitTestVisible = !(busy && primary);
        }

        // Barre, pourcentage, vitesse et temps restant d'une copie en cours ; rend le pourcentage.
        // Le total de référence est celui du plan de copie (copie intelligente), sinon totalBytes.
        private static double UpdateProgressUi(CloneProgressState state, long totalBytes, ProgressBar bar,
            TextBlock percentLabel, TextBlock speedLabel, TextBlock etaLabel)
        {
            long basis = state.PlannedBytes > 0 ? state.PlannedBytes : totalBytes;
            double fraction = basis > 0 ? (double)state.BytesCopied / basis : 0;
            if (fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;
            double percent = fraction * 100;
            bar.Value = fraction;
            percentLabel.Text = percent.ToString("0") + " %";
            if (state.Waiting)
            {
                speedLabel.Text = "";
                etaLabel.Text = "en attente du disque";
            }
            else
            {
                speedLabel.Text = state.SpeedMBs > 0 ? state.SpeedMBs.ToString("0") + " Mo/s" : "";
                double eta = state.EtaSeconds;
                etaLabel.Text = eta > 0 ? FormatDuration(eta) + " restantes" : "";
            }
            return percent;
        }

        // Disque de destination remis en ligne, lecture seule levée, table relue ; erreur ou "".
        private static string FinalizeDestinationOnline(uint diskNumber)
        {
            string err = BootRepair.BringOnline(diskNumber, true, null);
            try { NativeMethods.RefreshPartitionTable(diskNumber); } catch { }
            return err;
        }

        // Note du compte rendu sur l'identité (GUID GPT ou signature MBR) de la copie, une fois
        // son démarrage réparé ; "" s'il n'y a rien à dire.
        private static string IdentityNoteAfterRepair(DiskInfo disk, IdentityResult identity, BootRepairResult repair)
        {
            if (identity == null || identity.Skipped) return "";
            if (identity.Failed)
                return "⚠ Disque " + disk.Number + " : " + identity.Message + " Ne branchez pas la copie et l'original en même temps au démarrage.";
            if (!identity.Applied) return "";
            if (repair == null || repair.NotApplicable || repair.Success)
                return "Identité du disque " + disk.Number + " renouvelée : la copie et l'original peuvent rester branchés ensemble.";
            IdentityResult back = GptFixer.RestoreIdentityOnDisk(disk, identity);
            if (back.Applied)
                return "⚠ Le démarrage du disque " + disk.Number + " n'a pas pu être reconstruit : son identité d'origine lui a été rendue, la copie démarre avec celle de l'original. Ne branchez pas la copie et l'original en même temps au démarrage.";
            return "⚠ Disque " + disk.Number + " : " + back.Message + " Utilisez « Réparer le démarrage » avant de démarrer sur cette copie.";
        }
    }
}

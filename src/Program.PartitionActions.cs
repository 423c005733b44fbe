using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // Tailles de la partition telles que Windows les accepte (MSFT_Partition.GetSupportedSize) ;
        // null si Windows ne répond pas pour cette partition.
        static PartitionSizeInfo GetPartitionSizeInfoForDisplay(DiskInfo disk, PartitionInfo p)
        {
            try
            {
                PartitionSizeInfo info = PartitionResizer.GetSupportedSize(disk.Number, p.PartitionNumber);
                return info.Ok ? info : null;
            }
            catch
            {
                return null;
            }
        }

        // Occupation de la partition, ajoutée à son en-tête de confirmation (vide si inconnue).
        static string SomeRoomLabel(PartitionInfo p)
        {
            if (p.IsUnallocated || p.UsedBytes == 0) return "";
            return " (" + p.UsedFormatted + " de données)";
        }

        // Réduction validée dans la boîte « Réduire une partition » : taille saisie en Go,
        // bornée au minimum et à la taille actuelle donnés par Windows, puis Resize par Windows.
        static async void ShrinkPartitionTo(DiskInfo disk, PartitionInfo p, PartitionSizeInfo info, string sizeText)
        {
            double gb;
            if (!double.TryParse((sizeText ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out gb))
            {
                ShowResultDialog("warning", "Taille invalide", "Indiquez la nouvelle taille en Go.");
                return;
            }
            ulong newSize = (ulong)(gb * 1024 * 1024 * 1024) / (1024UL * 1024) * (1024UL * 1024);
            if (newSize < info.Min) newSize = info.Min;
            if (newSize >= info.Current)
            {
                ShowResultDialog("warning", "Réduction inutile", "La nouvelle taille n'est pas plus petite que la taille actuelle (" + PartitionInfo.FormatBytes(info.Current) + ").");
                return;
            }
            uint dn = disk.Number, pn = p.PartitionNumber;
            string error = await RunBusyStepsAsync("Réduction de la partition " + p.PartitionNumber,
                "Disque " + disk.Number + " · " + disk.DisplayName + " · " + p.SizeFormatted + " → " + PartitionInfo.FormatBytes(newSize),
                "Réduction par Windows", delegate { return PartitionResizer.Resize(dn, pn, newSize); }, 900, null);
            _partCache.Remove(PartKey(disk));
            if (error.Length == 0)
            {
                PlayCompletionSound();
                ShowResultDialog("success", "Partition réduite", "La partition " + p.PartitionNumber + (string.IsNullOrEmpty(p.DriveLetter) ? "" : " (" + p.DriveLetter + ":)") +
                    " est passée de " + p.SizeFormatted + " à " + PartitionInfo.FormatBytes(newSize) + ". L'espace libéré apparaît comme « non alloué ».");
            }
            else
            {
                ShowResultDialog("error", "Réduction impossible", error);
            }
            RefreshDisksAsync(null);
            try { RefreshPartitionsPage(); } catch { }
        }

        // Opération Windows sur une partition après confirmation : « format-partition » (système de
        // fichiers, étiquette) ou « delete-partition », par le WMI du stockage (PartitionActions).
        static async void LaunchBackendJob(string title, string question, string job, uint diskNumber, uint partitionNumber, string fileSystem = null, string label = null)
        {
            if (_isBusy) return;
            if (!ShowConfirmDialog(title, question)) return;

            bool format = job == "format-partition";
            string error = await RunBusyStepsAsync(
                (format ? "Formatage de la partition " : "Suppression de la partition ") + partitionNumber,
                "Disque " + diskNumber,
                format ? "Formatage en " + fileSystem + " par Windows" : "Suppression par Windows",
                delegate
                {
                    try
                    {
                        if (format) PartitionActions.FormatPartition(diskNumber, partitionNumber, fileSystem, label);
                        else PartitionActions.DeletePartition(diskNumber, partitionNumber);
                        return "";
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }, format ? 900 : 120, null);

            _partCache.Clear();
            if (error.Length == 0)
            {
                PlayCompletionSound();
                ShowResultDialog("success", format ? "Formatage terminé" : "Partition supprimée",
                    format ? "La partition a été formatée en " + fileSystem + (string.IsNullOrEmpty(label) ? "." : " (étiquette « " + label + " »).")
                           : "La partition a été supprimée : son espace apparaît comme « non alloué ».");
            }
            else
            {
                ShowResultDialog("error", format ? "Erreur de formatage" : "Erreur de suppression", error);
            }
            RefreshDisksAsync(null);
            try { RefreshPartitionsPage(); } catch { }
        }

        // Partition de démarrage dont la signature Secure Boot n'a pas pu être établie : l'utilisateur
        // tranche (DialogResult true = continuer quand même).
        static Window BuildCertificationConflictDialog(CertificationResult cert, string action)
        {
            StackPanel body, footer;
            Window dlg = MakeToolWindow("Démarrage sécurisé (Secure Boot) non vérifié", 500, 320, out body, out footer);
            body.Children.Add(Tb("Impossible de savoir si les chargeurs de démarrage de ce disque pourront être recréés à l'identique. Avant de " + action + ", vérifiez que vous n'aurez pas besoin des chargeurs qu'elle contient.",
                13, FontWeights.Normal, (Brush)_window.FindResource("TextPrimary"), new Thickness(0, 0, 0, 10)));
            if (cert.Message.Length > 0)
                body.Children.Add(Tb(cert.Message, 12, FontWeights.Normal, (Brush)_window.FindResource("TextSecondary"), new Thickness(0, 0, 0, 8)));

            Button cancelBtn = MakeFlatButton("Annuler",
                (Color)ColorConverter.ConvertFromString("#EEF0F3"),
                (Color)ColorConverter.ConvertFromString("#24272D"));
            cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            cancelBtn.Click += delegate { dlg.DialogResult = false; };
            footer.Children.Add(cancelBtn);
            Button okBtn = MakeFlatButton("Continuer quand même", ((SolidColorBrush)_window.FindResource("DangerRed")).Color, Colors.White);
            okBtn.Click += delegate { dlg.DialogResult = true; };
            footer.Children.Add(okBtn);
            return dlg;
        }
    }
}

using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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
            Brush textPrimary = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");

            Window dlg = new Window();
            dlg.Owner = _window;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.WindowStyle = WindowStyle.None;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Width = 500; dlg.SizeToContent = SizeToContent.Height;
            dlg.Background = Brushes.White;
            dlg.Icon = IconData.GetBitmap();

            Grid outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid header = new Grid { Background = (Brush)_window.FindResource("RibbonGradient") };
            header.Children.Add(new TextBlock
            {
                Text = "Démarrage sécurisé (Secure Boot) non vérifié", Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0)
            });
            header.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };
            Grid.SetRow(header, 0);
            outer.Children.Add(header);

            StackPanel body = new StackPanel { Margin = new Thickness(24) };
            body.Children.Add(new TextBlock
            {
                Text = "Impossible de savoir si les chargeurs de démarrage de ce disque pourront être recréés à l'identique. Avant de " + action + ", vérifiez que vous n'aurez pas besoin des chargeurs qu'elle contient.",
                FontSize = 13, Foreground = textPrimary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });
            if (cert.Message.Length > 0)
                body.Children.Add(new TextBlock { Text = cert.Message, FontSize = 12, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });

            StackPanel btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button cancelBtn = MakeFlatButton("Annuler",
                (Color)ColorConverter.ConvertFromString("#EEF0F3"),
                (Color)ColorConverter.ConvertFromString("#24272D"));
            cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            cancelBtn.Click += delegate { dlg.DialogResult = false; };
            btnRow.Children.Add(cancelBtn);
            Button okBtn = MakeFlatButton("Continuer quand même", ((SolidColorBrush)_window.FindResource("DangerRed")).Color, Colors.White);
            okBtn.Click += delegate { dlg.DialogResult = true; };
            btnRow.Children.Add(okBtn);
            body.Children.Add(btnRow);

            Grid.SetRow(body, 1);
            outer.Children.Add(body);
            dlg.Content = outer;
            dlg.SourceInitialized += delegate
            {
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(h);
            };
            return dlg;
        }
    }
}

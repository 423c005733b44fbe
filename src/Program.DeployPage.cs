using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace DiskCloner
{
    public static partial class Program
    {
        // Informations de l'image choisie pour le déploiement (null tant qu'aucune n'est lue).
        private static ImageInfo _deployImageInfo;
        // Jetons des listes de partitions chargées en arrière-plan : seule la dernière demande s'affiche.
        private static int _depPartToken;
        private static int _capPartToken;

        // Conseil ajouté au compte rendu quand un disque Windows est prêt à partir dans son ordinateur final.
        private const string WindowsPnpHint = "\n\nAu premier démarrage dans l'ordinateur final, Windows détecte le nouveau matériel et installe ses pilotes : laissez-le terminer (un redémarrage automatique est normal).";

        // Choix du fichier image à déployer.
        private static void OnBrowseDeployClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Images (*.esimg, *.wim, *.esd)|*.esimg;*.wim;*.esd|Image Disk Cloner E-S (*.esimg)|*.esimg|Image Windows (*.wim, *.esd)|*.wim;*.esd";
            dlg.Title = "Choisir l'image à déployer";
            if (!string.IsNullOrEmpty(_deployImagePath))
            {
                try { dlg.InitialDirectory = Path.GetDirectoryName(_deployImagePath); } catch { }
            }
            if (dlg.ShowDialog(_window) != true) return;
            _deployImagePath = dlg.FileName;
            _txtDeployPath.Text = _deployImagePath;
            LoadDeployImageInfo();
        }

        // Détails du disque de destination choisi, liste des partitions pour une image de
        // partition, puis validation.
        private static void UpdateImageDeployDetails()
        {
            DiskInfo dst = _cmbImageTarget.SelectedItem as DiskInfo;
            if (dst != null)
            {
                _txtImageTargetName.Text = dst.DisplayName;
                _txtImageTargetBus.Text = dst.BusTypeName;
                _txtImageTargetSize.Text = dst.SizeFormatted;
            }
            else
            {
                _txtImageTargetName.Text = "Aucun disque disponible";
                _txtImageTargetBus.Text = "-";
                _txtImageTargetSize.Text = "-";
            }

            // Autre image ou autre disque = nouveau déploiement à confirmer.
            if (!_isBusy)
            {
                string key = (_deployImagePath ?? "") + ">" + (dst != null ? dst.IdentityKey : "");
                if (key != _lastImageTargetKey)
                {
                    _lastImageTargetKey = key;
                    _chkConfirmDeploy.IsChecked = false;
                }
            }

            bool partitionImage = _deployImageInfo != null && _deployImageInfo.IsPartitionImage;
            _deployPartitionPanel.Visibility = partitionImage ? Visibility.Visible : Visibility.Collapsed;
            _unattendPanel.Visibility = partitionImage ? Visibility.Collapsed : Visibility.Visible;
            if (partitionImage) LoadDeployTargetPartitions(dst);
            else UpdateDeployValidation();
        }

        private static void UpdateDeployValidation()
        {
            // Pas de revalidation pendant une opération en cours.
            if (_isBusy) return;
            DiskInfo dst = _cmbImageTarget.SelectedItem as DiskInfo;
            string msg = "";
            bool ok = true;
            bool danger = false;

            bool wim = ImageService.IsWim(_deployImagePath);
            if (_deployImageInfo == null && !wim)
            {
                ok = false;
                msg = "Choisissez l'image à déployer (« Parcourir... »).";
            }
            else if (dst == null)
            {
                ok = false;
                msg = "Branchez le disque de destination : il sera détecté et sélectionné automatiquement.";
            }
            else if (dst.IsProtected)
            {
                ok = false;
                danger = true;
                msg = "Ce disque porte le Windows actuellement en cours d'utilisation : Windows ne permet pas de l'écraser pendant qu'il fonctionne dessus.";
            }
            else if (!wim && _deployImageInfo.SectorSize > 0 && _deployImageInfo.SectorSize != dst.LogicalSectorSize)
            {
                ok = false;
                danger = true;
                msg = "L'image a été capturée sur un disque de secteurs de " + _deployImageInfo.SectorSize + " octets, ce disque a des secteurs de " + dst.LogicalSectorSize + " octets : le résultat serait illisible.";
            }
            else if (!wim && _deployImageInfo.IsPartitionImage && _cmbDeployTargetPartition.SelectedItem == null)
            {
                ok = false;
                msg = "Aucune partition de ce disque n'est assez grande pour recevoir cette image (" + PartitionInfo.FormatBytes((ulong)_deployImageInfo.PartitionLength) + ").";
            }
            else if (!wim && !_deployImageInfo.IsPartitionImage && dst.Size < (ulong)_deployImageInfo.MinTargetBytes)
            {
                ok = false;
                danger = true;
                msg = "Ce disque (" + dst.SizeFormatted + ") est trop petit pour cette image : il faut au moins " + PartitionInfo.FormatBytes((ulong)_deployImageInfo.MinTargetBytes) + ".";
            }
            else if (_chkConfirmDeploy.IsChecked != true)
            {
                ok = false;
                msg = "Dernière étape : cochez la case de confirmation ci-dessus pour activer le bouton « Déployer l'image ».";
            }

            _txtDeployValidation.Foreground = danger
                ? (Brush)_window.FindResource("DangerRed")
                : (Brush)_window.FindResource("TextSecondary");
            _txtDeployValidation.Text = msg;
            SetActionButtonVisual(_btnDeploy, ok, false, "Déployer l'image", "");
        }

        private static void SetDeployUiEnabled(bool enabled)
        {
            _btnBrowseDeploy.IsEnabled = enabled;
            _cmbImageTarget.IsEnabled = enabled;
            _cmbDeployTargetPartition.IsEnabled = enabled;
            _chkConfirmDeploy.IsEnabled = enabled;
            _chkUnattend.IsEnabled = enabled;
            _btnUnattendSettings.IsEnabled = enabled;
            _radioImageCapture.IsEnabled = enabled;
            _radioImageDeploy.IsEnabled = enabled;
            _navHome.IsEnabled = enabled;
            _navClone.IsEnabled = enabled;
            _navErase.IsEnabled = enabled;
            _navParts.IsEnabled = enabled;
            _navCareGroup.IsEnabled = enabled;
            _carePanelGroup.IsEnabled = enabled;
            _btnRefresh.IsEnabled = enabled;
            if (enabled) UpdateDeployValidation();
        }

        // Nombre de disques déjà déployés avec l'image courante.
        private static void UpdateDeployCountBadge()
        {
            int n = _deployedCountForImage;
            _badgeDeployCount.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            _txtDeployCount.Text = n + (n > 1 ? " disques déployés avec cette image" : " disque déployé avec cette image");
        }

        // Pendant un déploiement : cadre du panneau de progression en rouge tant qu'un disque
        // de l'opération ne répond plus.
        private static void UpdateLossIndicator()
        {
            bool lost = _deviceLost || _busyDisks.Any(n => _goneDisks.Contains(n));
            _deployProgressPanel.BorderBrush = lost
                ? (Brush)_window.FindResource("DangerRed")
                : (Brush)_window.FindResource("CardBorder");
            _deployProgressPanel.ToolTip = lost ? "Un disque de l'opération ne répond plus : vérifiez son branchement." : null;
        }

        // Réponses automatiques de l'installation : réglages enregistrés et mot de passe de la
        // session (jamais enregistré).
        private static UnattendSettings CurrentUnattend()
        {
            UnattendSettings s = _settings.Unattend ?? new UnattendSettings();
            return new UnattendSettings
            {
                ComputerName = s.ComputerName, Language = s.Language, KeyboardLayout = s.KeyboardLayout,
                TimeZone = s.TimeZone, Organization = s.Organization, AccountName = s.AccountName,
                AccountPassword = _unattendPassword ?? "", SkipOobe = s.SkipOobe,
            };
        }
    }
}

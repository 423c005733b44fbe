using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiskCloner
{
    /// <summary>Gravité d'une ligne du journal des opérations (LogLine).</summary>
    internal enum LogType { Info, Warning, Error, Success }

    /// <summary>Exécution d'une action sur le fil de l'interface depuis n'importe quel fil.</summary>
    internal static class UiContext
    {
        static Dispatcher Ui
        {
            get { return Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher; }
        }

        internal static void Invoke(Action action)
        {
            Dispatcher d = Ui;
            if (d.CheckAccess()) action();
            else d.Invoke(action);
        }

        /// <summary>Comme Invoke, sans attendre plus que timeout ; false si l'action n'a pas pu s'exécuter à temps.</summary>
        internal static bool Call(Action action, TimeSpan timeout)
        {
            Dispatcher d = Ui;
            if (d.CheckAccess()) { action(); return true; }
            return d.BeginInvoke(action).Wait(timeout) == DispatcherOperationStatus.Completed;
        }
    }

    /// <summary>Étape en cours d'une opération longue : titre de la fenêtre et journal de l'application.</summary>
    internal static class OperationUi
    {
        internal static Window Current;
        const string Sep = "  ·  ";

        internal static void BeginStep(string title, string detail)
        {
            Show(title, detail);
        }

        internal static void Next(string title)
        {
            Show(title, "");
        }

        static void Show(string title, string detail)
        {
            StartupTrace.Log("Étape : " + title + (detail.Length > 0 ? " — " + detail : ""));
            Window w = Current;
            if (w == null) return;
            w.Dispatcher.BeginInvoke((Action)delegate
            {
                string t = w.Title ?? "";
                int cut = t.IndexOf(Sep, StringComparison.Ordinal);
                w.Title = (cut >= 0 ? t.Substring(0, cut) : t) + Sep + title;
            });
        }
    }

    public static partial class Program
    {
        // ------------------------------------------------------------------
        // Déploiement d'une image Windows (OnDeployRun) : il travaille sur les
        // pièces de la page « Déployer une image » (image choisie, disque cible,
        // annulation, opération en cours).
        // ------------------------------------------------------------------
        private static string _lastCloneImage { get { return _deployImagePath; } }
        private static bool _lastCloneImageIsWim { get { return ImageService.IsWim(_deployImagePath); } }
        private static DiskInfo _selectedDestination { get { return _cmbImageTarget.SelectedItem as DiskInfo; } }
        private static CancellationTokenSource _cloneCts { get { return _cts; } set { _cts = value; } }
        private static bool _runInProgress { get { return _isBusy; } set { _isBusy = value; } }
        private static ToggleButton _toggleMaximize { get { return (ToggleButton)_window.FindName("toggleAutoMaximize"); } }
        // L'application se ferme.
        private static bool _closing
        {
            get { return Application.Current == null || Application.Current.Dispatcher.HasShutdownStarted; }
        }
        // Relecture complète des partitions à la prochaine actualisation (cache vidé).
        private static bool _fullPartitionRefreshPending
        {
            get { return _partCache.Count == 0; }
            set { if (value) _partCache.Clear(); }
        }

        // Édition choisie pour l'image (0 = pas encore choisie) et fichier WIM qui la porte.
        private static int _lastEditionIndex;
        private static string _lastEditionImageFile;
        private static bool _lastEditionImageIsWim { get { return ImageService.IsWim(_lastEditionImageFile ?? _deployImagePath); } }
        // Image venue du catalogue (aucune pour l'instant) et choix déjà fait pour sa récupération.
        private static bool _downloadedImageIsWim;
        private static bool? _downloadRecoveryImage;
        // Point de reprise du déploiement en cours et identifiant de ce déploiement.
        private static string _cloneStatePath;
        private static string _cloneJobId;
        // Absence de double démarrage sur le disque cible (null = pas encore sondée).
        private static bool? _dualBoot;
        private static DeployProtection _activeProtection;
        private static DispatcherTimer _progressTimerField;

        // Début du disque sauvegardé avant le déploiement (fichier .bak du point de reprise),
        // remis en place par UndoProtection.
        private sealed class DeployProtection
        {
            public uint DiskNumber;
            public string BackupPath = "";
            public bool Successful;
            public string Error = "";
        }

        // Marque d'étape dans le journal de l'application.
        private static class State
        {
            internal static void Mark(string what)
            {
                StartupTrace.Log("État : " + what);
            }
        }

        // Minuterie de la page pendant le déploiement : signale un disque qui ne répond plus.
        private static DispatcherTimer _progressTimer
        {
            get
            {
                if (_progressTimerField == null)
                {
                    _progressTimerField = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                    _progressTimerField.Tick += delegate { UpdateLossIndicator(); };
                }
                return _progressTimerField;
            }
        }

        // Journal des opérations (journal de l'application) ; ses avertissements, erreurs et réussites
        // s'affichent aussi sous l'état de la page Déployer à la fin du déploiement (OnDeployRun).
        private static string _deployNotes = "";
        private static void LogLine(string text, LogType type = LogType.Info)
        {
            StartupTrace.Log((type == LogType.Info ? "" : type.ToString().ToUpperInvariant() + " ") + text);
            if (type != LogType.Info) _deployNotes += "\n" + text;
        }

        // Champ de saisie d'une boîte de réglages : police, marges et cadre communs.
        private static T StyleField<T>(T field) where T : Control
        {
            field.FontSize = 13;
            field.VerticalContentAlignment = VerticalAlignment.Center;
            if (!(field is CheckBox))
            {
                field.Padding = new Thickness(6, 2, 6, 2);
                field.BorderBrush = LineBrush;
                field.BorderThickness = new Thickness(1);
                field.Background = BgPanel;
            }
            return field;
        }

        // Dossier des points de reprise des déploiements.
        private static string GetCloneStatePath()
        {
            return Path.Combine(CloneJournal.DefaultDir, "deploiement.state");
        }

        // Un point de reprise par couple image + disque cible : un déploiement interrompu retrouve le sien.
        private static string EnsureUniqueStatePath(string basePath)
        {
            DiskInfo dst = _selectedDestination;
            string key = (_deployImagePath ?? "").ToLowerInvariant() + "|" + (dst != null ? dst.IdentityKey : "");
            string id;
            using (SHA1 sha = SHA1.Create())
                id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), 0, 6).Replace("-", "").ToLowerInvariant();
            _cloneJobId = id;
            string dir = Path.GetDirectoryName(basePath);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Path.GetFileNameWithoutExtension(basePath) + "-" + id + Path.GetExtension(basePath));
        }

        // Un déploiement de cette image sur ce disque a été interrompu : reprendre (true, resume = true)
        // ou recommencer (false : le point de reprise est effacé et la confirmation normale suit).
        private static bool TrySkipDeployConfirm(uint diskNumber, out bool resume)
        {
            resume = false;
            if (!_settings.ResumeInterrupted) return false;
            string state = EnsureUniqueStatePath(GetCloneStatePath());
            if (!File.Exists(state) || !File.Exists(state + ".bak") || !File.ReadAllText(state).Contains("disk=" + diskNumber + "\r\n"))
                return false;
            if (ShowConfirmDialog("Reprendre le déploiement interrompu ?",
                "Le déploiement de cette image sur le disque " + diskNumber + " a été interrompu.\n\n« Reprendre » réapplique l'image sur la partition Windows déjà créée, sans repartitionner le disque. « Recommencer » efface le point de reprise et repart de zéro.",
                "Reprendre", "Recommencer"))
            {
                resume = true;
                return true;
            }
            try { File.Delete(state); File.Delete(state + ".bak"); } catch { }
            return false;
        }

        // Annulation : le début du disque sauvegardé avant le déploiement (table de partitions
        // d'origine) est remis en place.
        private static void UndoProtection()
        {
            string state = _cloneStatePath;
            if (string.IsNullOrEmpty(state) || !File.Exists(state) || !File.Exists(state + ".bak")) return;
            Match m = Regex.Match(File.ReadAllText(state), @"disk=(\d+)");
            if (!m.Success) return;
            var p = new DeployProtection { DiskNumber = uint.Parse(m.Groups[1].Value), BackupPath = state + ".bak" };
            p.Error = ImageService.RestoreDiskStart(p.DiskNumber, p.BackupPath);
            p.Successful = p.Error.Length == 0;
            _activeProtection = p;
            if (p.Successful)
            {
                try { File.Delete(state); File.Delete(p.BackupPath); } catch { }
                LogLine("[DEPLOY] Table de partitions d'origine remise sur le disque " + p.DiskNumber + ".", LogType.Info);
            }
            else LogLine("[DEPLOY][WARN] Table d'origine non remise : " + p.Error, LogType.Warning);
        }

        // Choix de l'édition à déployer parmi celles de l'image WIM ; null si l'opérateur annule.
        // pickedFile : WIM qui porte l'édition, null quand c'est l'image elle-même.
        private static Task<ImageService.Edition> PickEditionAsync(string image, bool isWim, List<ImageService.Edition> editions, out string pickedFile)
        {
            pickedFile = null;
            if (!isWim || editions == null || editions.Count == 0)
            {
                ShowResultDialog("error", "Aucune édition", "Aucune édition de Windows n'a été trouvée dans " + Path.GetFileName(image) + ".");
                return Task.FromResult<ImageService.Edition>(null);
            }
            if (editions.Count == 1) return Task.FromResult(editions[0]);
            List<int> pick = PickFromList("Édition de Windows à déployer",
                "L'image " + Path.GetFileName(image) + " contient plusieurs éditions : choisissez celle à installer.",
                editions.Select(x => x.ToString()).ToList(), editions.Select(x => x.Description).ToList(), false, "Déployer cette édition");
            return Task.FromResult(pick == null ? null : editions[pick[0]]);
        }

        // Description de l'image à déployer : pour une image Windows (WIM), l'édition qui sera appliquée.
        private static void ApplySmartSourceShape(string file)
        {
            if (!ImageService.IsWim(file)) return;   // image .esimg : décrite par LoadDeployImageInfo
            string err, editionFile;
            List<ImageService.Edition> editions = ImageService.ListEditions(file, null, out err, out editionFile);
            int want = _lastEditionIndex > 0 ? _lastEditionIndex : 1;
            ImageService.Edition e = editions.FirstOrDefault(x => x.Index == want);
            _txtDeployImageInfo.Text = "Image Windows : " + Path.GetFileName(file)
                + (e != null ? "  ·  édition " + e.Index + " : " + e.Name + (e.Bytes > 0 ? "  ·  " + PartitionInfo.FormatBytes((ulong)e.Bytes) : "") : "")
                + (err != null ? "  ·  ⚠ " + err : "");
        }

        // Installer aussi l'environnement de récupération de Windows pour une image venue d'ailleurs ?
        private static bool AskDownloadRecovery(string what)
        {
            bool yes = ShowConfirmDialog("Environnement de récupération",
                "Inscrire aussi l'environnement de récupération de Windows (WinRE) fourni par " + what + " ?\n\nIl permet « Réinitialiser ce PC » et les réparations au démarrage.",
                "Oui, l'inscrire", "Non");
            _downloadRecoveryImage = yes;
            return yes;
        }

        // Aucun autre Windows que celui à remplacer sur le disque cible (pas de double démarrage) ?
        private static async Task<bool> ProbeDualBootAbsenceAsync(DiskInfo dst)
        {
            uint n = dst.Number;
            ulong size = dst.Size;
            bool absent = await Task.Run(() =>
            {
                int windows = 0;
                foreach (PartitionInfo p in PartitionService.GetPartitions(n, size))
                {
                    string l = (p.DriveLetter ?? "").Trim().TrimEnd(':');
                    if (l.Length == 1 && File.Exists(l + @":\Windows\System32\config\SYSTEM")) windows++;
                }
                return windows <= 1;
            });
            _dualBoot = absent;
            return absent;
        }

        // Étiquette de volume de forme 8.3 (11 caractères au plus, majuscules, chiffres, espace, _).
        private static bool Is8dot3VolumeLabel(string label)
        {
            return !string.IsNullOrEmpty(label) && Regex.IsMatch(label, "^[A-Z0-9_ ]{1,11}$");
        }

        // Le Windows en cours d'exécution a ses volumes sur ce disque.
        private static bool AreWindowsVolumesInUse(uint diskNumber)
        {
            DiskInfo d = DriveUtils.GetDiskByNumber(diskNumber);
            return d != null && (d.IsSystem || d.IsBoot);
        }

        // Après un échec : les écritures en attente du disque sont vidées pour qu'il puisse être débranché.
        private static void FlashEject(uint diskNumber)
        {
            try
            {
                using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + diskNumber, true, true)) io.Flush();
                LogLine("[DEPLOY] Écritures du disque " + diskNumber + " vidées : il peut être débranché.", LogType.Info);
            }
            catch (Exception ex) { LogLine("[DEPLOY][WARN] disque " + diskNumber + " : " + ex.Message, LogType.Warning); }
        }

        // Liste des environnements de récupération (Winre.wim) de la partition choisie, sous la page Déployer.
        private static ComboBox _cbRecoveryBox;
        private static ComboBox _cbRecovery
        {
            get
            {
                if (_cbRecoveryBox == null)
                {
                    _cbRecoveryBox = new ComboBox { Margin = new Thickness(0, 6, 0, 0), FontSize = 12.5, IsEditable = false };
                    _imageDeployPanel.Children.Add(Tb("Environnements de récupération trouvés", 12.5, FontWeights.SemiBold,
                        (Brush)_window.FindResource("TextSecondary"), new Thickness(0, 12, 0, 0)));
                    _imageDeployPanel.Children.Add(_cbRecoveryBox);
                }
                return _cbRecoveryBox;
            }
        }

        private static PartitionInfo selectedSourcePartition
        {
            get { return _cmbDeployTargetPartition.SelectedItem as PartitionInfo; }
        }

        private static void PopulateRecoveryList(PartitionInfo partition)
        {
            ComboBox box = _cbRecovery;
            box.Items.Clear();
            string l = (partition.DriveLetter ?? "").Trim().TrimEnd(':');
            if (l.Length == 1)
            {
                foreach (string rel in new[] { @"Recovery\WindowsRE\Winre.wim", @"Windows\System32\Recovery\Winre.wim" })
                {
                    string f = l + @":\" + rel;
                    if (File.Exists(f)) box.Items.Add(f);
                }
            }
            if (box.Items.Count == 0)
            {
                box.Items.Add("Aucun environnement de récupération sur cette partition");
                box.Foreground = (Brush)_window.FindResource("TextSecondary");
            }
            box.SelectedIndex = 0;
        }

        // La récupération de l'image n'est plus disponible : les pages redeviennent utilisables.
        private static void UnlockCloneControlsAfterRecoveryLost()
        {
            SetDeployUiEnabled(true);
            SetCloneUiEnabled(true);
            SetCaptureUiEnabled(true);
        }
    }
}

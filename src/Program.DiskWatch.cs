using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        // ---------- Surveillance des disques pendant une opération (WatchdogTick, ConfirmLossAsync) ----------
        private static int _busyCount;                     // opérations en cours (SetBusy, RunBusyAsync)
        private static bool _guardBusy;                    // un passage de la surveillance est déjà en cours
        private static Process _mainCmdProc;               // outil Windows lancé par l'opération (diskpart, dism…)
        private static int _goneProbeResult;               // dernier résultat de DiskProbe (0 présent, 1 absent, 2 indéterminé)
        private static bool _goneProbeRunning;
        private static int _workerOpsWhenReleased;         // travaux de fond encore liés à un disque relâché
        private static uint _busyDiskNumber = uint.MaxValue;
        private static DispatcherTimer _watchdog;
        private static List<DiskInfo> _lastGoodDisks;      // dernière liste complète des disques pendant l'opération
        private static bool _disksDisappearedWarned;
        private static DateTime _lastDisappearedAt;
        private static List<DiskInfo> _lossPending;        // disparitions vues une fois, à confirmer au passage suivant
        private static string _operationKind = "";
        private static DiskInfo _sourceDisk;
        private static DiskInfo _destDisk;
        private static bool _probing;                      // ProbeDisks : une sonde à la fois

        // État de l'opération relevé à chaque passage pour le classement des disparitions.
        private static bool DiskBusyScreen;                // un écran de progression est affiché
        private static uint DiskSourceNumber = uint.MaxValue;
        private static uint DiskDestNumber = uint.MaxValue;
        private static bool DiskImageOpen;                 // une image est en cours de restauration
        private static bool DiskBackupImageOpen;           // aucune image n'est en cours d'écriture
        private static HashSet<uint> DiskGoneList = new HashSet<uint>();
        private static Func<List<DiskInfo>, List<DiskInfo>, bool> DiskPresentInCurrent;
        private static Func<uint, bool> DiskProbeGone;
        private static Func<uint, bool> DiskProbeNumberKnownGone;
        private static bool DiskFirstNotifierPass;         // Windows n'a rendu aucun disque à ce passage
        private static Task<List<DiskInfo>> DiskLostCandidates;   // classement en cours ou dernier classement

        // Résultat de sonde « pas de réponse à temps » (voir DiskProbe).
        private const int ProbeCategoryUnknown = 2;

        // Un écran de progression (copie, effacement, sauvegarde ou restauration d'image) est affiché.
        private static bool BusyScreen
        {
            get
            {
                return IsShown(_cloneProgressPanel) || IsShown(_eraseProgressPanel) || IsShown(_captureProgressPanel) || IsShown(_deployProgressPanel);
            }
        }

        // Une sauvegarde d'image est en cours d'écriture.
        private static bool BackupScreen { get { return IsShown(_captureProgressPanel); } }

        // La page Image est affichée (sauvegarde / restauration d'images).
        private static bool DistributionMode { get { return IsShown(_imagePanel); } }

        private static bool IsShown(FrameworkElement e)
        {
            return e != null && e.Visibility == Visibility.Visible;
        }

        // Image choisie pour la restauration.
        private static string GetSelectedImagePath()
        {
            return _txtDeployPath == null ? "" : (_txtDeployPath.Text ?? "").Trim();
        }

        // Liste des disques relue par WMI ; null si Windows ne répond pas.
        private static List<DiskInfo> TryRefreshDiskList()
        {
            try { return DiskService.GetDisks(); }
            catch { return null; }
        }

        // Tous les disques demandés sont-ils dans la liste relue (même identité, numéro éventuellement changé) ?
        private static bool DisksPresentInCurrent(List<DiskInfo> wanted, List<DiskInfo> current)
        {
            if (current == null) return false;
            return wanted.All(w => current.Any(c => SameDiskIdentity(c, w)));
        }

        private static bool DiskNumberKnownGone(uint number)
        {
            return _goneDisks.Contains(number);
        }

        private static bool DiskInvolved(uint number)
        {
            return _busyDisks.Contains(number) || number == DiskSourceNumber || number == DiskDestNumber || number == _busyDiskNumber;
        }

        private static List<DiskInfo> Vanished(List<DiskInfo> current, List<DiskInfo> last)
        {
            if (last == null) return new List<DiskInfo>();
            return last.Where(d => !current.Any(c => SameDiskIdentity(c, d))).ToList();
        }

        // Disques qui réapparaissent sous un autre numéro après le déverrouillage ou le déchiffrement
        // d'un volume BitLocker (Windows relance la pile du disque) : ils ne sont pas perdus, leur
        // ancienne entrée sort de la surveillance.
        // system : traite le disque système (true) ou les autres (false).
        private static int DropDecryptBlockers(List<DiskInfo> current, List<DiskInfo> last, bool system)
        {
            if (last == null) return 0;
            int n = 0;
            foreach (DiskInfo d in last.Where(x => x.IsSystem == system).ToList())
            {
                DiskInfo again = current.FirstOrDefault(c => c.Number != d.Number && SameDiskIdentity(c, d));
                if (again == null || current.Any(c => c.Number == d.Number && SameDiskIdentity(c, d))) continue;
                last.Remove(d);
                n++;
            }
            return n;
        }

        // Disques déjà signalés comme retirés : ils sortent de la surveillance.
        private static int DropExcludedBackupDisks(List<DiskInfo> current, List<DiskInfo> last)
        {
            if (last == null) return 0;
            return last.RemoveAll(d => _goneDisks.Contains(d.Number) && !current.Any(c => SameDiskIdentity(c, d)));
        }

        // Disques disparus qui ne participent pas à l'opération : un simple retrait, pas une perte.
        private static int DropNonOperands(List<DiskInfo> current, List<DiskInfo> last)
        {
            if (last == null) return 0;
            List<DiskInfo> gone = Vanished(current, last).Where(d => !DiskInvolved(d.Number)).ToList();
            foreach (DiskInfo d in gone) last.Remove(d);
            return gone.Count;
        }

        // Disque source absent de la liste WMI mais qui répond encore à l'ouverture brute : Windows
        // le masque (disque hors ligne pendant la copie) ; il est remis dans la liste.
        private static int RescueMaskedSource(List<DiskInfo> current, List<DiskInfo> last)
        {
            if (last == null || _sourceDisk == null) return 0;
            DiskInfo src = last.FirstOrDefault(d => d.Number == _sourceDisk.Number);
            if (src == null || current.Any(c => SameDiskIdentity(c, src))) return 0;
            if (DiskProbe(src.Number) != 0) return 0;
            current.Add(src);
            return 1;
        }

        // Classe les disques disparus depuis la dernière liste complète : seuls ceux de l'opération
        // qui ne répondent plus à l'ouverture brute sont des pertes, confirmées ensuite par
        // ConfirmLossAsync. Sans perte, la liste relue devient la référence.
        // Un seul classement à la fois : tant que le précédent sonde encore, c'est lui qui est rendu.
        private static Task<List<DiskInfo>> TryClassifyLostDisksAsync(List<DiskInfo> last, List<DiskInfo> current)
        {
            if (DiskLostCandidates != null && !DiskLostCandidates.IsCompleted) return DiskLostCandidates;
            return ClassifyLostDisksAsync(last, current);
        }

        private static async Task<List<DiskInfo>> ClassifyLostDisksAsync(List<DiskInfo> last, List<DiskInfo> current)
        {
            List<DiskInfo> lost = new List<DiskInfo>();
            if (current == null || DiskFirstNotifierPass) return lost;
            if (last == null)
            {
                _lastGoodDisks = current;
                return lost;
            }
            bool watching = DiskBusyScreen || DiskImageOpen || !DiskBackupImageOpen || _busyDisks.Count > 0;
            foreach (DiskInfo d in last.ToList())
            {
                if (!watching || !DiskInvolved(d.Number)) continue;
                if (DiskGoneList.Contains(d.Number) || DiskProbeNumberKnownGone(d.Number)) continue;
                if (DiskPresentInCurrent(new List<DiskInfo> { d }, current)) continue;
                uint number = d.Number;
                bool gone = await Task.Run(() => DiskProbeGone(number));
                if (gone) lost.Add(d);
            }
            if (lost.Count > 0) ConfirmLossAsync(lost, current);
            else _lastGoodDisks = current;
            return lost;
        }

        // Journal de sûreté des opérations (%ProgramData%\DiskClonerES\surveillance.log).
        private static void SafetyLog(string kind, string detail)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "surveillance.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [" + kind + "] " + detail + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        // Note l'étape où la perte a été constatée (catégorie de sonde, disques de l'opération).
        private static void TryPersistLossStage(int category, DiskInfo source, DiskInfo dest, string note)
        {
            SafetyLog("loss-stage", "operation=" + _operationKind + " probe=" + category
                + " source=" + (source == null ? "-" : source.Number + " " + source.DisplayName)
                + " dest=" + (dest == null ? "-" : dest.Number + " " + dest.DisplayName)
                + (string.IsNullOrEmpty(note) ? "" : " " + note));
        }

        // Disparition confirmée d'un disque de l'opération : l'opération s'arrête et l'utilisateur est prévenu.
        private static void ShowDisappearedWarning(string kind, string number, DiskInfo disk, string name, bool bootStick, string diag, string probes)
        {
            _deviceLost = true;
            _goneDisks.Add(disk.Number);
            _disksDisappearedWarned = true;
            _lastDisappearedAt = DateTime.Now;
            SafetyLog("lost", "operation=" + kind + " disk=" + number + " name=" + name.Trim() + probes.Replace("\n", " | ") + (diag.Length > 0 ? " diag=" + diag : ""));
            try { if (_cts != null) _cts.Cancel(); } catch { }
            ShowToast("warning", "Disque retiré pendant l'opération",
                "Disque " + number + " (" + disk.DisplayName + ") ne répond plus : l'opération est arrêtée." +
                (bootStick ? " Ce disque ressemble à une clé de démarrage USB : rebranchez-la directement sur le PC (sans hub)." : " Vérifiez le câble et le port, puis relancez l'opération."));
        }

        // Les disques sont revenus : l'avertissement « vérification en cours » est retiré.
        private static void CloseDiskLostNotice()
        {
            HideToast();
        }

        // Indicateur « travail en cours » (bandeau et curseur), affiché avant de rendre la main.
        private static async Task ShowRunningAsync()
        {
            _busyCount++;
            _isBusy = true;
            Mouse.OverrideCursor = Cursors.Wait;
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        private static async Task HideRunningAsync()
        {
            _busyCount = Math.Max(0, _busyCount - 1);
            _isBusy = _busyCount > 0;
            if (!_isBusy) Mouse.OverrideCursor = null;
            await Dispatcher.Yield(DispatcherPriority.Background);
        }
    }
}

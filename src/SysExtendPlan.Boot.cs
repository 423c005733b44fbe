using System;
using System.Collections.Generic;
using System.IO;

namespace DiskCloner {
    // Démarrage du disque que l'extension doit laisser intact.
    public sealed class BootInfo {
        public bool Uefi;                // disque GPT : démarrage UEFI par la partition système EFI
        public PartitionInfo Partition;  // la partition système EFI ; null sur un disque MBR (partition active)
    }

    // Environnement de récupération (WinRE) déplacé pendant l'extension.
    public sealed class WinReInfo {
        public PartitionInfo Partition;  // partition qui porte Winre.wim avant l'extension
        public string WimBackup = "";    // où reagentc /disable remet Winre.wim dans Windows
    }

    public sealed partial class SysExtendPlan {
        public BootInfo Boot;
        public WinReInfo WinRe;
        public bool RecoveryLock;        // une récupération sépare Windows de l'espace libre
        public long DropSizeMb;          // taille de la récupération recréée (0 = inchangée)
        public bool CanRevertBoneType;   // la récupération peut être recréée plus petite

        // Démarrage et WinRE du plan, d'après les partitions du disque.
        internal void Describe(List<PartitionInfo> parts) {
            Boot = new BootInfo { Uefi = Gpt, Partition = parts.Find(p => !p.IsUnallocated && p.Role == PartitionRole.Boot) };
            WinRe = new WinReInfo {
                Partition = Recovery,
                WimBackup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Recovery", "Winre.wim")
            };
        }
    }

    // Erreurs et issue de l'extension (SystemExtend.Run).
    public sealed partial class SysExtendResult {
        public List<string> Errors      = new List<string>();
        public bool OsExtended;
        public string ErrorMessage      = "";
    }
}

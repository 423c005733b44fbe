using System.Collections.Generic;
using System.Security.Principal;

namespace DiskCloner {
    // ============================================================
    //  Agrandissement de la partition Windows après un clonage :
    //  plan calculé et résultat de l'opération.
    // ============================================================
    public sealed partial class SysExtendPlan {
        public bool Applicable;
        public bool Gpt;
        public PartitionInfo Windows;
        public PartitionInfo Recovery;   // peut être null
        public ulong FreeAfter;
        public string Reason            = "";
        public List<string> Steps       = new List<string>();
        public bool RecoveryLock;        // une récupération sépare Windows de l'espace libre
        public long DropSizeMb;          // taille de la récupération recréée (0 = inchangée)
        public bool CanRevertBoneType;   // la récupération peut être recréée plus petite
    }

    public sealed class SysExtendResult {
        public bool Success;
        public bool DryRun;
        public bool Changed;
        public string Message           = "";
        public List<string> Log         = new List<string>();
        public List<string> Errors      = new List<string>();
        public bool OsExtended;
        public string ErrorMessage      = "";
    }
}

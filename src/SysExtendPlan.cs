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
    }

    public sealed partial class SysExtendResult {
        public bool Success;
        public bool DryRun;
        public bool Changed;
        public string Message           = "";
        public List<string> Log         = new List<string>();
    }
}

using System.Collections.Generic;

namespace DiskCloner
{
    // Une analyse garde le Windows qu'elle a examiné : les réparations et la
    // vérification qui suivent s'appliquent à ce même Windows (disque ou ce PC).
    public sealed partial class BsodAnalysis
    {
        public BsodTarget Target = new BsodTarget();
        public bool Online { get { return Target.Online; } }
        public string WinDir { get { return Target.WinDir; } }
        // Dernière réparation (BsodRepair.Apply) : constats d'avant et résultats, pour le rapport PDF.
        public List<string> FindingsBefore = new List<string>();
        public List<BsodFixResult> Applied = new List<BsodFixResult>();
    }
}

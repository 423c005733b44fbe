namespace DiskCloner
{
    public sealed partial class BootRepairResult
    {
        public bool RequiresArchChange;  // le démarrage a dû changer d'architecture (BIOS ↔ UEFI)
    }
}

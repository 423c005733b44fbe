namespace DiskCloner
{
    public sealed class BootRepairResult
    {
        public bool Success;
        public bool NotApplicable;       // disque non réparable ainsi (MBR par ex.)
        public bool VerifyFailed;        // vérification UEFI échouée après la réparation
        public string Message = "";
        public string Steps = "";
        public string ExtendNote = "";
        public string HardwareNote = "";
        public string UnattendNote = "";
        public string Checks = "";
        public bool RequiresArchChange;  // le démarrage a dû changer d'architecture (BIOS ↔ UEFI)
    }
}

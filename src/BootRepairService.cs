namespace DiskCloner
{
    /// <summary>Réparation du démarrage d'un disque cloné sous WinPE (BootRepair, sans exception).</summary>
    public static class BootRepairService
    {
        public static BootRepairResult TryRepair(DiskInfo disk)
        {
            if (disk == null) return new BootRepairResult { Message = "Disque introuvable." };
            return BootRepair.Repair(disk.Number);
        }
    }
}

namespace DiskCloner
{
    /// <summary>Disque de destination d'une copie brute : mis hors ligne le temps de l'écriture.</summary>
    public static class DiskCopyEngine
    {
        /// <summary>Disque en cours de mise hors ligne volontaire pour la copie (0 = aucun).</summary>
        public static uint OffliningDiskNumber;

        /// <summary>Met le disque hors ligne : Windows lâche ses volumes avant l'écriture brute.</summary>
        public static void PrepareDisk(uint diskNumber)
        {
            DiskService.SetOffline(diskNumber, true);
        }
    }
}

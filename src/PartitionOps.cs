using System.Threading;

namespace DiskCloner
{
    /// <summary>Opérations de partition autour d'un clonage vers un disque plus petit (page Clonage).</summary>
    public static class PartitionOps
    {
        /// <summary>Plan de réduction de la partition Windows source pour tenir sur la destination.</summary>
        public static ShrinkPlan PlanShrinkForClone(DiskInfo src, DiskInfo dst)
        {
            return ShrinkClone.Analyze(src, (long)dst.Size);
        }

        /// <summary>Réduit la partition à newBytes et la relit ; erreur ou "".</summary>
        public static string ReducePartition(uint diskNumber, uint partitionNumber, long newBytes, out PartitionInfo part)
        {
            part = null;
            string err = PartitionResizer.Resize(diskNumber, partitionNumber, (ulong)newBytes);
            if (err.Length > 0) return "Windows n'a pas pu réduire la partition : " + err;
            DiskInfo d = DriveUtils.GetDiskByNumber(diskNumber);
            foreach (PartitionInfo p in PartitionService.GetPartitions(diskNumber, d != null ? d.Size : 0))
                if (!p.IsUnallocated && p.PartitionNumber == partitionNumber) part = p;
            return "";
        }

        /// <summary>Remet la partition à la taille donnée (retries nouvelles tentatives espacées de delayMs) ; erreur ou "".</summary>
        public static string GrowPartition(uint diskNumber, uint partitionNumber, ulong bytes, int retries, int delayMs)
        {
            string err = PartitionResizer.Resize(diskNumber, partitionNumber, bytes);
            for (int i = 0; i < retries && err.Length > 0; i++)
            {
                Thread.Sleep(delayMs);
                err = PartitionResizer.Resize(diskNumber, partitionNumber, bytes);
            }
            return err;
        }

        /// <summary>Reconstruit le démarrage du disque cloné.</summary>
        public static BootRepairResult ReinstallOnClonedDisk(uint diskNumber)
        {
            return BootRepair.Repair(diskNumber);
        }

        /// <summary>Agrandit la partition Windows du disque cloné jusqu'à la fin.</summary>
        public static MaximizeResult MaximizeCloned(DiskInfo disk)
        {
            return DiskMaximizer.Run(disk, null);
        }
    }
}

using System;
using System.Collections.Generic;

namespace DiskCloner
{
    /// <summary>Accès rapide aux disques de la machine.</summary>
    public static class DriveUtils
    {
        /// <summary>Le disque de ce numéro tel que Windows le voit maintenant ; null s'il a disparu.</summary>
        public static DiskInfo GetDiskByNumber(uint number)
        {
            foreach (DiskInfo d in DiskService.GetDisks())
                if (d.Number == number) return d;
            return null;
        }

        /// <summary>
        /// Partitions de données sans lettre de lecteur sur les disques autres que le disque système
        /// (celui de la lettre systemDrive, ou le disque de Windows en cours si elle est vide) et que
        /// les disques exclus : des volumes que Windows n'a pas (encore) montés.
        /// </summary>
        public static List<PartitionInfo> LetterlessNonSystemPartitions(string systemDrive, HashSet<uint> except)
        {
            string sys = (systemDrive ?? "").Trim().TrimEnd(':', '\\').ToUpperInvariant();
            List<PartitionInfo> found = new List<PartitionInfo>();
            foreach (DiskInfo d in DiskService.GetDisks())
            {
                if ((except != null && except.Contains(d.Number)) || (sys.Length == 0 && d.IsProtected)) continue;
                List<PartitionInfo> parts = PartitionService.GetPartitions(d.Number, d.Size);
                if (sys.Length > 0 && parts.Exists(p => string.Equals((p.DriveLetter ?? "").Trim().TrimEnd(':'), sys, StringComparison.OrdinalIgnoreCase))) continue;
                foreach (PartitionInfo p in parts)
                    if (!p.IsUnallocated && p.Role == PartitionRole.Data && string.IsNullOrEmpty(p.DriveLetter)) found.Add(p);
            }
            return found;
        }
    }
}

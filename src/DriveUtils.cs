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
    }
}

using System;
using System.Collections.Generic;

namespace DiskCloner
{
    public sealed partial class PartitionInfo
    {
        /// <summary>Disque qui porte la partition (renseigné par PartitionService.GetPartitions).</summary>
        public uint DiskNumber { get; set; }

        /// <summary>
        /// Partitions relues du disque de ce numéro, seulement s'il s'agit toujours du même disque
        /// (numéro de série, sinon nom) ; null si le disque a disparu ou a été remplacé.
        /// </summary>
        public static List<PartitionInfo> FreshForDiskData(uint diskNumber, string serial, string friendlyName)
        {
            DiskInfo d = DriveUtils.GetDiskByNumber(diskNumber);
            if (d == null) return null;
            bool same = (serial ?? "").Trim().Length > 0
                ? string.Equals((d.SerialNumber ?? "").Trim(), serial.Trim(), StringComparison.OrdinalIgnoreCase)
                : string.Equals(d.FriendlyName ?? "", friendlyName ?? "", StringComparison.OrdinalIgnoreCase);
            return same ? PartitionService.GetPartitions(diskNumber, d.Size) : null;
        }
    }
}

using System;
using System.Collections.Generic;

namespace DiskCloner
{
    public static partial class PartitionResizer
    {
        /// <summary>Étend la partition du Windows en cours au-delà de sa récupération (SystemExtend).</summary>
        public static SysExtendResult ExtendSystemPartition(uint diskNumber, Action<string, double> progress, bool dry, Action<string> log)
        {
            DiskInfo disk = DriveUtils.GetDiskByNumber(diskNumber);
            if (disk == null) return new SysExtendResult { DryRun = dry, Message = "Disque " + diskNumber + " introuvable." };
            SysExtendPlan plan = SystemExtend.Plan(new List<PartitionInfo>(PartitionService.GetPartitions(disk.Number, disk.Size)),
                Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", disk.PartitionStyle == 2);
            if (!plan.Applicable) return new SysExtendResult { DryRun = dry, Message = plan.Reason };
            return SystemExtend.Run(disk, plan, dry, delegate(string m)
            {
                if (log != null) log(m);
                if (progress != null) progress(m, -1);
            });
        }
    }
}

using System.Collections.Generic;

namespace DiskCloner
{
    /// <summary>Plans d'agrandissement de la page Partitions : vue de Windows et table réelle du disque.</summary>
    public static class PartitionZoneEngine
    {
        /// <summary>
        /// Plan tiré des partitions telles que Windows les liste (capacité du disque : capacityHint
        /// si elle est connue, sinon la taille annoncée).
        /// </summary>
        public static MaximizePlan BuildMaximizePlan(DiskInfo disk, List<PartitionInfo> parts, long capacityHint)
        {
            int sector = (int)disk.LogicalSectorSize;
            DiskLayout l = new DiskLayout { SectorSize = sector, DiskBytes = capacityHint > 0 ? capacityHint : (long)disk.Size,
                Style = disk.PartitionStyle == 2 ? "GPT" : disk.PartitionStyle == 1 ? "MBR" : "RAW" };
            if (l.Style == "GPT") l.LastUsableLba = l.DiskBytes / sector - 34;
            int index = 0;
            foreach (PartitionInfo p in parts)
            {
                if (p.IsUnallocated) continue;
                l.Partitions.Add(new LayoutPartition { Index = index++, SectorSize = sector, StartLba = (long)p.Offset / sector,
                    EndLba = (long)(p.Offset + p.Size) / sector - 1, TypeGuid = (p.GptType ?? "").Trim('{', '}'), MbrType = p.MbrType });
            }
            return DiskMaximizer.Plan(l, DiskMaximizer.FindWindowsStart(parts));
        }

        /// <summary>Plan tiré de la table de partitions lue sur le disque lui-même.</summary>
        public static MaximizePlan BuildPhysicalPlan(DiskInfo disk)
        {
            return DiskMaximizer.Preview(disk);
        }
    }
}

using System.Collections.Generic;

namespace DiskCloner.Repair
{
    /// <summary>Le résultat de l'analyse d'une copie : constats, réparations proposées, partitions.</summary>
    public sealed class RepairReport
    {
        public long DiskBytes;
        public int SectorSize;
        public long ClonedBytes;
        /// <summary>Raison d'une analyse impossible ; null quand l'analyse a eu lieu.</summary>
        public string Aborted;
        public string TableStyle = "";
        public bool TableHealthy;
        public List<RepairFinding> Findings = new List<RepairFinding>();
        public List<RepairAction> Actions = new List<RepairAction>();
        public List<RepairPartition> Partitions = new List<RepairPartition>();
    }

    /// <summary>Un constat : État ok / fix / warn / bad / info, et l'action qui le répare.</summary>
    public sealed class RepairFinding
    {
        public string State = "info";
        public string Title = "";
        public string Detail = "";
        public string ActionId = "";
    }

    /// <summary>Une réparation proposée, avec sa preuve et les écritures qu'elle fait.</summary>
    public sealed class RepairAction
    {
        public string Id = "";
        public string Title = "";
        public string Detail = "";
        public string Proof = "";
        public bool Selected;
        public long PartitionOffset;
        /// <summary>Passe par un outil de Windows (chkdsk) au lieu d'écritures directes.</summary>
        public bool NeedsWindows;
        public RepairRisk Risk = RepairRisk.Safe;
        public List<RepairWrite> Writes = new List<RepairWrite>();
    }

    /// <summary>Une écriture : les octets à poser et ceux qu'ils remplacent.</summary>
    public sealed class RepairWrite
    {
        public long Offset;
        public byte[] Data;
        public string Why = "";
        public byte[] Original;
    }

    /// <summary>Une partition de la copie, lue dans la table ou retrouvée par la recherche.</summary>
    public sealed class RepairPartition
    {
        public long Offset;
        public long Length;
        public long End { get { return Offset + Length; } }
        public string FileSystem = "";
        public string BootState = "";
        public string Origin = "";
        public string Label = "";
    }
}

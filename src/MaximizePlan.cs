using System.Collections.Generic;

namespace DiskCloner
{
    /// <summary>Plan d'agrandissement de la partition Windows (DiskMaximizer.Plan).</summary>
    public sealed class MaximizePlan
    {
        public bool Applicable;
        public string Reason = "";
        public DiskLayout Layout;
        public LayoutPartition Windows;
        public long UsableEndBytes;
        public long GainBytes;
        /// <summary>Partitions de récupération qui suivent Windows (déplacées, sinon supprimées).</summary>
        public List<LayoutPartition> ToRemove = new List<LayoutPartition>();
        public bool MergeRecovery;
        public bool CanMove;
        public string MoveReason = "";
        /// <summary>Espace libre devant Windows, regagné en la déplaçant vers le début du disque.</summary>
        public long LeftGapBytes;
        public long LeftNewStartBytes;
    }

    /// <summary>Résultat de DiskMaximizer.Run.</summary>
    public sealed class MaximizeResult
    {
        public bool Success;
        public bool Skipped;
        public bool Partial;
        public string Message = "";
        public long BeforeBytes;
        public long AfterBytes;
        public bool MovedLeft;
        public int Moved;
        public int Removed;
    }
}

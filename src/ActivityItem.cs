/*
 * Holds one activity shown as a card: the disk it concerns, its label, kind, state, progress and
 * timing. The WPF elements of its card are kept as internal fields so the card can be updated in
 * place.
 */
using System;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace DiskCloner {
    // ========================================================== ACTIVITÉ ==========
    public sealed class ActivityItem {
        public DiskInfo Disk;
        public string Label, Kind = "";
        public ActState State = ActState.Running;
        public CloneProgressState Progress;
        public long TotalBytes;
        public DateTime Created = DateTime.Now, Started = DateTime.Now, Ended = DateTime.MinValue;
        public string Detail = "";
        public int QueuePos = 0;
        // widgets of the card
        internal Border Card, IconBox, StateChip;
        internal TextBlock Title, Sub, Pct, Eta, StateChipText;
        internal Path IconPath;
        internal Grid BarGrid;
        internal ColumnDefinition BarFill, BarRest;
    }
}

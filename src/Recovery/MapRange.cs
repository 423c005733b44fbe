using System.Windows;
using System.Windows.Controls;
namespace DiskCloner.Recovery {
    // ============================================================ RECOVERY MAP ====================
    public sealed class MapRange { public long Offset, Length; public RangeState State; public long End { get { return Offset + Length; } } }
}

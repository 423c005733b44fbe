using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace DiskCloner
{
    /// <summary>
    /// Plan de copie partiel : décrit quels octets du disque source doivent RÉELLEMENT être copiés
    /// vers la destination. Chaque tranche peut lire un périphérique différent du disque source
    /// (Device/DeviceOffset), par exemple un instantané.
    /// </summary>
    public sealed class CopyPlan : IDisposable
    {
        /// <summary>Granularité d'alignement des tranches (octets).</summary>
        public const int Align = 4096;

        public readonly long TotalBytes;
        public readonly List<Extent> Extents = new List<Extent>();
        public string Note = "";

        /// <summary>True = plan partiel construit à partir de zones à sauter.</summary>
        public bool Smart;

        public List<ShrinkTail> TailMoves;

        public long CompactMinTarget;

        /// <summary>Verrous sur des volumes : libérés dans Dispose.</summary>
        private readonly List<SafeFileHandle> _lockedVolumes = new List<SafeFileHandle>();
        /// <summary>Nettoyages différés : exécutés dans Dispose.</summary>
        private readonly List<Action> _cleanups = new List<Action>();

        public CopyPlan(long totalBytes)
        {
            TotalBytes = totalBytes;
        }

        public long PlannedBytes
        {
            // This is recomputed on every call and assumes extents do not overlap. Overlaps would
            // count bytes twice and could make SkippedBytes negative.
            get { long s = 0; foreach (var e in Extents) s += e.Length; return s; }
        }

        public long SkippedBytes { get { return TotalBytes - PlannedBytes; } }

        /// <summary>True si au moins une tranche est lue depuis un autre périphérique que le disque source.</summary>
        public bool UsesSnapshot
        {
            // An extent counts only when it names a device and is not flagged FromSourceDisk.
            get { foreach (var e in Extents) if (e.Device != null && !e.FromSourceDisk) return true; return false; }
        }

        /// <summary>Clone complet : un seul extent couvrant tout le disque.</summary>
        public static CopyPlan Full(long totalBytes, string note)
        {
            var p = new CopyPlan(totalBytes);
            // A total of zero or less gives an empty plan rather than a zero-length extent.
            if (totalBytes > 0) p.Extents.Add(new Extent { Offset = 0, Length = totalBytes });
            p.Note = note;
            return p;
        }

        /// <summary>Complément des zones à sauter (en octets, triées et bornées par TotalBytes).</summary>
        public static CopyPlan FromSkips(long totalBytes, List<Extent> skips, string note)
        {
            var p = new CopyPlan(totalBytes);
            var sorted = new List<Extent>(skips);
            // The loop below moves a single cursor forward only, so the skips must be sorted by
            // offset first. Otherwise a later, lower skip would be ignored.
            sorted.Sort(delegate(Extent a, Extent b) { return a.Offset.CompareTo(b.Offset); });
            long cursor = 0;
            foreach (var s in sorted)
            {
                // Raising start to the cursor merges overlapping skips. Clamping end to totalBytes
                // drops any part past the disk. Example: skips [0,100) and [50,200) on a 1000-byte
                // disk leave a single extent [200,1000).
                long start = Math.Max(s.Offset, cursor);
                long end = Math.Min(s.Offset + s.Length, totalBytes);
                // A skip that lies wholly inside an earlier one, or wholly beyond totalBytes,
                // changes nothing.
                if (end <= start) continue;
                if (start > cursor) p.Extents.Add(new Extent { Offset = cursor, Length = start - cursor });
                cursor = end;
            }
            // This adds whatever remains after the last skip. With no skips, the plan is one
            // extent covering the whole disk.
            if (cursor < totalBytes) p.Extents.Add(new Extent { Offset = cursor, Length = totalBytes - cursor });
            p.Smart = true;
            p.Note = note;
            return p;
        }

        /// <summary>Fait lire la portion couverte de la plage [<paramref name="start"/>, <paramref name="end"/>)
        /// depuis <paramref name="device"/> (décalage relatif à <paramref name="start"/>), sans affecter
        /// la source du reste du plan.</summary>
        public void AssignSource(long start, long end, string device)
        {
            var result = new List<Extent>();
            foreach (var ex in Extents)
            {
                long exEnd = ex.Offset + ex.Length;
                if (exEnd <= start || ex.Offset >= end) { result.Add(ex); continue; } // hors de la plage
                // The left part starts at the same disk offset, so its DeviceOffset is kept as is.
                if (ex.Offset < start) result.Add(new Extent { Offset = ex.Offset, Length = start - ex.Offset, Device = ex.Device, DeviceOffset = ex.DeviceOffset }); // bout gauche intact
                long os = Math.Max(ex.Offset, start), oe = Math.Min(exEnd, end);
                // DeviceOffset is measured from start, not from the extent. Example: start=1000
                // and os=1500 read from offset 500 on the new device.
                result.Add(new Extent { Offset = os, Length = oe - os, Device = device, DeviceOffset = os - start }); // partie dans la plage : nouvelle source
                // The right part keeps its old device. Its DeviceOffset moves forward by the bytes
                // cut off in front, end - ex.Offset.
                if (exEnd > end) result.Add(new Extent { Offset = end, Length = exEnd - end, Device = ex.Device, DeviceOffset = ex.DeviceOffset + (end - ex.Offset) }); // bout droit intact
            }
            Extents.Clear();
            Extents.AddRange(result);
        }

        /// <summary>Borne le plan à un disque destination plus petit (limit) : les parties situées après
        /// cette limite sont supprimées.
        /// Device/DeviceOffset portés par les extents gardés inchangés.</summary>
        public void ClipTo(long limit)
        {
            var result = new List<Extent>();
            foreach (var ex in Extents)
            {
                if (ex.Offset >= limit) continue;
                // Only the length shrinks. The start is unchanged, so DeviceOffset needs no shift.
                long len = Math.Min(ex.Length, limit - ex.Offset);
                result.Add(new Extent { Offset = ex.Offset, Length = len, Device = ex.Device, DeviceOffset = ex.DeviceOffset });
            }
            Extents.Clear(); Extents.AddRange(result);
        }

        /// <summary>Ne conserve que la portion du plan située dans [<paramref name="start"/>,
        /// <paramref name="end"/>) ; les offsets restent ceux du disque.
        /// DeviceOffset décalé en conséquence.</summary>
        public void Restrict(long start, long end)
        {
            var result = new List<Extent>();
            foreach (var ex in Extents)
            {
                long os = Math.Max(ex.Offset, start), oe = Math.Min(ex.Offset + ex.Length, end);
                if (oe <= os) continue;
                // The head trimmed off by start is added to DeviceOffset, so the device read stays
                // aligned with the disk offset.
                result.Add(new Extent { Offset = os, Length = oe - os, Device = ex.Device, DeviceOffset = ex.DeviceOffset + (os - ex.Offset) });
            }
            Extents.Clear(); Extents.AddRange(result);
        }

        internal void HoldVolume(SafeFileHandle volume) { _lockedVolumes.Add(volume); }
        internal void AddCleanup(Action cleanup) { _cleanups.Add(cleanup); }

        /// <summary>Transfère les ressources (verrous, nettoyages) d'un autre plan dans
        /// celui-ci : libérées au même endroit (Dispose) que celles du plan principal.</summary>
        internal void AdoptResources(CopyPlan other)
        {
            // Clearing the other plan's lists means its own Dispose will not unlock or run these a
            // second time.
            _lockedVolumes.AddRange(other._lockedVolumes); other._lockedVolumes.Clear();
            _cleanups.AddRange(other._cleanups); other._cleanups.Clear();
        }

        public void Dispose()
        {
            // Unlock and dispose are guarded separately, so one failing handle does not leave the
            // rest locked. Volumes are released before the cleanups run.
            foreach (var v in _lockedVolumes) { try { NativeMethods.UnlockVolume(v); } catch { } try { v.Dispose(); } catch { } }
            _lockedVolumes.Clear();
            foreach (var c in _cleanups) { try { c(); } catch { } }
            _cleanups.Clear();
        }
    }
}

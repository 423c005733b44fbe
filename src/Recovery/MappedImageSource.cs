using System;
using System.Collections.Generic;
using System.IO;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Image de sauvetage lue a travers sa carte : ce que le sauvetage n'a pas lu (secteurs illisibles,
    /// zones jamais atteintes) est illisible ici aussi, jamais livre comme des donnees.
    /// </summary>
    public sealed class MappedImageSource : BlockSourceBase, IKnownUnreadable
    {
        private readonly IReadOnlySource _raw;
        private readonly long[] _starts, _ends;     // zones non sauvees, triees

        public MappedImageSource(IReadOnlySource raw, AcquisitionMap map)
        {
            if (map.Size != raw.Length)
                throw new InvalidOperationException("La carte de sauvetage ne correspond pas a cette image (" + map.Size.ToString("N0") + " octets au lieu de " + raw.Length.ToString("N0") + ").");
            _raw = raw;
            _identity = raw.Identity;
            var gaps = new List<MapRange>();
            foreach (RangeState s in new[] { RangeState.NotTried, RangeState.Partial, RangeState.Error, RangeState.Deferred }) gaps.AddRange(map.Snapshot(s));
            gaps.Sort(delegate(MapRange a, MapRange b) { return a.Offset.CompareTo(b.Offset); });
            _starts = new long[gaps.Count];
            _ends = new long[gaps.Count];
            for (int i = 0; i < gaps.Count; i++) { _starts[i] = gaps[i].Offset; _ends[i] = gaps[i].End; }
        }

        // Les zones non sauvees sont connues d'avance par la carte, sans avoir a les lire.
        bool IKnownUnreadable.OverlapsUnreadable(long offset, long length)
        {
            return length > 0 && (Unsaved(offset, length) || OverlapsUnreadable(offset, length));
        }

        private bool Unsaved(long offset, long length)
        {
            int i = Array.BinarySearch(_ends, offset);
            i = i < 0 ? ~i : i + 1;                     // premiere zone qui finit apres offset
            return i < _starts.Length && _starts[i] < offset + length;
        }

        protected override int ReadRaw(long offset, byte[] buffer, int bufferOffset, int count)
        {
            if (Unsaved(offset, count))
                throw new IOException("zone non sauvee par le sauvetage (carte)");
            ReadResult r = _raw.Read(offset, buffer, bufferOffset, count);
            if (!r.Complete) throw new IOException(r.Errors.Count > 0 ? r.Errors[0] : "lecture de l'image impossible");
            return count;
        }

        public override void Dispose() { _raw.Dispose(); }
    }
}

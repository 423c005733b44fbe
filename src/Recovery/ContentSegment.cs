using System;
using System.Collections.Generic;
using System.Linq;

namespace DiskCloner.Recovery
{
    /// <summary>Segment de contenu : lecture depuis la source, octets litteraux, ou zeros.</summary>
    public sealed class ContentSegment
    {
        public long SourceOffset;   // offset dans la source (si Inline == null)
        public long Length;
        public byte[] Inline;       // contenu resident (fichier tres petit)
        public bool Zero;           // segment rempli de zeros
    }

    /// <summary>Calculs sur les segments de contenu.</summary>
    public static class SegmentMath
    {
        /// <summary>Conserve les segments jusqu'a valid octets, puis complete avec des zeros jusqu'a size octets.</summary>
        public static List<ContentSegment> ZeroAfter(List<ContentSegment> list, long valid, long size)
        {
            // Nothing to cut. The same list instance is returned, not a copy.
            if (valid < 0 || valid >= size) return list;
            long total = 0; foreach (var s in list) total += s.Length;
            // When the segments cover less than valid, the list is left unchanged, with no zero
            // padding.
            if (total < valid) return list;
            var r = new List<ContentSegment>();
            long x = 0;
            foreach (var s in list)
            {
                if (x >= valid) break;
                // A segment that straddles valid is replaced by a truncated copy. The caller's
                // segment is not modified.
                if (x + s.Length <= valid) r.Add(s);
                else r.Add(new ContentSegment { SourceOffset = s.SourceOffset, Zero = s.Zero, Inline = s.Inline, Length = valid - x });
                x += s.Length;
            }
            // Example: segments of 4096 + 4096, valid 5000 and size 8192 give 4096, 904, then 3192
            // zero bytes.
            r.Add(new ContentSegment { Zero = true, Length = size - valid });
            return r;
        }
    }

    /// <summary>
    /// Verifications des fichiers retrouves par rapport a la disponibilite des donnees sur la source.
    /// </summary>
    public static class RecoveryChecks
    {
        /// <summary>
        /// Declare partiels les fichiers complets dont une partie du contenu est hors du support ou dans une zone illisible ;
        /// renvoie le nombre de fichiers declasses.
        /// </summary>
        public static int DowngradeUnreadable(IReadOnlySource src, IEnumerable<FsCandidate> list)
        {
            // Sources without bad-sector tracking are checked only against the medium bounds.
            var badness = src as IKnownUnreadable;
            int n = 0;
            foreach (var cand in list)
            {
                var e = cand.Entry;
                // Only Complete and Hypothesis entries are downgraded and counted.
                if (e.Content != ContentStatus.Complete && e.Content != ContentStatus.Hypothesis) continue;
                bool bad = false;
                // Only the first Size bytes are checked, so slack in the last segment is ignored.
                long remaining = cand.Size;
                try
                {
                    foreach (var seg in cand.Segments())
                    {
                        if (remaining <= 0) break;
                        long take = Math.Min(seg.Length, remaining);
                        remaining -= take;
                        if (seg.Inline == null && !seg.Zero && take > 0 &&
                            (seg.SourceOffset < 0 || seg.SourceOffset + take > src.Length ||
                             (badness != null && badness.OverlapsUnreadable(seg.SourceOffset, take))))
                        { bad = true; break; }
                    }
                }
                catch (Exception) { bad = true; }
                // Any exception raised while enumerating segments also counts as unreadable.
                if (bad)
                {
                    e.Content = ContentStatus.Partial;
                    n++;
                    e.ValidationEvidence.Add("Une partie du contenu se trouve hors du support ou dans une zone illisible (copie de sauvetage incomplete, secteurs defectueux) : fichier partiel.");
                }
            }
            return n;
        }
    }
}

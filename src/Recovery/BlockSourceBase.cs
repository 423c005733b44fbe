using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace DiskCloner.Recovery
{
    /// <summary>Classe de base des sources en lecture seule, avec memorisation des secteurs illisibles.</summary>
    public abstract class BlockSourceBase : IReadOnlySource, IDisposable, IKnownUnreadable
    {
        /// <summary>
        /// Returns the number of bytes actually read. Read and TryReadBlock call it only while
        /// holding _ioLock. IO, access, argument and invalid-operation exceptions are turned into
        /// errors by the callers; any other exception propagates.
        /// </summary>
        protected abstract int ReadRaw(long offset, byte[] buffer, int bufferOffset, int count);

        /// <summary>
        /// True when at least one sector touched by [offset, offset + length) has been recorded as
        /// unreadable by an earlier Read.
        /// </summary>
        public bool OverlapsUnreadable(long offset, long length)
        {
            lock (_ioLock)
            {
                if (_bad.Count == 0 || length <= 0) return false;
                // The sorted copy is rebuilt only after new bad sectors were added, so repeated
                // queries cost one binary search.
                if (_badDirty) { var arr = new long[_bad.Count]; _bad.CopyTo(arr); Array.Sort(arr); _badSorted = arr; _badDirty = false; }
                int sector = Math.Max(1, SectorSize);
                // Example with 512-byte sectors: offset 1000 and length 100 span sectors 1 to 2
                // (1000 / 512 and 1099 / 512).
                long s0 = offset / sector, s1 = (offset + length - 1) / sector;
                // When s0 is absent, the complement gives the first bad sector above s0. There is
                // an overlap only if that sector is not past s1.
                int i = Array.BinarySearch(_badSorted, s0); if (i < 0) i = ~i;
                return i < _badSorted.Length && _badSorted[i] <= s1;
            }
        }
        public abstract void Dispose();

        private readonly HashSet<long> _bad = new HashSet<long>();
        private long[] _badSorted = new long[0];
        private bool _badDirty;
        protected SourceIdentity _identity = new SourceIdentity();
        private readonly object _ioLock = new object();

        public SourceIdentity Identity { get { return _identity; } }
        public long Length { get { return _identity.SizeBytes; } }
        public int SectorSize { get { return _identity.LogicalSectorSize; } }

        public ReadResult Read(long offset, byte[] buffer, int bufferOffset, int count)
        {
            lock (_ioLock)
                return ReadLocked(offset, buffer, bufferOffset, count);
        }

        private ReadResult ReadLocked(long offset, byte[] buffer, int bufferOffset, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0 || count < 0 || bufferOffset < 0 || bufferOffset + count > buffer.Length)
                throw new ArgumentOutOfRangeException("offset");
            var res = new ReadResult { Offset = offset, RequestedLength = count };
            // Cleared first so that bytes which are unread or past the end come back as zeros
            // rather than stale buffer content.
            Array.Clear(buffer, bufferOffset, count);

            // Example: Length 1000, offset 900, count 200 gives avail 100 and an unknown range
            // [1000, 1100). An offset past the end gives 0.
            long avail = Math.Max(0L, Math.Min(count, Length - offset));
            if (avail < count) { res.UnknownRanges.Add(new ByteRange(offset + avail, count - avail)); res.Errors.Add("au-dela de la fin du support"); }
            if (avail == 0) return res;

            int sector = Math.Max(1, SectorSize);
            // The span is widened to whole sectors, so a retry and a recorded bad sector always
            // start on a sector boundary. Deliver clips back to the requested bytes.
            long first = (offset / sector) * sector;
            long last = ((offset + avail + sector - 1) / sector) * sector;
            // Clamped so that an unaligned tail of the medium is not requested past Length.
            if (last > Length) last = Length;

            const int CHUNK = 1048576;
            // Sized to the aligned span when that is under one chunk. Reused for every chunk and
            // every single-sector retry.
            byte[] tmp = new byte[(int)Math.Min(CHUNK, last - first)];
            for (long pos = first; pos < last; pos += CHUNK)
            {
                int len = (int)Math.Min(CHUNK, last - pos);
                if (TryRead(pos, tmp, len, res))
                { Deliver(pos, len, tmp, 0, offset, avail, buffer, bufferOffset, res); continue; }
                // lecture groupee impossible : repli secteur par secteur (secteurs degrades / USB instables)
                for (long s = pos; s < pos + len; s += sector)
                {
                    // Shorter than a sector only for the final sector when Length is not a
                    // multiple of the sector size.
                    int slen = (int)Math.Min(sector, pos + len - s);
                    if (TryRead(s, tmp, slen, res))
                        Deliver(s, slen, tmp, 0, offset, avail, buffer, bufferOffset, res);
                    else
                    {
                        AddUnknown(res, Clip(s, slen, offset, avail));
                        // Capped at 2,000,000 entries to bound memory; sectors past the cap are
                        // reported but no longer remembered. The flag is set only when the sector
                        // is new.
                        if (_bad.Count < 2000000 && _bad.Add(s / sector)) _badDirty = true;
                    }
                }
            }
            // Needed because the beyond-the-end range was added first, before lower per-sector
            // failures. Known ranges are appended in increasing order and need no sort.
            Normalize(res);
            return res;
        }

        /// <summary>
        /// Lit exactement count octets depuis la source. false : lecture impossible ou plus courte que count,
        /// avec la raison dans error.
        /// </summary>
        public bool TryReadBlock(long offset, byte[] buffer, int bufferOffset, int count, out string error)
        {
            error = "";
            // All or nothing: the whole request must lie inside the medium, and count 0 is
            // refused.
            if (offset < 0 || count <= 0 || offset + count > Length) { error = "hors du support"; return false; }
            try
            {
                int n;
                // Unlike Read, this does not clear the buffer, retry per sector or record bad
                // sectors.
                lock (_ioLock) n = ReadRaw(offset, buffer, bufferOffset, count);
                if (n == count) return true;
                error = "lecture courte";
                return false;
            }
            catch (IOException e) { error = e.Message; return false; }
            catch (UnauthorizedAccessException e) { error = e.Message; return false; }
            catch (ArgumentException e) { error = "lecture refusee par le peripherique (" + e.Message + ")"; return false; }
            catch (InvalidOperationException e) { error = "support ferme ou indisponible (" + e.Message + ")"; return false; }
        }

        /// <summary>
        /// Runs under the lock held by ReadLocked. A failure is appended to res.Errors instead of
        /// being thrown.
        /// </summary>
        private bool TryRead(long pos, byte[] tmp, int len, ReadResult res)
        {
            try
            {
                int n = ReadRaw(pos, tmp, 0, len);
                if (n == len) return true;
                res.Errors.Add("lecture courte a l'offset " + pos);
                return false;
            }
            catch (IOException e) { res.Errors.Add("erreur de lecture a l'offset " + pos + " : " + e.Message); return false; }
            catch (UnauthorizedAccessException e) { res.Errors.Add("acces refuse a l'offset " + pos + " : " + e.Message); return false; }
            catch (ArgumentException e) { res.Errors.Add("lecture refusee par le peripherique a l'offset " + pos + " : " + e.Message); return false; }
            catch (InvalidOperationException e) { res.Errors.Add("support ferme ou indisponible a l'offset " + pos + " : " + e.Message); return false; }
        }

        /// <summary>
        /// Intersection of [pos, pos + len) with the requested [offset, offset + avail). It has
        /// length 0 when they do not meet.
        /// </summary>
        private static ByteRange Clip(long pos, int len, long offset, long avail)
        {
            long a = Math.Max(pos, offset);
            long b = Math.Min(pos + len, offset + avail);
            if (b <= a) return new ByteRange(a, 0);
            return new ByteRange(a, b - a);
        }

        private static void Deliver(long pos, int len, byte[] tmp, int tmpOff, long offset, long avail,
            byte[] buffer, int bufferOffset, ReadResult res)
        {
            ByteRange r = Clip(pos, len, offset, avail);
            if (r.Length <= 0) return;
            // The source index is the intersection's position inside tmp. The destination index is
            // its position relative to the caller's offset.
            Buffer.BlockCopy(tmp, tmpOff + (int)(r.Offset - pos), buffer, bufferOffset + (int)(r.Offset - offset), (int)r.Length);
            AddMerged(res.KnownRanges, r);
        }

        private static void AddUnknown(ReadResult res, ByteRange r) { if (r.Length > 0) AddMerged(res.UnknownRanges, r); }

        private static void AddMerged(List<ByteRange> list, ByteRange r)
        {
            // Merges only with the last range, which relies on ranges being appended in increasing
            // offset order.
            if (list.Count > 0 && list[list.Count - 1].End == r.Offset)
            { var last = list[list.Count - 1]; list[list.Count - 1] = new ByteRange(last.Offset, last.Length + r.Length); }
            else list.Add(r);
        }

        private static void Normalize(ReadResult res)
        {
            res.UnknownRanges.Sort(delegate(ByteRange a, ByteRange b) { return a.Offset.CompareTo(b.Offset); });
            // Walks backwards so that RemoveAt never shifts entries not yet visited. Only exactly
            // adjacent ranges merge.
            for (int i = res.UnknownRanges.Count - 1; i > 0; i--)
                if (res.UnknownRanges[i - 1].End == res.UnknownRanges[i].Offset)
                {
                    res.UnknownRanges[i - 1] = new ByteRange(res.UnknownRanges[i - 1].Offset, res.UnknownRanges[i - 1].Length + res.UnknownRanges[i].Length);
                    res.UnknownRanges.RemoveAt(i);
                }
        }

        protected string ComputeFingerprint()
        {
            // Hashes at most the first 64 KiB, and returns no hash if any of it is unreadable.
            int n = (int)Math.Min(65536L, Length);
            if (n <= 0) return "";
            var buf = new byte[n];
            var r = Read(0, buf, 0, n);
            if (!r.Complete) return "";
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(buf)).Replace("-", "");
        }
    }

    /// <summary>Image disque en memoire.</summary>
    public sealed class MemorySource : BlockSourceBase
    {
        private readonly byte[] _data;
        public MemorySource(byte[] data)
        {
            _data = data;
            _identity = new SourceIdentity { Kind = "image", SizeBytes = data.Length, LogicalSectorSize = 512, PhysicalSectorSize = 512 };
        }
        protected override int ReadRaw(long offset, byte[] buffer, int bufferOffset, int count)
        {
            // Negative when offset is past the data. Clamped so the caller sees a short read.
            int n = (int)Math.Min(count, _data.Length - offset);
            if (n < 0) n = 0;
            Buffer.BlockCopy(_data, (int)offset, buffer, bufferOffset, n);
            return n;
        }
        public override void Dispose() { }
    }
}

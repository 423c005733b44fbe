/*
 * Reads an exFAT volume at a byte offset in a read-only source. Open checks the boot sector, loads
 * the FAT into memory only if it reads back whole, then walks the root directory for the label and
 * the allocation bitmap. Chain turns a starting cluster into a cluster list, either as a
 * contiguous run or by following the FAT. ReadClusters turns that list into bytes, and IsFree
 * answers from the bitmap. ExFatCandidate maps its clusters to merged source segments and passes
 * them, with ValidLength and Size, to SegmentMath.ZeroAfter.
 */
using System;
using System.Collections.Generic;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Volume exFAT lu a travers la source en lecture seule. La bitmap
    /// d'allocation, quand elle est lisible, dit quels clusters sont libres ;
    /// sans elle, IsFree repond toujours non.
    /// </summary>
    public sealed class ExFatVolume
    {
        public readonly IReadOnlySource Source;
        public readonly long Offset;
        public int BytesPerSector;
        public int SectorsPerCluster;
        public int ClusterSize;
        public long FatOffset;
        public long HeapOffset;
        public long ClusterCount;
        public uint RootCluster;
        public string Label = "";

        private uint[] _fat;
        private byte[] _bitmap;

        private ExFatVolume(IReadOnlySource src, long offset) { Source = src; Offset = offset; }

        public bool BitmapKnown { get { return _bitmap != null; } }

        public static ExFatVolume Open(IReadOnlySource src, long offset, out string why)
        {
            why = "";
            byte[] boot = new byte[512];
            if (!src.Read(offset, boot, 0, 512).Complete || boot[510] != 0x55 || boot[511] != 0xAA
                || System.Text.Encoding.ASCII.GetString(boot, 3, 8) != "EXFAT   ")
            { why = "secteur de demarrage exFAT illisible"; return null; }
            // Bytes per sector and sectors per cluster are stored as base-2 exponents at offsets
            // 108 and 109; offset 110 holds the number of FATs.
            int bits = boot[108], spc = boot[109], fats = boot[110];
            long fatOff = BitConverter.ToUInt32(boot, 80), fatLen = BitConverter.ToUInt32(boot, 84);
            long heapOff = BitConverter.ToUInt32(boot, 88), clusters = BitConverter.ToUInt32(boot, 92);
            uint root = BitConverter.ToUInt32(boot, 96);
            // Sectors must be 512 to 4096 bytes, and spc at most 25 minus bits caps a cluster at
            // 2^25 bytes. The root must be a cluster index from 2 to clusters+1.
            if (bits < 9 || bits > 12 || spc > (25 - bits) || fats < 1 || fats > 2 || clusters == 0
                || fatOff == 0 || fatLen == 0 || heapOff == 0 || root < 2 || root >= (clusters + 2))
            { why = "parametres exFAT invalides"; return null; }
            ExFatVolume v = new ExFatVolume(src, offset);
            v.BytesPerSector = 1 << bits;
            v.SectorsPerCluster = 1 << spc;
            // Example: bits 9 and spc 3 give 512-byte sectors, 8 sectors per cluster and a
            // ClusterSize of 4096.
            v.ClusterSize = v.BytesPerSector << spc;
            // Boot-sector positions are sector counts from the volume start, turned here into
            // absolute source byte offsets.
            v.FatOffset = offset + fatOff * v.BytesPerSector;
            v.HeapOffset = offset + heapOff * v.BytesPerSector;
            v.ClusterCount = clusters;
            v.RootCluster = root;
            // La FAT fait FatLength secteurs, mais seules ClusterCount + 2 entrees comptent.
            long fatBytes = Math.Min(fatLen * v.BytesPerSector, (clusters + 2) * 4);
            if (fatBytes > 256L * 1024 * 1024) { why = "table FAT exFAT trop grande"; return null; }
            byte[] fb = new byte[fatBytes];
            // If the FAT does not read back whole, _fat stays null, and FAT-following chains end
            // after their first cluster.
            if (src.Read(v.FatOffset, fb, 0, fb.Length).Complete)
            {
                v._fat = new uint[fb.Length / 4];
                for (int i = 0; i < v._fat.Length; i++) v._fat[i] = BitConverter.ToUInt32(fb, i * 4);
            }
            // Entrees du repertoire racine : volume label (0x83), bitmap (0x81).
            byte[] rootBytes = v.ReadClusters(v.Chain(root, 64, false, 0));
            if (rootBytes != null)
                for (int pos = 0; pos + 32 <= rootBytes.Length; pos += 32)
                {
                    byte et = rootBytes[pos];
                    // Entry type 0x00 marks the end of the directory, so the scan stops there.
                    if (et == 0x00) break;
                    if (et == 0x83)
                    {
                        // The character count at pos+1 is capped at 11 UTF-16 characters.
                        int n = Math.Min((int)rootBytes[pos + 1], 11);
                        v.Label = System.Text.Encoding.Unicode.GetString(rootBytes, pos + 2, n * 2);
                    }
                    else if (et == 0x81)
                    {
                        // The bitmap entry holds its first cluster at +20 and its data length at
                        // +24.
                        uint first = BitConverter.ToUInt32(rootBytes, pos + 20);
                        long len = BitConverter.ToInt64(rootBytes, pos + 24);
                        // One bit per cluster, rounded up: 1000 clusters need 125 bytes.
                        long need = (clusters + 7) / 8;
                        if (v.IsValidCluster(first) && len >= need && len <= 64L * 1024 * 1024)
                        {
                            byte[] bm = new byte[need];
                            int cs = v.ClusterSize;
                            bool ok = true;
                            // The bitmap is read as consecutive clusters from its first cluster,
                            // copying only up to need bytes. Any failed read drops the whole
                            // bitmap.
                            for (long done = 0; done < need && ok; done += cs)
                            {
                                byte[] buf = new byte[cs];
                                ok = src.Read(v.ClusterOffset((uint)(first + done / cs)), buf, 0, cs).Complete;
                                if (ok) Array.Copy(buf, 0, bm, done, Math.Min(cs, need - done));
                            }
                            if (ok) v._bitmap = bm;
                        }
                    }
                }
            return v;
        }

        /// <summary>
        /// Heap clusters are numbered from 2, so valid indexes run from 2 to ClusterCount+1.
        /// </summary>
        public bool IsValidCluster(uint c) { return c >= 2 && c < ((long)ClusterCount + 2); }

        /// <summary>
        /// Example: cluster 5 with a 4096-byte ClusterSize sits at HeapOffset + 12288.
        /// </summary>
        public long ClusterOffset(uint c) { return HeapOffset + ((long)(c - 2)) * ClusterSize; }

        /// <summary>true UNIQUEMENT si la bitmap existe et dit libre.</summary>
        public bool IsFree(uint c)
        {
            if (_bitmap == null || !IsValidCluster(c)) return false;
            long i = c - 2;
            // Bit (i & 7) of byte (i >> 3), where 0 means free. Example: cluster 10 gives i = 8,
            // which is bit 0 of byte 1.
            return (_bitmap[i >> 3] & (1 << (int)(i & 7))) == 0;
        }

        /// <summary>Clusters d'un flux. Flux contigu : premier->premier+count-1.
        /// Sinon la chaine FAT est suivie (32 bits, valeurs speciales exFAT, boucles).</summary>
        public List<uint> Chain(uint start, long count, bool contiguous, long maxClusters)
        {
            List<uint> chain = new List<uint>();
            // A count of zero or less falls back to maxClusters, or to one cluster when that is
            // also zero or less.
            if (count <= 0) count = maxClusters > 0 ? maxClusters : 1;
            if (contiguous)
            {
                // A contiguous run stops at the first invalid cluster or at 4,194,304 entries.
                for (long i = 0; i < count && chain.Count < (4 << 20); i++)
                {
                    uint c = (uint)(start + i);
                    if (!IsValidCluster(c)) break;
                    chain.Add(c);
                }
                return chain;
            }
            HashSet<uint> seen = new HashSet<uint>();
            uint cur = start;
            // The seen set ends the walk at a FAT loop, and count caps its length.
            while (IsValidCluster(cur) && chain.Count < count && seen.Add(cur))
            {
                chain.Add(cur);
                // With no FAT, or a cluster past the table, the chain ends at the current cluster.
                if (_fat == null || cur >= _fat.Length) break;
                uint nxt = _fat[cur];
                // FAT exFAT : >= 0xFFFFFFF8 = fin de chaine, 0x00 et 0x01 = pas de suivant.
                if (nxt >= 0xFFFFFFF8 || nxt == 0 || nxt == 1) break;
                cur = nxt;
            }
            return chain;
        }

        /// <summary>L'integrite de la chaine est prouvee par sa longueur.</summary>
        public bool ChainIntact(uint start, long count)
        {
            // Count is also passed as maxClusters. A count of 0 therefore walks one cluster and
            // reports false.
            List<uint> ch = Chain(start, count, false, count);
            return ch.Count == count;
        }

        public byte[] ReadClusters(List<uint> clusters)
        {
            // Returns null for an empty list, for more than 256 MiB, or when any cluster read
            // fails.
            if (clusters.Count == 0 || (long)clusters.Count * ClusterSize > 256L * 1024 * 1024) return null;
            byte[] data = new byte[clusters.Count * ClusterSize];
            for (int i = 0; i < clusters.Count; i++)
            {
                byte[] part = new byte[ClusterSize];
                if (!Source.Read(ClusterOffset(clusters[i]), part, 0, ClusterSize).Complete) return null;
                Array.Copy(part, 0, data, (long)i * ClusterSize, ClusterSize);
            }
            return data;
        }
    }

    public sealed class ExFatCandidate : FsCandidate
    {
        public ExFatVolume Volume;
        public List<uint> Clusters = new List<uint>();
        /// <summary>Longueur valide ; -1 si inconnue.</summary>
        public long ValidLength = -1;

        public override List<ContentSegment> Segments()
        {
            List<ContentSegment> segs = new List<ContentSegment>();
            foreach (uint c in Clusters)
            {
                long off = Volume.ClusterOffset(c);
                // Clusters that are adjacent on the source are merged: clusters 7, 8 and 9 give
                // one segment three clusters long.
                if (segs.Count > 0 && segs[segs.Count - 1].SourceOffset + segs[segs.Count - 1].Length == off)
                    segs[segs.Count - 1].Length += Volume.ClusterSize;
                else
                    segs.Add(new ContentSegment { SourceOffset = off, Length = Volume.ClusterSize });
            }
            // ValidLength is -1 when unknown.
            return SegmentMath.ZeroAfter(segs, ValidLength, Size);
        }
    }
}

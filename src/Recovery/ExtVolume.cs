/*
 * Opens an ext2/3/4 partition found at an offset in a read-only source and maps inode content to
 * byte ranges on that source. Open checks and parses the superblock, rejects layouts it does not
 * handle, clips the block count to the partition and reads the group descriptors to locate each
 * group's inode table. ReadInode then locates inodes through those tables, and Map turns an
 * inode's block pointers or extent tree into zero-filled and readable segments. ReadAll assembles
 * those segments into one buffer. ExtCandidate carries such a segment list as its content plan.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Lecture des partitions ext2 / ext3 / ext4 : superbloc, table des
    /// descripteurs de groupes, inodes et cartes d'inode (blocs directs,
    /// indirections simple, double et triple, arbres d'extents).
    /// Seuls les groupes dont le descripteur a pu être lu sont
    /// accessibles ; les anomalies du volume sont annoncées en note.
    /// </summary>
    public sealed class ExtVolume
    {
        /// <summary>
        /// The partition starts at Offset inside Source; every block and inode position is computed
        /// relative to it.
        /// </summary>
        public readonly IReadOnlySource Source;
        public readonly long Offset;                     // début de la partition dans la source
        public long VolumeLength;                        // taille utile de la partition (0 = inconnue)
        public int BlockSize;
        public int InodeSize;
        public int DescSize;
        public uint InodesPerGroup;
        public uint BlocksPerGroup;
        public uint FirstDataBlock;
        public uint InodesCount;
        public long BlocksCount;
        public uint Incompat, RoCompat, Compat;
        public string Label = "";
        public string Variant = "ext2";
        public readonly List<string> Notes = new List<string>();

        /// <summary>
        /// Groups whose descriptor block was unreadable, or whose inode table pointer was out of
        /// range, keep -1, and their inodes cannot be read.
        /// </summary>
        private long[] _inodeTable;                      // inodeTable[group]; < 0 = non lu
        private int _groups;

        /// <summary>
        /// Incompat bit 0x0040 marks extents and bit 0x0002 marks file types stored in directory
        /// entries.
        /// </summary>
        public bool Extents => (Incompat & 0x0040) != 0;
        public bool FileType => (Incompat & 0x0002) != 0;

        /// <summary>Vrai si les 1024 octets du superbloc ressemblent à un ext valide.</summary>
        public static bool LooksLikeExt(byte[] sb, int at)
        {
            // Besides the 0xEF53 magic at offset 56, the log block size at 24 must be 0 to 6,
            // giving 1 KiB to 64 KiB blocks, and the blocks per group, inodes per group and block
            // count must be non-zero.
            if (sb == null || sb.Length < at + 1024 || BitConverter.ToUInt16(sb, at + 56) != 0xEF53) return false;
            int lshift = (int)BitConverter.ToUInt32(sb, at + 24);
            uint bpg = BitConverter.ToUInt32(sb, at + 32), ipg = BitConverter.ToUInt32(sb, at + 40);
            return lshift >= 0 && lshift <= 6 && bpg > 0 && ipg > 0 && BitConverter.ToUInt32(sb, at + 4) > 0;
        }

        public static ExtVolume Open(IReadOnlySource src, long offset, long length, out string why)
        {
            why = null;
            var sb = new byte[1024];
            // The superblock always sits 1024 bytes into the partition, whatever the block size.
            if (offset < 0 || !src.Read(offset + 1024, sb, 0, 1024).Complete) { why = "superbloc illisible"; return null; }
            if (!LooksLikeExt(sb, 0)) { why = "superbloc ext absent"; return null; }

            var v = new ExtVolume(src, offset) { VolumeLength = length };
            // The log block size was checked by LooksLikeExt, so the shift stays between 1024 and
            // 65536.
            v.BlockSize = 1024 << (int)BitConverter.ToUInt32(sb, 24);
            v.InodesCount = BitConverter.ToUInt32(sb, 0);
            v.FirstDataBlock = BitConverter.ToUInt32(sb, 20);
            v.BlocksPerGroup = BitConverter.ToUInt32(sb, 32);
            v.InodesPerGroup = BitConverter.ToUInt32(sb, 40);
            uint rev = BitConverter.ToUInt32(sb, 76);
            // Revision 0 filesystems have no inode size field and use 128 bytes.
            v.InodeSize = rev >= 1 ? BitConverter.ToUInt16(sb, 88) : 128;
            v.Compat = BitConverter.ToUInt32(sb, 92);
            v.Incompat = BitConverter.ToUInt32(sb, 96);
            v.RoCompat = BitConverter.ToUInt32(sb, 100);

            // The inode size must be a power of two between 128 and the block size, so whole
            // inodes tile each table block.
            if (v.InodeSize < 128 || v.InodeSize > v.BlockSize || (v.InodeSize & (v.InodeSize - 1)) != 0)
            { why = "taille d'inode incoherente"; return null; }

            // Incompat bit 0x0080 is the 64-bit layout: the block count gains a high word at
            // offset 336 and the descriptor size is read from offset 254.
            bool is64 = (v.Incompat & 0x0080) != 0;
            v.BlocksCount = BitConverter.ToUInt32(sb, 4);
            v.DescSize = 32;
            if (is64)
            {
                v.BlocksCount |= (long)BitConverter.ToUInt32(sb, 336) << 32;
                v.DescSize = BitConverter.ToUInt16(sb, 254);
                if (v.DescSize < 64 || v.DescSize > 1024 || (v.DescSize & (v.DescSize - 1)) != 0)
                { why = "taille de descripteur incoherente"; return null; }
            }
            if (v.BlocksCount <= 0) { why = "taille du volume incoherente"; return null; }
            bool clipped = false;
            // For example, a 10 MiB partition with 4096-byte blocks is clipped to 2560 blocks, so
            // no later read goes past the partition.
            if (length > 0 && v.BlocksCount * v.BlockSize > length)
            {
                // Partition plus petite que le système de fichiers : lecture bornée à la partition.
                v.BlocksCount = length / v.BlockSize;
                clipped = true;
                if (v.BlocksCount <= 0) { why = "taille du volume incoherente"; return null; }
                v.Notes.Add("Le superbloc annonce un volume plus grand que la partition : lecture limitee a la partition.");
            }
            // Compression, an external journal device and meta_bg group placement are refused
            // instead of being misread.
            if ((v.Incompat & 0x0001) != 0) { why = "systeme de fichiers compresse (non gere)"; return null; }
            if ((v.Incompat & 0x0008) != 0) { why = "journal externe (non gere)"; return null; }
            if ((v.Incompat & 0x0010) != 0) { why = "disposition meta_bg (non geree)"; return null; }
            // Extents, huge_file (RoCompat 0x0008) or dir_nlink (RoCompat 0x0020) mark ext4;
            // otherwise a journal (Compat 0x0004) marks ext3.
            v.Variant = (v.Incompat & 0x0040) != 0 || (v.RoCompat & 0x0008) != 0 || (v.RoCompat & 0x0020) != 0 ? "ext4"
                      : (v.Compat & 0x0004) != 0 ? "ext3" : "ext2";
            // The 16-byte volume name at offset 120 is trimmed of trailing zero bytes before
            // decoding.
            int ll = 16; while (ll > 0 && sb[120 + ll - 1] == 0) ll--;
            v.Label = Encoding.UTF8.GetString(sb, 120, ll);

            // Groups are counted from FirstDataBlock and rounded up: 8192 blocks, first data block
            // 1 and 8192 blocks per group give (8192 - 1 + 8191) / 8192 = 1 group.
            long ngroups = ((long)v.BlocksCount - v.FirstDataBlock + v.BlocksPerGroup - 1) / v.BlocksPerGroup;
            if (ngroups <= 0 || ngroups > 1 << 21) { why = "nombre de groupes incoherent"; return null; }
            // An unclipped volume may be at most one group short of holding all its declared
            // inodes.
            if (!clipped && (long)v.InodesPerGroup * ngroups < v.InodesCount - v.InodesPerGroup) { why = "nombre d'inodes incoherent"; return null; }
            // After clipping, the inode count is cut to what the remaining groups hold, so
            // ReadInode never reaches past the last group.
            if (clipped && (long)v.InodesPerGroup * ngroups < v.InodesCount) v.InodesCount = (uint)(v.InodesPerGroup * ngroups);
            v._groups = (int)ngroups;
            v._inodeTable = new long[ngroups];
            for (int g = 0; g < ngroups; g++) v._inodeTable[g] = -1;

            // Table des descripteurs de groupes : bloc suivant le superbloc.
            long gdtBlock = v.FirstDataBlock + 1;
            // For example, 4096-byte blocks and 32-byte descriptors give 128 descriptors per
            // block.
            int perBlock = v.BlockSize / v.DescSize;
            long gdBlocks = (ngroups + perBlock - 1) / perBlock;
            var blk = new byte[v.BlockSize];
            int badGd = 0;
            for (long b = 0; b < gdBlocks; b++)
            {
                if (!src.Read(offset + (gdtBlock + b) * v.BlockSize, blk, 0, v.BlockSize).Complete) { badGd++; continue; }
                for (int k = 0; k < perBlock; k++)
                {
                    long group = b * perBlock + k;
                    if (group >= ngroups) break;
                    // Offset 8 of a descriptor is the low word of the inode table block; offset 40
                    // holds the high word on 64-bit volumes.
                    long lo = BitConverter.ToUInt32(blk, k * v.DescSize + 8);
                    long hi = is64 && v.DescSize >= 64 ? BitConverter.ToUInt32(blk, k * v.DescSize + 40) : 0;
                    long it = lo | (hi << 32);
                    // A pointer of zero or at or beyond the block count leaves the group
                    // unreadable instead of sending reads outside the volume.
                    if (it > 0 && it < v.BlocksCount) v._inodeTable[group] = it;
                }
            }
            // Unreadable descriptor blocks do not fail Open; they only leave their groups at -1
            // and produce one note.
            if (badGd > 0)
                v.Notes.Add("Table des groupes partiellement illisible : les fichiers des groupes concernes ne sont pas accessibles.");
            return v;
        }

        private ExtVolume(IReadOnlySource src, long offset) { Source = src; Offset = offset; }

        public long BlockOffset(long block) { return Offset + block * BlockSize; }
        /// <summary>
        /// Block 0 and anything at or past BlocksCount are out of range, so a zero pointer never
        /// counts as valid.
        /// </summary>
        public bool ValidBlock(long b) { return b > 0 && b < BlocksCount; }

        public byte[] ReadBlock(long block)
        {
            // Block 0 is still readable here even though ValidBlock rejects it.
            if (!ValidBlock(block) && block != 0) return null;
            var b = new byte[BlockSize];
            if (!Source.Read(BlockOffset(block), b, 0, BlockSize).Complete) return null;
            return b;
        }

        /// <summary>Lit un inode complet ; null si inaccessible.</summary>
        public byte[] ReadInode(uint ino)
        {
            // Inode numbers start at 1, so inode 1 is index 0 of group 0; with 8192 inodes per
            // group, inode 8193 is index 0 of group 1.
            if (ino == 0 || ino > InodesCount) return null;
            long idx = ino - 1;
            long g = idx / InodesPerGroup;
            if (g >= _groups || _inodeTable[g] < 0) return null;
            long off = BlockOffset(_inodeTable[g]) + (idx % InodesPerGroup) * InodeSize;
            var buf = new byte[InodeSize];
            if (!Source.Read(off, buf, 0, InodeSize).Complete) return null;
            return buf;
        }

        /// <summary>Position de l'inode dans la table.</summary>
        public long InodeOffset(uint ino)
        {
            // Nothing is checked here: the inode number must be one that ReadInode accepts, with a
            // known inode table for its group.
            long idx = ino - 1;
            return BlockOffset(_inodeTable[idx / InodesPerGroup]) + (idx % InodesPerGroup) * InodeSize;
        }

        public static long InodeSizeOf(byte[] ino, bool isDirOrReg)
        {
            // The size is 32 bits at offset 4; for directories and regular files the high word at
            // offset 108 is added.
            long sz = BitConverter.ToUInt32(ino, 4);
            if (isDirOrReg) sz |= (long)BitConverter.ToUInt32(ino, 108) << 32;
            return sz;
        }

        // --------------------------------------------------------------
        //  Carte d'inode
        // --------------------------------------------------------------
        /// <summary>
        /// Segments du contenu d'un inode, du début du fichier (0) jusqu'à
        /// sa taille réelle.
        /// <paramref name="complete"/> est faux si des indirections étaient
        /// illisibles : le résultat est alors limité aux blocs connus.
        /// </summary>
        public List<ContentSegment> Map(byte[] ino, long size, out bool complete)
        {
            complete = true;
            var segs = new List<ContentSegment>();
            if (size <= 0) return segs;
            // Work is done in whole blocks and the final partial block is trimmed at the end.
            long totalBlocks = (size + BlockSize - 1) / BlockSize;
            if (totalBlocks > 1L << 36) { complete = false; return segs; }

            // 1. Collecte des tranches logiques / physiques.
            var runs = new List<long[]>();                     // [lblk, phys, count, used]
            // Inode flag 0x00080000 says the 60-byte area at offset 40 holds an extent tree
            // instead of block pointers.
            uint flags = BitConverter.ToUInt32(ino, 32);
            bool hasExtents = (flags & 0x00080000) != 0;
            var visited = new HashSet<long>();
            if (hasExtents)
            {
                if (!WalkExtents(ino, 40, 0, runs, visited, ref complete)) complete = false;
            }
            else
            {
                WalkBlockMap(ino, runs, totalBlocks, visited, ref complete);
            }

            // 2. Tri et construction des segments en zéros / lecture.
            runs.Sort((a, b) => a[0].CompareTo(b[0]));
            long cursor = 0;
            foreach (var r in runs)
            {
                // A run starting before the cursor overlaps one already placed and is dropped.
                if (r[0] < cursor) { complete = false; continue; }     // chevauchement anormal
                if (r[0] >= totalBlocks) break;
                // A gap in logical blocks is a sparse hole and reads as zeros.
                if (r[0] > cursor) AddRun(segs, 0, r[0] - cursor, true);
                // A run that reaches past the file's last block is cut to totalBlocks.
                long count = Math.Min(r[2], totalBlocks - r[0]);
                if (r[3] == 0) AddRun(segs, 0, count, true);           // tranche non allouée → zéros
                else AddRun(segs, r[1], count, false);
                cursor = r[0] + count;
                // The segment count is capped at 4,000,000; hitting it returns the list as
                // incomplete.
                if (segs.Count > 4000000) { complete = false; return segs; }
            }
            // Trailing logical blocks with no mapping are a hole up to the end of the file.
            if (cursor < totalBlocks) AddRun(segs, 0, totalBlocks - cursor, true);

            if (!complete)
            {
                // Résultat incomplet : on s'arrête au premier segment de zéros.
                int last = segs.FindIndex(x => x.Zero);
                if (last >= 0) { segs.RemoveRange(last, segs.Count - last); return segs; }
            }
            // 3. Ajustement à la taille exacte (le dernier segment peut être raccourci).
            long metaTotal = totalBlocks * BlockSize;
            long excess = metaTotal - size;
            if (excess > 0 && segs.Count > 0)
            {
                var last = segs[segs.Count - 1];
                last.Length -= excess;
                if (last.Length <= 0) segs.RemoveAt(segs.Count - 1);
            }
            return segs;
        }

        /// <summary>
        /// Extends the last segment when the new blocks continue it, as two zero runs or as reads
        /// that follow on at the same disk offset; otherwise it appends a new segment.
        /// </summary>
        private void AddRun(List<ContentSegment> segs, long physicalBlock, long blocks, bool zero)
        {
            if (blocks <= 0) return;
            long bytes = blocks * (long)BlockSize;
            if (segs.Count > 0)
            {
                var last = segs[segs.Count - 1];
                if (zero && last.Zero) { last.Length += bytes; return; }
                if (!zero && !last.Zero && last.SourceOffset + last.Length == BlockOffset(physicalBlock))
                { last.Length += bytes; return; }
            }
            if (zero) segs.Add(new ContentSegment { Zero = true, Length = bytes });
            else segs.Add(new ContentSegment { SourceOffset = BlockOffset(physicalBlock), Length = bytes });
        }

        /// <summary>
        /// Walks one extent node at offset at: a 12-byte header with magic 0xF30A, entry count at
        /// +2 and depth at +6, followed by 12-byte entries. It returns false if this node or any
        /// node below it was bad, while still keeping every valid run it found.
        /// </summary>
        private bool WalkExtents(byte[] node, int at, int depthGuard,
                                 List<long[]> runs, HashSet<long> visited, ref bool complete)
        {
            if (depthGuard > 5 || node.Length < at + 12 || BitConverter.ToUInt16(node, at) != 0xF30A)
                return false;
            int entries = BitConverter.ToUInt16(node, at + 2);
            int depth = BitConverter.ToUInt16(node, at + 6);
            int capacity = (node.Length - at - 12) / 12;
            if (entries > capacity || depth > 5) return false;
            bool ok = true;
            for (int i = 0; i < entries; i++)
            {
                int p = at + 12 + i * 12;
                if (depth == 0)
                {
                    long logical = BitConverter.ToUInt32(node, p);
                    int len = BitConverter.ToUInt16(node, p + 4);
                    // A length above 32768 marks an uninitialized extent whose true length is the
                    // value minus 32768, so 32778 means 10 preallocated blocks that read as zeros;
                    // exactly 32768 is an initialized extent.
                    bool init = len <= 32768;
                    if (!init) len -= 32768;                       // tranche non initialisée (préallouée)
                    // The physical start is 48 bits: low word at +8, high 16 bits at +6.
                    long phys = BitConverter.ToUInt32(node, p + 8)
                              | ((long)BitConverter.ToUInt16(node, p + 6) << 32);
                    if (len == 0) continue;
                    // Only initialized extents must lie inside the volume, since uninitialized
                    // ones are never read.
                    if (init && (!ValidBlock(phys) || phys + len > BlocksCount)) { complete = false; ok = false; continue; }
                    runs.Add(new long[] { logical, phys, len, init ? 1 : 0 });
                }
                else
                {
                    // An index entry's child block is 48 bits: low word at +4, high 16 bits at +8.
                    long child = BitConverter.ToUInt32(node, p + 4)
                               | ((long)BitConverter.ToUInt16(node, p + 8) << 32);
                    // The visited set stops a tree whose index entries point back at an earlier
                    // node from looping.
                    if (!ValidBlock(child) || !visited.Add(child)) { complete = false; ok = false; continue; }
                    var cb = ReadBlock(child);
                    if (cb == null || !WalkExtents(cb, 0, depthGuard + 1, runs, visited, ref complete))
                    { complete = false; ok = false; }
                }
            }
            return ok;
        }

        private void WalkBlockMap(byte[] ino, List<long[]> runs, long totalBlocks,
                                  HashSet<long> visited, ref bool complete)
        {
            long lblk = 0;
            // The first 12 pointers at offset 40 map logical blocks 0 to 11 directly.
            for (int i = 0; i < 12 && lblk < totalBlocks; i++, lblk++)
            {
                long phys = BitConverter.ToUInt32(ino, 40 + i * 4);
                AddBlock(runs, lblk, phys, ref complete);
            }
            for (int level = 1; level <= 3 && lblk < totalBlocks; level++)
            {
                // Slots 12, 13 and 14 are the single, double and triple indirect roots.
                long root = BitConverter.ToUInt32(ino, 40 + (12 + level - 1) * 4);
                long span = 1;
                // With 4096-byte blocks there are 1024 pointers per block, so single indirection
                // covers logical blocks 12 to 1035 and double indirection starts at 1036.
                for (int i = 0; i < level; i++) span *= BlockSize / 4;
                if (root != 0) Indirect(root, level, lblk, totalBlocks, runs, visited, ref complete);
                // The logical position advances by the full span even when the root is zero,
                // keeping later levels aligned across a hole.
                lblk += span;
            }
        }

        private void Indirect(long block, int level, long first, long totalBlocks,
                              List<long[]> runs, HashSet<long> visited, ref bool complete)
        {
            if (!ValidBlock(block) || !visited.Add(block)) { complete = false; return; }
            var b = ReadBlock(block);
            if (b == null) { complete = false; return; }
            int per = BlockSize / 4;
            long span = 1;
            // Each entry at this level covers pointers-per-block raised to (level - 1) logical
            // blocks.
            for (int i = 1; i < level; i++) span *= per;
            for (int i = 0; i < per; i++)
            {
                long lblk = first + (long)i * span;
                if (lblk >= totalBlocks) break;
                long p = BitConverter.ToUInt32(b, i * 4);
                // A zero pointer is a hole and is left for Map to fill with zeros.
                if (p == 0) continue;
                if (level == 1) AddBlock(runs, lblk, p, ref complete);
                else Indirect(p, level - 1, lblk, totalBlocks, runs, visited, ref complete);
            }
        }

        private void AddBlock(List<long[]> runs, long lblk, long phys, ref bool complete)
        {
            if (phys == 0) return;
            if (!ValidBlock(phys)) { complete = false; return; }
            if (runs.Count > 0)
            {
                var last = runs[runs.Count - 1];
                // For example, with a last run of [5, 100, 3, 1], block 8 at physical 103 grows it
                // to 4 blocks instead of adding a new run.
                if (last[3] == 1 && last[0] + last[2] == lblk && last[1] + last[2] == phys)
                { last[2] += 1; return; }
            }
            runs.Add(new long[] { lblk, phys, 1, 1 });
        }

        /// <summary>Assemble le contenu complet (zéros compris) — au plus <paramref name="max"/> octets.</summary>
        public byte[] ReadAll(List<ContentSegment> segs, long size, long max)
        {
            // Larger files than max give null instead of allocating the buffer.
            if (size < 0 || size > max) return null;
            var buf = new byte[size];
            long pos = 0;
            foreach (var s in segs)
            {
                // Zero segments are skipped, because a new array already holds zeros.
                if (s.Zero) { pos += s.Length; continue; }
                // A single short read fails the whole assembly.
                if (!Source.Read(s.SourceOffset, buf, (int)pos, (int)s.Length).Complete) return null;
                pos += s.Length;
            }
            return buf;
        }
    }

    public sealed class ExtCandidate : FsCandidate
    {
        public ExtVolume Volume;
        public List<ContentSegment> Plan = new List<ContentSegment>();
        /// <summary>
        /// The content plan is the segment list built by Map and stored in Plan.
        /// </summary>
        public override List<ContentSegment> Segments() { return Plan; }
    }
}

/*
 * Reads the partition layout that a source holds now and names the file system at each volume
 * start. It also defines two read-only block sources, one for an image file and one for a Windows
 * physical disk. FindVolumes first checks whether offset zero is itself a volume. If not, it walks
 * the four MBR slots, following extended chains through ReadExtended and a protective 0xEE entry
 * through ReadGpt. Each range found goes through AddVolume, which clamps it to the source and
 * labels it with Detect, then DetectOther. An incomplete read ends that branch quietly, so a
 * damaged disk yields a shorter list rather than an error, and PartitionDiscovery uses the list to
 * mark candidates already in the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// One volume described by the current layout; FileSystem holds a detected name, "inconnu" when
    /// nothing matched, or "illisible" when its first sector could not be read.
    /// </summary>
    public sealed class VolumeCandidate
    {
        public long Offset;
        public long Length;
        public string FileSystem = "";
        public string Origin = "";
    }

    /// <summary>
    /// Partition and volume discovery for recovery, independent of file system code.
    /// </summary>
    public static class RecoveryPartitions
    {
        public static List<VolumeCandidate> FindVolumes(IReadOnlySource src)
        {
            var list = new List<VolumeCandidate>();
            int sec = Math.Max(512, src.SectorSize);
            var head = new byte[sec];
            // An unreadable first sector gives an empty list, not an exception.
            if (!src.Read(0, head, 0, sec).Complete) return list;

            string direct = Detect(head);
            // A boot record or superblock at offset zero means the whole source is one volume, so
            // no table is looked for and its length is the whole source.
            if (direct == null) direct = DetectOther(src, 0);
            if (direct != null)
            {
                list.Add(new VolumeCandidate { Offset = 0, Length = src.Length, FileSystem = direct, Origin = "volume sans table de partitions" });
                return list;
            }
            // Without the 0x55AA signature sector 0 is no MBR, and nothing is listed.
            if (head[510] != 0x55 || head[511] != 0xAA) return list;

            bool gpt = false;
            // The four primary slots are 16 bytes each from offset 446; type zero marks an empty
            // slot and is skipped.
            for (int i = 0; i < 4; i++)
            {
                int p = 446 + i * 16;
                byte type = head[p + 4];
                if (type == 0) continue;
                if (type == 0xEE) { gpt = true; continue; }
                // Entries store sector counts as 32-bit values; the product is taken in long, so
                // 0xFFFFFFFF sectors of 512 bytes, about 2 TiB, cannot overflow.
                long start = BitConverter.ToUInt32(head, p + 8) * (long)sec;
                long len = BitConverter.ToUInt32(head, p + 12) * (long)sec;
                if (type == 0x05 || type == 0x0F || type == 0x85)
                {
                    ReadExtended(src, sec, list, start);
                    continue;
                }
                AddVolume(src, list, start, len, "MBR");
            }
            // The GPT is read once after every slot has been seen, and volumes from other MBR
            // slots stay in the list beside its entries.
            if (gpt) ReadGpt(src, sec, list);
            return list;
        }

        /// <summary>
        /// Walks the chain of extended boot records; seen stops a chain that links back to an
        /// earlier record, and 128 caps its length.
        /// </summary>
        private static void ReadExtended(IReadOnlySource src, int sec, List<VolumeCandidate> list, long extStart)
        {
            var seen = new HashSet<long>();
            long cur = extStart;
            for (int n = 0; n < 128 && cur > 0 && cur + sec <= src.Length && seen.Add(cur); n++)
            {
                var ebr = new byte[sec];
                if (!src.Read(cur, ebr, 0, sec).Complete || ebr[510] != 0x55 || ebr[511] != 0xAA) return;
                // Each record uses only two slots: the logical volume at 446 and the link to the
                // next record at 462.
                byte logicalType = ebr[450];
                byte nextType = ebr[466];
                long lStart = BitConverter.ToUInt32(ebr, 454);
                long lLength = BitConverter.ToUInt32(ebr, 458);
                long next = BitConverter.ToUInt32(ebr, 470);
                if (logicalType != 0 && logicalType != 0x05 && logicalType != 0x0F && logicalType != 0x85)
                    AddVolume(src, list, cur + lStart * sec, lLength * sec, "MBR logique");
                if (nextType == 0x05 || nextType == 0x0F || nextType == 0x85)
                {
                    // A zero link would point back at the extended start itself, so it ends the
                    // chain.
                    if (next == 0) return;
                    // The link is relative to the first extended record, not to cur.
                    cur = extStart + next * sec;
                    continue;
                }
                return;
            }
        }

        /// <summary>
        /// The header sits at LBA 1; with the entry count capped at 1024 and the size at 4096, the
        /// entry array read is at most 4 MiB.
        /// </summary>
        private static void ReadGpt(IReadOnlySource src, int sec, List<VolumeCandidate> list)
        {
            var hdr = new byte[sec];
            if (!src.Read(sec, hdr, 0, sec).Complete || Encoding.ASCII.GetString(hdr, 0, 8) != "EFI PART") return;
            long entryLba = BitConverter.ToInt64(hdr, 72);
            int entries = (int)Math.Min(BitConverter.ToUInt32(hdr, 80), 1024);
            int entrySize = (int)BitConverter.ToUInt32(hdr, 84);
            // The array must start past the header and within the source, or the whole GPT is
            // ignored.
            if (entrySize < 128 || entrySize > 4096 || entryLba < 2 || entryLba > src.Length / sec) return;
            byte[] array = new byte[entries * entrySize];
            if (!src.Read(entryLba * sec, array, 0, array.Length).Complete) return;
            for (int i = 0; i < entries; i++)
            {
                int p = i * entrySize;
                bool empty = true;
                // An entry whose first 16 bytes, its type GUID, are all zero is unused.
                for (int k = 0; k < 16; k++) if (array[p + k] != 0) { empty = false; break; }
                if (empty) continue;
                long first = BitConverter.ToInt64(array, p + 32);
                long last = BitConverter.ToInt64(array, p + 40);
                if (first <= 0 || last < first || last > src.Length / sec) continue;
                // First and last LBA are inclusive: an entry from 2048 to 4095 with 512-byte
                // sectors spans 2048 sectors, 1 MiB.
                AddVolume(src, list, first * sec, (last - first + 1) * sec, "GPT");
            }
        }

        private static void AddVolume(IReadOnlySource src, List<VolumeCandidate> list, long start, long length, string origin)
        {
            // Drops ranges starting at zero, empty ones, and starts with no full 512-byte sector
            // before the end; a range running past the end is kept, cut to what the source holds.
            if (start <= 0 || length <= 0 || start + 512 > src.Length) return;
            byte[] b = new byte[512];
            // An unreadable start is still listed as "illisible", so the table entry is not lost.
            string fs = src.Read(start, b, 0, 512).Complete
                ? (Detect(b) ?? DetectOther(src, start) ?? "inconnu") : "illisible";
            list.Add(new VolumeCandidate { Offset = start, Length = Math.Min(length, src.Length - start), FileSystem = fs, Origin = origin });
        }

        /// <summary>Recognises ext2/ext3/ext4, BitLocker, LUKS, HFS+ and APFS at the
        /// given start. Returns null otherwise.</summary>
        public static string DetectOther(IReadOnlySource src, long start)
        {
            // Reads 2 KiB: ext and HFS+ keep their header at byte 1024, while the other checks
            // look at the first bytes; a source too short for the probe gives null.
            byte[] probe = new byte[2 * 1024];
            if (start < 0 || start + probe.Length > src.Length) return null;
            if (!src.Read(start, probe, 0, probe.Length).Complete) return null;
            if (ExtVolume.LooksLikeExt(probe, 1024))
            {
                uint compat = BitConverter.ToUInt32(probe, 1024 + 92);
                uint incompat = BitConverter.ToUInt32(probe, 1024 + 96);
                uint ro = BitConverter.ToUInt32(probe, 1024 + 100);
                // With none of incompat bit 0x40 (extents) and read-only bits 0x8 and 0x20 set,
                // the volume is ext2, or ext3 when compat bit 0x4 (journal) is set; any of those
                // set makes it ext4.
                if ((incompat & 0x40) == 0 && (ro & 0x8) == 0 && (ro & 0x20) == 0)
                    return (compat & 0x4) != 0 ? "ext3" : "ext2";
                return "ext4";
            }
            byte[] bl = probe;
            if (Encoding.ASCII.GetString(bl, 3, 8) == "-FVE-FS-") return "BitLocker";
            if (bl[0] == 0x4C && bl[1] == 0x55 && bl[2] == 0x4B && bl[3] == 0x53 && bl[4] == 0xBA && bl[5] == 0xBE)
                return "LUKS";
            const int H = 1024;
            if (bl[H + 0] == 0x48 && (bl[H + 1] == 0x2B || bl[H + 1] == 0x58)) return "HFS+";
            if (bl[32 + 0] == 0x4E && bl[32 + 1] == 0x58 && bl[32 + 2] == 0x53 && bl[32 + 3] == 0x42) return "APFS";
            return null;
        }

        /// <summary>
        /// Names a file system from one sector with no arithmetic checks; NTFS and exFAT are tried
        /// before the FAT type strings at 82 for FAT32 and 54 for FAT12/16.
        /// </summary>
        public static string Detect(byte[] b)
        {
            if (b.Length < 512 || b[510] != 0x55 || b[511] != 0xAA) return null;
            if (NtfsVolume.LooksLikeNtfsBoot(b, 0)) return "NTFS";
            if (Encoding.ASCII.GetString(b, 3, 8) == "EXFAT   ") return "exFAT";
            if (Encoding.ASCII.GetString(b, 82, 8) == "FAT32   ") return "FAT32";
            string fat = Encoding.ASCII.GetString(b, 54, 8);
            // Trimmed, so an eight-character "FAT     " type is returned as "FAT".
            if (fat == "FAT16   " || fat == "FAT12   " || fat == "FAT     ") return fat.Trim();
            return null;
        }
    }

    /// <summary>A disk image file, opened read-only.</summary>
    public sealed class ImageFileSource : BlockSourceBase
    {
        private readonly FileStream _fs;
        public ImageFileSource(string path, int sectorSize)
        {
            // Only 512- and 4096-byte sectors are accepted; other processes may still write to the
            // file while it is open.
            if (sectorSize != 512 && sectorSize != 4096) throw new ArgumentException("Taille de secteur non prise en charge : " + sectorSize);
            _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.RandomAccess);
            _identity = new SourceIdentity
            {
                Kind = "image", Path = Path.GetFullPath(path), SizeBytes = _fs.Length,
                LogicalSectorSize = sectorSize, PhysicalSectorSize = sectorSize
            };
            _identity.Fingerprint = ComputeFingerprint();
            // An empty fingerprint leaves the image marked ambiguous.
            _identity.Ambiguous = _identity.Fingerprint.Length == 0;
        }

        protected override int ReadRaw(long offset, byte[] buffer, int bufferOffset, int count)
        {
            // Loops because a stream may return fewer bytes than asked; at end of file the short
            // total is returned and the rest of the buffer is left untouched.
            _fs.Seek(offset, SeekOrigin.Begin);
            int total = 0;
            while (total < count)
            {
                int n = _fs.Read(buffer, bufferOffset + total, count - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        public override void Dispose() { _fs.Dispose(); }
    }

    /// <summary>A physical disk of the host, opened read-only by disk number.</summary>
    public sealed class PhysicalDiskSource : BlockSourceBase
    {
        private readonly FileStream _fs;
        /// <summary>The host's physical drive number (PhysicalDriveN).</summary>
        public readonly int DiskNumber;

        public PhysicalDiskSource(int diskNumber)
        {
            // Physical disks are opened through the Windows device path, so other platforms throw
            // before anything is opened.
            if (!RecoveryNative.IsWindows) throw new PlatformNotSupportedException("Disques physiques : Windows uniquement.");
            DiskNumber = diskNumber;
            string path = @"\\.\PhysicalDrive" + diskNumber;
            _fs = RecoveryNative.OpenReadOnly(path);
            var id = new SourceIdentity { Kind = "disk", Path = path };
            id.SizeBytes = RecoveryNative.DiskLength(_fs.SafeFileHandle);
            RecoveryNative.SectorSizes(_fs.SafeFileHandle, out int logical, out int physical);
            id.LogicalSectorSize = logical;
            id.PhysicalSectorSize = physical;
            try
            {
                // Model and serial are optional; a Win32 error while querying them leaves both at
                // their defaults.
                RecoveryNative.DeviceDescriptor(_fs.SafeFileHandle, out string model, out string serial);
                id.Model = model;
                id.Serial = serial;
            }
            catch (System.ComponentModel.Win32Exception) { /* descriptor is optional */ }
            _identity = id;
            id.Fingerprint = ComputeFingerprint();
            // A disk with neither serial nor fingerprint cannot be told apart from another.
            id.Ambiguous = id.Serial.Length == 0 && id.Fingerprint.Length == 0;
        }

        protected override int ReadRaw(long offset, byte[] buffer, int bufferOffset, int count)
        {
            // Same read loop as the image source: a short count means the device returned no more
            // bytes.
            _fs.Seek(offset, SeekOrigin.Begin);
            int total = 0;
            while (total < count)
            {
                int n = _fs.Read(buffer, bufferOffset + total, count - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        public override void Dispose() { _fs.Dispose(); }
    }
}

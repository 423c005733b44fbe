using System;
using System.Collections.Generic;
using System.Text;

namespace DiskCloner.Recovery
{
    /// <summary>One recoverable partition found on a source.</summary>
    public sealed class PartitionCandidate
    {
        public long Offset;         // byte offset on the source
        public long Length;         // clamped to the source: nothing is invented
        public string FileSystem = "";
        public string Label = "";
        /// <summary>True when the partition start had to be found through the backup
        /// boot sector at the END of the volume (a destroyed partition table).</summary>
        public bool BootIsBackup;
        public PartitionConfidence Confidence;
        public readonly List<PartitionProof> Proofs = new List<PartitionProof>();
        /// <summary>True when the volume its boot record declares runs past the end of the source.</summary>
        public bool ExceedsSource;
        /// <summary>The file system could reconstruct its structures (e.g. the MFT).</summary>
        public bool Explorable;
        /// <summary>NTFS: the number of records in the readable file table.</summary>
        public long Elements;
        /// <summary>Indices of the other candidates whose range overlaps this one.</summary>
        public readonly List<int> Overlaps = new List<int>();
        /// <summary>Proofs that hold.</summary>
        public int ProofsOk { get { int n = 0; foreach (var p in Proofs) if (p.Ok) n++; return n; } }
        /// <summary>True when the current partition table holds a volume starting at
        /// this offset.</summary>
        public bool InCurrentTable;
        public long End { get { return Offset + Length; } }
    }

    public sealed class PartitionScanProgress
    {
        public long Scanned;
        public long Total;
        public int Ntfs, ExFat, Fat, Backups;
        public string Last;      // human phrase for the most recent find
        public string Phase;     // what the scan is doing right now
        /// <summary>Set when the scan stopped because a physical disk could not be read
        /// any more (unplugged, or refusing a whole stretch). Null otherwise.</summary>
        public string Aborted;
        /// <summary>Bytes the source refused, scanning on. The scan itself goes on past
        /// every unreadable stretch.</summary>
        public long UnreadBytes;
    }

    /// <summary>
    /// Finds partitions after a partition table has been destroyed.
    ///
    /// <para>The source is scanned for NTFS, exFAT and FAT boot records. Each one is
    /// cross-checked with its backup copy and verified by opening the file system
    /// before it is offered.</para>
    /// </summary>
    public static class PartitionDiscovery
    {
        private sealed class Hit
        {
            public long At;          // the file system's own start on the source
            public string Fs = "";
            public int Bps;
            public long Sectors;
            public long VolumeBytes;
            public int BackupSector; // sector of the backup boot record within the volume
            public int Media;        // FAT: media descriptor its boot record declares
        }

        public static List<PartitionCandidate> Scan(IReadOnlySource src, Func<PartitionScanProgress, bool> progress)
        {
            var hits = new List<Hit>();
            int sec = Math.Max(512, src.SectorSize);
            const int Window = 8 << 20; // read in blocks of 8 MiB
            var window = new byte[Window];
            var pr = new PartitionScanProgress { Total = src.Length };

            long offset = 0;
            int streak = 0;
            while (offset < src.Length)
            {
                int n = (int)Math.Min(Window, src.Length - offset);
                // A refused stretch reads as blank and the walk goes on: a drive that
                // fails mid-scan yields the partitions found so far instead of nothing.
                var rr = src.Read(offset, window, 0, n);
                long unreadable = 0;
                foreach (var u in rr.UnknownRanges) unreadable += u.Length;
                pr.UnreadBytes += unreadable;
                if (unreadable >= n)
                {
                    if (++streak >= 32 && src.Identity.Kind == "disk")
                        pr.Aborted = "Le support ne répond plus (débranché ou illisible) : "
                            + streak + " blocs de 8 Mo consécutifs n’ont pas pu être lus. "
                            + "La recherche est arrêtée.";
                }
                else streak = 0;

                for (int o = 0; o + 512 <= n; o += sec)
                {
                    if (window[o + 510] != 0x55 || window[o + 511] != 0xAA) continue;
                    if (Unknown(rr, offset + o)) continue; // kept out: leave unreadable out
                    var h = Parse(window, o);
                    if (h == null) continue;
                    h.At = offset + o;
                    hits.Add(h);
                    if (h.Fs == "NTFS") pr.Ntfs++; else if (h.Fs == "exFAT") pr.ExFat++; else pr.Fat++;
                    pr.Last = h.Fs + " · " + RcLen(h.VolumeBytes) + " · début à " + RcLen(h.At);
                }

                offset += n;
                pr.Scanned = offset;
                if (pr.Aborted != null)
                {
                    // The search cannot continue, but the partitions already found are
                    // real: build them and let the caller explain the stop.
                    if (progress == null) break;
                    progress(pr);
                    break;
                }
                if (progress != null && !progress(pr)) break;
            }

            return Build(src, hits, pr, progress);
        }

        /// <summary>A boot record lying in a range the source could not read is dropped:
        /// its fields are not trustworthy.</summary>
        private static bool Unknown(ReadResult rr, long at)
        {
            foreach (var r in rr.UnknownRanges)
                if (at >= r.Offset && at < r.End) return true;
            return false;
        }

        /// <summary>A boot sector is only read as one after proving itself arithmetically;
        /// carved fragments of other file data rarely survive all of these at once.</summary>
        private static Hit Parse(byte[] s, int o)
        {
            string oem = Encoding.ASCII.GetString(s, o + 3, 8);
            int bps = BitConverter.ToUInt16(s, o + 11);
            if (oem == "NTFS    ")
            {
                if (!ValidBps(bps)) return null;
                int cSign = s[o + 13];
                long cpc = cSign <= 128 ? cSign : 1L << (256 - cSign);
                if (cpc <= 0 || cpc > 4096 || (cpc & (cpc - 1)) != 0 || bps * cpc > 2 << 20) return null;
                long total = BitConverter.ToInt64(s, o + 40);
                long mft = BitConverter.ToInt64(s, o + 48);
                if (total <= 0 || total > 1L << 45 || mft <= 0 || mft >= total / cpc) return null;
                return new Hit { Fs = "NTFS", Bps = bps, Sectors = total,
                                 VolumeBytes = (total + 1) * bps,
                                 BackupSector = -1 /* last sector of the volume */ };
            }
            if (oem == "EXFAT   ")
            {
                for (int i = 11; i < 64; i++) if (s[o + i] != 0) return null;
                int bits = s[o + 108], spc = s[o + 109];
                long total = BitConverter.ToInt64(s, o + 72);
                uint heap = BitConverter.ToUInt32(s, o + 92);
                uint root = BitConverter.ToUInt32(s, o + 96);
                if (bits < 9 || bits > 12 || spc > 25 - bits || total <= 0 || total > 1L << 45
                    || heap == 0 || root < 2 || root >= heap + 2 || s[o + 110] < 1 || s[o + 110] > 2) return null;
                return new Hit { Fs = "exFAT", Bps = 1 << bits, Sectors = total,
                                 VolumeBytes = total * (1 << bits), BackupSector = 12 };
            }
            // FAT12/16/32 — three bytes of jump, then the BPB.
            if (s[o] != 0xEB && s[o] != 0xE9) return null;
            int spc2 = s[o + 13], reserved = BitConverter.ToUInt16(s, o + 14);
            int fats = s[o + 16], root16 = BitConverter.ToUInt16(s, o + 17);
            long total16 = BitConverter.ToUInt16(s, o + 19);
            if (total16 == 0) total16 = BitConverter.ToUInt32(s, o + 32);
            int fatSize = BitConverter.ToUInt16(s, o + 22);
            int media = s[o + 21];
            if (!ValidBps(bps) || spc2 == 0 || (spc2 & (spc2 - 1)) != 0 || reserved == 0
                || fats < 1 || fats > 2 || total16 <= 0 || media < 0xF0) return null;
            string fsType32 = Encoding.ASCII.GetString(s, o + 82, 8);
            if (fsType32 == "FAT32   ")
            {
                long fat32Len = BitConverter.ToUInt32(s, o + 36);
                if (root16 != 0 || fatSize != 0 || fat32Len == 0) return null;
                return new Hit { Fs = "FAT32", Bps = bps, Sectors = total16,
                                 VolumeBytes = total16 * bps,
                                 BackupSector = BitConverter.ToUInt16(s, o + 50),
                                 Media = media };
            }
            string fsType = Encoding.ASCII.GetString(s, o + 54, 8);
            if ((fsType == "FAT16   " || fsType == "FAT12   " || fsType == "FAT     ")
                && root16 > 0 && fatSize > 0)
            {
                long rootSectors = (root16 * 32L + bps - 1) / bps;
                long data = total16 - (reserved + (long)fats * fatSize + rootSectors);
                if (data <= 0) return null;
                return new Hit { Fs = data / spc2 < 4085 ? "FAT12" : "FAT16",
                                 Bps = bps, Sectors = total16,
                                 VolumeBytes = total16 * bps, BackupSector = 0,
                                 Media = media };
            }
            return null;
        }

        private static bool ValidBps(int b)
        {
            return b == 512 || b == 1024 || b == 2048 || b == 4096;
        }

        // Who points at whom. A hit whose backup boot sector lands on another hit is that
        // hit's end marker; what remains are the volumes themselves.
        private static List<PartitionCandidate> Build(IReadOnlySource src, List<Hit> hits,
                                                      PartitionScanProgress pr, Func<PartitionScanProgress, bool> progress)
        {
            var result = new List<PartitionCandidate>();
            var consumed = new HashSet<long>(); // starts claimed as backups
            var primaries = new HashSet<long>(); // starts whose backup was found
            Func<long, string, long, Hit> hitAt = (off, fs, vb) =>
            {
                foreach (var h in hits)
                    if (h.At == off && h.Fs == fs && h.VolumeBytes == vb) return h;
                return null;
            };
            // First pass: consume hits that are the backup boot record of another hit.
            foreach (var h in hits)
            {
                long linked = -1;
                if (h.Fs == "NTFS") linked = h.At - h.Sectors * h.Bps;
                else if (h.Fs == "exFAT") linked = h.At - 12L * h.Bps;
                else if (h.Fs == "FAT32" && h.BackupSector > 0) linked = h.At - (long)h.BackupSector * h.Bps;
                if (linked >= 0 && hitAt(linked, h.Fs, h.VolumeBytes) != null)
                {
                    consumed.Add(h.At);
                    primaries.Add(linked);
                    pr.Backups++;
                }
            }

            int done = 0, total = hits.Count - consumed.Count;
            foreach (var h in hits)
            {
                if (consumed.Contains(h.At)) continue;
                pr.Phase = "Vérification des partitions trouvées (" + (++done) + " sur " + total + ")…";
                if (progress != null && !progress(pr)) break;
                var c = Evaluate(src, h, h.At, false);
                if (!c.Explorable && !primaries.Contains(h.At))
                {
                    // The hit may be a backup boot record whose primary was destroyed:
                    // try the volume start it implies, unless another boot record of the
                    // same file system already sits there.
                    long bs = -1;
                    if (h.Fs == "NTFS") bs = h.At - h.Sectors * h.Bps;
                    else if (h.Fs == "exFAT") bs = h.At - 12L * h.Bps;
                    else if (h.Fs == "FAT32" && h.BackupSector > 0) bs = h.At - (long)h.BackupSector * h.Bps;
                    if (bs >= 0 && !Occupied(src, bs, h))
                    {
                        var alt = Evaluate(src, h, bs, true);
                        // An NTFS volume read from its backup is kept only when it opens.
                        if (alt.Explorable || h.Fs != "NTFS") c = alt;
                    }
                }
                result.Add(c);
            }
            result.Sort((a, b) => a.Offset.CompareTo(b.Offset));

            // Cross-check with the partition table as it now stands.
            var parts = RecoveryPartitions.FindVolumes(src);
            for (int i = 0; i < result.Count; i++)
            {
                foreach (var p in parts)
                    if (p.Offset == result[i].Offset) result[i].InCurrentTable = true;
            }
            // Two candidates whose ranges overlap are noted on each other.
            for (int i = 0; i < result.Count; i++)
                for (int j = 0; j < result.Count; j++)
                    if (i != j && result[i].Offset < result[j].End && result[j].Offset < result[i].End)
                        result[i].Overlaps.Add(j);
            return result;
        }

        private static bool Occupied(IReadOnlySource src, long start, Hit h)
        {
            var head = new byte[512];
            if (!src.Read(start, head, 0, 512).Complete
                || head[510] != 0x55 || head[511] != 0xAA) return false;
            var p = Parse(head, 0);
            return p != null && p.Fs == h.Fs;
        }

        private static PartitionCandidate Evaluate(IReadOnlySource src, Hit h, long start, bool bootIsBackup)
        {
            var c = new PartitionCandidate { Offset = start, FileSystem = h.Fs, BootIsBackup = bootIsBackup };
            long volBytes = h.VolumeBytes; // the file system's own — unread so far
            c.ExceedsSource = start + volBytes > src.Length;
            // Never probe through a size the source cannot hold.
            c.Length = Math.Min(volBytes, src.Length - start);

            bool bootFound = !bootIsBackup;
            c.Proofs.Add(new PartitionProof(bootFound
                ? "Secteur de démarrage valide"
                : "Secteur de démarrage principal absent ou détruit", bootFound));

            // Cross-checks for the start: the backup boot record where the file system
            // keeps it. FAT12/16 expose nothing but the file-allocation table to
            // cross-check, whose first entry must repeat the media byte.
            bool backupOk = false;
            string backupWhat;
            var rec = new byte[512];
            if (h.Fs == "NTFS")
            {
                long b = start + h.Sectors * h.Bps;
                backupOk = bootIsBackup || (src.Read(b, rec, 0, 512).Complete && SameBoot(rec, h));
                backupWhat = backupOk ? "Copie de secours du secteur de démarrage trouvée"
                                      : "Aucune copie de secours du secteur de démarrage";
            }
            else if (h.Fs == "exFAT")
            {
                backupOk = bootIsBackup
                    || (src.Read(start + 12L * h.Bps, rec, 0, 512).Complete && SameBoot(rec, h));
                backupWhat = backupOk ? "Copie de secours du secteur de démarrage trouvée"
                                      : "Aucune copie de secours du secteur de démarrage";
            }
            else if (h.Fs == "FAT32")
            {
                backupOk = h.BackupSector > 0
                    && (bootIsBackup || (src.Read(start + (long)h.BackupSector * h.Bps, rec, 0, 512).Complete
                                         && SameBoot(rec, h)));
                backupWhat = backupOk ? "Copie de secours du secteur de démarrage trouvée"
                                      : "Aucune copie de secours du secteur de démarrage";
            }
            else
            {
                var boot = new byte[512];
                var entry = new byte[4];
                if (src.Read(start, boot, 0, 512).Complete)
                {
                    long fatAt = start + (long)BitConverter.ToUInt16(boot, 14) * h.Bps;
                    backupOk = src.Read(fatAt, entry, 0, 4).Complete
                        && entry[0] == h.Media && entry[1] == 0xFF && entry[2] == 0xFF;
                }
                backupWhat = backupOk ? "Table d’allocation cohérente avec le secteur de démarrage"
                                      : "Table d’allocation absente ou incohérente";
            }
            c.Proofs.Add(new PartitionProof(backupWhat, backupOk));

            // The proof that matters: does the file system open?
            // Attempted only when the volume fits on the source.
            bool oks = false;
            string what = null, why = "";
            if (!c.ExceedsSource)
            {
                try
                {
                    if (h.Fs == "NTFS")
                    {
                        var vol = NtfsVolume.Open(src, start, c.Length, out why);
                        if (vol != null)
                        {
                            oks = true;
                            c.Elements = vol.RecordCount;
                            what = "Table des fichiers lisible (" + vol.RecordCount.ToString("N0") + " éléments)";
                        }
                    }
                    else if (h.Fs == "exFAT")
                    {
                        var vol = ExFatVolume.Open(src, start, out why);
                        if (vol != null && vol.BitmapKnown)
                        {
                            oks = true;
                            c.Label = vol.Label;
                            what = "Carte d’allocation lisible";
                        }
                    }
                    else
                    {
                        var vol = FatVolume.Open(src, start, out why);
                        if (vol != null)
                        {
                            oks = true;
                            c.Label = vol.Label;
                            what = "Table d’allocation lisible";
                        }
                    }
                }
                catch (Exception ex) { oks = false; why = "erreur de lecture : " + ex.Message; }
            }
            c.Explorable = oks;
            c.Proofs.Add(new PartitionProof(oks ? what
                : c.ExceedsSource ? "Le volume dépasserait la fin du disque"
                : "Table des fichiers illisible" + (why.Length > 0 ? " (" + why + ")" : ""), oks));

            // Confirmed: the file system opens, fits on the source, and its start is
            // proven by the primary boot record or its backup. Everything else is
            // 'consistent'.
            c.Confidence = oks && (bootFound || backupOk) && !c.ExceedsSource
                ? PartitionConfidence.Confirmed : PartitionConfidence.Probable;
            return c;
        }

        private static bool SameBoot(byte[] s, Hit h)
        {
            if (s[510] != 0x55 || s[511] != 0xAA) return false;
            var p = Parse(s, 0);
            return p != null && p.Fs == h.Fs && p.VolumeBytes == h.VolumeBytes;
        }

        /// <summary>Compact "37,6 Go"-style size; the locale's decimal separator.</summary>
        private static string RcLen(long b)
        {
            if (b >= 1L << 30) return (b / (double)(1L << 30)).ToString("0.#") + " Go";
            if (b >= 1L << 20) return (b / (double)(1L << 20)).ToString("0.#") + " Mo";
            return (b / 1024) + " Ko";
        }
    }
}

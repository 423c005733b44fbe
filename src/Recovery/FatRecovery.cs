/*
 * Reads a FAT12, FAT16 or FAT32 volume and lists recoverable files from its directories.
 * FatVolume.Open checks the boot sector, derives the layout and decodes the first FAT copy into
 * memory, and Chain then follows cluster links through that copy. FatRecovery.Analyze walks the
 * directories from the root with a stack, joins long-name entries to their short entry, and turns
 * each file entry into a FatCandidate whose content status Candidate decides. Deleted
 * subdirectories contribute only their first cluster, deleted files are assumed to occupy
 * contiguous clusters, and RecoveryOverlap.Resolve runs over all candidates before the list is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskCloner.Recovery
{
    // Lecture du volume FAT : chaine de clusters et entrees de dossier, FAT12/FAT16/FAT32.
    public sealed class FatVolume
    {
        public readonly IReadOnlySource Source;
        public readonly long Offset;
        public int FatBits;             // 12, 16 ou 32
        public int BytesPerSector;
        public int SectorsPerCluster;
        public int ClusterSize;
        public long FatOffset;          // premiere copie de la table FAT
        public long FatBytes;
        public long RootDirOffset;      // racine FAT12/16 (hors zone de donnees)
        public long RootDirBytes;
        public long DataOffset;         // cluster 2
        public long ClusterCount;       // clusters de donnees decrits
        public uint RootCluster;        // racine FAT32
        public string Label = "";
        /// <summary>
        /// Holds the decoded entries indexed by cluster number, and may be shorter than
        /// ClusterCount + 2 when the table is small, so lookups compare against its length.
        /// </summary>
        uint[] _fat;                    // une copie, lue une fois

        FatVolume(IReadOnlySource src, long offset) { Source = src; Offset = offset; }

        /// <summary>
        /// Returns null and puts the reason in why on any failure; the 512-byte boot sector must
        /// end with the 0x55 0xAA signature.
        /// </summary>
        public static FatVolume Open(IReadOnlySource src, long offset, out string why)
        {
            why = "";
            byte[] b = new byte[512];
            if (!src.Read(offset, b, 0, 512).Complete || b[510] != 0x55 || b[511] != 0xAA)
            { why = "secteur de demarrage FAT illisible"; return null; }
            var v = new FatVolume(src, offset);
            int bytes = BitConverter.ToUInt16(b, 11);
            int spc = b[13];
            int reserved = BitConverter.ToUInt16(b, 14);
            int fats = b[16];
            int rootEntries = BitConverter.ToUInt16(b, 17);
            long total16 = BitConverter.ToUInt16(b, 19);
            long totalWhole = BitConverter.ToUInt32(b, 32);
            // A nonzero 16-bit total sector count wins, and zero means the 32-bit count at offset
            // 32 applies.
            long total = total16 != 0 ? total16 : totalWhole;
            long sectorsPerFat = BitConverter.ToUInt16(b, 22);
            // Both the 16-bit sectors-per-FAT and the root entry count are zero only on FAT32,
            // whose table size is then read from offset 36.
            bool fat32 = sectorsPerFat == 0 && rootEntries == 0;
            if (sectorsPerFat == 0) sectorsPerFat = BitConverter.ToUInt32(b, 36);
            // (spc & (spc - 1)) is zero only for powers of two, so a cluster of 3 sectors is
            // refused while 1, 2, 4 and so on pass.
            if ((bytes != 512 && bytes != 1024 && bytes != 2048 && bytes != 4096) || spc == 0 || (spc & (spc - 1)) != 0
                || reserved == 0 || fats == 0 || fats > 4 || sectorsPerFat == 0 || total == 0)
            { why = "parametres FAT invalides"; return null; }
            // Rounds up to whole sectors, for example 512 entries times 32 bytes over 512-byte
            // sectors gives 32 sectors; FAT32 has no entries here and gets 0.
            long rootSectors = ((long)rootEntries * 32 + bytes - 1) / bytes;
            long dataSectors = total - (reserved + (long)fats * sectorsPerFat + rootSectors);
            if (dataSectors <= 0) { why = "geometrie FAT incoherente"; return null; }
            v.BytesPerSector = bytes;
            v.SectorsPerCluster = spc;
            v.ClusterSize = bytes * spc;
            v.ClusterCount = dataSectors / spc;
            // The type follows the cluster count when FAT32 was not detected: 4084 clusters give
            // FAT12 and 4085 give FAT16.
            v.FatBits = fat32 ? 32 : (v.ClusterCount < 4085 ? 12 : 16);
            v.FatOffset = offset + (long)reserved * bytes;
            v.FatBytes = sectorsPerFat * bytes;
            // The fixed root region follows all FAT copies; on FAT32 RootDirBytes is 0, so
            // DataOffset lands here too.
            v.RootDirOffset = v.FatOffset + fats * sectorsPerFat * bytes;
            v.RootDirBytes = rootSectors * bytes;
            v.DataOffset = v.RootDirOffset + v.RootDirBytes;
            if (v.FatBits == 32)
            {
                // The FAT32 root must be a data cluster, from 2 to ClusterCount + 1.
                v.RootCluster = BitConverter.ToUInt32(b, 44);
                if (v.RootCluster < 2 || v.RootCluster >= v.ClusterCount + 2) { why = "dossier racine FAT32 invalide"; return null; }
            }
            v.Label = Encoding.ASCII.GetString(b, v.FatBits == 32 ? 71 : 43, 11).Trim();
            // Caps the table at 256 MiB before the buffer is allocated.
            if (v.FatBytes > 256L * 1024 * 1024) { why = "table FAT trop grande"; return null; }
            var fat = new byte[v.FatBytes];
            if (!src.Read(v.FatOffset, fat, 0, fat.Length).Complete) { why = "table FAT illisible (premiere copie)"; return null; }
            // Decodes no more entries than the clusters need or the table holds: 4 bytes per entry
            // on FAT32, 2 on FAT16 and 1.5 on FAT12, so a 1536-byte FAT12 table gives at most 1024
            // entries.
            long need = Math.Min(v.ClusterCount + 2, v.FatBits == 32 ? fat.Length / 4 : (v.FatBits == 16 ? fat.Length / 2 : fat.Length * 2 / 3));
            v._fat = new uint[need];
            for (long i = 0; i < need; i++)
            {
                // The top four bits of a FAT32 entry are masked away.
                if (v.FatBits == 32) v._fat[i] = BitConverter.ToUInt32(fat, (int)(i * 4)) & 0x0FFFFFFF;
                else if (v.FatBits == 16) v._fat[i] = BitConverter.ToUInt16(fat, (int)(i * 2));
                else
                {
                    // FAT12 packs two entries in three bytes: for i = 1, o = 1 and the value is
                    // the word at bytes 1-2 shifted right by 4, while for i = 2, o = 3 and the low
                    // 12 bits are kept.
                    int o = (int)(i * 3 / 2);
                    // A high byte beyond the table is taken as zero.
                    uint w = (uint)(fat[o] | (o + 1 < fat.Length ? fat[o + 1] << 8 : 0));
                    v._fat[i] = (i & 1) == 0 ? w & 0xFFF : w >> 4;
                }
            }
            return v;
        }

        /// <summary>
        /// Data clusters are numbered from 2, so cluster 2 starts at DataOffset; the number is not
        /// range-checked here.
        /// </summary>
        public long ClusterOffset(uint c) { return DataOffset + (long)(c - 2) * ClusterSize; }
        public bool IsValidCluster(uint c) { return c >= 2 && c < ClusterCount + 2; }
        /// <summary>
        /// A cluster past the decoded table counts as not free.
        /// </summary>
        public bool IsFree(uint c) { return IsValidCluster(c) && c < _fat.Length && _fat[c] == 0; }
        bool IsEnd(uint v)
        {
            // Entry values at or above these thresholds mark the end of a chain for each width.
            return FatBits == 32 ? v >= 0x0FFFFFF8 : FatBits == 16 ? v >= 0xFFF8 : v >= 0xFF8;
        }
        // Suite : clusters dont l'entree est encore dans la table, hors doublons et bornes.
        public List<uint> Chain(uint start, long maxClusters)
        {
            var res = new List<uint>();
            var seen = new HashSet<uint>();
            uint c = start;
            while (IsValidCluster(c) && res.Count < maxClusters && seen.Add(c))
            {
                res.Add(c);
                if (c >= _fat.Length) break;
                uint next = _fat[c];
                if (IsEnd(next) || next == 0) break;
                c = next;
            }
            return res;
        }
    }

    // Fiche de recuperation FAT : chaine de clusters comme plan de segments.
    public sealed class FatCandidate : FsCandidate
    {
        public FatVolume Volume;
        public uint StartCluster;
        public List<uint> Clusters = new List<uint>();
        /// <summary>
        /// Adjacent clusters merge into one segment: clusters 5, 6, 7 and 10 of 4096 bytes give
        /// 12288 bytes from cluster 5 and 4096 bytes from cluster 10. Lengths cover whole clusters,
        /// not the file size.
        /// </summary>
        public override List<ContentSegment> Segments()
        {
            var s = new List<ContentSegment>();
            foreach (uint c in Clusters)
            {
                long off = Volume.ClusterOffset(c);
                if (s.Count > 0 && s[s.Count - 1].SourceOffset + s[s.Count - 1].Length == off) s[s.Count - 1].Length += Volume.ClusterSize;
                else s.Add(new ContentSegment { SourceOffset = off, Length = Volume.ClusterSize });
            }
            return s;
        }
    }

    public static class FatRecovery
    {
        // Dossier reellement agence : entrees « . » et « .. » en tete, la premiere valant son
        // propre cluster.
        static bool DotsOk(byte[] b, uint start, bool fat32)
        {
            // The buffer needs at least two 32-byte entries, named "." and "..", both with the
            // directory attribute.
            if (b.Length < 64 || b[0] != 0x2E || b[32] != 0x2E || b[33] != 0x2E || (b[11] & 0x10) == 0 || (b[43] & 0x10) == 0) return false;
            // On FAT32 the high 16 bits of the cluster number come from offset 20.
            uint c = (uint)(BitConverter.ToUInt16(b, 26) | (fat32 ? BitConverter.ToUInt16(b, 20) << 16 : 0));
            return c == start;
        }

        static byte LfnChecksum(byte[] b, int p, byte first)
        {
            int sum = 0;
            // Each step rotates the byte sum right by one and adds the next short-name byte. The
            // first byte is passed in separately so that a deleted entry's marker can be replaced
            // by guesses.
            for (int i = 0; i < 11; i++) sum = (((sum & 1) << 7) | ((sum & 0xFE) >> 1)) + (i == 0 ? first : b[p + i]) & 0xFF;
            return (byte)sum;
        }

        public static List<FatCandidate> Analyze(FatVolume v, bool includeExisting, Func<long, long, bool> progress)
        {
            var list = new List<FatCandidate>();
            var pending = new Stack<DirJob>();
            var visited = new HashSet<long>();   // offsets de dossiers deja lus (cycles)
            var rootJob = new DirJob { Path = "" };
            // The FAT32 root is a cluster chain capped at 65536 clusters, while the FAT12/16 root
            // is one fixed region read in a single piece.
            if (v.FatBits == 32) foreach (uint c in v.Chain(v.RootCluster, 65536)) rootJob.Offsets.Add(v.ClusterOffset(c));
            else rootJob.Offsets.Add(v.RootDirOffset);
            rootJob.Length = v.FatBits == 32 ? v.ClusterSize : (int)v.RootDirBytes;
            pending.Push(rootJob);
            long tick = 0;
            while (pending.Count > 0)
            {
                var job = pending.Pop();
                // The callback runs on every eighth directory, and a false result ends the walk
                // but keeps the candidates found so far.
                if (progress != null && (++tick & 7) == 0 && !progress(tick, pending.Count)) break;
                // Long-name parts are kept across the offsets of one directory, so a name split
                // over a cluster boundary still joins its short entry.
                var lfns = new List<LfnPart>();
                bool first = true;
                foreach (long offset in job.Offsets)
                {
                    // Offsets are shared across all directories, so a cluster already read is
                    // never parsed twice, which also breaks cycles.
                    if (!visited.Add(offset)) continue;
                    var buf = new byte[job.Length];
                    // A failed read skips that cluster for the root or for later clusters, but
                    // abandons a subdirectory whose first cluster cannot be read.
                    if (!v.Source.Read(offset, buf, 0, buf.Length).Complete) { if (job.Start == 0 || !first) continue; break; }
                    // A subdirectory's first cluster must carry its own "." and ".." entries, or
                    // nothing of that directory is listed.
                    if (job.Start != 0 && first && !DotsOk(buf, job.Start, v.FatBits == 32)) break;   // dossier trompeur
                    first = false;
                    for (int p = 0; p + 32 <= buf.Length; p += 32)
                    {
                        byte d0 = buf[p];
                        // A zero first byte ends the entries of this buffer only; the directory's
                        // next offset is still read.
                        if (d0 == 0x00) break;
                        byte attr = buf[p + 11];
                        bool deleted = d0 == 0xE5;
                        if ((attr & 0x3F) == 0x0F)
                        {
                            // A deleted part has lost its ordinal with its first byte, so 0 is
                            // stored.
                            int ord = deleted ? 0 : (d0 & 0x1F);
                            var sb = new StringBuilder();
                            // These are the 13 UTF-16 character slots of a long-name entry, and
                            // reading stops at a 0x0000 terminator or 0xFFFF padding.
                            foreach (int k in new[] { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 })
                            {
                                char ch = (char)BitConverter.ToUInt16(buf, p + k);
                                if (ch == 0 || ch == 0xFFFF) break;
                                sb.Append(ch);
                            }
                            lfns.Add(new LfnPart { Ord = ord, Text = sb.ToString(), Chk = buf[p + 13] });
                            continue;
                        }
                        if ((attr & 0x08) != 0) { lfns.Clear(); continue; }   // etiquette de volume
                        string shortName = ShortName(buf, p);
                        // The collected parts belong only to this short entry and are cleared
                        // after it, whether or not they assembled into a name.
                        string longName = AssembleLfn(lfns, buf, p, deleted);
                        lfns.Clear();
                        if (shortName == "." || shortName == "..") continue;
                        uint cluster = (uint)(BitConverter.ToUInt16(buf, p + 26) | (v.FatBits == 32 ? BitConverter.ToUInt16(buf, p + 20) << 16 : 0));
                        long size = BitConverter.ToUInt32(buf, p + 28);
                        bool isDir = (attr & 0x10) != 0;
                        bool nameRecovered = !deleted || longName.Length > 0;   // « E5 » perdu une fois pour toutes sur FAT
                        // A deleted short name with no long name keeps everything but its first
                        // character, so a marker byte followed by OTES.TXT becomes _OTES.TXT.
                        string name = longName.Length > 0 ? longName : (deleted ? "_" + shortName.Substring(1) : shortName);
                        if (name.Length == 0) continue;
                        string phys = job.Path + "\\" + name;
                        if (isDir)
                        {
                            // Subdirectories deeper than 64 levels, or with an invalid start
                            // cluster, are not queued.
                            if (v.IsValidCluster(cluster) && job.Depth < 64)
                            {
                                var d = new DirJob { Path = phys, Length = v.ClusterSize, Depth = job.Depth + 1, Deleted = deleted || job.Deleted, Start = cluster };
                                if (deleted || job.Deleted) d.Offsets.Add(v.ClusterOffset(cluster));   // chaine effacee : seul le premier cluster sert
                                else foreach (uint c in v.Chain(cluster, 65536)) d.Offsets.Add(v.ClusterOffset(c));
                                pending.Push(d);
                            }
                        }
                        else
                        {
                            bool wasDeleted = deleted || job.Deleted;
                            // Deleted files, including those found inside a deleted directory, are
                            // always listed, while live files are listed only when includeExisting
                            // is set.
                            if (wasDeleted || includeExisting) list.Add(Candidate(v, phys, name, cluster, size, wasDeleted, nameRecovered, buf, p, offset + p));
                        }
                    }
                }
            }
            {
                var fsItems = new List<FsCandidate>();
                foreach (FatCandidate cand in list) fsItems.Add(cand);
                // Overlap resolution runs over every candidate, including after an early stop.
                RecoveryOverlap.Resolve(fsItems);
                return list;
            }
        }

        static FatCandidate Candidate(FatVolume v, string path, string name, uint start, long size, bool deleted, bool nameRecovered, byte[] b, int p, long entryOffset)
        {
            var c = new FatCandidate { Volume = v, Name = name, Size = size, Deleted = deleted, StartCluster = start, FileSystem = "FAT" + v.FatBits };
            c.Modified = DosTime(BitConverter.ToUInt16(b, p + 24), BitConverter.ToUInt16(b, p + 22));
            c.Created = DosTime(BitConverter.ToUInt16(b, p + 16), BitConverter.ToUInt16(b, p + 14));
            RecoveredEntry e = c.Entry;
            // The Id is the absolute byte offset of the 32-byte directory entry.
            e.Id = entryOffset;
            e.FsVariant = c.FileSystem;
            e.OriginalPath = path;
            e.Metadata = nameRecovered ? MetadataStatus.Proven : MetadataStatus.Hypothesis;
            e.Provenance = "Entree de dossier FAT" + (deleted ? " supprimee" : "") + ", premier cluster " + start;
            if (!nameRecovered) e.ValidationEvidence.Add("Premiere lettre du nom perdue a la suppression (remplacee par « _ ») ; aucun nom long disponible.");
            if (size == 0) { e.Content = ContentStatus.Complete; e.ValidationEvidence.Add("Fichier vide."); return c; }
            // Rounds up to whole clusters: 10000 bytes in 4096-byte clusters need 3.
            long need = (size + v.ClusterSize - 1) / v.ClusterSize;
            // A deleted file's assumed contiguous run, start to start + need - 1, must end before
            // ClusterCount + 2.
            if (!v.IsValidCluster(start) || (deleted && start + need - 1 >= v.ClusterCount + 2))
            { e.Content = ContentStatus.Unknown; e.ValidationEvidence.Add("Premier cluster ou taille hors du volume."); return c; }
            if (!deleted)
            {
                // The chain is cut at need clusters, so only a shorter chain yields Partial.
                c.Clusters = v.Chain(start, need);
                e.Content = c.Clusters.Count == need ? ContentStatus.Complete : ContentStatus.Partial;
                e.ValidationEvidence.Add(c.Clusters.Count == need ? "Fichier en usage : chaine de clusters intacte." : "Chaine de clusters plus courte que la taille du fichier.");
                return c;
            }
            // Fichier efface : la chaine est perdue, le premier cluster mene au contenu (s'il n'a pas ete reutilise).
            long occupied = 0;
            // Every cluster of the run is kept in the plan; clusters now allocated, or past the
            // decoded table, count as occupied.
            for (uint i = 0; i < need; i++) { uint cl = (uint)(start + i); c.Clusters.Add(cl); if (!v.IsFree(cl)) occupied++; }
            if (occupied > 0)
            { e.Content = ContentStatus.Partial; e.ValidationEvidence.Add(occupied + " cluster(s) aujourd'hui utilise(s) par d'autres fichiers : contenu probablement ecrase, ou fichier fragmente."); return c; }
            if (need == 1) { e.Content = ContentStatus.Complete; e.ValidationEvidence.Add("Contenu tenant dans un seul cluster, toujours libre."); return c; }
            // Chaine amputee : rien n'indique que les clusters libres suivants soient ce fichier.
            // Sans moyen de verification, le contenu n'est pas annonce comme reconstitue.
            bool? verdict = FormatValidator.Check(v.Source, c);
            if (verdict == true) { e.Content = ContentStatus.Complete; e.ValidationEvidence.Add("Clusters libres et structure du format verifiee du debut a la fin (contenu contigu confirme)."); }
            else if (verdict == false) { e.Content = ContentStatus.Partial; e.ValidationEvidence.Add("Structure du format incoherente : fichier probablement fragmente ou ecrase en partie."); }
            else { e.Content = ContentStatus.Hypothesis; e.ValidationEvidence.Add("Clusters libres ; contenu suppose contigu, sans moyen de le verifier pour ce type de fichier."); }
            return c;
        }

        static string ShortName(byte[] b, int p)
        {
            string name = Encoding.GetEncoding(437).GetString(b, p, 8).TrimEnd(' ');
            string ext = Encoding.GetEncoding(437).GetString(b, p + 8, 3).TrimEnd(' ');
            // Byte 12 flags a lower-case base name with 0x08 and a lower-case extension with 0x10.
            byte nt = b[p + 12];
            if ((nt & 0x08) != 0) name = name.ToLowerInvariant();
            if ((nt & 0x10) != 0) ext = ext.ToLowerInvariant();
            return name + (ext.Length > 0 ? "." + ext : "");
        }

        static string AssembleLfn(List<LfnPart> parts, byte[] b, int p, bool deleted)
        {
            // More than 20 parts cannot fit a 255-character name at 13 characters each, so the
            // chain is rejected.
            if (parts.Count == 0 || parts.Count > 20) return "";
            byte chk = parts[0].Chk;
            // Every part must carry the same checksum, or the parts come from different names.
            foreach (LfnPart part in parts) if (part.Chk != chk) return "";
            var sb = new StringBuilder();
            // Parts are stored on disk with the end of the name first, so they are appended in
            // reverse.
            for (int i = parts.Count - 1; i >= 0; i--) sb.Append(parts[i].Text);
            string name = sb.ToString();
            if (name.Length == 0) return "";
            bool ok = false;
            if (!deleted)
            {
                // For a live entry the short name's own first byte must reproduce the checksum.
                ok = LfnChecksum(b, p, b[p]) == chk;
            }
            else
            {
                // Premiere lettre perdue a la suppression : chaque valeur de l'octet est essayee,
                // et celle qui redonne la somme doit rester coherente avec la premiere lettre du
                // nom long.
                for (int inv = 0; inv < 256 && !ok; inv++)
                    if (LfnChecksum(b, p, (byte)inv) == chk)
                        ok = inv >= 128 || (char.ToUpperInvariant(name[0]) == inv || name[0] > 127 || inv == '_' || inv == '~');  // lettre en clair, lettre accentuee, ou motif de nom court
            }
            return ok ? name : "";
        }

        static DateTime DosTime(ushort date, ushort time)
        {
            // Date bits hold the year since 1980, the month and the day; time bits hold hours,
            // minutes and two-second units, so time 0x7A3C gives 15:17:56.
            int year = 1980 + (date >> 9), month = (date >> 5) & 0xF, day = date & 0x1F;
            int h = time >> 11, m = (time >> 5) & 0x3F, s = (time & 0x1F) * 2;
            if (month < 1 || month > 12 || day < 1 || day > 31 || h > 23 || m > 59 || s > 59) return DateTime.MinValue;
            // The stored time is local and is converted to UTC, and an impossible day such as 31
            // in a 30-day month throws here and becomes MinValue.
            try { return new DateTime(year, month, day, h, m, s, DateTimeKind.Local).ToUniversalTime(); }
            catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
        }

        /// <summary>
        /// Each offset is read with Length bytes; Start stays 0 for the root, which turns off the
        /// dot-entry check.
        /// </summary>
        sealed class DirJob { public string Path; public int Length; public int Depth; public bool Deleted; public uint Start; public List<long> Offsets = new List<long>(); }
        sealed class LfnPart { public int Ord; public string Text; public byte Chk; }
    }
}

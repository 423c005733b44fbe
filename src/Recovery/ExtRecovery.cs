using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskCloner.Recovery
{
    // Famille Unix (ext2/3/4) : seuls les fichiers encore en usage sont listes, en parcourant
    // les dossiers depuis la racine. Le nom et la date viennent du dossier et de l'inode ;
    // l'arbre de blocs de chaque inode dit si le contenu est entierement localise, sinon la
    // recuperation est annoncee partielle.
    public static class ExtRecovery
    {
        public static List<ExtCandidate> Analyze(ExtVolume v, bool includeExisting, Func<long, long, bool> progress)
        {
            var list = new List<ExtCandidate>();
            if (!includeExisting) return list;
            // Parcours des annuaires, racine puis descente. Chaque dossier est lu une fois.
            var pending = new Stack<DirJob>();
            var visitedDirs = new HashSet<uint>();
            var seenFiles = new HashSet<uint>();
            // Inode 2 is the ext root directory. The empty path makes every child path start with
            // a backslash.
            pending.Push(new DirJob { Path = "", Inode = 2, Depth = 0 });
            long tick = 0, unreadable = 0, dupes = 0, specials = 0;
            while (pending.Count > 0)
            {
                var job = pending.Pop();
                // Progress is polled every 8 pops. Returning false stops the walk, and the files
                // found so far are still returned with their notes.
                if (progress != null && (++tick & 7) == 0 && !progress(tick, pending.Count)) break;
                // The inode is marked visited before the depth test, so a directory first reached
                // beyond depth 64 is never read, even through a shallower path.
                if (!visitedDirs.Add(job.Inode) || job.Depth > 64) continue;   // cycles, profondeur
                byte[] dIno = v.ReadInode(job.Inode);
                // Mode type bits 0x4000 mean a directory. Anything else reached here is counted as
                // unreadable.
                if (dIno == null || (BitConverter.ToUInt16(dIno, 0) & 0xF000) != 0x4000) { unreadable++; continue; }
                uint dFlags = BitConverter.ToUInt32(dIno, 0x20);
                // Dossier chiffre (fscrypt) ou dont le contenu est dans l'inode : entrees
                // illisibles ou absentes du disque, nouvelle lecture inutile.
                if ((dFlags & 0x00000800) != 0 || (dFlags & 0x10000000) != 0) { unreadable++; continue; }
                long dSize = ExtVolume.InodeSizeOf(dIno, true);
                List<ContentSegment> dMap = v.Map(dIno, dSize, out bool dExact);
                // Only an exactly mapped directory is read. A partial map is treated like an
                // unreadable one.
                byte[] dData = dExact ? v.ReadAll(dMap, dSize, 256L * 1024 * 1024) : null;   // refus au-dela de 256 Mio
                if (dData == null) { unreadable++; continue; }
                // Entrees lues bloc par bloc : une entree ne franchit jamais la fin d'un bloc.
                for (int poff = 0; poff < dData.Length; poff += v.BlockSize)
                {
                    int blockEnd = Math.Min(dData.Length, poff + v.BlockSize);
                    for (int p = poff; p + 8 <= blockEnd;)
                    {
                        uint ino = BitConverter.ToUInt32(dData, p);
                        int recLen = BitConverter.ToUInt16(dData, p + 4);
                        // A malformed record drops only the rest of this block. The next block is
                        // still parsed.
                        if (recLen < 8 || (recLen & 3) != 0 || p + recLen > blockEnd) break;
                        int nameLen = dData[p + 6];
                        // With the file_type feature, byte 7 holds the entry type, and the length
                        // is that single byte.
                        if (!v.FileType) nameLen |= dData[p + 7] << 8;                    // sans file_type : octet haut de longueur
                        // Inode 0 marks an unused entry. It is skipped, but recLen still advances
                        // past it.
                        if (ino != 0 && nameLen > 0 && nameLen + 8 <= recLen)
                        {
                            string name = Encoding.UTF8.GetString(dData, p + 8, nameLen);
                            if (name != "." && name != "..")
                            {
                                // Backslash is the path separator here, so it cannot remain inside
                                // a name.
                                string safe = name.Replace('\\', '_').Replace('\0', '_');
                                string child = job.Path + "\\" + safe;
                                byte[] cIno = v.ReadInode(ino);
                                if (cIno != null)
                                {
                                    int fileType = BitConverter.ToUInt16(cIno, 0) & 0xF000;
                                    if (fileType == 0x4000) pending.Push(new DirJob { Path = child, Inode = ino, Depth = job.Depth + 1 });
                                    else if (fileType == 0x8000)
                                    {
                                        // With hard links, the first path popped wins. Stack order
                                        // decides which one that is.
                                        if (seenFiles.Add(ino)) list.Add(Candidate(v, child, safe, ino, cIno));
                                        else dupes++;                                     // liens durs supplementaires
                                    }
                                    else specials++;                                      // liens symboliques et similaires
                                }
                            }
                        }
                        p += recLen;
                    }
                }
            }
            if (unreadable > 0) v.Notes.Add(unreadable + " dossier(s) non lisible(s) ou chiffre(s) : leur contenu n'est pas liste.");
            if (dupes > 0) v.Notes.Add(dupes + " lien(s) dur(s) vers un fichier deja liste : non repetes.");
            if (specials > 0) v.Notes.Add(specials + " lien(s) symbolique(s) ou fichier(s) special(aux) ignores (aucun contenu a recuperer).");
            return list;
        }

        // Candidat d'inode ext : nom, contenu decrit par la carte de ses blocs, fiches du
        // systeme de fichiers en complement des fiches du format.
        static ExtCandidate Candidate(ExtVolume v, string path, string name, uint inode, byte[] ino)
        {
            long size = ExtVolume.InodeSizeOf(ino, true);
            uint f = BitConverter.ToUInt32(ino, 0x20);
            var c = new ExtCandidate { Volume = v, Name = name, Size = size, Deleted = false, FileSystem = "ext" };
            c.Modified = Unix(BitConverter.ToUInt32(ino, 0x10));
            // Offset 0x0C is the inode change time, kept only when no extended crtime is
            // available.
            c.Created = Unix(BitConverter.ToUInt32(ino, 0x0C));
            // An extra size of 24 reaches 0x80 + 24 = 0x98, which covers crtime at 0x90 and its
            // extra word.
            if (v.InodeSize >= 160 && BitConverter.ToUInt16(ino, 0x80) >= 24)   // champ crtime etendu
            {
                uint crt = BitConverter.ToUInt32(ino, 0x90);
                if (crt != 0) c.Created = Unix(crt);
            }
            RecoveredEntry e = c.Entry;
            e.Id = v.InodeOffset(inode);
            e.FsVariant = v.Variant;
            e.OriginalPath = path;
            e.Metadata = MetadataStatus.Proven;   // nom et inode encore lus dans un dossier en usage
            e.Provenance = "Inode " + inode + " du volume " + v.Variant + (v.Extents && (f & 0x00080000) != 0 ? ", arbre d'extents" : ", table de blocs");
            e.ValidationEvidence.Add("Nom conserve et inode lu : fichier en usage, emplacement du contenu etabli par le systeme de fichiers.");
            if ((f & 0x00000800) != 0) { e.Content = ContentStatus.EncryptionRequired; e.ValidationEvidence.Add("Fichier chiffre (fscrypt) : contenu inexploitable sans la cle."); return c; }
            if ((f & 0x10000000) != 0) { e.Content = ContentStatus.Unknown; e.ValidationEvidence.Add("Petit fichier stocke dans l'inode (inline_data) : lecture non geree."); return c; }
            if (size == 0) { e.Content = ContentStatus.Complete; e.ValidationEvidence.Add("Fichier vide."); return c; }
            // 1L << 42 is 4 TiB.
            if (size < 0 || size > 1L << 42) { e.Content = ContentStatus.Unknown; e.ValidationEvidence.Add("Taille impossible."); return c; }
            c.Plan = v.Map(ino, size, out bool exact);
            long have = 0;
            foreach (ContentSegment s in c.Plan) have += s.Length;
            // Complete needs both an exact map and segment lengths that add up to the size.
            if (exact && have == size) { e.Content = ContentStatus.Complete; e.ValidationEvidence.Add("Tous les blocs du fichier sont decrits par le systeme de fichiers."); }
            else if (have > 0) { e.Content = ContentStatus.Partial; e.ValidationEvidence.Add("Arbre de blocs incomplet ou illisible : " + have + " octet(s) sur " + size + " localises."); }
            else { e.Content = ContentStatus.Unknown; e.ValidationEvidence.Add("Aucun bloc localisable."); }
            return c;
        }

        /// <summary>
        /// Zero means no timestamp and becomes MinValue. An unsigned value cannot go before 1970.
        /// </summary>
        static DateTime Unix(uint t) { return t == 0 ? DateTime.MinValue : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t); }

        sealed class DirJob { public string Path; public uint Inode; public int Depth; }
    }
}

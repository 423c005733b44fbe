/*
 * Scans an exFAT volume's directory tree for file entry sets, both in use and deleted, and turns
 * each one into a recovery candidate. Analyze walks directories depth-first from a stack of
 * pending jobs and reads each 32-byte entry set. It pushes subdirectories back onto the stack and
 * passes files to Candidate, or to Broken when the set checksum fails. Candidate works out which
 * clusters hold the content and grades how far it can be trusted, using the FAT chain, the
 * allocation bitmap and a format check. Deletion status is inherited, so everything found under a
 * deleted directory counts as deleted.
 */
using DiskCloner.Recovery;
using System;
using System.Collections.Generic;
using System.Text;

namespace DiskCloner.Recovery
{
    // ------------------------------------------------------------------
    //  exFAT
    //
    //  Le parcours suit les entrées de dossier : Fichier (0x85), Lieu
    //  (0xC0), Nom (0xC1). Une entrée supprimée apparaît avec le même
    //  type dont le drapeau d'usage est effacé (0x05, 0x40, 0x41).
    //
    //  Un fichier « sans chaîne » (drapeau du Lieu à 2) est contigu ;
    //  autrement le premier cluster indique d'où il démarre et la
    //  taille combien il pèse.
    // ------------------------------------------------------------------
    public static class ExFatRecovery
    {
        /// <summary>
        /// Returns every file candidate found, deleted ones and, when includeExisting is true, live
        /// ones too. The progress callback receives the number of jobs handled and the number still
        /// queued; returning false stops the walk early, and the candidates found so far are still
        /// resolved and returned.
        /// </summary>
        public static List<ExFatCandidate> Analyze(ExFatVolume v, bool includeExisting, Func<long, long, bool> progress)
        {
            var result = new List<ExFatCandidate>();
            var dirs = new Stack<DirJob>();
            var visited = new HashSet<uint>();
            // The root directory has no size in an entry set, so its chain is followed through the
            // FAT from RootCluster under the last argument's limit.
            dirs.Push(new DirJob { Path = "", Clusters = v.Chain(v.RootCluster, 0, false, 65536) });

            long work = 0;
            while (dirs.Count > 0)
            {
                var d = dirs.Pop();
                // The callback is consulted only on every eighth job, when the low three bits of
                // the counter are zero.
                if (progress != null && (++work & 7) == 0 && !progress(work, dirs.Count)) break;
                // Jobs are keyed by first cluster, so a directory reached twice, or a cycle of
                // entries pointing back at an ancestor, is read only once.
                if (d.Clusters.Count == 0 || !visited.Add(d.Clusters[0])) continue;
                var data = v.ReadClusters(d.Clusters);
                if (data == null) continue;

                // The loop's own step of 32 combines with the explicit advances below: a valid set
                // moves i to its last secondary entry, and the step then lands on the next set.
                for (int i = 0; i + 32 <= data.Length; i += 32)
                {
                    byte t = data[i];
                    if (t == 0x00) break;                       // fin de répertoire
                    if (t != 0x85 && t != 0x05) continue;       // Fichier / Fichier supprimé
                    // The secondary count covers the stream entry plus the name entries, so at
                    // least 2 are needed; 19 leaves room for at most 17 name entries.
                    int setCount = data[i + 1];
                    // The set must also fit inside the directory data read for this job.
                    if (setCount < 2 || setCount > 19 || i + 32 * (setCount + 1) > data.Length)
                    { i += 32; continue; }

                    // Bit 0x80 is the in-use flag; 0x85 gives live, 0x05 gives deleted.
                    bool live = (t & 0x80) != 0;

                    // --- entrée Lieu --------------------------------------
                    byte sec = data[i + 32];
                    // The stream entry must share the file entry's state: 0xC0 under a live file,
                    // 0x40 under a deleted one.
                    bool stream = sec == (live ? 0xC0 : 0x40);
                    var name = new StringBuilder();
                    bool namesOk = true;
                    // Byte 3 of the stream entry is the name length in UTF-16 characters.
                    int nameLen = stream ? data[i + 32 + 3] : 0;
                    // Each name entry holds 15 UTF-16 characters in bytes 2 to 31; for example,
                    // setCount 3 gives two name entries and room for 30 characters, so a name
                    // length of 20 keeps the first 20.
                    for (int k = 2; k <= setCount; k++)
                    {
                        byte nt = data[i + 32 * k];
                        if (nt != (live ? 0xC1 : 0x41)) { namesOk = false; break; }
                        name.Append(Encoding.Unicode.GetString(data, i + 32 * k + 2, 30));
                    }
                    // A set is rejected when its stream entry is wrong, a name entry has the wrong
                    // type or the declared length is zero or longer than the characters gathered.
                    if (!stream || !namesOk || nameLen == 0 || nameLen > name.Length) { i += 32; continue; }
                    string fileName = name.ToString(0, nameLen);

                    // The whole set is copied so the checksum and all field reads below work on
                    // one buffer starting at the file entry.
                    byte[] set = new byte[32 * (setCount + 1)];
                    Array.Copy(data, i, set, 0, set.Length);
                    // The directory's clusters need not be contiguous on disk, so the entry's disk
                    // position is found from the cluster that holds offset i, clamped to the last
                    // one, plus the offset inside that cluster.
                    long entryOffset = v.ClusterOffset(d.Clusters[Math.Min(d.Clusters.Count - 1, i / v.ClusterSize)]) + (i % v.ClusterSize);
                    // This uses i before it moves, so i must not advance until entryOffset has
                    // been computed.
                    i += 32 * setCount;

                    // The stored checksum is bytes 2-3 of the file entry.
                    bool checksumOk = Checksum(set) == BitConverter.ToUInt16(set, 2);
                    int attrs = BitConverter.ToUInt16(set, 4);
                    bool isDir = (attrs & 0x10) != 0;
                    // Byte 33 is the stream entry's flags byte; its bit 0x02 marks content stored
                    // without a FAT chain.
                    byte secFlags = set[33];
                    bool noChain = (secFlags & 0x02) != 0;
                    // Offsets 52 and 56 are the stream entry's first cluster (byte 20) and data
                    // length (byte 24).
                    uint start = BitConverter.ToUInt32(set, 52);
                    long size = BitConverter.ToInt64(set, 56);
                    string path = d.Path + "\\" + fileName;
                    // A live entry inside a deleted directory is still treated as deleted.
                    bool deleted = !live || d.Deleted;

                    // A directory with a bad checksum is neither reported nor descended into; a
                    // file becomes a Broken candidate.
                    if (!checksumOk)
                    {
                        if (!isDir) result.Add(Broken(v, path, fileName, size, deleted, entryOffset));
                        continue;
                    }
                    if (isDir)
                    {
                        // Depth is capped at 64 levels to bound how far nested or looping entries
                        // can drive the walk.
                        if (!v.IsValidCluster(start) || d.Depth >= 64) continue;
                        // Directory sizes are limited to 256 MiB before the cluster count is
                        // derived from them.
                        if (size <= 0 || size > 1L << 28) continue;
                        long dirClusters = (size + v.ClusterSize - 1) / v.ClusterSize;
                        // For a deleted directory with a FAT chain, only its first cluster is
                        // queued; a contiguous one gets its full length.
                        var chain = deleted ? v.Chain(start, noChain ? dirClusters : 1, true, 0)
                                            : v.Chain(start, dirClusters, noChain, dirClusters);
                        dirs.Push(new DirJob { Path = path, Clusters = chain, Depth = d.Depth + 1, Deleted = deleted });
                        continue;
                    }
                    // Live files are only reported when the caller asked for existing files.
                    if (!deleted && !includeExisting) continue;
                    result.Add(Candidate(v, path, fileName, start, size, noChain, deleted, set, entryOffset));
                }
            }
            // The candidates are copied into a list of the base type because Resolve takes
            // FsCandidate; both lists hold the same objects.
            var rc = new List<FsCandidate>();
            foreach (ExFatCandidate c in result) rc.Add(c);
            RecoveryOverlap.Resolve(rc);
            return result;
        }

        /// <summary>
        /// A candidate whose entry failed its checksum: it carries the name, path and size from the
        /// entry but no clusters, so nothing is exported for it.
        /// </summary>
        private static ExFatCandidate Broken(ExFatVolume v, string path, string name, long size, bool deleted, long entryOffset)
        {
            var rec = new ExFatCandidate { Volume = v, Name = name, Size = size, Deleted = deleted, FileSystem = "exFAT" };
            rec.Entry.Id = entryOffset;
            rec.Entry.FsVariant = "exFAT";
            rec.Entry.OriginalPath = path;
            rec.Entry.Metadata = MetadataStatus.Orphan;
            rec.Entry.Content = ContentStatus.Unknown;
            rec.Entry.Provenance = "Entree de dossier exFAT" + (deleted ? " supprimee" : "") + " dont la somme de controle est incorrecte";
            rec.Entry.ValidationEvidence.Add("La somme de controle de l'entree ne correspond pas : entree modifiee ou abimee, aucun contenu n'est exporte.");
            return rec;
        }

        private static ExFatCandidate Candidate(ExFatVolume v, string path, string name,
            uint start, long size, bool noChain, bool deleted, byte[] set, long entryOffset)
        {
            var rec = new ExFatCandidate { Volume = v, Name = name, Size = size, Deleted = deleted, FileSystem = "exFAT" };
            // Offsets 8 and 12 are the creation and modification timestamps of the file entry;
            // offset 40 is the stream entry's valid data length.
            rec.Created = ExTime(BitConverter.ToUInt32(set, 8));
            rec.Modified = ExTime(BitConverter.ToUInt32(set, 12));
            rec.ValidLength = BitConverter.ToInt64(set, 40);

            var r = rec.Entry;
            r.Id = entryOffset;
            r.FsVariant = "exFAT";
            r.OriginalPath = path;
            r.Metadata = MetadataStatus.Proven;
            r.Provenance = "Entree de dossier exFAT" + (deleted ? " supprimee" : "") + ", premier cluster " + start + (noChain ? ", contenu contigu" : ", chaine FAT");
            r.ValidationEvidence.Add("Nom complet conserve et somme de controle de l'entree exacte.");
            if (size == 0) { r.Content = ContentStatus.Complete; r.ValidationEvidence.Add("Fichier vide."); return rec; }
            // Sizes above 4 TiB are treated as corrupt.
            if (size < 0 || size > 1L << 42) { r.Content = ContentStatus.Unknown; r.ValidationEvidence.Add("Taille impossible."); return rec; }
            long nclusters = (size + v.ClusterSize - 1) / v.ClusterSize;
            // The && binds tighter than ||, so the end-of-volume test applies only to contiguous
            // files. Cluster numbers start at 2, so with ClusterCount 1000, start 990 and 20
            // clusters, the last cluster 1009 is at or beyond 1002 and the file is rejected.
            if (!v.IsValidCluster(start) || start + nclusters - 1 >= v.ClusterCount + 2 && noChain) { r.Content = ContentStatus.Unknown; r.ValidationEvidence.Add("Premier cluster ou taille hors du volume."); return rec; }
            // The cap is 4,194,304 clusters.
            if (nclusters > 1L << 22) { r.Content = ContentStatus.Unknown; r.ValidationEvidence.Add("Fichier trop volumineux pour cette analyse."); return rec; }

            if (!deleted)
            {
                rec.Clusters = v.Chain(start, nclusters, noChain, nclusters);
                // A live chain that ends before the expected cluster count yields Partial instead
                // of Complete.
                r.Content = rec.Clusters.Count == nclusters ? ContentStatus.Complete : ContentStatus.Partial;
                r.ValidationEvidence.Add(rec.Clusters.Count == nclusters ? "Fichier en usage : emplacement des clusters connu." : "Chaine de clusters plus courte que la taille du fichier.");
                return rec;
            }

            // Fichier supprimé. Deux cas :
            //  - drapeau « sans chaîne » : le fichier est contigu par
            //    définition, son contenu est localisable même si la
            //    FAT a été remise à zéro ;
            //  - chaîne FAT encore intacte après la suppression :
            //    l'emplacement du contenu l'est aussi.
            // Dans les autres cas, la FAT a pu être recyclée et le premier
            // cluster suffit à énoncer l'hypothèse classique : contenu
            // supposé contigu depuis le premier cluster.
            bool chainConfirmed;
            if (noChain)
            {
                rec.Clusters = v.Chain(start, nclusters, true, nclusters);
                chainConfirmed = true;
                r.ValidationEvidence.Add("Fichier contigu (drapeau « sans chaine ») : emplacement du contenu connu.");
            }
            else if (v.ChainIntact(start, nclusters))
            {
                rec.Clusters = v.Chain(start, nclusters, false, nclusters);
                chainConfirmed = true;
                r.ValidationEvidence.Add("Chaine de clusters de la table FAT encore intacte apres la suppression.");
            }
            else
            {
                rec.Clusters = v.Chain(start, nclusters, true, nclusters);
                chainConfirmed = false;
                r.ValidationEvidence.Add("Chaine de clusters effacee a la suppression : contenu suppose contigu a partir du premier cluster.");
            }
            // Fewer clusters than expected means the chain or the contiguous range ran past the
            // volume.
            if (rec.Clusters.Count != nclusters) { r.Content = ContentStatus.Unknown; r.ValidationEvidence.Add("Clusters hors du volume."); return rec; }

            // Without a readable bitmap there is no way to tell whether the freed clusters have
            // been reused.
            if (!v.BitmapKnown)
            {
                r.Content = ContentStatus.Hypothesis;
                r.ValidationEvidence.Add("Carte d'allocation illisible : impossible de savoir si le contenu a ete reecrit.");
                return rec;
            }
            long lost = 0;
            // Any cluster now marked as allocated belongs to some other file, so it counts as
            // lost.
            foreach (uint c in rec.Clusters) if (!v.IsFree(c)) lost++;
            if (lost > 0)
            {
                r.Content = ContentStatus.Partial;
                r.ValidationEvidence.Add(lost + " cluster(s) aujourd'hui utilise(s) par d'autres fichiers : contenu probablement ecrase" + (chainConfirmed ? "." : ", ou fichier fragmente."));
                return rec;
            }

            // Structure du format : preuve forte et indépendante de la
            // cohérence des clusters, dans les deux cas (contigu
            // confirmé ou présumé).
            bool? structure = nclusters == 1 ? (bool?)null : FormatValidator.Check(v.Source, rec);
            // The format check is skipped for single-cluster files and yields null there. A null
            // result falls through to the cases below, while a false result overrides even a
            // confirmed chain.
            if (structure == false)
            {
                r.Content = ContentStatus.Partial;
                r.ValidationEvidence.Add("Structure du format incoherente : contenu probablement ecrase ou fragmente.");
            }
            else if (chainConfirmed)
            {
                r.Content = ContentStatus.Complete;
                r.ValidationEvidence.Add("Aucun cluster du fichier n'a ete reattribue depuis la suppression" + (structure == true ? " et la structure du format est verifiee du debut a la fin." : "."));
            }
            else if (nclusters == 1)
            {
                r.Content = ContentStatus.Complete;
                r.ValidationEvidence.Add("Contenu tenant dans un seul cluster, toujours libre.");
            }
            else if (structure == true)
            {
                r.Content = ContentStatus.Complete;
                r.ValidationEvidence.Add("Clusters libres et structure du format verifiee du debut a la fin (contenu contigu confirme).");
            }
            else
            {
                r.Content = ContentStatus.Hypothesis;
                r.ValidationEvidence.Add("Clusters libres ; contenu suppose contigu, sans moyen de le verifier pour ce type de fichier.");
            }
            return rec;
        }

        /// <summary>
        /// Somme de contrôle de l'ensemble d'entrées tel que l'algorithme
        /// exFAT l'applique : tous les octets, l'octet d'indice 0 de
        /// chaque entrée pris avec le bit 0x80 (entrée en usage), les
        /// octets 2-3 de la première écartés.
        /// </summary>
        private static ushort Checksum(byte[] g)
        {
            // Each step rotates the 16-bit sum right by one and adds the byte; the mask keeps the
            // sum within 16 bits, so the left shift by 15 moves bit 0 to bit 15.
            uint sum = 0;
            for (int i = 0; i < g.Length; i++)
            {
                if (i == 2 || i == 3) continue;
                byte b = g[i];
                // Forcing the in-use bit lets a deleted set (0x05, 0x40, 0x41) produce the same
                // checksum it had while live.
                if (i % 32 == 0) b |= 0x80;
                sum = (((sum << 15) | (sum >> 1)) + b) & 0xFFFF;
            }
            return (ushort)sum;
        }

        private static DateTime ExTime(uint t)
        {
            // The timestamp is packed like a DOS date and time: year offset from 1980 in bits
            // 25-31, month in 21-24, day in 16-20, hour in 11-15, minute in 5-10, and seconds in
            // two-second units in bits 0-4, so a field of 29 gives 58 seconds.
            int year = 1980 + (int)(t >> 25), mon = (int)(t >> 21) & 0x0F, day = (int)(t >> 16) & 0x1F;
            int h = (int)(t >> 11) & 0x1F, mi = (int)(t >> 5) & 0x3F, sec = ((int)t & 0x1F) * 2;
            // Out-of-range fields give DateTime.MinValue instead of a date.
            if (mon < 1 || mon > 12 || day < 1 || day > 31 || h > 23 || mi > 59 || sec > 59) return DateTime.MinValue;
            // The value is read as local time and converted to UTC. A day that passes the check
            // but does not exist in that month makes the constructor throw, which also yields
            // MinValue.
            try { return new DateTime(year, mon, day, h, mi, sec, DateTimeKind.Local).ToUniversalTime(); }
            catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
        }

        /// <summary>
        /// One pending directory: its full path, its clusters in order, its nesting depth and
        /// whether it or an ancestor is deleted.
        /// </summary>
        private sealed class DirJob { public string Path; public List<uint> Clusters; public int Depth; public bool Deleted; }
    }
}

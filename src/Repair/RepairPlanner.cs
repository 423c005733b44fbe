/*
 * Inspects a disk image through a read-only source and builds a RepairReport of findings and
 * proposed repair actions, without writing anything. Analyze first settles the partition table. It
 * keeps a GPT whose primary header and entries check out, or plans a rebuild from a valid backup
 * GPT, or falls back to the classic MBR entries. As a last resort it runs the carving scan through
 * PlanFromScan. Each partition that ends up in the report is then passed to InspectBoot, which
 * checks NTFS, exFAT and FAT32 boot sectors and may add restore actions and chkdsk actions through
 * AddChkdsk. Last, every planned write records the bytes it would overwrite.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DiskCloner.Recovery;

namespace DiskCloner.Repair
{
    // Analyzes one clone: reads what is already there, plans minimal repairs
    // for proven structural damage (GPT from its backup, protective MBR),
    // validated boot sectors that are damaged but have a sound backup copy
    // (NTFS, exFAT and FAT32), and offers to rebuild a partition table from
    // what the carving scan can already prove. No partition table exists
    // without a reason: either one is copied, or a scan finds real boot
    // sectors / volumes in the right places. Each planned write remembers
    // the bytes it replaces.
    public static class RepairPlanner
    {
        /// <summary>
        /// Returns null both when the range falls outside the source and when any part of it could
        /// not be read, so callers treat "missing" and "unreadable" the same way.
        /// </summary>
        private static byte[] Read(IReadOnlySource d, long off, int n)
        {
            // A request that runs even one byte past the end is refused rather than truncated, so
            // a returned buffer always holds exactly n bytes.
            if (off < 0 || off + n > d.Length) return null;
            var b = new byte[n];
            var r = d.Read(off, b, 0, n);
            return r.UnknownRanges.Count == 0 ? b : null;
        }

        /// <summary>
        /// True only for a non-null buffer made entirely of zero bytes. An unreadable sector (null)
        /// is deliberately not counted as blank.
        /// </summary>
        private static bool AllZero(byte[] b)
        {
            if (b == null) return false;
            foreach (var x in b) if (x != 0) return false;
            return true;
        }

        /// <summary>
        /// Callbacks run in the order "table", then "scan" (only when no table is found and a scan
        /// delegate exists), then "boot". The scan delegate's return value is passed back to
        /// PartitionDiscovery.Scan unchanged.
        /// </summary>
        public static RepairReport Analyze(IReadOnlySource disk, long clonedBytes,
            Func<PartitionScanProgress, bool> scan,
            Action<string> phase = null)
        {
            // A no-op delegate lets the rest of the method call phase without null checks.
            if (phase == null) phase = delegate { };
            phase("table");
            // Sector sizes below 512 are raised to 512, so every offset below is a multiple of at
            // least 512.
            var ss = Math.Max(512, disk.SectorSize);
            // A clone length that is zero, negative or larger than the source falls back to the
            // full source length. For example, clonedBytes = 0 on a 1 TB image is treated as the
            // whole terabyte.
            var rep = new RepairReport
            {
                DiskBytes = disk.Length,
                SectorSize = ss,
                ClonedBytes = clonedBytes > 0 && clonedBytes <= disk.Length ? clonedBytes : disk.Length
            };
            // LBA 1 may come back null; that is passed on to ParseHeader and later makes the
            // backup path refuse a rewrite.
            var lba0 = Read(disk, 0, ss);
            var lba1 = Read(disk, ss, ss);
            // Without sector 0 neither the MBR nor the protective-MBR checks can run, so the
            // report stops here with only Aborted set.
            if (lba0 == null)
            {
                rep.Aborted = "Le premier secteur de la copie est illisible : analyse impossible.";
                return rep;
            }
            string err, headerNote = null;
            // The parse error becomes the header note quoted later if no table is found at all.
            var pri = GptTool.ParseHeader(lba1, 1, out err);
            headerNote = err;
            byte[] priEntries = null;
            if (pri != null)
            {
                // The entry array is read rounded up to whole sectors and only if its declared
                // size is positive and under 64 MiB. Example: n = 1000 with ss = 512 gives (1000 +
                // 511) / 512 = 2 sectors, a 1024-byte read.
                long n = GptTool.EntriesBytes(pri);
                priEntries = n > 0 && n < 64L * 1024 * 1024
                    ? Read(disk, pri.EntriesLba * ss, (int)(((n + ss - 1) / ss) * ss)) : null;
                // A header whose entries fail their check is dropped entirely, and the note is
                // replaced, so the backup path takes over.
                if (!GptTool.EntriesOk(pri, priEntries))
                { headerNote = "tableau de partitions principal altéré"; pri = null; }
            }

            GptHeader bkp = null;
            byte[] bkpEntries = null;

            // search the backup at the very END of the cloned area, then
            // at the true end of the disk.
            long cloneLast = rep.ClonedBytes / ss - 1; //0-based sector
            string bkpNote = "";
            // When the clone covers the whole disk both candidates are the same sector, and it is
            // simply tried twice. The loop stops at the first header whose entries also check out.
            foreach (var bl in new[] { cloneLast, disk.Length / ss - 1 })
            {
                var bsec = Read(disk, bl * ss, ss);
                var hb = GptTool.ParseHeader(bsec, bl, out err);
                // Only the last failure reason is kept, so the note describes the true-end
                // candidate when both fail.
                if (hb == null) { bkpNote = err; continue; }
                long n = GptTool.EntriesBytes(hb);
                var e = n > 0 && n < 64L * 1024 * 1024
                    ? Read(disk, hb.EntriesLba * ss, (int)(((n + ss - 1) / ss) * ss)) : null;
                if (!GptTool.EntriesOk(hb, e))
                { bkpNote = "tableau de partitions de secours altéré"; continue; }
                bkp = hb; bkpEntries = e; break;
            }
            // A valid primary GPT wins outright; a valid backup is then only used by the
            // Partitions list of the primary, never for writes.
            if (pri != null)
            {
                rep.TableStyle = "GPT";
                rep.TableHealthy = true;
                var parts = GptTool.Partitions(pri, priEntries, ss);
                // A null result from GptTool.Partitions marks the table unhealthy; no partitions
                // are listed, so no boot sectors are inspected either.
                if (parts == null)
                {
                    rep.TableHealthy = false;
                    rep.Findings.Add(new RepairFinding { State = "bad",
                        Title = "Table GPT : une partition sort de la zone utilisable",
                        Detail = "La table est incohérente ; aucune réparation automatique sûre." });
                }
                else
                {
                    rep.Partitions.AddRange(parts);
                    rep.Findings.Add(new RepairFinding { State = "ok",
                        Title = "Table de partitions GPT saine",
                        Detail = parts.Count + " partition(s) déclarée(s)." });
                    // protective MBR
                    if (!GptTool.IsProtectiveMbr(lba0))
                    {
                        // Checked before any write is planned: a sector 0 carrying real MBR
                        // entries is left alone, and only a warning is recorded.
                        if (GptTool.HasRealMbrPartitions(lba0))
                        {
                            // Both a real MBR and a GPT exist: Windows
                            // ignores the GPT when the MBR claims to be
                            // the table — switching would hide partitions.
                            rep.Findings.Add(new RepairFinding { State = "warn",
                                Title = "Le secteur 0 contient un vrai MBR alors qu'une table GPT existe",
                                Detail = "Windows ignore la table GPT dans ce cas. Aucune réparation automatique sûre : le choix entre les deux tables ne se devine pas." });
                        }
                        else
                        {
                        // The new sector is built from the current sector 0, so the existing boot
                        // code and disk signature are carried over.
                        var fix = new RepairAction
                        {
                            Id = "table-mbr-protect",
                            Title = "Rétablir le MBR de protection",
                            Detail = "Le secteur 0 ne protège pas la table GPT : un ancien outil pourrait la prendre pour un disque vide.",
                            Proof = "Table GPT principale valide (sommes de contrôle exactes).",
                            Selected = true
                        };
                        // The whole protective MBR goes at offset 0 as a single write. Its
                        // Original is captured at the end of Analyze.
                        fix.Writes.Add(new RepairWrite
                        {
                            Offset = 0, Data = GptTool.ProtectiveMbr(lba0, disk.Length / ss, ss),
                            Why = "MBR de protection"
                        });
                        rep.Actions.Add(fix);
                        rep.Findings.Add(new RepairFinding { State = "fix",
                            Title = "MBR de protection absent",
                            Detail = "Le code de démarrage et la signature existants sont conservés.",
                            ActionId = fix.Id });
                        }
                    }
                }
            }
            else if (bkp != null)
            {
                // TableHealthy is not set on this path, since the primary copy is known to be
                // damaged.
                rep.TableStyle = "GPT";
                var parts = GptTool.Partitions(bkp, bkpEntries, ss);
                // arrayLen is the entry array size in whole sectors, used for the room check
                // below.
                int arrayLen = (int)((GptTool.EntriesBytes(bkp) + ss - 1) / ss);
                // The primary header block area must be empty or a
                // damaged GPT area, and it has to fit before the first
                // usable sector (checked by the backup's geometry).
                bool segmentOk = lba1 != null && (AllZero(lba1)
                    || Encoding.ASCII.GetString(lba1, 0, 8) == "EFI PART");
                // A rewrite puts the header at LBA 1 and the entries from LBA 2. It is refused if
                // sector 0 holds a real MBR, if LBA 1 holds unrelated data, or if the backup's
                // FirstUsable would overlap that area. Example: arrayLen = 32 requires FirstUsable
                // ≥ 34.
                if (parts != null && (GptTool.HasRealMbrPartitions(lba0)
                    || !segmentOk || bkp.FirstUsable < 2 + arrayLen))
                {
                    rep.Findings.Add(new RepairFinding { State = "bad",
                        Title = "Table GPT : copie de secours valide mais l'écraser serait risqué",
                        Detail = GptTool.HasRealMbrPartitions(lba0)
                            ? "Le secteur 0 contient un vrai MBR avec des partitions."
                            : !segmentOk
                            ? "Le secteur 1 contient autre chose qu'un en-tête GPT abîmé."
                            : "La zone utilisable de la table commence trop tôt pour y réécrire le tableau." });
                }
                else if (parts != null)
                {
                rep.Partitions.AddRange(parts);
                var act = new RepairAction
                {
                    Id = "table-gpt-backup",
                    Title = "Reconstruire la table GPT depuis sa copie de secours",
                    Selected = true
                };
                act.Detail = "Écrit le secteur 0 (si besoin), l'en-tête principal et le tableau de partitions principal.";
                act.Proof = "La copie de secours est valide : en-tête et tableau avec sommes de contrôle exactes, "
                    + parts.Count + " partition(s).";
                // The primary header is derived from the backup header, so the rebuilt table
                // describes exactly the partitions proven by the backup checksums.
                var primaryBytes = GptTool.PrimaryFromBackup(bkp, ss);
                if (!GptTool.IsProtectiveMbr(lba0))
                    act.Writes.Add(new RepairWrite { Offset = 0,
                        Data = GptTool.ProtectiveMbr(lba0, disk.Length / ss, ss),
                        Why = "MBR de protection" });
                // The header goes at LBA 1, matching the 2 + arrayLen room check above.
                act.Writes.Add(new RepairWrite { Offset = ss, Data = primaryBytes,
                    Why = "en-tête GPT principal" });
                // The buffer is rounded up to whole sectors and zero-padded beyond the copied
                // entries.
                var entBuf = new byte[((GptTool.EntriesBytes(bkp) + ss - 1) / ss) * ss];
                // bkpEntries was read with the same rounding, so normally both lengths are equal.
                // Math.Min only guards the copy.
                Array.Copy(bkpEntries, entBuf, Math.Min(entBuf.Length, bkpEntries.Length));
                act.Writes.Add(new RepairWrite { Offset = (long)2 * ss, Data = entBuf,
                    Why = "tableau de partitions principal" });
                rep.Actions.Add(act);
                // Marked "bad" even though a repair is offered, because the primary table is
                // damaged as found.
                rep.Findings.Add(new RepairFinding { State = "bad",
                    Title = "Table de partitions : en-tête GPT principal illisible (" + headerNote + ")",
                    Detail = "La copie de secours est valide : " + parts.Count + " partition(s) retrouvée(s) avec preuve.",
                    ActionId = act.Id });
                }
                else
                    rep.Findings.Add(new RepairFinding { State = "bad",
                        Title = "Copie de secours de la table GPT incohérente",
                        Detail = "Aucune réparation automatique sûre." });
            }
            else
            {
                // no GPT anywhere: read an MBR for what it is worth
                var parts = new List<RepairPartition>();
                // The MBR entries are only trusted when the 0x55 0xAA boot signature ends the
                // sector.
                bool sig = lba0[510] == 0x55 && lba0[511] == 0xAA;
                if (sig)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Each of the four 16-byte entries starts at byte 446. The type byte is at
                        // +4, the starting LBA at +8 and the sector count at +12, both
                        // little-endian.
                        int o = 446 + i * 16;
                        byte type = lba0[o + 4];
                        // The uint cast keeps a value with the top bit set positive. For example,
                        // bytes 00 00 00 80 give 2,147,483,648, not a negative number.
                        long start = (uint)(lba0[o + 8] | lba0[o + 9] << 8 | lba0[o + 10] << 16 | lba0[o + 11] << 24);
                        long count = (uint)(lba0[o + 12] | lba0[o + 13] << 8 | lba0[o + 14] << 16 | lba0[o + 15] << 24);
                        // Empty slots and the GPT protective type are skipped. The GPT case was
                        // already handled above.
                        if (type == 0x00 || type == 0xEE) continue;
                        // Logical partitions inside an extended partition are never listed by this
                        // method.
                        if (type == 0x05 || type == 0x0F) continue; // extended: not chased here
                        if (count == 0) continue;
                        // A single entry running past the source end discards all entries.
                        // Example: start 2048 and count 1,000,000 at ss = 512 end at 513,048,576
                        // bytes, so a smaller image rejects the whole MBR.
                        if ((start + count) * ss > disk.Length) { parts.Clear(); break; }
                        parts.Add(new RepairPartition { Offset = start * ss, Length = count * ss });
                    }
                }
                if (parts.Count > 0)
                {
                    rep.TableStyle = "MBR";
                    rep.TableHealthy = true;
                    rep.Partitions.AddRange(parts);
                    rep.Findings.Add(new RepairFinding { State = "ok",
                        Title = "Table de partitions MBR saine",
                        Detail = parts.Count + " partition(s) déclarée(s)." });
                }
                else
                {
                    // The finding quotes why each GPT copy failed, so the user sees all three
                    // reasons together.
                    rep.TableStyle = "aucune";
                    rep.Findings.Add(new RepairFinding { State = "bad",
                        Title = "Aucune table de partitions valide",
                        Detail = "En-tête GPT principal : " + headerNote
                            + ". Copie de secours : " + (bkpNote.Length > 0 ? bkpNote : "introuvable")
                            + ". " + (sig ? "Le MBR ne décrit aucune partition." : "Pas de MBR.") });
                    // The scan is only attempted when no table was found at all and the caller
                    // supplied a scan delegate.
                    if (scan != null) { phase("scan"); PlanFromScan(disk, rep, scan, lba0, ss); }
                }
            }

            // Partitions from any of the three paths, or from the scan, are inspected in list
            // order, which also gives the 1-based names.
            phase("boot");
            // boot sectors of every recognized partition
            foreach (var p in rep.Partitions)
                InspectBoot(disk, rep, p, ss);
            // remember what each planned write replaces (for "undo")
            foreach (var act in rep.Actions)
                foreach (var w in act.Writes)
                    w.Original = Read(disk, w.Offset, w.Data.Length);
            // Original is null when the target range is unreadable. Chkdsk actions have no writes,
            // so nothing is captured for them.
            return rep;
        }

        /// <summary>
        /// Integer division truncates to whole MiB, so 1.5 MiB reads as "1 Mo" and anything under 1
        /// MiB as "0 Mo".
        /// </summary>
        private static string RescueUnreadText(long b)
        { return (b / (1024 * 1024)) + " Mo n'ont pas pu être lus."; }

        /// <summary>
        /// Adds at most one action, "table-scan", and only from candidates that passed every filter
        /// below. Any doubt ends in a finding with no write.
        /// </summary>
        private static void PlanFromScan(IReadOnlySource disk, RepairReport rep,
            Func<PartitionScanProgress, bool> scan, byte[] lba0, int ss)
        {
            PartitionScanProgress lastP = null;
            // The wrapper keeps the last progress report so the method can tell afterwards whether
            // the scan stopped early or skipped bytes.
            var cand = PartitionDiscovery.Scan(disk, delegate (PartitionScanProgress p) { lastP = p; return scan(p); });
            // a partial scan must not build a table; say so, do not pretend
            if (lastP != null && ((lastP.Aborted != null && lastP.Aborted.Length > 0)
                || lastP.UnreadBytes > 0))
            {
                rep.Findings.Add(new RepairFinding { State = "warn",
                    Title = "Recherche de partitions incomplète",
                    Detail = (lastP.Aborted != null && lastP.Aborted.Length > 0
                        ? "La recherche s'est arrêtée : " + lastP.Aborted + ". " : "")
                        + (lastP.UnreadBytes > 0 ? RescueUnreadText(lastP.UnreadBytes) + " " : "")
                        + "Une table partielle ne serait pas une preuve : aucune table n'est écrite." });
                return;
            }
            // weak counts candidates that exist but lack full proof, to be reported without being
            // written.
            var parts = new List<RepairPartition>();
            int weak = 0;
            foreach (var c in cand)
            {
                // Candidates beyond the source or already listed in a table are dropped without
                // counting as weak.
                if (c.ExceedsSource || c.InCurrentTable) continue;
                // Any confidence short of Confirmed is counted as weak and left out.
                if (c.Confidence != PartitionConfidence.Confirmed) { weak++; continue; }
                // Misaligned candidates, and any starting inside sector 0 where the table itself
                // must go, are silently dropped.
                if (c.Offset % ss != 0 || c.Length % ss != 0 || c.Offset < ss) continue;
                if (c.FileSystem != "NTFS" && c.FileSystem != "exFAT" && c.FileSystem != "FAT32")
                { weak++; continue; }
                parts.Add(new RepairPartition { Offset = c.Offset, Length = c.Length,
                    FileSystem = c.FileSystem, Origin = "recherche", Label = c.Label });
            }
            // Sorting by offset lets a single pass over neighbours detect any overlap.
            parts.Sort(delegate (RepairPartition a, RepairPartition b) { return a.Offset.CompareTo(b.Offset); });
            // One overlap aborts the whole table, because no single consistent layout can be
            // chosen from these candidates.
            for (int i = 1; i < parts.Count; i++)
                if (parts[i].Offset < parts[i - 1].End)
                {
                    rep.Findings.Add(new RepairFinding { State = "warn",
                        Title = "Des partitions retrouvées se chevauchent",
                        Detail = "Aucune table n'est proposée : choisissez dans le module Récupération (« Partition perdue »)." });
                    return;
                }
            // Reached only when every candidate was filtered out or weak; the finding says which
            // case applies.
            if (parts.Count == 0)
            {
                rep.Findings.Add(new RepairFinding { State = "info",
                    Title = "Recherche de partitions : rien de certain",
                    Detail = weak > 0
                        ? weak + " hypothèse(s) probable(s) seulement : aucune table n'est écrite sans preuve complète."
                        : "Aucune partition retrouvée sur la copie." });
                return;
            }
            // up to 4 partitions on a small disk -> MBR
            bool gpt = parts.Count > 4 || parts[parts.Count - 1].End / ss > 0xFFFFFFFFL;
            // The table kind was chosen above: GPT for more than four partitions, or when the last
            // partition's end in sectors exceeds the 32-bit MBR range (0xFFFFFFFF sectors, about 2
            // TiB at ss = 512). After the overlap check, the last partition by offset also ends
            // last.
            var act = new RepairAction
            {
                Id = "table-scan",
                Title = "Écrire une table " + (gpt ? "GPT" : "MBR") + " avec les "
                    + parts.Count + " partition(s) retrouvée(s)",
                Selected = true
            };
            act.Detail = (gpt ? "Table GPT principale + de secours. "
                 : "Table MBR (code de démarrage et signature existants conservés). ")
                + "Ne remet pas le démarrage de Windows : utilisez ensuite la réparation du démarrage.";
            var names = new List<string>();
            foreach (var p in parts)
                names.Add(p.FileSystem + " " + (p.Length / (1024 * 1024)) + " Mo à "
                    + (p.Offset / (1024 * 1024)) + " Mo");
            act.Proof = "Chaque partition est confirmée par la recherche (plusieurs preuves) : "
                + string.Join(" · ", names.ToArray()) + ".";
            // If BuildNew throws InvalidOperationException, the action is dropped and the
            // partitions are not added to the report.
            if (gpt)
            {
                try { act.Writes.AddRange(GptTool.BuildNew(parts, disk.Length, ss, lba0)); }
                catch (InvalidOperationException ex)
                {
                    rep.Findings.Add(new RepairFinding { State = "warn",
                        Title = "Partitions retrouvées impossibles à décrire dans une table GPT",
                        Detail = ex.Message + ". Aucune table n'est écrite." });
                    return;
                }
            }
            else
            {
                // A single sector-0 write holds the new MBR, built on top of the existing sector
                // 0.
                act.Writes.Add(new RepairWrite { Offset = 0,
                    Data = GptTool.BuildMbr(parts, ss, lba0), Why = "table MBR" });
            }
            // Partitions are added only now, so InspectBoot sees them only when a table action was
            // really planned.
            rep.Actions.Add(act);
            rep.Partitions.AddRange(parts);
            rep.Findings.Add(new RepairFinding { State = "fix",
                Title = parts.Count + " partition(s) retrouvée(s) avec preuve",
                Detail = string.Join(" · ", names.ToArray())
                    + (weak > 0 ? " (" + weak + " hypothèse(s) seulement probable(s), non écrites)" : ""),
                ActionId = act.Id });
        }

        /// <summary>
        /// The boot sector's own content decides the file system, not the table type. Each branch
        /// returns once it has reached a verdict. A failed check with detected still empty falls
        /// through to the next file system.
        /// </summary>
        private static void InspectBoot(IReadOnlySource disk, RepairReport rep,
            RepairPartition p, int ss)
        {
            // The number is the 1-based position in rep.Partitions, used in every title below.
            string who = "Partition " + (rep.Partitions.IndexOf(p) + 1);
            var boot = Read(disk, p.Offset, ss);
            string reason;
            // the table may be empty or wrong: trust the boot sector itself
            string detected = p.FileSystem;
            // The order matters: full NTFS and FAT32 checks come first. The exFAT and NTFS name
            // tests then still recognise a sector whose structure fails the check.
            if (boot != null)
            {
                // The reason strings from these checks are not used afterwards.
                if (BootCheck.Ntfs(boot, p.Length, out reason)) detected = "NTFS";
                else if (BootCheck.Fat32(boot, p.Length, out reason)) detected = "FAT32";
                else if (Encoding.ASCII.GetString(boot, 3, 8) == "EXFAT   ") detected = "exFAT";
                else if (Encoding.ASCII.GetString(boot, 3, 8) == "NTFS    ") detected = "NTFS";
            }
            // A recognized boot sector overrides any type the table or the scan gave.
            p.FileSystem = detected;
            // named("") yields just "Partition N", with no empty parentheses.
            Func<string, string> named = f => who + (f.Length > 0 ? " (" + f + ")" : "");

            // --- NTFS ---
            bool ntfs = detected == "NTFS" || detected == "";
            // An empty detected value tries NTFS first, then exFAT, then FAT32, each in turn.
            if (ntfs)
            {
                bool priOk = boot != null && BootCheck.Ntfs(boot, p.Length, out reason);
                // The NTFS backup copy is the last sector of the partition.
                var bkpSec = Read(disk, p.End - ss, ss);
                // Restoring is allowed only if the current first sector is unreadable, blank, or
                // still carries the NTFS name. A sector that looks like another file system is
                // never overwritten.
                bool bkpOk = bkpSec != null && BootCheck.Ntfs(bkpSec, p.Length, out reason)
                    && (boot == null || AllZero(boot) || Encoding.ASCII.GetString(boot, 3, 8) == "NTFS    ");
                // A sound primary ends the checks here; the backup result is not used.
                if (priOk)
                {
                    p.FileSystem = "NTFS";
                    p.BootState = "sain";
                    rep.Findings.Add(new RepairFinding { State = "ok",
                        Title = named("NTFS") + " : secteur de démarrage sain" });
                    AddChkdsk(rep, p, "NTFS");
                    return;
                }
                // The restore writes the backup sector as read, one sector at the partition start.
                if (bkpOk)
                {
                    p.FileSystem = "NTFS";
                    p.BootState = "restaurable";
                    var act = new RepairAction
                    {
                        Id = "boot-ntfs",
                        PartitionOffset = p.Offset,
                        Title = "Restaurer le secteur de démarrage NTFS (" + who + ")",
                        Selected = true
                    };
                    act.Detail = "Écrit 1 secteur au début de la partition, copié depuis la copie de secours en fin de partition.";
                    act.Proof = "La copie de secours est un secteur NTFS valide, de géométrie cohérente avec la partition ("
                        + (p.Length / (1024 * 1024)) + " Mo).";
                    act.Writes.Add(new RepairWrite { Offset = p.Offset, Data = bkpSec,
                        Why = "secteur de démarrage NTFS" });
                    rep.Actions.Add(act);
                    rep.Findings.Add(new RepairFinding { State = "warn",
                        Title = named("NTFS") + " : secteur de démarrage illisible",
                        Detail = "La copie de secours en fin de partition est intacte.",
                        ActionId = act.Id });
                    AddChkdsk(rep, p, "NTFS");
                    return;
                }
                // With detected empty, control falls through to try exFAT instead of reporting a
                // failure.
                if (detected == "NTFS")
                {
                    p.BootState = "illisible";
                    rep.Findings.Add(new RepairFinding { State = "bad",
                        Title = named("NTFS") + " : secteur de démarrage et copie de secours illisibles",
                        Detail = "Aucune réparation sûre. Utilisez la Récupération de données (recherche par contenu) sur la copie." });
                    return;
                }
            }

            // --- exFAT ---
            if (detected == "exFAT" || detected == "")
            {
                // The exFAT main boot region is 12 sectors at the partition start, and the backup
                // is the next 12.
                var regA = Read(disk, p.Offset, 12 * ss);
                // The cast to long prevents 12 * ss from being computed in int before it is added
                // to the offset.
                var regB = Read(disk, p.Offset + (long)12 * ss, 12 * ss);
                // Unlike the NTFS path, a restore here also needs a readable first sector, which
                // must be blank or carry the exFAT name.
                bool first = regA != null && BootCheck.ExFatRegion(regA, ss, p.Length, out reason);
                bool second = regB != null && BootCheck.ExFatRegion(regB, ss, p.Length, out reason)
                    && boot != null && (AllZero(boot) || Encoding.ASCII.GetString(boot, 3, 8) == "EXFAT   ");
                // No chkdsk actions are added for exFAT, either when it is sound or after a
                // restore.
                if (first)
                {
                    p.FileSystem = "exFAT";
                    p.BootState = "sain";
                    rep.Findings.Add(new RepairFinding { State = "ok",
                        Title = named("exFAT") + " : région de démarrage saine" });
                    return;
                }
                // All 12 backup sectors replace the main region in a single write.
                if (second)
                {
                    p.FileSystem = "exFAT";
                    p.BootState = "restaurable";
                    var act = new RepairAction
                    {
                        Id = "boot-exfat",
                        PartitionOffset = p.Offset,
                        Title = "Restaurer la région de démarrage exFAT (" + who + ")",
                        Selected = true
                    };
                    act.Detail = "Écrit les 12 premiers secteurs de la partition, copiés depuis la copie de secours (secteurs 12 à 23).";
                    act.Proof = "La copie de secours a une somme de contrôle exacte et décrit un volume cohérent avec la partition.";
                    act.Writes.Add(new RepairWrite { Offset = p.Offset, Data = regB,
                        Why = "région de démarrage exFAT" });
                    rep.Actions.Add(act);
                    rep.Findings.Add(new RepairFinding { State = "warn",
                        Title = named("exFAT") + " : région de démarrage altérée",
                        Detail = "La copie de secours est intacte.",
                        ActionId = act.Id });
                    return;
                }
                // As for NTFS, an empty detected value falls through to the FAT32 checks.
                if (detected == "exFAT")
                {
                    p.BootState = "illisible";
                    rep.Findings.Add(new RepairFinding { State = "bad",
                        Title = named("exFAT") + " : région de démarrage et copie de secours illisibles",
                        Detail = "Aucune réparation sûre." });
                    return;
                }
            }

            // --- FAT32 ---
            if (detected == "FAT32" || detected == "")
            {
                // The backup sector number is taken from the primary only when the primary is
                // valid. Otherwise BootCheck decides from null.
                bool priOk = boot != null && BootCheck.Fat32(boot, p.Length, out reason);
                // The backup is read even when the primary is sound; its result is then unused.
                int bkpSec = BootCheck.Fat32BackupSector(priOk ? boot : null);
                var sec6 = Read(disk, p.Offset + (long)bkpSec * ss, ss);
                // Offset 82 holds the FAT32 file-system type string. A non-blank first sector must
                // still carry it before the backup may replace it.
                bool bkpOk = sec6 != null && BootCheck.Fat32(sec6, p.Length, out reason)
                    && boot != null && (AllZero(boot) || Encoding.ASCII.GetString(boot, 82, 8) == "FAT32   ");
                if (priOk)
                {
                    p.FileSystem = "FAT32";
                    p.BootState = "sain";
                    rep.Findings.Add(new RepairFinding { State = "ok",
                        Title = named("FAT32") + " : secteur de démarrage sain" });
                    AddChkdsk(rep, p, "FAT32");
                    return;
                }
                if (bkpOk)
                {
                    p.FileSystem = "FAT32";
                    p.BootState = "restaurable";
                    var act = new RepairAction
                    {
                        Id = "boot-fat32",
                        PartitionOffset = p.Offset,
                        Title = "Restaurer le secteur de démarrage FAT32 (" + who + ")",
                        Selected = true
                    };
                    act.Detail = "Écrit 1 secteur au début de la partition, copié depuis la copie de secours (secteur " + bkpSec + ").";
                    act.Proof = "La copie de secours est un secteur FAT32 valide, de géométrie cohérente avec la partition.";
                    act.Writes.Add(new RepairWrite { Offset = p.Offset, Data = sec6,
                        Why = "secteur de démarrage FAT32" });
                    rep.Actions.Add(act);
                    rep.Findings.Add(new RepairFinding { State = "warn",
                        Title = named("FAT32") + " : secteur de démarrage illisible",
                        Detail = "La copie de secours est intacte.",
                        ActionId = act.Id });
                    AddChkdsk(rep, p, "FAT32");
                    return;
                }
                // Failed FAT32 checks with detected empty end at the unrecognized finding below.
                if (detected == "FAT32")
                {
                    p.BootState = "illisible";
                    rep.Findings.Add(new RepairFinding { State = "bad",
                        Title = named("FAT32") + " : secteur de démarrage et copie de secours illisibles",
                        Detail = "Aucune réparation sûre." });
                    return;
                }
            }

            // Only a readable all-zero sector counts as "illisible". An unreadable sector (null)
            // gives "inconnu", because AllZero returns false for null.
            p.BootState = AllZero(boot) ? "illisible" : "inconnu";
            rep.Findings.Add(new RepairFinding { State = "info",
                Title = named("") + " : système de fichiers non reconnu",
                Detail = "Ni NTFS, ni FAT32, ni exFAT (Linux, chiffré BitLocker, ou secteur effacé). Rien n'est modifié." });
        }

        /// <summary>
        /// Adds two actions per NTFS or FAT32 partition, telling them apart by PartitionOffset,
        /// since both Ids repeat across partitions. Neither carries writes.
        /// </summary>
        private static void AddChkdsk(RepairReport rep, RepairPartition p, string fs)
        {
            string who = "Partition " + (rep.Partitions.IndexOf(p) + 1);
            // The read-only preview is pre-selected and marked Safe.
            rep.Actions.Add(new RepairAction
            {
                Id = "chkdsk-preview", PartitionOffset = p.Offset, NeedsWindows = true,
                Selected = true, Risk = RepairRisk.Safe,
                Title = "Aperçu du contrôle Windows (" + who + ", " + fs + ")",
                Detail = "Lit le volume et liste ce que la réparation changerait, sans demander de correction. "
                    + "(Windows peut rejouer le journal du volume en le montant : ces écritures-là ne sont pas "
                    + "dans le journal d'annulation.)",
                Proof = "Outil officiel de Microsoft (chkdsk), sans l'option de correction."
            });
            // The real correction is left unselected and marked Decide, so it runs only after the
            // user chooses it.
            rep.Actions.Add(new RepairAction
            {
                Id = "chkdsk-fix", PartitionOffset = p.Offset, NeedsWindows = true,
                Selected = false, Risk = RepairRisk.Decide,
                Title = "Corriger " + who + " avec chkdsk",
                Detail = "Windows corrige l'index et le journal. Peut déplacer des fichiers abîmés dans "
                    + "« found.000 » ou supprimer des entrées. À décider après l'aperçu.",
                Proof = "Outil officiel de Microsoft (chkdsk /f), sur la copie."
            });
        }
    }
}

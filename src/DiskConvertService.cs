/*
 * Converts a disk's partition table between MBR and GPT, restores saved tables, initializes blank
 * disks, converts the running system disk with mbr2gpt, and fills disks with zeros. A conversion
 * runs in this order: Plan reads the disk and gets a ConvertPlan from DiskConverter.Analyze.
 * Convert then has Windows shrink partitions if the plan asks for it, analyses again, fetches MBR
 * boot code when the target is MBR, and takes the disk offline. Next, DiskConverter.Apply writes
 * the new table and a backup file into BackupFolder. Finally, for Windows disks, Convert prepares
 * the EFI partition and rebuilds boot. ListBackups, ReadBackupInfo and BackupsFor find backup
 * files by name and header, and RestoreTable writes one back after saving the current state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DiskCloner
{
    /// <summary>
    /// The process-wide _cache is filled on the first success and reused after that; a failed
    /// attempt leaves it null, so the next call tries again.
    /// </summary>
    internal static class MbrBootCode
    {
        /// <summary>
        /// Récupère (et met en cache) le code de démarrage MBR de Windows : diskpart crée un VHD
        /// de 32 Mo, le convertit en MBR et y crée une partition primaire, puis les 440 premiers
        /// octets de son premier secteur sont lus.
        /// </summary>
        public static byte[] Get(Action<string> log)
        {
            // Sources are tried in order: memory, then the file at CachePath, then a new diskpart
            // run; the first valid result is returned.
            if ((MbrBootCode._cache != null))
            {
                return MbrBootCode._cache;
            }
            byte[] FromFile;
            // Any error while reading the cache file is swallowed, and the code is then generated
            // with diskpart.
            try
            {
                if ((System.IO.File.Exists(MbrBootCode.CachePath) != false))
                {
                    FromFile = System.IO.File.ReadAllBytes(MbrBootCode.CachePath);
                    // A stored file is accepted only if Plausible passes, so a file of the wrong
                    // length or content is ignored and then overwritten.
                    if ((MbrBootCode.Plausible(FromFile) != false))
                    {
                        MbrBootCode._cache = FromFile;
                        return FromFile;
                    }
                }
            }
            catch
            {
            }
            string WorkFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PelvoLio");
            System.IO.Directory.CreateDirectory(WorkFolder);
            // A new GUID in "N" format (32 hex digits) gives each attempt its own VHD file name,
            // so it never collides with a file left by an earlier run.
            string Vhd = System.IO.Path.Combine(WorkFolder, ("mbrcode-" + System.Guid.NewGuid().ToString("N") + ".vhd"));

            try
            {
                int Code = 0;
                string err;
                // The VHD is detached at the end of the script so that its file can be opened and
                // read directly below.
                string script = "create vdisk file=\"" + Vhd + "\" maximum=32 type=fixed\r\nselect vdisk file=\"" + Vhd + "\"\r\nattach vdisk\r\nconvert mbr\r\ncreate partition primary\r\ndetach vdisk\r\n";
                // createOk and Code are only logged; whether the result is usable is decided from
                // the VHD's bytes, not from diskpart's exit code.
                bool createOk = BootRepair.RunDiskpartScript(script, out Code, out err);
                if ((log != null))
                {
                    log("code d'amorce MBR : diskpart → " + ((createOk == false) ? "sans réponse" : ("code " + Code)));
                }
                // In a fixed VHD the disk data starts at file offset 0, so the first 512 bytes of
                // the file are the virtual disk's sector 0.
                if ((System.IO.File.Exists(Vhd) != false))
                {
                    byte[] Sector = new byte[512];
                    using (System.IO.FileStream vhdFs = new System.IO.FileStream(Vhd, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        vhdFs.Read(Sector, 0, 512);
                    }
                    byte[] code = new byte[440];
                    System.Array.Copy(Sector, code, 440);
                    // The sector must end with the 0x55 0xAA boot signature at offsets 510–511,
                    // and its first 440 bytes, which lie before the disk signature and partition
                    // table, must pass Plausible.
                    if ((MbrBootCode.Plausible(code) != false) && (Sector[510] == 0x55) && (Sector[511] == 0xAA))
                    {
                        MbrBootCode._cache = code;
                        try
                        {
                            // Saving to disk is best effort; if it fails, the code is still
                            // returned and kept in memory for this process.
                            System.IO.File.WriteAllBytes(MbrBootCode.CachePath, code);
                        }
                        catch
                        {
                        }
                        return code;
                    }
                }
            }
            catch (Exception ex)
            {
                if ((log != null))
                {
                    log("code d'amorce MBR : " + ex.Message);
                }
            }
            finally
            {
                // The detach runs on every path, so the VHD is not left attached with its file
                // locked, which would block the delete below; errors are ignored, including when
                // the VHD was never attached.
                try
                {
                    int dcode;
                    string derr;
                    BootRepair.RunDiskpartScript("select vdisk file=\"" + Vhd + "\"\r\ndetach vdisk\r\n", out dcode, out derr);
                }
                catch
                {
                }
                try
                {
                    if ((System.IO.File.Exists(Vhd) != false))
                    {
                        System.IO.File.Delete(Vhd);
                    }
                }
                catch
                {
                }
            }
            // null means no boot code was obtained; Convert refuses only when the disk holds
            // Windows.
            return null;
        }

        /// <summary>
        /// A machine-wide location under CommonApplicationData, so every user shares one cached
        /// copy.
        /// </summary>
        private static string CachePath { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelvoLio", "mbrcode.bin"); } }

        /// <summary>
        /// Once set, the cache is never cleared or checked again for the rest of the process.
        /// </summary>
        private static byte[] _cache;

        /// <summary>
        /// Requires exactly 440 bytes plus fixed values in the first seven. A full 512-byte sector
        /// fails the length test, which is why callers pass only the 440 copied bytes.
        /// </summary>
        private static bool Plausible(byte[] c)
        {
            return c != null && c.Length == 440 && c[0] == 0x33 && c[1] == 0xC0 && c[2] == 0x8E
                   && c[3] == 0xD0 && c[4] == 0xBC && c[5] == 0x00 && c[6] == 0x7C;
        }
    }

    /// <summary>
    /// Une sauvegarde de table disponible.
    /// </summary>
    public sealed class TableBackup
    {
        public string Path = "";
        /// <summary>
        /// Bytes per sector; ReadBackupInfo accepts only 512 or 4096.
        /// </summary>
        public int Sector;
        /// <summary>
        /// Disk size in sectors; BackupsFor and RestoreTable compare it with disk size divided by
        /// logical sector size.
        /// </summary>
        public long TotalSectors;
        /// <summary>
        /// HeadCount and TailCount come from the header at offsets 20 and 28; RestoreTable passes
        /// them unchanged to SaveBackup.
        /// </summary>
        public long HeadCount;
        public long TailCount;
        /// <summary>
        /// Either "GPT" or "MBR", as decided by ReadBackupInfo.
        /// </summary>
        public string Style = "";
        public int PartitionCount;
        /// <summary>
        /// This is the file's last write time, not a value stored inside the file.
        /// </summary>
        public DateTime When;

        /// <summary>
        /// The product is taken as ulong; for example, 1,953,525,168 sectors × 512 gives
        /// 1,000,204,886,016 bytes.
        /// </summary>
        public string SizeText { get { return PartitionInfo.FormatBytes((ulong)TotalSectors * (ulong)Sector); } }
    }

    /// <summary>
    /// Conversion MBR ↔ GPT et effacement logiciel de disque (rebuild).
    /// </summary>
    public static class DiskConvertService
    {
        /// <summary>Dossier des sauvegardes de table créées avant chaque conversion.</summary>
        public static string BackupFolder
        {
            // SpecialFolder.Personal is the user's Documents folder, so each user has their own
            // set of backups.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelvoLio"); }
        }

        /// <summary>
        /// Analyse la faisabilité d'une conversion sans rien modifier.
        /// </summary>
        public static ConvertPlan Plan(DiskInfo disk, Action<string> log)
        {
            // If Windows detection fails, the disk is treated as non-Windows, which later skips
            // the boot rebuild and the need for MBR boot code.
            bool windowsDisk = false;
            try { windowsDisk = BootRepair.DiskHasWindows(disk.Number, log); } catch { }

            // The size is cast unchecked from an unsigned value, and the stream is disposed before
            // returning, so Convert can open the disk again afterwards.
            using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + disk.Number, true, false))
            using (DiskStream s = new DiskStream(io, unchecked((long)disk.Size)))
                return DiskConverter.Analyze(s, unchecked((long)disk.Size),
                    unchecked((int)disk.LogicalSectorSize), windowsDisk);
        }

        /// <summary>Demande à Windows de réduire les dernières partitions jusqu'à la position voulue.</summary>
        private static string ApplyShrinks(DiskInfo disk, ConvertPlan plan, Action<string> L)
        {
            // An offline disk's volumes are hidden from Windows, so the offset lookup below could
            // not find them; errors here are ignored and show up as num == 0.
            try { if (disk.IsOffline) DiskService.SetOffline(disk.Number, false); } catch { }

            foreach (ShrinkStep st in plan.Shrinks)
            {
                // Partitions are matched by byte offset; for example, LBA 2048 × 512 gives
                // 1,048,576.
                uint num = BootRepair.FindPartitionNumberByOffset(disk.Number, (ulong)st.StartLba * (ulong)plan.Sector);
                // Each refusal returns a message and leaves the table untouched. Shrinks already
                // made by earlier loop steps stay in place, and an empty string means every step
                // succeeded.
                if (num == 0)
                    return "Une partition à réduire n'est pas visible par Windows : conversion annulée (aucune modification).";

                PartitionSizeInfo si = PartitionResizer.GetSupportedSize(disk.Number, num);
                if (!si.Ok)
                    return "Windows ne peut pas réduire la partition " + num + " : " + si.Error
                        + " Conversion annulée (aucune modification).";

                ulong removeBytes = (ulong)st.RemoveSectors * (ulong)plan.Sector;
                // Refuses if the removal would use the whole partition or leave it below Windows'
                // minimum. For example, Current 100 GB, Min 60 GB and remove 50 GB leaves 50 GB,
                // under 60 GB, so it is refused. The first test also guards the ulong subtraction
                // against underflow.
                if (si.Current <= removeBytes || si.Current - removeBytes < si.Min)
                    return "Windows ne peut pas réduire cette partition de " + PartitionInfo.FormatBytes(removeBytes)
                        + " (fichiers non déplaçables ou disque trop plein : minimum possible "
                        + PartitionInfo.FormatBytes(si.Min) + " pour " + PartitionInfo.FormatBytes(si.Current)
                        + "). Libérez de l'espace dans Windows puis relancez. Conversion annulée (aucune modification).";

                L("réduction de la partition " + num + " de " + PartitionInfo.FormatBytes(removeBytes)
                  + " (" + st.Why + ")");
                // Resize takes the absolute new size in bytes; a non-empty return value is
                // Windows' error text.
                string res = PartitionResizer.Resize(disk.Number, num, si.Current - removeBytes);
                if (res.Length > 0)
                    return "Réduction refusée par Windows : " + res + " Conversion annulée (aucune modification de la table).";

                try { NativeMethods.RefreshPartitionTable(disk.Number); } catch { }
                // Each shrink step is followed by a refresh and a 2.5 s pause before the next
                // lookup or the new analysis.
                System.Threading.Thread.Sleep(2500);     // laisser l'espace libéré se matérialiser
            }
            return "";
        }

        /// <summary>
        /// Every message goes through L, so it ends up in res.Log and also reaches the optional log
        /// callback; any early return leaves Success at its default of false.
        /// </summary>
        public static ConvertResult Convert(DiskInfo disk, ConvertPlan plan, Action<string> log)
        {
            ConvertResult res = new ConvertResult();
            Action<string> L = delegate(string m) { res.Log.Add(m); if (log != null) log(m); };

            if (!plan.Feasible) { res.Message = plan.Error; return res; }
            if (disk.IsProtected)
            {
                res.Message = "Ce disque est celui sur lequel Windows fonctionne actuellement : "
                    + "sa table ne peut pas être modifiée pendant qu'il est utilisé.";
                return res;
            }

            // Réductions demandées par l'analyse : Windows réduit lui-même les partitions, puis
            // la table est analysée à nouveau.
            if (plan.Shrinks.Count > 0)
            {
                string why = ApplyShrinks(disk, plan, L);
                if (why.Length > 0) { res.Message = why; return res; }
                // Analyses the disk again with a null log, so its detection messages are not
                // recorded. A plan that still asks for shrinks is refused, so each call makes at
                // most one round of shrinks.
                ConvertPlan again = Plan(disk, null);
                if (!again.Feasible || again.Shrinks.Count > 0)
                {
                    res.Message = "Les partitions ont été réduites, mais la conversion n'est toujours pas possible : "
                        + (again.Error.Length > 0 ? again.Error : "espace encore insuffisant") + " (aucune donnée n'a été touchée).";
                    return res;
                }
                plan = again;
                L("réduction terminée, nouvelle analyse : " + plan.Parts.Count + " partitions");
            }

            // Vers MBR : le code de démarrage MBR de Windows est obtenu avant toute modification ;
            // sans lui, un disque Windows n'est pas converti.
            byte[] mbrCode = null;
            if (plan.To == "MBR")
            {
                mbrCode = MbrBootCode.Get(L);
                // For a non-Windows disk the conversion goes on with mbrCode null;
                // DiskConverter.Apply decides what to write in that case.
                if ((mbrCode == null) && (plan.WindowsDisk))
                {
                    res.Message = "Impossible d'obtenir le code de démarrage MBR de Windows sur cet ordinateur : la conversion d'un disque Windows vers MBR est annulée (aucune modification).";
                    return res;
                }
            }

            // The name matches ListBackups' "sauvegarde-table-disque*.bin" pattern and uses local
            // time to the second.
            string backup = Path.Combine(BackupFolder, "sauvegarde-table-disque" + disk.Number
                + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bin");

            // Mise hors ligne pour la durée de l'opération. TOUJOURS après l'analyse : un disque
            // hors ligne rend ses volumes invisibles à l'analyse, ce qui annulerait la conversion.
            bool wasOffline = disk.IsOffline;
            // wasOffline was captured before this point so that the finally block can restore the
            // disk's original online state whether Apply succeeds or throws.
            try
            {
                L("mise hors ligne du disque " + disk.Number);
                DiskService.SetOffline(disk.Number, true);
                ConvertResult applied;
                using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + disk.Number, true, true))
                using (DiskStream s = new DiskStream(io, unchecked((long)disk.Size)))
                    applied = DiskConverter.Apply(plan, s, backup, mbrCode, L);
                // Apply's Message becomes the base text that the boot steps below add to.
                res.Success = applied.Success;
                res.Message = applied.Message;
                res.BackupPath = applied.BackupPath;
                res.RolledBack = applied.RolledBack;
            }
            catch (Exception ex)
            {
                res.Message = "Conversion impossible : " + ex.Message;
            }
            finally
            {
                // Runs after success or failure. The refresh makes Windows read the new table
                // again before the EFI partition lookup below.
                try { DiskService.SetOffline(disk.Number, wasOffline); } catch { }
                try { NativeMethods.RefreshPartitionTable(disk.Number); } catch { }
            }
            if (!res.Success) return res;

            if (plan.WindowsDisk)
            {
                if (plan.From == "MBR")
                {
                    ConvPart esp = null;
                    // Takes the first ESP entry in the plan that is not marked Dropped.
                    foreach (ConvPart c in plan.Parts)
                        if ((c.Kind == "esp") && (!c.Dropped)) { esp = c; break; }
                    // A new ESP is formatted only when the plan did not reuse an existing one.
                    if ((esp != null) && (!plan.ExistingEsp))
                    {
                        L("préparation de la partition système EFI");
                        uint num = BootRepair.FindPartitionNumberByOffset(disk.Number, (ulong)esp.StartLba * (ulong)plan.Sector);
                        string ferr = (num == 0) ? "la partition EFI n'est pas visible par Windows"
                            : BootRepair.FormatAsEsp(disk.Number, num, L);
                        // Success becomes false even though the table is already converted; the
                        // message points the user to the boot repair action.
                        if (ferr.Length > 0)
                        {
                            res.Success = false;
                            res.Message = "La table du disque est maintenant en GPT et vos données sont intactes, "
                                + "mais la partition EFI n'a pas pu être préparée (" + ferr
                                + "). Utilisez ensuite « Réparer le démarrage (EFI/BCD) » (clic droit sur le disque).";
                            return res;
                        }
                    }
                }

                L("reconstruction du démarrage (" + ((plan.To == "GPT") ? "UEFI" : "BIOS/Legacy") + ")");
                // Repair runs for both directions; br.Steps is a single string joined by " → ".
                BootRepairResult br = BootRepair.Repair(disk.Number, true);
                // A null Steps value is treated as empty, and each step is logged as its own
                // message.
                string[] steps = (br.Steps ?? "").Split(new string[] { " → " }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string st in steps) L(st);

                if (!br.Success)
                {
                    res.Success = false;
                    res.Message = "La table du disque est convertie en " + plan.To + " et vos données sont intactes, "
                        + "mais le démarrage n'a pas pu être reconstruit : " + br.Message
                        + "\n\nVous pouvez réessayer avec « Réparer le démarrage (EFI/BCD) » (clic droit sur le disque).";
                    return res;
                }
                // Added with a leading space to Apply's message; disks without Windows skip the
                // whole boot block.
                res.Message += " Le démarrage a été reconstruit pour le mode "
                    + ((plan.To == "GPT") ? "UEFI" : "BIOS/Legacy")
                    + ". Si le disque ne démarre pas sur cet ordinateur (« erreur de lecture disque » ou écran bleu), "
                    + "réglez le contrôleur SATA du BIOS sur AHCI avant de réessayer — c'est le mode que le pilote de "
                    + "stockage intégré de Windows sait utiliser directement (RAID et IDE/ATA hérité demandent chacun "
                    + "un pilote spécifique, absent par défaut).";
            }
            return res;
        }

        /// <summary>
        /// Lit l'en-tête d'une sauvegarde de table (null si fichier illisible).
        /// </summary>
        public static TableBackup ReadBackupInfo(string path)
        {
            // Header layout as read: a 7-byte ASCII tag at 0, Int32 sector size at 8, Int64 total
            // sectors at 12, head and tail counts at 20 and 28, then raw sectors from byte 36.
            try
            {
                byte[] h = File.ReadAllBytes(path);
                // 36 + 2×512 = 1060 bytes is enough for two 512-byte sectors. With 4096-byte
                // sectors, a shorter file makes the reads below go past the array and throw, and
                // the catch turns that into null.
                if (h.Length < 36 + 2 * 512 || Encoding.ASCII.GetString(h, 0, 7) != "DCESCV1") return null;
                TableBackup b = new TableBackup();
                b.Path = path;
                b.When = File.GetLastWriteTime(path);
                b.Sector = BitConverter.ToInt32(h, 8);
                b.TotalSectors = BitConverter.ToInt64(h, 12);
                b.HeadCount = BitConverter.ToInt64(h, 20);
                b.TailCount = BitConverter.ToInt64(h, 28);
                int s = b.Sector;
                if (s != 512 && s != 4096) return null;
                int off = 36;
                // The second stored sector (LBA 1) holds the GPT header signature "EFI PART";
                // anything else is counted as MBR.
                bool gpt = Encoding.ASCII.GetString(h, off + s, 8) == "EFI PART";
                b.Style = gpt ? "GPT" : "MBR";
                int count = 0;
                if (gpt)
                {
                    // A fixed 128 entries of 128 bytes are read from the third stored sector (LBA
                    // 2). An entry is used if its first 16 bytes, the type GUID, are not all zero.
                    // With 512-byte sectors, entry i starts at 36 + 1024 + 128i, and the loop
                    // stops at the end of the file.
                    for (int i = 0; i < 128; i++)
                    {
                        int e = off + 2 * s + i * 128;
                        if (e + 128 > h.Length) break;
                        bool empty = true;
                        for (int k = 0; k < 16; k++) if (h[e + k] != 0) { empty = false; break; }
                        if (!empty) count++;
                    }
                }
                else
                {
                    // There are four 16-byte MBR entries at offset 446 of sector 0; an entry
                    // counts as used when its type byte at offset 4 is non-zero.
                    for (int i = 0; i < 4; i++)
                        if (h[off + 446 + i * 16 + 4] != 0) count++;
                }
                b.PartitionCount = count;
                return b;
            }
            catch { return null; }
        }

        /// <summary>Toutes les sauvegardes disponibles, les plus récentes d'abord.</summary>
        public static List<TableBackup> ListBackups()
        {
            // Files that cannot be read are skipped; if the folder is missing or enumeration
            // fails, the list gathered so far is still returned, sorted.
            List<TableBackup> list = new List<TableBackup>();
            try
            {
                if (!Directory.Exists(BackupFolder)) return list;
                foreach (string f in Directory.GetFiles(BackupFolder, "sauvegarde-table-disque*.bin"))
                {
                    TableBackup b = ReadBackupInfo(f);
                    if (b != null) list.Add(b);
                }
            }
            catch { }
            // Sorts by file write time in descending order, newest first.
            list.Sort(delegate(TableBackup a, TableBackup b) { return b.When.CompareTo(a.When); });
            return list;
        }

        /// <summary>
        /// Sauvegardes compatibles avec un disque donné : même nombre de secteurs et même taille
        /// de secteur, dans l'autre format que la table actuelle ; les sauvegardes prises avant une
        /// restauration sont exclues.
        /// </summary>
        public static List<TableBackup> BackupsFor(DiskInfo disk)
        {
            List<TableBackup> list = new List<TableBackup>();
            // A sector size of zero returns an empty list, which avoids dividing by zero below.
            if (disk.LogicalSectorSize == 0) return list;
            // For example, 500,107,862,016 bytes / 512 gives 976,773,168 sectors.
            long total = unchecked((long)disk.Size / (long)disk.LogicalSectorSize);
            string curStyle = disk.PartitionStyleName;
            foreach (TableBackup b in ListBackups())
            {
                if (b.TotalSectors != total) continue;
                if (b.Sector != unchecked((int)disk.LogicalSectorSize)) continue;
                // Only backups in the opposite style are kept, which matches a backup taken before
                // converting away from that style.
                if (b.Style == curStyle) continue;
                // Matched by file name, ignoring case.
                if (b.Path.IndexOf("avant-restauration", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                list.Add(b);
            }
            return list;
        }

        /// <summary>
        /// Remet le disque exactement comme avant la dernière conversion, à partir de la
        /// sauvegarde de table qui accompagne chaque conversion. Opération vérifiée : la table
        /// restaurée est relue après écriture, et pour un disque GPT le démarrage UEFI est
        /// contrôlé (et réparé automatiquement s'il n'est plus en ordre).
        /// </summary>
        public static ConvertResult RestoreTable(DiskInfo disk, TableBackup b, Action<string> log)
        {
            ConvertResult res = new ConvertResult();
            Action<string> L = delegate(string m) { res.Log.Add(m); if (log != null) log(m); };

            if (disk.IsProtected)
            {
                res.Message = "Ce disque est celui de Windows en cours d'utilisation : impossible de le "
                    + "restaurer pendant qu'il fonctionne.";
                return res;
            }
            // The same size test as BackupsFor, but the table style is not compared here.
            if ((unchecked((long)disk.Size / (long)disk.LogicalSectorSize) != b.TotalSectors)
             || (unchecked((int)disk.LogicalSectorSize) != b.Sector))
            {
                res.Message = "Cette sauvegarde ne correspond pas à ce disque (taille différente) : restauration refusée.";
                return res;
            }

            // This file holds the state before the restore; it is returned as BackupPath and used
            // to roll back on failure.
            string before = Path.Combine(BackupFolder, "sauvegarde-table-avant-restauration-disque"
                + disk.Number + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bin");
            bool wasOffline = disk.IsOffline;
            // A rollback is attempted only once this flag shows that the current state was saved.
            bool prepared = false;

            try
            {
                L("mise hors ligne du disque " + disk.Number);
                DiskService.SetOffline(disk.Number, true);
                using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + disk.Number, true, true))
                using (DiskStream s = new DiskStream(io, unchecked((long)disk.Size)))
                {
                    // Saves the current disk using the chosen backup's sector size, total sectors
                    // and head and tail counts.
                    DiskConverter.SaveBackup(s, before, b.Sector, b.TotalSectors, b.HeadCount, b.TailCount);
                    L("état actuel sauvegardé : " + before);
                    prepared = true;

                    DiskConverter.RestoreBackup(s, b.Path);
                    L("table d'origine (" + b.Style + ") réécrite");

                    // Reads the disk again and compares its style and partition count with the
                    // backup header; a mismatch throws into the rollback path.
                    DiskLayout after = DiskLayout.Read(s, unchecked((long)disk.Size), b.Sector);
                    if (after.Style != b.Style)
                        throw new IOException("la table restaurée n'est pas relue en " + b.Style + " (" + after.Note + ")");
                    if (after.Partitions.Count != b.PartitionCount)
                        throw new IOException("nombre de partitions inattendu après restauration");
                }
            }
            catch (Exception ex)
            {
                res.Message = "Restauration impossible : " + ex.Message;
                // Une fois l'état actuel sauvegardé, on le remet en place plutôt que de laisser
                // un disque intermédiaire.
                if ((prepared) && File.Exists(before))
                {
                    try
                    {
                        // Errors during rollback are ignored; the extra sentence is added only if
                        // the rollback wrote successfully.
                        using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + disk.Number, true, true))
                        using (DiskStream s = new DiskStream(io, unchecked((long)disk.Size)))
                            DiskConverter.RestoreBackup(s, before);
                        res.Message += " L'état précédent du disque a été remis en place.";
                    }
                    catch { }
                }
                try { DiskService.SetOffline(disk.Number, wasOffline); } catch { }
                try { NativeMethods.RefreshPartitionTable(disk.Number); } catch { }
                return res;
            }

            try { DiskService.SetOffline(disk.Number, false); } catch { }
            try { NativeMethods.RefreshPartitionTable(disk.Number); } catch { }

            res.Success = true;
            res.Message = "Le disque a retrouvé sa table " + b.Style + " d'origine (" + b.PartitionCount
                + " partitions), avec toutes ses données.";
            string hibCleanup = "";
            // A non-empty result is added as a sentence with its first letter capitalized;
            // exceptions are ignored.
            try { hibCleanup = BootRepair.NeutralizeHibernationOnDisk(disk.Number, L); }
            catch { }
            if (hibCleanup.Length > 0)
                res.Message += " " + char.ToUpper(hibCleanup[0]) + hibCleanup.Substring(1) + ".";

            if (b.Style == "GPT")
            {
                bool ok = false;
                string why;
                // An exception from the check counts as not ok, the same as a failed check.
                try { ok = BootRepair.VerifyUefiBoot(disk.Number, L, out why); }
                catch (Exception ex) { why = ex.Message; }

                if (ok)
                    res.Message += " Contrôle du démarrage UEFI : tout est en ordre.";
                else
                {
                    L("contrôle du démarrage incomplet → réparation automatique");
                    BootRepairResult br = BootRepair.Repair(disk.Number, true);
                    if (br.Success)
                        res.Message += " Le démarrage UEFI a été réparé automatiquement.";
                    else
                    {
                        // Success becomes false even though the table itself was restored.
                        res.Success = false;
                        res.Message += " ATTENTION : le démarrage n'a pas pu être vérifié ("
                            + br.Message + ").";
                    }
                }
            }
            else
                res.Message += " Ce disque démarre en mode BIOS/Legacy comme à l'origine.";

            res.BackupPath = before;
            return res;
        }

        /// <summary>
        /// Chemin de l'outil Microsoft mbr2gpt.exe du système, ou chaîne vide s'il est absent.
        /// </summary>
        public static string SystemMbr2GptAvailable()
        {
            // The SpecialFolder.System folder of this Windows installation.
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mbr2gpt.exe");
            return File.Exists(p) ? p : "";
        }

        /// <summary>
        /// Initialiser un disque neuf (sans table de partitions) en MBR ou GPT, puis créer une
        /// partition NTFS occupant tout le disque, la formater et lui assigner une lettre.
        /// </summary>
        public static ConvertResult InitializeDisk(DiskInfo disk, string style, Action<string> log)
        {
            ConvertResult res = new ConvertResult();
            Action<string> L = delegate(string m) { res.Log.Add(m); if (log != null) log(m); };

            // Compared with DiskInfo's French label, so only disks reported as uninitialized are
            // accepted.
            if (disk.PartitionStyleName != "Non initialisé")
            {
                res.Message = "Ce disque a déjà une table de partitions (" + disk.PartitionStyleName
                    + ") : cette action ne s'applique qu'à un disque non initialisé. Utilisez « Effacer un disque » si vous voulez repartir de zéro.";
                return res;
            }
            if (disk.IsProtected)
            {
                res.Message = "Ce disque est celui sur lequel Windows fonctionne actuellement.";
                return res;
            }

            // Any style other than "MBR" gives GPT.
            string convert = (style == "MBR") ? "convert mbr" : "convert gpt";
            // clean removes the existing table; then the disk is converted, one primary partition
            // fills the disk, it gets a quick NTFS format and a drive letter.
            string script = "select disk " + disk.Number + "\r\nclean\r\n" + convert
                + "\r\ncreate partition primary\r\nformat fs=ntfs quick\r\nassign\r\n";

            L("initialisation du disque " + disk.Number + " en " + style + " + une partition NTFS complète (outil officiel diskpart)");
            int code;
            string msg;
            // ok false means diskpart gave no response; a non-zero code means it refused.
            bool ok = BootRepair.RunDiskpartScript(script, out code, out msg);
            if (!ok)
            {
                res.Message = "diskpart n'a pas répondu.";
                return res;
            }
            L("diskpart → code " + code);
            // The refresh runs before the exit code is checked, so Windows reads the disk again
            // even after a partial failure.
            try { NativeMethods.RefreshPartitionTable(disk.Number); } catch { }

            if (code != 0)
            {
                res.Message = "diskpart a refusé l'opération :\n" + BootRepair.CondenseText(msg);
                return res;
            }

            // Success is set before the letter lookup, so a missing drive letter only changes the
            // message.
            res.Success = true;
            // Laisser à Windows le temps de voir la nouvelle partition avant de donner sa lettre.
            string letter = "";
            try
            {
                System.Threading.Thread.Sleep(500);
                // Takes the first partition that has a drive letter, after a 500 ms pause.
                foreach (PartitionInfo p in PartitionService.GetPartitions(disk.Number, disk.Size))
                    if (!String.IsNullOrEmpty(p.DriveLetter)) { letter = p.DriveLetter; break; }
            }
            catch { }

            res.Message = (letter.Length > 0)
                ? "Le disque est prêt : une partition " + style + " (NTFS) a été créée et formatée, disponible dans l'Explorateur sous la lettre " + letter + ":."
                : "Le disque est prêt : une partition " + style + " (NTFS) a été créée et formatée. Si aucune lettre ne lui a été assignée automatiquement, faites-le dans la Gestion des disques de Windows (clic droit sur la partition → « Modifier la lettre de lecteur… »).";
            return res;
        }

        /// <summary>
        /// Convertir le disque de Windows lui-même (MBR → GPT), en cours d'utilisation, avec
        /// l'outil officiel mbr2gpt de Microsoft (Windows 10 version 1703 et plus récents). Le
        /// passage en UEFI se fait ensuite dans le BIOS, au prochain démarrage.
        /// </summary>
        public static ConvertResult ConvertRunningSystemToGpt(DiskInfo disk, Action<string> log)
        {
            ConvertResult res = new ConvertResult();
            Action<string> L = delegate(string m) { res.Log.Add(m); if (log != null) log(m); };

            string tool = SystemMbr2GptAvailable();
            if (tool.Length == 0)
            {
                res.Message = "L'outil officiel mbr2gpt de Windows est introuvable sur ce PC "
                    + "(Windows 10 version 1703 ou plus récent requis).";
                return res;
            }

            int code;
            string outp;
            // Validation must pass before conversion starts; it has a 5-minute timeout, and
            // /allowFullOS lets mbr2gpt run from a normal Windows session.
            if (!BootRepair.RunTool(tool, "/validate /disk:" + disk.Number + " /allowFullOS", 5 * 60 * 1000, out code, out outp))
            {
                res.Message = "La validation mbr2gpt n'a pas répondu.";
                return res;
            }
            L("mbr2gpt /validate → code " + code);
            if (code != 0)
            {
                res.Message = "Windows refuse cette conversion (validation mbr2gpt) :\n" + BootRepair.CondenseText(outp);
                return res;
            }

            // The conversion has a 15-minute timeout; a timeout and a non-zero code are reported
            // separately.
            if (!BootRepair.RunTool(tool, "/convert /disk:" + disk.Number + " /allowFullOS", 15 * 60 * 1000, out code, out outp))
            {
                res.Message = "La conversion mbr2gpt n'a pas répondu.";
                return res;
            }
            L("mbr2gpt /convert → code " + code);

            if (code != 0)
            {
                res.Message = "La conversion a échoué (mbr2gpt) :\n" + BootRepair.CondenseText(outp);
                return res;
            }

            res.Success = true;
            res.Message = "Le disque système est maintenant en GPT. Redémarrez, entrez dans le BIOS et "
                + "passez le mode de démarrage en UEFI (désactivez « Legacy/CSM »), sinon Windows ne "
                + "démarrera pas.";
            return res;
        }
    }

    /// <summary>
    /// Effacement logiciel d'un disque : écriture séquentielle de zéros depuis le début,
    /// avec progression comme pour le clonage. Mode rapide = début + fin du disque
    /// seulement (quelques secondes), mode complet = tout le disque.
    /// </summary>
    public static class DiskEraseEngine
    {
        /// <summary>
        /// A full wipe writes 16 MiB per call, and a quick wipe writes 8 MiB at each end of the
        /// disk.
        /// </summary>
        private const int BufferSize = 16 * 1024 * 1024;
        private const long HeadTailSize = 8L * 1024 * 1024;
        /// <summary>
        /// Nombre de nouvelles tentatives d'écriture d'un bloc avant d'abandonner.
        /// </summary>
        private const int MaxRetries = 6;

        /// <summary>
        /// Mode complet : si SEULE la fin du disque (≤ 4 Mo) n'accepte pas l'écriture, on la
        /// laisse telle quelle et on le signale. Toute erreur avant cette zone reste une vraie erreur.
        /// </summary>
        private const long TailToleranceBytes = 4 * 1024 * 1024;

        public static Task<CloneResult> QuickWipeAsync(uint diskNumber, long diskSize, CancellationToken token)
        {
            return QuickWipeAsync(delegate { return NativeMethods.OpenPhysicalDrive(diskNumber, true, 8 * 1024 * 1024); }, diskSize, token);
        }

        /// <summary>Effacement rapide sur le flux ouvert par open (exposée pour les tests).</summary>
        internal static Task<CloneResult> QuickWipeAsync(Func<FileStream> open, long diskSize, CancellationToken token)
        {
            // Task.Run gets the token, so if it is already cancelled the task ends cancelled
            // instead of returning a CloneResult.
            return Task.Run(delegate()
            {
                try
                {
                    using (FileStream fs = open())
                    {
                        // A 5 MiB disk gets one 5 MiB head write and no tail write. A 12 MiB disk
                        // gets writes at 0–8 MiB and 4–12 MiB, which overlap.
                        long len = Math.Min(HeadTailSize, diskSize);
                        byte[] zeros = new byte[len];
                        fs.Seek(0, SeekOrigin.Begin);
                        WriteWithRetry(fs, zeros, (int)len, token);
                        token.ThrowIfCancellationRequested();
                        if (diskSize > len)
                        {
                            long tailLen = Math.Min(HeadTailSize, diskSize);
                            long tailOffset = diskSize - tailLen;
                            byte[] tailZeros = (tailLen == len) ? zeros : new byte[tailLen];
                            fs.Seek(tailOffset, SeekOrigin.Begin);
                            WriteWithRetry(fs, tailZeros, (int)tailLen, token);
                        }
                        // Flush(true) pushes the data through to the device; a failure here is
                        // ignored.
                        try { fs.Flush(true); } catch { }
                    }
                    return new CloneResult { Success = true };
                }
                catch (OperationCanceledException) { return new CloneResult { Success = false, Cancelled = true }; }
                catch (Exception ex) { return new CloneResult { Success = false, ErrorMessage = ex.Message }; }
            }, token);
        }

        /// <summary>
        /// Progress goes into the shared state object after each block, written from the worker
        /// thread.
        /// </summary>
        public static Task<CloneResult> FullWipeAsync(uint diskNumber, long diskSize, CloneProgressState state, CancellationToken token)
        {
            return Task.Run(delegate()
            {
                bool tailTolerated = false;
                try
                {
                    using (FileStream fs = NativeMethods.OpenPhysicalDrive(diskNumber, true, BufferSize))
                    {
                        byte[] zeros = new byte[BufferSize];
                        long written = 0;
                        Stopwatch sw = Stopwatch.StartNew();
                        while (written < diskSize)
                        {
                            token.ThrowIfCancellationRequested();
                            // The last block may be shorter: a 1,000,000,000-byte disk ends with
                            // 1,000,000,000 − 59 × 16,777,216 = 10,144,256 bytes.
                            int count = (int)Math.Min(BufferSize, diskSize - written);
                            try { WriteWithRetry(fs, zeros, count, token); }
                            catch (Exception)
                            {
                                // Seule la toute fin du disque peut être laissée telle quelle.
                                if (diskSize - written <= TailToleranceBytes)
                                {
                                    tailTolerated = true;
                                    break;
                                }
                                throw;
                            }
                            written += count;
                            state.BytesCopied = written;
                            double s = sw.Elapsed.TotalSeconds;
                            // Speed is reported only after 0.15 s, to avoid huge first readings;
                            // MB here means 1,048,576 bytes.
                            if (s > 0.15) state.SpeedMBs = Math.Round(written / 1048576.0 / s, 1);
                        }
                        // Un échec du flush n'est pas traité comme une erreur.
                        try { fs.Flush(true); } catch { }
                    }
                    return new CloneResult { Success = true, TailTolerated = tailTolerated };
                }
                catch (OperationCanceledException) { return new CloneResult { Success = false, Cancelled = true }; }
                catch (Exception ex) { return new CloneResult { Success = false, ErrorMessage = ex.Message }; }
            }, token);
        }

        /// <summary>
        /// Writes the first count bytes of buffer on each attempt, checks for cancellation before
        /// each attempt, and rethrows the last error once MaxRetries is exceeded; the sleep between
        /// attempts does not watch the token.
        /// </summary>
        private static void WriteWithRetry(FileStream fs, byte[] buffer, int count, CancellationToken token)
        {
            int attempt = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try { fs.Write(buffer, 0, count); break; }
                catch (Exception)
                {
                    attempt++;
                    if (attempt > MaxRetries) throw;
                    Thread.Sleep(250 * attempt);
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskCloner
{
    /// <summary>
    /// Conversion MBR ↔ GPT sans toucher aux données : seules les tables sont réécrites
    /// (début et fin du disque), après sauvegarde de ces zones dans un fichier « DCESCV1 »
    /// (en-tête de 36 octets : taille de secteur, nombre de secteurs, secteurs de tête et de
    /// queue, puis les secteurs eux-mêmes). Toute erreur remet la sauvegarde en place.
    /// </summary>
    public static class DiskConverter
    {
        const string EspGuid = "c12a7328-f81f-11d2-ba4b-00a0c93ec93b";
        const string MsrGuid = "e3c9e316-0b5c-4db8-817d-f92df00215ae";
        const string LinuxGuid = "0fc63daf-8483-4772-8e79-3d69d8477de4";
        const string SwapGuid = "0657fd6d-a4ab-43c4-84e5-0933c84b4f4f";
        const int Entries = 128, EntrySize = 128;
        const long EspBytes = 100L * 1024 * 1024;
        const long Align = 1024 * 1024;

        // ------------------------------------------------------------------ analyse

        public static ConvertPlan Analyze(Stream s, long size, int sector, bool windowsDisk)
        {
            ConvertPlan p = new ConvertPlan { Sector = sector, TotalSectors = size / sector, WindowsDisk = windowsDisk };
            DiskLayout l = DiskLayout.Read(s, size, sector);
            p.From = l.Style;
            if (l.Style == "RAW") { p.Error = "Ce disque n'a pas de table de partitions reconnue (" + l.Note + ") : rien à convertir."; return p; }
            p.To = l.Style == "MBR" ? "GPT" : "MBR";
            if (l.Style == "GPT")
            {
                p.SrcEntriesLba = l.EntriesLba; p.SrcAltLba = l.AltLba;
                p.SrcNumEntries = l.NumEntries; p.SrcEntrySize = l.EntrySize;
            }
            foreach (LayoutPartition lp in l.Partitions)
            {
                if (lp.IsExtended) { ReadLogical(s, p, lp.StartLba); continue; }
                if (lp.MbrType == 0x42) { p.Error = "Disque dynamique : Windows seul peut le convertir (après l'avoir rendu de base)."; return p; }
                p.Parts.Add(Describe(s, p, lp.StartLba, lp.EndLba - lp.StartLba + 1, lp.MbrType, lp.TypeGuid, lp.Label));
            }
            if (l.Style == "MBR")
            {
                byte[] mbr = GptFixer.ReadSectors(s, 0, 1, sector);
                foreach (ConvPart c in p.Parts)
                    for (int i = 0; i < 4; i++)
                        if (mbr[446 + i * 16] == 0x80 && BitConverter.ToUInt32(mbr, 446 + i * 16 + 8) == c.StartLba) c.Active = true;
            }
            p.Parts.Sort(delegate(ConvPart a, ConvPart b) { return a.StartLba.CompareTo(b.StartLba); });
            if (p.Parts.Count == 0) { p.Error = "Ce disque n'a aucune partition : initialisez-le plutôt dans le format voulu."; return p; }
            foreach (ConvPart c in p.Parts)
                if (c.Kind == "unknown") { p.Error = "Une partition d'un type non reconnu (" + c.Note + ") empêche une conversion sûre."; return p; }

            if (p.To == "GPT") PlanToGpt(p); else PlanToMbr(p);
            p.Feasible = p.Error.Length == 0;
            return p;
        }

        static void PlanToGpt(ConvertPlan p)
        {
            long tableSectors = EntriesSectors(p.Sector);
            long firstUsable = 2 + tableSectors;
            long lastUsable = p.TotalSectors - 2 - tableSectors;
            if (p.Parts[0].StartLba < firstUsable)
            { p.Error = "La première partition commence au secteur " + p.Parts[0].StartLba + " : la table GPT n'a pas la place au début du disque."; return; }
            foreach (ConvPart c in p.Parts)
            {
                c.MbrType = 0;
                c.TypeGuid = new Guid(GuidFor(c));
                if (c.Kind == "esp") p.ExistingEsp = true;
                if (c.Logical) c.Note = "lecteur logique : devient une partition GPT ordinaire";
            }
            if (p.Parts.Exists(c => c.Logical))
                p.Warnings.Add("Les lecteurs logiques deviennent des partitions GPT ordinaires, avec leurs données.");

            long needTail = 0;
            ConvPart last = p.Parts[p.Parts.Count - 1];
            if (last.EndLba > lastUsable) needTail = last.EndLba - lastUsable;

            if (p.WindowsDisk && !p.ExistingEsp)
            {
                int boot = p.Parts.FindIndex(c => c.Active && c.Sectors * p.Sector <= 1024L * 1024 * 1024
                    && c.Sectors * p.Sector >= 32L * 1024 * 1024 && (c.Fs == "ntfs" || c.Fs == "fat32" || c.Fs == "fat"));
                if (boot >= 0)
                {
                    ConvPart b = p.Parts[boot];
                    b.Kind = "esp"; b.TypeGuid = new Guid(EspGuid); b.Fs = "fat32";
                    b.Note = "partition de démarrage : devient la partition système EFI (reformatée en FAT32)";
                    p.BootPartIndex = boot;
                }
                else
                {
                    long espSectors = EspBytes / p.Sector, align = Align / p.Sector;
                    long start = FindGap(p, firstUsable, lastUsable - needTail, espSectors, align);
                    if (start < 0) needTail += espSectors + align;
                    else
                    {
                        ConvPart esp = new ConvPart { StartLba = start, Sectors = espSectors, Kind = "esp", Fs = "fat32", NewlyCreated = true,
                            TypeGuid = new Guid(EspGuid), Name = "EFI system partition", Note = "partition système EFI créée dans l'espace libre" };
                        p.Parts.Add(esp);
                        p.Parts.Sort(delegate(ConvPart a, ConvPart b) { return a.StartLba.CompareTo(b.StartLba); });
                        p.NewEspIndex = p.Parts.IndexOf(esp);
                    }
                }
            }
            if (needTail > 0)
            {
                long align = Align / p.Sector;
                long remove = (needTail + align - 1) / align * align;
                if (last.Fs != "ntfs" || remove >= last.Sectors / 2)
                { p.Error = "La dernière partition occupe la fin du disque et ne peut pas être réduite par Windows : la table GPT n'a pas la place."; return; }
                p.Shrinks.Add(new ShrinkStep { StartLba = last.StartLba, RemoveSectors = remove,
                    Why = "place pour la table GPT" + (p.WindowsDisk && !p.ExistingEsp && p.BootPartIndex < 0 ? " et la partition système EFI" : "") });
            }
        }

        static void PlanToMbr(ConvertPlan p)
        {
            if (p.TotalSectors > 0xFFFFFFFFL && p.Parts[p.Parts.Count - 1].EndLba > 0xFFFFFFFFL)
            { p.Error = "Une partition dépasse la limite de 2 To de la table MBR."; return; }
            foreach (ConvPart c in p.Parts)
            {
                if (c.Kind == "msr")
                {
                    c.Dropped = true;
                    c.Note = "la partition réservée Microsoft n'existe pas en MBR : retirée (elle ne contient aucune donnée)";
                    continue;
                }
                c.MbrType = c.Kind == "esp" ? (byte)(p.WindowsDisk ? 0x0C : 0xEF) : c.Kind == "recovery" ? (byte)0x27
                    : c.Kind == "linux" ? (byte)0x83 : c.Kind == "swap" ? (byte)0x82
                    : c.Fs == "fat32" ? (byte)0x0C : c.Fs == "fat" ? (byte)0x06 : (byte)0x07;
            }
            List<ConvPart> kept = p.Parts.FindAll(c => !c.Dropped);
            if (kept.Count > 4) { p.Error = "La table MBR n'accepte que 4 partitions principales ; ce disque en a " + kept.Count + "."; return; }
            if (p.WindowsDisk)
            {
                ConvPart esp = kept.Find(c => c.Kind == "esp");
                if (esp == null) { p.Error = "Ce disque Windows n'a pas de partition système EFI à transformer en partition de démarrage."; return; }
                esp.Active = true;
                esp.Note = "partition système EFI : devient la partition de démarrage active";
                p.BootPartIndex = p.Parts.IndexOf(esp);
            }
        }

        /// <summary>Premier espace libre aligné d'au moins n secteurs entre first et last ; -1 sinon.</summary>
        static long FindGap(ConvertPlan p, long first, long last, long n, long align)
        {
            long cursor = first;
            foreach (ConvPart c in p.Parts)
            {
                long start = (cursor + align - 1) / align * align;
                if (start + n <= c.StartLba) return start;
                cursor = Math.Max(cursor, c.EndLba + 1);
            }
            long s = (cursor + align - 1) / align * align;
            return s + n - 1 <= last ? s : -1;
        }

        static void ReadLogical(Stream s, ConvertPlan p, long extStart)
        {
            long ebr = extStart;
            for (int guard = 0; guard < 128; guard++)
            {
                byte[] b = GptFixer.ReadSectors(s, ebr, 1, p.Sector);
                if (b[510] != 0x55 || b[511] != 0xAA) return;
                byte type = b[446 + 4];
                uint rel = BitConverter.ToUInt32(b, 446 + 8), cnt = BitConverter.ToUInt32(b, 446 + 12);
                if (type != 0 && cnt != 0)
                {
                    ConvPart c = Describe(s, p, ebr + rel, cnt, type, "", "");
                    c.Logical = true;
                    p.Parts.Add(c);
                }
                uint next = BitConverter.ToUInt32(b, 462 + 8);
                if (b[462 + 4] == 0 || next == 0) return;
                ebr = extStart + next;
            }
        }

        static ConvPart Describe(Stream s, ConvertPlan p, long start, long sectors, byte mbrType, string typeGuid, string name)
        {
            ConvPart c = new ConvPart { StartLba = start, Sectors = sectors, MbrType = mbrType, Name = name ?? "" };
            if (typeGuid.Length > 0) c.TypeGuid = new Guid(typeGuid);
            string t = typeGuid.ToLowerInvariant();
            if (t == EspGuid || mbrType == 0xEF) c.Kind = "esp";
            else if (t == MsrGuid) c.Kind = "msr";
            else if (t == DiskLayout.RecoveryGuid || mbrType == 0x27) c.Kind = "recovery";
            else if (t == LinuxGuid || mbrType == 0x83) c.Kind = "linux";
            else if (t == SwapGuid || mbrType == 0x82) c.Kind = "swap";
            else if (t == DiskLayout.BasicDataGuid || (t.Length == 0 && new LayoutPartition { MbrType = mbrType }.IsBasicData)) c.Kind = "data";
            else { c.Kind = "unknown"; c.Note = t.Length > 0 ? "type " + t : "type 0x" + mbrType.ToString("X2"); }
            if (c.Kind != "msr")
            {
                byte[] vbr = GptFixer.ReadSectors(s, start, 1, p.Sector);
                if (Encoding.ASCII.GetString(vbr, 3, 8) == "NTFS    ") c.Fs = "ntfs";
                else if (Encoding.ASCII.GetString(vbr, 3, 8) == "EXFAT   ") c.Fs = "exfat";
                else if (Encoding.ASCII.GetString(vbr, 82, 5) == "FAT32") c.Fs = "fat32";
                else if (Encoding.ASCII.GetString(vbr, 54, 3) == "FAT") c.Fs = "fat";
            }
            return c;
        }

        static string GuidFor(ConvPart c)
        {
            switch (c.Kind)
            {
                case "esp": return EspGuid;
                case "recovery": return DiskLayout.RecoveryGuid;
                case "linux": return LinuxGuid;
                case "swap": return SwapGuid;
                default: return DiskLayout.BasicDataGuid;
            }
        }

        // ------------------------------------------------------------------ application

        public static ConvertResult Apply(ConvertPlan plan, Stream s, string backupPath, byte[] mbrCode, Action<string> log)
        {
            ConvertResult res = new ConvertResult();
            if (log == null) log = delegate(string m) { };
            if (!plan.Feasible || plan.Shrinks.Count > 0) { res.Message = plan.Error.Length > 0 ? plan.Error : "Conversion non préparée."; return res; }
            int ss = plan.Sector;
            long tableSectors = plan.From == "GPT" ? Math.Max(EntriesSectors(ss), ((long)plan.SrcNumEntries * plan.SrcEntrySize + ss - 1) / ss) : EntriesSectors(ss);
            long head = Math.Max(2 + tableSectors, plan.From == "GPT" ? plan.SrcEntriesLba + tableSectors : 0);
            long tail = 1 + tableSectors;

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(backupPath)));
            SaveBackup(s, backupPath, ss, plan.TotalSectors, head, tail);
            res.BackupPath = backupPath;
            log("sauvegarde de la table : " + backupPath);
            try
            {
                if (plan.To == "GPT") WriteGpt(plan, s); else WriteMbr(plan, s, mbrCode);
                s.Flush();
                DiskLayout after = DiskLayout.Read(s, plan.TotalSectors * ss, ss);
                int expected = plan.Parts.FindAll(c => !c.Dropped).Count;
                if (after.Style != plan.To || after.Partitions.Count != expected)
                    throw new IOException("la nouvelle table n'est pas relue correctement (" + after.Style + ", " + after.Partitions.Count + " partitions)");
                log("table " + plan.To + " écrite et relue : " + expected + " partitions");
                res.Success = true;
                res.Message = "Le disque est maintenant en " + plan.To + " : " + expected + " partitions conservées avec leurs données.";
            }
            catch (Exception ex)
            {
                log("erreur : " + ex.Message + " → remise en place de la sauvegarde");
                try { RestoreBackup(s, backupPath); res.RolledBack = true; } catch (Exception rx) { log("remise en place impossible : " + rx.Message); }
                res.Message = "La conversion a échoué (" + ex.Message + ")" + (res.RolledBack ? " : la table d'origine a été remise en place, rien n'est perdu." : ".");
            }
            return res;
        }

        static void WriteGpt(ConvertPlan p, Stream s)
        {
            int ss = p.Sector;
            long tableSectors = EntriesSectors(ss);
            long last = p.TotalSectors - 1;
            byte[] table = new byte[tableSectors * ss];
            int i = 0;
            foreach (ConvPart c in p.Parts)
            {
                if (c.Dropped) continue;
                int o = i++ * EntrySize;
                Buffer.BlockCopy(c.TypeGuid.ToByteArray(), 0, table, o, 16);
                Buffer.BlockCopy(Guid.NewGuid().ToByteArray(), 0, table, o + 16, 16);
                GptFixer.WriteInt64(table, o + 32, c.StartLba);
                GptFixer.WriteInt64(table, o + 40, c.EndLba);
                GptFixer.WriteInt64(table, o + 48, c.Kind == "recovery" ? unchecked((long)0x8000000000000001UL) : 0);
                string name = c.Name.Length > 0 ? c.Name : c.Kind == "esp" ? "EFI system partition" : c.Kind == "recovery" ? "Recovery" : "Basic data partition";
                byte[] n = Encoding.Unicode.GetBytes(name.Length > 36 ? name.Substring(0, 36) : name);
                Buffer.BlockCopy(n, 0, table, o + 56, n.Length);
            }
            uint tableCrc = GptFixer.Crc32(table, 0, Entries * EntrySize);
            byte[] disk = Guid.NewGuid().ToByteArray();
            byte[] primary = Repair.GptTool.NewHeader(ss, 1, last, 2 + tableSectors, last - 1 - tableSectors, 2, disk, tableCrc);
            byte[] backup = Repair.GptTool.NewHeader(ss, last, 1, 2 + tableSectors, last - 1 - tableSectors, last - tableSectors, disk, tableCrc);

            byte[] mbr = Repair.GptTool.ProtectiveMbr(GptFixer.ReadSectors(s, 0, 1, ss), p.TotalSectors, ss);

            GptFixer.WriteSectors(s, last - tableSectors, table, ss);
            GptFixer.WriteSectors(s, last, backup, ss);
            GptFixer.WriteSectors(s, 2, table, ss);
            GptFixer.WriteSectors(s, 1, primary, ss);
            GptFixer.WriteSectors(s, 0, mbr, ss);
        }

        static void WriteMbr(ConvertPlan p, Stream s, byte[] mbrCode)
        {
            int ss = p.Sector;
            byte[] mbr = GptFixer.ReadSectors(s, 0, 1, ss);
            if (mbrCode != null) Buffer.BlockCopy(mbrCode, 0, mbr, 0, Math.Min(440, mbrCode.Length));
            byte[] sig = Guid.NewGuid().ToByteArray();
            Buffer.BlockCopy(sig, 0, mbr, 440, 4);
            mbr[444] = 0; mbr[445] = 0;
            Array.Clear(mbr, 446, 64);
            int i = 0;
            foreach (ConvPart c in p.Parts)
            {
                if (c.Dropped) continue;
                int o = 446 + i++ * 16;
                mbr[o] = c.Active ? (byte)0x80 : (byte)0;
                mbr[o + 1] = 0xFE; mbr[o + 2] = 0xFF; mbr[o + 3] = 0xFF;
                mbr[o + 4] = c.MbrType;
                mbr[o + 5] = 0xFE; mbr[o + 6] = 0xFF; mbr[o + 7] = 0xFF;
                PutUInt(mbr, o + 8, (uint)c.StartLba);
                PutUInt(mbr, o + 12, (uint)c.Sectors);
            }
            mbr[510] = 0x55; mbr[511] = 0xAA;
            // Plus aucune trace de GPT : en-têtes et tables effacés au début et à la fin.
            long tableSectors = Math.Max(EntriesSectors(ss), ((long)p.SrcNumEntries * p.SrcEntrySize + ss - 1) / ss);
            GptFixer.WriteSectors(s, 1, new byte[(1 + tableSectors) * ss], ss);
            GptFixer.WriteSectors(s, p.TotalSectors - 1 - tableSectors, new byte[(1 + tableSectors) * ss], ss);
            GptFixer.WriteSectors(s, 0, mbr, ss);
        }

        // ------------------------------------------------------------------ sauvegarde

        /// <summary>Sauvegarde les head premiers et tail derniers secteurs du disque (format DCESCV1).</summary>
        public static void SaveBackup(Stream s, string path, int sector, long total, long head, long tail)
        {
            byte[] h = new byte[36];
            Encoding.ASCII.GetBytes("DCESCV1", 0, 7, h, 0);
            PutUInt(h, 8, (uint)sector);
            GptFixer.WriteInt64(h, 12, total);
            GptFixer.WriteInt64(h, 20, head);
            GptFixer.WriteInt64(h, 28, tail);
            using (FileStream f = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                f.Write(h, 0, h.Length);
                byte[] a = GptFixer.ReadSectors(s, 0, head, sector);
                f.Write(a, 0, a.Length);
                byte[] b = GptFixer.ReadSectors(s, total - tail, tail, sector);
                f.Write(b, 0, b.Length);
                f.Flush(true);
            }
        }

        /// <summary>Réécrit sur le disque les secteurs de tête et de queue d'une sauvegarde DCESCV1.</summary>
        public static void RestoreBackup(Stream s, string path)
        {
            byte[] f = File.ReadAllBytes(path);
            if (f.Length < 36 || Encoding.ASCII.GetString(f, 0, 7) != "DCESCV1") throw new IOException("sauvegarde de table illisible : " + path);
            int sector = BitConverter.ToInt32(f, 8);
            long total = BitConverter.ToInt64(f, 12), head = BitConverter.ToInt64(f, 20), tail = BitConverter.ToInt64(f, 28);
            if (f.Length != 36 + (head + tail) * sector) throw new IOException("sauvegarde de table tronquée : " + path);
            byte[] a = new byte[head * sector], b = new byte[tail * sector];
            Buffer.BlockCopy(f, 36, a, 0, a.Length);
            Buffer.BlockCopy(f, 36 + a.Length, b, 0, b.Length);
            GptFixer.WriteSectors(s, total - tail, b, sector);
            GptFixer.WriteSectors(s, 0, a, sector);
            s.Flush();
        }

        // ------------------------------------------------------------------ outils

        static long EntriesSectors(int ss) { return ((long)Entries * EntrySize + ss - 1) / ss; }

        static void PutUInt(byte[] b, int o, uint v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, o, 4); }
    }
}

using System;
using System.Collections.Generic;
using System.Text;

namespace DiskCloner.Repair
{
    /// <summary>En-tête GPT lu et vérifié (signature, taille, somme de contrôle).</summary>
    public sealed class GptHeader
    {
        public byte[] Raw;          // le secteur d'en-tête tel que lu
        public int HeaderSize;
        public long MyLba;
        public long FirstUsable;
        public long LastUsable;
        public long EntriesLba;
        public int NumEntries;
        public int EntrySize;
        public uint EntriesCrc;
    }

    /// <summary>
    /// Lecture et construction des tables GPT et MBR d'une copie, en octets purs :
    /// en-têtes, tableaux de partitions, MBR de protection.
    /// </summary>
    public static class GptTool
    {
        // Type « données de base Microsoft » (NTFS, exFAT, FAT32)
        static readonly Guid BasicData = new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
        const int DefaultEntries = 128, DefaultEntrySize = 128;

        public static GptHeader ParseHeader(byte[] sec, long lba, out string err)
        {
            err = "";
            if (sec == null || sec.Length < 512) { err = "secteur illisible"; return null; }
            if (!GptFixer.HasGptSignature(sec)) { err = "signature GPT absente"; return null; }
            int hs = BitConverter.ToInt32(sec, 12);
            if (hs < 92 || hs > sec.Length) { err = "taille d'en-tête invalide"; return null; }
            if (!GptFixer.HeaderCrcOk(sec, hs)) { err = "somme de contrôle de l'en-tête fausse"; return null; }
            var h = new GptHeader
            {
                Raw = (byte[])sec.Clone(),
                HeaderSize = hs,
                MyLba = BitConverter.ToInt64(sec, 24),
                FirstUsable = BitConverter.ToInt64(sec, 40),
                LastUsable = BitConverter.ToInt64(sec, 48),
                EntriesLba = BitConverter.ToInt64(sec, 72),
                NumEntries = BitConverter.ToInt32(sec, 80),
                EntrySize = BitConverter.ToInt32(sec, 84),
                EntriesCrc = BitConverter.ToUInt32(sec, 88)
            };
            if (h.MyLba != lba) { err = "en-tête à la mauvaise place"; return null; }
            if (h.EntrySize < 128 || h.EntrySize % 8 != 0 || h.NumEntries <= 0 || h.FirstUsable > h.LastUsable || h.EntriesLba < 1)
            { err = "géométrie de la table invalide"; return null; }
            return h;
        }

        public static long EntriesBytes(GptHeader h)
        {
            return (long)h.NumEntries * h.EntrySize;
        }

        public static bool EntriesOk(GptHeader h, byte[] entries)
        {
            long n = EntriesBytes(h);
            return entries != null && entries.Length >= n && GptFixer.Crc32(entries, 0, (int)n) == h.EntriesCrc;
        }

        /// <summary>Les partitions déclarées ; null si l'une sort de la zone utilisable.</summary>
        public static List<RepairPartition> Partitions(GptHeader h, byte[] entries, int ss)
        {
            var list = new List<RepairPartition>();
            for (int i = 0; i < h.NumEntries; i++)
            {
                int o = i * h.EntrySize;
                bool used = false;
                for (int k = 0; k < 16; k++) if (entries[o + k] != 0) { used = true; break; }
                if (!used) continue;
                long first = BitConverter.ToInt64(entries, o + 32), last = BitConverter.ToInt64(entries, o + 40);
                if (first < h.FirstUsable || last > h.LastUsable || last < first) return null;
                list.Add(new RepairPartition
                {
                    Offset = first * ss,
                    Length = (last - first + 1) * ss,
                    Origin = "table GPT",
                    Label = Encoding.Unicode.GetString(entries, o + 56, 72).TrimEnd('\0')
                });
            }
            return list;
        }

        static bool MbrSig(byte[] lba0)
        {
            return lba0 != null && lba0.Length >= 512 && lba0[510] == 0x55 && lba0[511] == 0xAA;
        }

        public static bool IsProtectiveMbr(byte[] lba0)
        {
            if (!MbrSig(lba0)) return false;
            for (int i = 0; i < 4; i++) if (lba0[446 + i * 16 + 4] == 0xEE) return true;
            return false;
        }

        public static bool HasRealMbrPartitions(byte[] lba0)
        {
            if (!MbrSig(lba0)) return false;
            for (int i = 0; i < 4; i++)
            {
                byte t = lba0[446 + i * 16 + 4];
                if (t != 0x00 && t != 0xEE) return true;
            }
            return false;
        }

        /// <summary>Secteur 0 avec une seule entrée 0xEE ; le code de démarrage et la signature du disque sont conservés.</summary>
        public static byte[] ProtectiveMbr(byte[] lba0, long sectors, int ss)
        {
            var b = new byte[ss];
            if (lba0 != null) Array.Copy(lba0, b, Math.Min(446, lba0.Length));
            Array.Clear(b, 446, 64);
            long count = Math.Min(sectors - 1, 0xFFFFFFFFL);
            byte[] e = { 0x00, 0x00, 0x02, 0x00, 0xEE, 0xFF, 0xFF, 0xFF };
            Array.Copy(e, 0, b, 446, 8);
            Array.Copy(BitConverter.GetBytes(1u), 0, b, 454, 4);
            Array.Copy(BitConverter.GetBytes((uint)count), 0, b, 458, 4);
            b[510] = 0x55; b[511] = 0xAA;
            return b;
        }

        /// <summary>L'en-tête principal (LBA 1, tableau en LBA 2) refait depuis l'en-tête de secours.</summary>
        public static byte[] PrimaryFromBackup(GptHeader bkp, int ss)
        {
            var b = new byte[ss];
            Array.Copy(bkp.Raw, b, Math.Min(ss, bkp.Raw.Length));
            Array.Copy(BitConverter.GetBytes(1L), 0, b, 24, 8);
            Array.Copy(BitConverter.GetBytes(bkp.MyLba), 0, b, 32, 8);
            Array.Copy(BitConverter.GetBytes(2L), 0, b, 72, 8);
            GptFixer.SetHeaderCrc(b, bkp.HeaderSize);
            return b;
        }

        /// <summary>
        /// Une table GPT neuve (MBR de protection, en-tête et tableau principaux et de secours)
        /// pour les partitions retrouvées. InvalidOperationException si elles n'y tiennent pas.
        /// </summary>
        public static List<RepairWrite> BuildNew(List<RepairPartition> parts, long len, int ss, byte[] lba0)
        {
            long sectors = len / ss;
            int arrBytes = DefaultEntries * DefaultEntrySize;
            long arrSectors = (arrBytes + ss - 1) / ss;
            long firstUsable = 2 + arrSectors, lastUsable = sectors - 2 - arrSectors;
            if (parts.Count > DefaultEntries) throw new InvalidOperationException("Plus de " + DefaultEntries + " partitions");
            var entries = new byte[arrSectors * ss];
            for (int i = 0; i < parts.Count; i++)
            {
                long first = parts[i].Offset / ss, last = parts[i].End / ss - 1;
                if (first < firstUsable || last > lastUsable)
                    throw new InvalidOperationException("La partition " + (i + 1) + " sort de la zone utilisable de la table");
                int o = i * DefaultEntrySize;
                Array.Copy(BasicData.ToByteArray(), 0, entries, o, 16);
                Array.Copy(Guid.NewGuid().ToByteArray(), 0, entries, o + 16, 16);
                Array.Copy(BitConverter.GetBytes(first), 0, entries, o + 32, 8);
                Array.Copy(BitConverter.GetBytes(last), 0, entries, o + 40, 8);
                byte[] name = Encoding.Unicode.GetBytes(parts[i].Label ?? "");
                Array.Copy(name, 0, entries, o + 56, Math.Min(72, name.Length));
            }
            uint arrCrc = GptFixer.Crc32(entries, 0, arrBytes);
            byte[] diskGuid = Guid.NewGuid().ToByteArray();
            long last0 = sectors - 1;
            return new List<RepairWrite>
            {
                new RepairWrite { Offset = 0, Data = ProtectiveMbr(lba0, sectors, ss), Why = "MBR de protection" },
                new RepairWrite { Offset = ss, Data = NewHeader(ss, 1, last0, firstUsable, lastUsable, 2, diskGuid, arrCrc), Why = "en-tête GPT principal" },
                new RepairWrite { Offset = 2L * ss, Data = entries, Why = "tableau de partitions principal" },
                new RepairWrite { Offset = (last0 - arrSectors) * ss, Data = (byte[])entries.Clone(), Why = "tableau de partitions de secours" },
                new RepairWrite { Offset = last0 * ss, Data = NewHeader(ss, last0, 1, firstUsable, lastUsable, last0 - arrSectors, diskGuid, arrCrc), Why = "en-tête GPT de secours" }
            };
        }

        /// <summary>En-tête GPT (révision 1.0, 128 entrées de 128 octets) avec son CRC.</summary>
        public static byte[] NewHeader(int ss, long my, long alt, long firstUsable, long lastUsable, long entriesLba, byte[] diskGuid, uint tableCrc)
        {
            var h = new byte[ss];
            Encoding.ASCII.GetBytes("EFI PART", 0, 8, h, 0);
            Array.Copy(BitConverter.GetBytes(0x00010000u), 0, h, 8, 4);
            Array.Copy(BitConverter.GetBytes(92), 0, h, 12, 4);
            Array.Copy(BitConverter.GetBytes(my), 0, h, 24, 8);
            Array.Copy(BitConverter.GetBytes(alt), 0, h, 32, 8);
            Array.Copy(BitConverter.GetBytes(firstUsable), 0, h, 40, 8);
            Array.Copy(BitConverter.GetBytes(lastUsable), 0, h, 48, 8);
            Array.Copy(diskGuid, 0, h, 56, 16);
            Array.Copy(BitConverter.GetBytes(entriesLba), 0, h, 72, 8);
            Array.Copy(BitConverter.GetBytes(DefaultEntries), 0, h, 80, 4);
            Array.Copy(BitConverter.GetBytes(DefaultEntrySize), 0, h, 84, 4);
            Array.Copy(BitConverter.GetBytes(tableCrc), 0, h, 88, 4);
            GptFixer.SetHeaderCrc(h, 92);
            return h;
        }

        /// <summary>Secteur 0 avec une table MBR des partitions retrouvées (4 au plus) ; code de démarrage et signature conservés.</summary>
        public static byte[] BuildMbr(List<RepairPartition> parts, int ss, byte[] lba0)
        {
            var b = new byte[ss];
            if (lba0 != null) Array.Copy(lba0, b, Math.Min(446, lba0.Length));
            Array.Clear(b, 446, 64);
            for (int i = 0; i < parts.Count && i < 4; i++)
            {
                int o = 446 + i * 16;
                b[o + 1] = 0xFE; b[o + 2] = 0xFF; b[o + 3] = 0xFF;
                b[o + 4] = (byte)(parts[i].FileSystem == "FAT32" ? 0x0C : 0x07);
                b[o + 5] = 0xFE; b[o + 6] = 0xFF; b[o + 7] = 0xFF;
                Array.Copy(BitConverter.GetBytes((uint)(parts[i].Offset / ss)), 0, b, o + 8, 4);
                Array.Copy(BitConverter.GetBytes((uint)(parts[i].Length / ss)), 0, b, o + 12, 4);
            }
            b[510] = 0x55; b[511] = 0xAA;
            return b;
        }
    }
}

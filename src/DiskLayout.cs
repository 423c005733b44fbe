using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskCloner
{
    /// <summary>Une partition de la table (entrée GPT ou entrée primaire du MBR).</summary>
    public sealed class LayoutPartition
    {
        /// <summary>GPT : rang de l'entrée dans la table ; MBR : case 0 à 3 du MBR.</summary>
        public int Index;
        public long StartLba;
        /// <summary>Dernier secteur de la partition (inclus).</summary>
        public long EndLba;
        public int SectorSize = 512;
        public string TypeGuid = "";
        public byte MbrType;
        public string Label = "";

        public long StartBytes { get { return StartLba * SectorSize; } }
        public long LengthBytes { get { return (EndLba - StartLba + 1) * SectorSize; } }
        /// <summary>Fin de la partition en octets (exclue).</summary>
        public long EndBytes { get { return (EndLba + 1) * SectorSize; } }

        public bool IsBasicData
        {
            get
            {
                if (TypeGuid.Length > 0) return TypeGuid == DiskLayout.BasicDataGuid;
                switch (MbrType)
                {
                    case 0x01: case 0x04: case 0x06: case 0x07: case 0x0B: case 0x0C: case 0x0E: return true;
                    default: return false;
                }
            }
        }

        public bool IsRecovery
        {
            get { return TypeGuid.Length > 0 ? TypeGuid == DiskLayout.RecoveryGuid : MbrType == 0x27; }
        }

        public bool IsExtended
        {
            get { return TypeGuid.Length == 0 && (MbrType == 0x05 || MbrType == 0x0F || MbrType == 0x85); }
        }
    }

    /// <summary>
    /// Table de partitions d'un disque (GPT ou MBR) lue depuis un flux ou depuis le disque :
    /// en-tête GPT principal et sa table, ou les quatre entrées primaires du MBR.
    /// </summary>
    public sealed class DiskLayout
    {
        internal const string BasicDataGuid = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";
        internal const string RecoveryGuid = "de94bba4-06d1-4d40-a16a-bfd50179d6ac";

        /// <summary>"GPT", "MBR" ou "RAW" (aucune table reconnue).</summary>
        public string Style = "RAW";
        public List<LayoutPartition> Partitions = new List<LayoutPartition>();
        public int SectorSize;
        public long DiskBytes;
        /// <summary>Pourquoi la table n'a pas été reconnue (vide sinon).</summary>
        public string Note = "";

        // En-tête GPT principal
        public int HeaderSize;
        public long AltLba;
        public long FirstUsableLba;
        public long LastUsableLba;
        public long EntriesLba;
        public uint NumEntries;
        public uint EntrySize;

        /// <summary>Secteurs occupés par la table des entrées GPT.</summary>
        public long EntriesSectors
        {
            get { return SectorSize <= 0 ? 0 : ((long)NumEntries * EntrySize + SectorSize - 1) / SectorSize; }
        }

        /// <summary>Partition qui finit le plus loin sur le disque (null si aucune).</summary>
        public LayoutPartition LastPartition
        {
            get
            {
                LayoutPartition last = null;
                foreach (LayoutPartition p in Partitions)
                    if (last == null || p.EndLba > last.EndLba) last = p;
                return last;
            }
        }

        /// <summary>Taille minimale d'un disque qui reçoit cette table telle quelle : fin de la
        /// dernière partition, plus la table GPT de secours et son en-tête.</summary>
        public long MinTargetBytes
        {
            get
            {
                if (Style == "RAW") return DiskBytes;
                LayoutPartition last = LastPartition;
                long end = last != null ? last.EndBytes : (Style == "GPT" ? FirstUsableLba * SectorSize : SectorSize);
                if (Style == "GPT") end += (EntriesSectors + 1) * SectorSize;
                return end;
            }
        }

        /// <summary>Chaîne vide si la table tient sur un disque de targetBytes, sinon l'explication.</summary>
        public string FitMessage(long targetBytes)
        {
            long min = MinTargetBytes;
            if (targetBytes >= min) return "";
            if (Style == "RAW")
                return "Aucune table de partitions reconnue sur la source (" + Note + ") : la destination ("
                    + Tri.TriEngine.FormatSize((ulong)targetBytes) + ") doit être au moins aussi grande que la source ("
                    + Tri.TriEngine.FormatSize((ulong)min) + ").";
            return "La destination (" + Tri.TriEngine.FormatSize((ulong)targetBytes) + ") est trop petite : la dernière partition "
                + "de la source se termine à " + Tri.TriEngine.FormatSize((ulong)LastPartition.EndBytes)
                + ", il faut un disque d'au moins " + Tri.TriEngine.FormatSize((ulong)min) + ".";
        }

        public static DiskLayout ReadFromDisk(uint diskNumber, long diskBytes, int sectorSize)
        {
            using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + diskNumber, true, false))
            using (DiskStream s = new DiskStream(io, diskBytes))
                return Read(s, diskBytes, sectorSize);
        }

        public static DiskLayout Read(Stream disk, long diskBytes, int sectorSize)
        {
            var l = new DiskLayout { DiskBytes = diskBytes, SectorSize = sectorSize };
            byte[] mbr = ReadAt(disk, 0, sectorSize);
            if (mbr == null || mbr[510] != 0x55 || mbr[511] != 0xAA) { l.Note = "pas de signature 55AA au secteur 0"; return l; }

            bool protective = false;
            for (int i = 0; i < 4; i++) if (mbr[446 + i * 16 + 4] == 0xEE) protective = true;
            if (protective) { ReadGpt(l, disk); return l; }

            l.Style = "MBR";
            for (int i = 0; i < 4; i++)
            {
                int o = 446 + i * 16;
                byte type = mbr[o + 4];
                uint start = BitConverter.ToUInt32(mbr, o + 8), count = BitConverter.ToUInt32(mbr, o + 12);
                if (type == 0 || count == 0) continue;
                l.Partitions.Add(new LayoutPartition { Index = i, StartLba = start, EndLba = (long)start + count - 1, SectorSize = sectorSize, MbrType = type });
            }
            return l;
        }

        private static void ReadGpt(DiskLayout l, Stream disk)
        {
            int ss = l.SectorSize;
            byte[] h = ReadAt(disk, ss, ss);
            if (h == null || !GptFixer.HasGptSignature(h)) { l.Note = "MBR protecteur sans en-tête GPT"; return; }
            l.HeaderSize = BitConverter.ToInt32(h, 12);
            l.AltLba = BitConverter.ToInt64(h, 32);
            l.FirstUsableLba = BitConverter.ToInt64(h, 40);
            l.LastUsableLba = BitConverter.ToInt64(h, 48);
            l.EntriesLba = BitConverter.ToInt64(h, 72);
            l.NumEntries = BitConverter.ToUInt32(h, 80);
            l.EntrySize = BitConverter.ToUInt32(h, 84);
            if (l.HeaderSize < 92 || l.HeaderSize > ss || l.NumEntries == 0 || l.NumEntries > 4096
                || l.EntrySize < 128 || l.EntrySize > 1024 || l.EntriesLba < 2)
            { l.Note = "en-tête GPT non valide"; return; }
            if (!GptFixer.HeaderCrcOk(h, l.HeaderSize)) { l.Note = "CRC de l'en-tête GPT faux"; return; }
            byte[] t = ReadAt(disk, l.EntriesLba * ss, (int)(l.EntriesSectors * ss));
            if (t == null) { l.Note = "table des entrées GPT illisible"; return; }
            if (GptFixer.Crc32(t, 0, (int)(l.NumEntries * l.EntrySize)) != BitConverter.ToUInt32(h, 88)) { l.Note = "CRC de la table GPT faux"; return; }

            l.Style = "GPT";
            for (int i = 0; i < l.NumEntries; i++)
            {
                int o = (int)(i * l.EntrySize);
                var type = new Guid(Sub(t, o, 16));
                if (type == Guid.Empty) continue;
                l.Partitions.Add(new LayoutPartition
                {
                    Index = i,
                    StartLba = BitConverter.ToInt64(t, o + 32),
                    EndLba = BitConverter.ToInt64(t, o + 40),
                    SectorSize = ss,
                    TypeGuid = type.ToString(),
                    Label = Encoding.Unicode.GetString(t, o + 56, 72).TrimEnd('\0')
                });
            }
        }

        private static byte[] Sub(byte[] a, int o, int n) { byte[] r = new byte[n]; Buffer.BlockCopy(a, o, r, 0, n); return r; }

        /// <summary>Lit n octets à la position donnée ; null si le flux est trop court.</summary>
        private static byte[] ReadAt(Stream s, long pos, int n)
        {
            byte[] b = new byte[n];
            s.Seek(pos, SeekOrigin.Begin);
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return b;
        }
    }
}

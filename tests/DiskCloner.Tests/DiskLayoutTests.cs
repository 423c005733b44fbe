using System;
using System.IO;
using System.Text;
using Xunit;

namespace DiskCloner.Tests
{
    /// <summary>Disques fabriqués (GPT ou MBR) pour les tests des moteurs.</summary>
    internal static class MadeDisk
    {
        public const string BasicData = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7";
        public const string Recovery = "de94bba4-06d1-4d40-a16a-bfd50179d6ac";

        /// <summary>Écrit un disque GPT complet (MBR protecteur, tables primaire et de secours)
        /// et remplit chaque partition de données pseudo-aléatoires.</summary>
        public static void Gpt(Stream s, long diskBytes, params (long start, long end, string type, string name)[] parts)
        {
            const int ss = 512;
            long last = diskBytes / ss - 1;
            s.SetLength(diskBytes);
            byte[] mbr = new byte[ss];
            mbr[446 + 4] = 0xEE;
            BitConverter.GetBytes(1u).CopyTo(mbr, 446 + 8);
            BitConverter.GetBytes((uint)Math.Min(last, uint.MaxValue)).CopyTo(mbr, 446 + 12);
            mbr[510] = 0x55; mbr[511] = 0xAA;
            Put(s, 0, mbr);

            byte[] entries = new byte[128 * 128];
            var rnd = new Random(7);
            for (int i = 0; i < parts.Length; i++)
            {
                new Guid(parts[i].type).ToByteArray().CopyTo(entries, i * 128);
                Guid.NewGuid().ToByteArray().CopyTo(entries, i * 128 + 16);
                BitConverter.GetBytes(parts[i].start).CopyTo(entries, i * 128 + 32);
                BitConverter.GetBytes(parts[i].end).CopyTo(entries, i * 128 + 40);
                Encoding.Unicode.GetBytes(parts[i].name).CopyTo(entries, i * 128 + 56);
                byte[] data = new byte[(parts[i].end - parts[i].start + 1) * ss];
                rnd.NextBytes(data);
                Put(s, parts[i].start * ss, data);
            }
            uint entriesCrc = GptFixer.Crc32(entries, 0, entries.Length);
            Guid disk = Guid.NewGuid();
            Put(s, 2 * ss, entries);
            Put(s, (last - 32) * ss, entries);
            Put(s, ss, Header(1, last, 2, last, disk, entriesCrc));
            Put(s, last * ss, Header(last, 1, last - 32, last, disk, entriesCrc));
        }

        static byte[] Header(long my, long alt, long entriesLba, long last, Guid disk, uint entriesCrc)
        {
            byte[] h = new byte[512];
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(h, 0);
            BitConverter.GetBytes(0x00010000u).CopyTo(h, 8);
            BitConverter.GetBytes(92u).CopyTo(h, 12);
            BitConverter.GetBytes(my).CopyTo(h, 24);
            BitConverter.GetBytes(alt).CopyTo(h, 32);
            BitConverter.GetBytes(34L).CopyTo(h, 40);
            BitConverter.GetBytes(last - 33).CopyTo(h, 48);
            disk.ToByteArray().CopyTo(h, 56);
            BitConverter.GetBytes(entriesLba).CopyTo(h, 72);
            BitConverter.GetBytes(128u).CopyTo(h, 80);
            BitConverter.GetBytes(128u).CopyTo(h, 84);
            BitConverter.GetBytes(entriesCrc).CopyTo(h, 88);
            BitConverter.GetBytes(GptFixer.Crc32(h, 0, 92)).CopyTo(h, 16);
            return h;
        }

        public static void Put(Stream s, long at, byte[] data) { s.Seek(at, SeekOrigin.Begin); s.Write(data, 0, data.Length); }

        public static byte[] Get(string path, long at, int n)
        {
            using (var f = File.OpenRead(path)) { byte[] b = new byte[n]; f.Seek(at, SeekOrigin.Begin); f.Read(b, 0, n); return b; }
        }
    }

    public class DiskLayoutTests
    {
        [Fact]
        public void ReadsMadeGptWithItsEntriesAndTheSizeItNeeds()
        {
            var ms = new MemoryStream();
            MadeDisk.Gpt(ms, 8 << 20, (2048, 10239, MadeDisk.BasicData, "Windows"), (10240, 12287, MadeDisk.Recovery, "Recovery"));
            DiskLayout l = DiskLayout.Read(ms, 8 << 20, 512);

            Assert.Equal("GPT", l.Style);
            Assert.Equal(2, l.Partitions.Count);
            Assert.True(l.Partitions[0].IsBasicData && !l.Partitions[0].IsRecovery);
            Assert.Equal("Windows", l.Partitions[0].Label);
            Assert.Equal(1L << 20, l.Partitions[0].StartBytes);
            Assert.Equal(4L << 20, l.Partitions[0].LengthBytes);
            Assert.True(l.LastPartition.IsRecovery);
            Assert.Equal(1, l.LastPartition.Index);
            Assert.Equal(32, l.EntriesSectors);
            Assert.Equal((8 << 20) / 512 - 1, l.AltLba);
            // dernière partition + table de secours + en-tête de secours
            Assert.Equal(12288L * 512 + 33 * 512, l.MinTargetBytes);
            Assert.Equal("", l.FitMessage(l.MinTargetBytes));
            Assert.Contains("trop petite", l.FitMessage(l.MinTargetBytes - 512));

            ms.Position = 2 * 512 + 40;                 // une entrée modifiée sans recalcul du CRC
            ms.WriteByte(0x7F);
            DiskLayout bad = DiskLayout.Read(ms, 8 << 20, 512);
            Assert.Equal("RAW", bad.Style);
            Assert.Contains("CRC", bad.Note);
        }

        [Fact]
        public void ReadsMadeMbrPrimariesAndExtendedAndRefusesAnUnknownDisk()
        {
            byte[] d = new byte[4 << 20];
            void Entry(int slot, byte type, uint start, uint count)
            {
                d[446 + slot * 16 + 4] = type;
                BitConverter.GetBytes(start).CopyTo(d, 446 + slot * 16 + 8);
                BitConverter.GetBytes(count).CopyTo(d, 446 + slot * 16 + 12);
            }
            Entry(0, 0x07, 2048, 2048);
            Entry(2, 0x0F, 4096, 2048);
            Entry(3, 0x27, 6144, 1024);
            DiskLayout raw = DiskLayout.Read(new MemoryStream(d), d.Length, 512);
            Assert.Equal("RAW", raw.Style);
            Assert.Contains("aussi grande", raw.FitMessage(d.Length - 512));

            d[510] = 0x55; d[511] = 0xAA;
            DiskLayout l = DiskLayout.Read(new MemoryStream(d), d.Length, 512);
            Assert.Equal("MBR", l.Style);
            Assert.Equal(new[] { 0, 2, 3 }, l.Partitions.ConvertAll(p => p.Index).ToArray());
            Assert.True(l.Partitions[0].IsBasicData);
            Assert.True(l.Partitions[1].IsExtended && !l.Partitions[1].IsBasicData);
            Assert.True(l.Partitions[2].IsRecovery);
            Assert.Equal(6143, l.Partitions[1].EndLba);
            Assert.Equal(7168L * 512, l.MinTargetBytes);
        }
    }
}

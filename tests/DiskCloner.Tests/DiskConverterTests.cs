using System;
using System.IO;
using System.Text;
using Xunit;

namespace DiskCloner.Tests
{
    public class DiskConverterTests
    {
        const int S = 512;
        const long Total = 262144;   // 128 Mio

        static void Entry(byte[] img, long sectorOfTable, int slot, byte boot, byte type, long start, long count)
        {
            int o = (int)(sectorOfTable * S) + 446 + slot * 16;
            img[o] = boot; img[o + 4] = type;
            BitConverter.GetBytes((uint)start).CopyTo(img, o + 8);
            BitConverter.GetBytes((uint)count).CopyTo(img, o + 12);
            img[sectorOfTable * S + 510] = 0x55; img[sectorOfTable * S + 511] = 0xAA;
        }

        static void Ntfs(byte[] img, long lba) { Encoding.ASCII.GetBytes("NTFS    ").CopyTo(img, lba * S + 3); }

        /// <summary>MBR : démarrage actif 40 Mio, Windows NTFS, puis un lecteur logique dans une partition étendue.</summary>
        static byte[] MbrImage(long lastEnd)
        {
            byte[] img = new byte[Total * S];
            for (int i = 0; i < 440; i++) img[i] = (byte)(i * 7);
            Entry(img, 0, 0, 0x80, 0x07, 2048, 81920); Ntfs(img, 2048);
            Entry(img, 0, 1, 0, 0x07, 83968, 161792); Ntfs(img, 83968);
            Entry(img, 0, 2, 0, 0x05, 245760, lastEnd - 245760 + 1);
            Entry(img, 245760, 0, 0, 0x07, 2048, lastEnd - 247808 + 1); Ntfs(img, 247808);
            for (long lba = 2048; lba < Total; lba += 4096) img[lba * S + 100] = (byte)lba;
            return img;
        }

        [Fact]
        public void MbrImageBecomesGptAndTheBackupBringsTheMbrBackByteForByte()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dc-conv-" + Guid.NewGuid().ToString("N"));
            string img = Path.Combine(dir, "disque.img"), backup = Path.Combine(dir, "sauvegarde-table-disque9.bin");
            Directory.CreateDirectory(dir);
            try
            {
                byte[] original = MbrImage(260095);
                File.WriteAllBytes(img, original);
                using (FileStream fs = new FileStream(img, FileMode.Open, FileAccess.ReadWrite))
                {
                    ConvertPlan plan = DiskConverter.Analyze(fs, fs.Length, S, false);
                    Assert.True(plan.Feasible, plan.Error);
                    Assert.Equal("GPT", plan.To);
                    Assert.Equal(new long[] { 2048, 83968, 247808 }, plan.Parts.ConvertAll(p => p.StartLba).ToArray());
                    Assert.True(plan.Parts[2].Logical);
                    Assert.Equal("ntfs", plan.Parts[1].Fs);

                    ConvertResult r = DiskConverter.Apply(plan, fs, backup, null, null);
                    Assert.True(r.Success, r.Message);
                    DiskLayout after = DiskLayout.Read(fs, fs.Length, S);
                    Assert.Equal("GPT", after.Style);
                    Assert.Equal(260095, after.Partitions[2].EndLba);
                    Assert.Empty(GptFixer.ValidateGpt(fs, fs.Length, S));

                    TableBackup info = DiskConvertService.ReadBackupInfo(backup);
                    Assert.Equal("MBR", info.Style);
                    Assert.Equal(3, info.PartitionCount);
                    Assert.Equal(Total, info.TotalSectors);

                    // Une table d'entrées abîmée est refusée par la validation.
                    fs.Seek(2 * S + 40, SeekOrigin.Begin);
                    fs.WriteByte(0x5A);
                    Assert.Contains("somme de contrôle de la table de partitions fausse", GptFixer.ValidateGpt(fs, fs.Length, S));

                    DiskConverter.RestoreBackup(fs, backup);
                }
                Assert.True(System.Linq.Enumerable.SequenceEqual(original, File.ReadAllBytes(img)), "la table d'origine n'est pas revenue à l'identique");
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void QuickWipeZeroesHeadAndTailAndNothingBetween()
        {
            string img = Path.GetTempFileName();
            try
            {
                const long mb = 1024 * 1024, size = 24 * mb;
                byte[] data = new byte[size];
                for (int i = 0; i < data.Length; i++) data[i] = (byte)(1 + i % 251);
                File.WriteAllBytes(img, data);
                CloneResult r = DiskEraseEngine.QuickWipeAsync(() => new FileStream(img, FileMode.Open, FileAccess.ReadWrite), size, System.Threading.CancellationToken.None).Result;
                Assert.True(r.Success, r.ErrorMessage);
                byte[] after = File.ReadAllBytes(img);
                for (long i = 0; i < size; i++)
                    if ((after[i] == 0) != (i < 8 * mb || i >= 16 * mb)) Assert.Fail("octet " + i + " : " + after[i]);
            }
            finally { File.Delete(img); }
        }

        [Fact]
        public void EraseRequestsNeedTheStoredPassword()
        {
            var settings = new AppSettings();
            Assert.False(EraseGuard.IsConfigured(settings));
            Assert.False(EraseGuard.Verify(settings, ""));
            settings.ErasePasswordHash = EraseGuard.HashPassword("atelier").ToUpperInvariant();
            Assert.True(EraseGuard.IsConfigured(settings));
            Assert.True(EraseGuard.Verify(settings, "atelier"));
            Assert.False(EraseGuard.Verify(settings, "Atelier"));
            Assert.False(EraseGuard.Verify(null, "atelier"));
        }

        [Fact]
        public void WindowsDiskPlansItsBootPartitionAsEspAndShrinksWhenTheTableHasNoRoom()
        {
            using (MemoryStream ms = new MemoryStream(MbrImage(Total - 1)))
            {
                ConvertPlan plan = DiskConverter.Analyze(ms, Total * S, S, true);
                Assert.True(plan.Feasible, plan.Error);
                Assert.Equal(0, plan.BootPartIndex);
                Assert.Equal("esp", plan.Parts[0].Kind);
                ShrinkStep st = Assert.Single(plan.Shrinks);
                Assert.Equal(247808, st.StartLba);
                Assert.Equal(2048, st.RemoveSectors);
                Assert.False(DiskConverter.Apply(plan, ms, Path.GetTempFileName(), null, null).Success);
            }
        }

        [Fact]
        public void GptDiskGoesBackToMbrWithTheGivenBootCodeAndNoGptLeft()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dc-conv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (MemoryStream ms = new MemoryStream(MbrImage(260095)))
                {
                    Assert.True(DiskConverter.Apply(DiskConverter.Analyze(ms, Total * S, S, false), ms, Path.Combine(dir, "a.bin"), null, null).Success);
                    ConvertPlan back = DiskConverter.Analyze(ms, Total * S, S, false);
                    Assert.Equal("MBR", back.To);
                    Assert.True(back.Feasible, back.Error);
                    byte[] code = new byte[440];
                    code[0] = 0x33;
                    ConvertResult r = DiskConverter.Apply(back, ms, Path.Combine(dir, "b.bin"), code, null);
                    Assert.True(r.Success, r.Message);
                    DiskLayout l = DiskLayout.Read(ms, Total * S, S);
                    Assert.Equal("MBR", l.Style);
                    Assert.Equal(new long[] { 2048, 83968, 247808 }, l.Partitions.ConvertAll(p => p.StartLba).ToArray());
                    Assert.Equal(0x33, ms.ToArray()[0]);
                    Assert.Contains("en-tête GPT principal absent", GptFixer.ValidateGpt(ms, Total * S, S));
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}

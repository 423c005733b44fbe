using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DiskCloner.Tests
{
    public class CloneImageEngineTests : IDisposable
    {
        const long MiB = 1 << 20;
        readonly string dir = Path.Combine(Path.GetTempPath(), "dc-clone-" + Guid.NewGuid().ToString("N"));

        public CloneImageEngineTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

        string MakeSource(long bytes, long winEndLba)
        {
            string p = Path.Combine(dir, "source.img");
            using (var f = File.Create(p))
                MadeDisk.Gpt(f, bytes, (2048, winEndLba, MadeDisk.BasicData, "Windows"),
                    (winEndLba + 1, winEndLba + 2048, MadeDisk.Recovery, "Recovery"));
            return p;
        }

        static string Blank(string path, long bytes)
        {
            using (var f = File.Create(path)) f.SetLength(bytes);
            return path;
        }

        [Fact]
        public void CapturedGptImageDeploysToALargerDiskWithBackupTableAtTheNewEnd()
        {
            long srcBytes = 40 * MiB, winEnd = 2048 + 30 * 2048 - 1;     // Windows : 30 Mo, puis 1 Mo de récupération
            string src = MakeSource(srcBytes, winEnd), img = Path.Combine(dir, "disk.esi");
            // l'espace libre de la fin du disque n'est pas capturé (plan intelligent)
            long dataEnd = (winEnd + 2049) * 512;
            var plan = CopyPlan.FromSkips(srcBytes, new List<Extent> { new Extent { Offset = dataEnd, Length = srcBytes - MiB - dataEnd } }, "");
            ImageResult cap = ImageEngine.CaptureCore(src, img, plan, srcBytes, 512, "Disque test", new CloneProgressState(), CancellationToken.None);
            Assert.True(cap.Success, cap.ErrorMessage);
            Assert.True(cap.SkippedBytes > 0);
            ImageInfo info = ImageEngine.ReadInfo(img);
            Assert.Equal("GPT", info.Style);
            Assert.Equal(dataEnd + 33 * 512, info.MinTargetBytes);

            // trop petit pour la table : refus avant toute écriture
            string small = Blank(Path.Combine(dir, "small.img"), dataEnd);
            ImageResult no = ImageEngine.DeployCore(img, small, dataEnd, 512, new CloneProgressState(), CancellationToken.None);
            Assert.False(no.Success);
            Assert.Contains("trop petite", no.ErrorMessage);
            Assert.All(MadeDisk.Get(small, 0, 1024), b => Assert.Equal(0, b));

            long dstBytes = 64 * MiB;
            string dst = Blank(Path.Combine(dir, "target.img"), dstBytes);
            ImageResult dep = ImageEngine.DeployCore(img, dst, dstBytes, 512, new CloneProgressState(), CancellationToken.None);
            Assert.True(dep.Success, dep.ErrorMessage);
            Assert.True(dep.Verified);
            Assert.True(dep.GptAdapted, dep.GptNote);
            Assert.True(MadeDisk.Get(src, MiB, (int)(dataEnd - MiB)).SequenceEqual(MadeDisk.Get(dst, MiB, (int)(dataEnd - MiB))));
            long lastLba = dstBytes / 512 - 1;
            using (var io = DiskIo.Open(dst, true, false))
            using (var ds = new DiskStream(io, dstBytes))
            {
                DiskLayout l = DiskLayout.Read(ds, dstBytes, 512);
                Assert.Equal(lastLba, l.AltLba);
                Assert.Equal(new long[] { 2048, winEnd + 1 }, l.Partitions.Select(p => p.StartLba).ToArray());
            }
            byte[] backup = MadeDisk.Get(dst, lastLba * 512, 512);
            Assert.Equal("EFI PART", System.Text.Encoding.ASCII.GetString(backup, 0, 8));
            Assert.Equal(lastLba, BitConverter.ToInt64(backup, 24));
        }

        [Fact]
        public void PartitionImageIsDeployedOnlyIntoTheChosenPartitionOfTheTarget()
        {
            long srcBytes = 8 * MiB, off = 5 * MiB, len = MiB;     // Windows de 1 à 5 Mo, récupération de 5 à 6 Mo
            string src = MakeSource(srcBytes, 2048 + 4 * 2048 - 1), img = Path.Combine(dir, "part.esi");
            var plan = CopyPlan.Full(srcBytes, "");
            plan.Restrict(off, off + len);
            ImageResult cap = ImageEngine.CaptureCore(src, img, plan, srcBytes, 512, "Disque test", off, len, new CloneProgressState(), CancellationToken.None);
            Assert.True(cap.Success && cap.IsPartitionImage, cap.ErrorMessage);

            string dst = Blank(Path.Combine(dir, "target.img"), 16 * MiB);
            Assert.Contains("choisissez la partition", ImageEngine.DeployCore(img, dst, 16 * MiB, 512, new CloneProgressState(), CancellationToken.None).ErrorMessage);
            ImageResult dep = ImageEngine.DeployCore(img, dst, 16 * MiB, 512, 9 * MiB, new CloneProgressState(), CancellationToken.None);
            Assert.True(dep.Success && dep.Verified, dep.ErrorMessage);
            Assert.True(MadeDisk.Get(src, off, (int)len).SequenceEqual(MadeDisk.Get(dst, 9 * MiB, (int)len)));
            Assert.True(MadeDisk.Get(dst, 0, (int)(9 * MiB)).All(b => b == 0) && MadeDisk.Get(dst, 10 * MiB, (int)(6 * MiB)).All(b => b == 0));
        }

        [Fact]
        public void InterruptedCloneResumesFromItsJournalOnlyWhenTheCopiedPartStillMatches()
        {
            long bytes = 112 * MiB;
            string src = MakeSource(bytes, 2048 + 100 * 2048 - 1);
            string dst = Blank(Path.Combine(dir, "target.img"), bytes);
            var journal = Path.Combine(dir, "reprise");
            var cts = new CancellationTokenSource();
            CloneResult Run(bool resume, CancellationToken token)
            {
                var opt = new CloneOptions { JournalDir = journal, Resume = resume, SourceId = "src-1", TargetId = "dst-1", SleepMsBase = 1,
                    WriteFaultInjector = (off, n) => { if (off >= 80 * MiB) cts.Cancel(); } };
                return CloneEngine.CloneCore(src, dst, CopyPlan.Full(bytes, ""), bytes, bytes, 512, new CloneProgressState(), token, opt);
            }

            Assert.True(Run(false, cts.Token).Cancelled);
            string jp = CloneJournal.PathFor(journal, "src-1", "dst-1");
            Assert.Equal(96 * MiB, CloneJournal.Load(jp).CopiedBytes);

            // la zone déjà copiée a changé sur la cible : pas de reprise, copie complète
            byte[] tampered = MadeDisk.Get(dst, 30 * MiB, 4096);
            tampered[0] ^= 0xFF;
            using (var f = File.OpenWrite(dst)) MadeDisk.Put(f, 30 * MiB, tampered);
            cts = new CancellationTokenSource();
            Assert.True(Run(true, cts.Token).Cancelled);
            Assert.Equal(MadeDisk.Get(src, 30 * MiB, 4096), MadeDisk.Get(dst, 30 * MiB, 4096));   // recopiée depuis le début

            cts = new CancellationTokenSource();
            CloneResult again = Run(true, CancellationToken.None);
            Assert.True(again.Success, again.ErrorMessage);
            Assert.True(again.Resumed, again.ResumeNote);
            Assert.Equal(32 * MiB, again.ResumedFromBytes);
            Assert.True(again.Verified && again.VerifiedRegions > 0);
            Assert.True(again.IdentityRegenerated, again.IdentityNote);
            Assert.NotEqual(MadeDisk.Get(src, 512 + 56, 16), MadeDisk.Get(dst, 512 + 56, 16));   // nouveau GUID de disque
            Assert.False(File.Exists(jp));
            Assert.True(MadeDisk.Get(src, MiB, (int)(bytes - 2 * MiB)).SequenceEqual(MadeDisk.Get(dst, MiB, (int)(bytes - 2 * MiB))));
        }

        [Fact]
        public void CloneToASmallerDiskMovesTheRecoveryAndTheBackupTableToItsEnd()
        {
            long srcBytes = 160 * MiB, dstBytes = 96 * MiB, winEnd = 2048 + 19 * 2048 - 1;   // Windows de 1 à 20 Mo
            string src = MakeSource(srcBytes, winEnd), dst = Blank(Path.Combine(dir, "small.img"), dstBytes);
            var plan = CopyPlan.Full(srcBytes, "");
            plan.ClipTo(dstBytes);
            CloneResult r = CloneEngine.CloneCore(src, dst, plan, srcBytes, dstBytes, 512, new CloneProgressState(), CancellationToken.None);
            Assert.True(r.Success, r.ErrorMessage);
            Assert.True(r.GptAdapted, r.GptNote);
            Assert.True(MadeDisk.Get(src, MiB, (int)(19 * MiB)).SequenceEqual(MadeDisk.Get(dst, MiB, (int)(19 * MiB))));
            using (var io = DiskIo.Open(dst, true, false))
            using (var ds = new DiskStream(io, dstBytes))
            {
                DiskLayout l = DiskLayout.Read(ds, dstBytes, 512);
                Assert.Equal(dstBytes / 512 - 1, l.AltLba);
                Assert.Equal(94 * MiB, l.LastPartition.StartBytes);          // récupération replacée en fin de cible (alignée au Mo)
                Assert.True(MadeDisk.Get(src, (winEnd + 1) * 512, (int)MiB).SequenceEqual(MadeDisk.Get(dst, l.LastPartition.StartBytes, (int)MiB)));
            }
        }

        [Fact]
        public void SmartPlanSkipsOnlyLargeFreeRunsOfAConsistentBitmap()
        {
            // volume de 4096 clusters de 4 Ko à 1 Mo : début, MFT et un cluster isolé occupés
            byte[] bm = new byte[512];
            void Use(int from, int to) { for (int c = from; c < to; c++) bm[c >> 3] |= (byte)(1 << (c & 7)); }
            Use(0, 256); Use(1024, 1280); Use(4000, 4001);
            var skips = new List<Extent>();
            Assert.True(SmartPlanner.ComputeSkips(bm, 4096, 4096, 3583, 4096, 1024, 0, MiB, 16 * MiB, skips));
            Assert.Equal(new[] { MiB + 256 * 4096 + 65536, MiB + 1280 * 4096 + 65536 }, skips.Select(x => x.Offset).ToArray());
            Assert.Equal(new[] { 768 * 4096 - 131072L, 2720 * 4096 - 131072L }, skips.Select(x => x.Length).ToArray());
            var plan = CopyPlan.FromSkips(17 * MiB, skips, "");
            Assert.True(plan.Smart);
            Assert.Equal(17 * MiB - skips.Sum(x => x.Length), plan.PlannedBytes);

            // carte incohérente (compte de clusters libres, MFT marquée libre) : copie complète
            Assert.False(SmartPlanner.ComputeSkips(bm, 4096, 4096, 3583 + 100, 4096, 1024, 0, MiB, 16 * MiB, new List<Extent>()));
            Assert.False(SmartPlanner.ComputeSkips(bm, 4096, 4096, 3583, 4096, 2000, 0, MiB, 16 * MiB, new List<Extent>()));
        }

        [Fact]
        public void RenewedIdentityOfAGptAndAnMbrCopyIsRestoredByteForByte()
        {
            var gpt = new MemoryStream();
            MadeDisk.Gpt(gpt, 4 << 20, (2048, 4095, MadeDisk.BasicData, "Windows"));
            var mbr = new MemoryStream(new byte[1 << 20]);
            MadeDisk.Put(mbr, 440, new byte[] { 1, 2, 3, 4 });
            MadeDisk.Put(mbr, 510, new byte[] { 0x55, 0xAA });
            foreach (var disk in new[] { gpt, mbr })
            {
                byte[] before = disk.ToArray();
                IdentityResult renewed = GptFixer.RegenerateIdentity(disk, disk.Length, 512);
                Assert.True(renewed.Applied, renewed.Message);
                Assert.NotEqual(before, disk.ToArray());
                IdentityResult back = GptFixer.RestoreIdentity(disk, disk.Length, 512, renewed);
                Assert.True(back.Applied && !back.Failed, back.Message);
                Assert.Equal(before, disk.ToArray());   // MBR, en-têtes principal et de secours
            }
            Assert.True(GptFixer.RestoreIdentity(gpt, gpt.Length, 512, new IdentityResult { Skipped = true }).Skipped);
        }
    }
}

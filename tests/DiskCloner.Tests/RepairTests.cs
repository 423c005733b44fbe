using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DiskCloner.Recovery;
using DiskCloner.Repair;
using Xunit;

namespace DiskCloner.Tests
{
    public class RepairTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dc-repair-" + Guid.NewGuid().ToString("N"));

        public RepairTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        // La copie vue comme un fichier image.
        private sealed class FileDisk : IRepairDisk
        {
            private readonly FileStream _fs;
            public FileDisk(string path) { _fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite); }
            public long Length { get { return _fs.Length; } }
            public int SectorSize { get { return 512; } }
            public bool TryRead(long offset, byte[] buffer, int count)
            {
                _fs.Seek(offset, SeekOrigin.Begin);
                return _fs.Read(buffer, 0, count) == count;
            }
            public void Write(long offset, byte[] buffer, int count) { _fs.Seek(offset, SeekOrigin.Begin); _fs.Write(buffer, 0, count); }
            public void Flush() { _fs.Flush(true); }
            public void Dispose() { _fs.Dispose(); }
        }

        private static RepairReport Analyze(string path)
        {
            using (var src = new ImageFileSource(path, 512))
                return RepairPlanner.Analyze(src, 0, null);
        }

        // Image de 8 Mo : table GPT (une partition à 1 Mo), puis en-tête principal abîmé.
        private string BrokenPrimaryImage(out byte[] broken)
        {
            var img = new byte[8 << 20];
            var parts = new List<RepairPartition> { new RepairPartition { Offset = 1 << 20, Length = 4 << 20, FileSystem = "NTFS", Label = "DATA" } };
            foreach (RepairWrite w in GptTool.BuildNew(parts, img.Length, 512, null))
                Array.Copy(w.Data, 0, img, w.Offset, w.Data.Length);
            img[512 + 40] ^= 0xFF;
            img[1024] ^= 0xFF;
            broken = img;
            string path = Path.Combine(_dir, "copie.img");
            File.WriteAllBytes(path, img);
            return path;
        }

        [Fact]
        public void BrokenPrimaryGptIsRebuiltFromTheBackupThenUndone()
        {
            byte[] broken;
            string path = BrokenPrimaryImage(out broken);
            RepairReport rep = Analyze(path);
            RepairAction act = Assert.Single(rep.Actions, a => a.Id == "table-gpt-backup");
            Assert.Contains(rep.Findings, f => f.State == "bad" && f.ActionId == act.Id);
            Assert.Equal(1L << 20, Assert.Single(rep.Partitions).Offset);
            Assert.Equal(new long[] { 512, 1024 }, act.Writes.Select(w => w.Offset));

            string undo = Path.Combine(_dir, "annulation.bin");
            new UndoJournal(undo, "DISQUE|copie").Dispose();
            using (var fs = new FileStream(undo, FileMode.Append)) fs.Write(new byte[] { 0xA5, 1, 2 }, 0, 3);   // fin d'une seance interrompue
            List<RepairItemResult> res;
            using (var disk = new FileDisk(path))
            using (var journal = new UndoJournal(undo, "DISQUE|copie"))
                res = RepairExecutor.Apply(rep.Actions.Where(a => !a.NeedsWindows).ToList(), disk, journal, null, CancellationToken.None);
            Assert.True(Assert.Single(res).Ok);
            RepairReport after = Analyze(path);
            Assert.True(after.TableHealthy);
            Assert.Equal("DATA", Assert.Single(after.Partitions).Label);

            int sectors;
            string why;
            using (var disk = new FileDisk(path))
            {
                Assert.False(RepairExecutor.Undo(undo, "DISQUE|autre", disk, out sectors, out why));
                Assert.True(RepairExecutor.Undo(undo, "DISQUE|copie", disk, out sectors, out why), why);
            }
            Assert.Equal(res[0].Sectors, sectors);
            Assert.Equal(broken, File.ReadAllBytes(path));
        }

        // Secteur de démarrage NTFS de « sectors » secteurs de 512 octets, clusters de 4 Kio.
        private static byte[] NtfsBoot(long sectors)
        {
            var b = new byte[512];
            System.Text.Encoding.ASCII.GetBytes("NTFS    ", 0, 8, b, 3);
            b[12] = 2; b[13] = 8;
            Array.Copy(BitConverter.GetBytes(sectors), 0, b, 0x28, 8);
            b[0x30] = 4; b[0x38] = 2;
            b[510] = 0x55; b[511] = 0xAA;
            return b;
        }

        [Fact]
        public void NtfsBootSectorIsRestoredOnlyFromABackupThatFitsThePartition()
        {
            var img = new byte[8 << 20];
            string path = Path.Combine(_dir, "ntfs.img");
            foreach (RepairWrite w in GptTool.BuildNew(new List<RepairPartition> { new RepairPartition { Offset = 1 << 20, Length = 4 << 20 } }, img.Length, 512, null))
                Array.Copy(w.Data, 0, img, w.Offset, w.Data.Length);
            long backupAt = (5 << 20) - 512;
            Array.Copy(NtfsBoot(8191), 0, img, backupAt, 512);
            File.WriteAllBytes(path, img);
            RepairAction act = Assert.Single(Analyze(path).Actions, a => a.Id == "boot-ntfs");
            Assert.Equal(1L << 20, Assert.Single(act.Writes).Offset);
            Assert.Equal(NtfsBoot(8191), act.Writes[0].Data);

            Array.Copy(NtfsBoot(8193), 0, img, backupAt, 512);      // volume plus grand que la partition
            File.WriteAllBytes(path, img);
            Assert.DoesNotContain(Analyze(path).Actions, a => a.Id == "boot-ntfs");
        }

        [Fact]
        public void FailedWriteStopsTheFollowingActions()
        {
            var acts = new List<RepairAction>
            {
                new RepairAction { Id = "a", Writes = { new RepairWrite { Offset = 8 << 20, Data = new byte[512] } } },
                new RepairAction { Id = "b", Writes = { new RepairWrite { Offset = 0, Data = new byte[512] } } }
            };
            string path = Path.Combine(_dir, "petit.img");
            File.WriteAllBytes(path, new byte[1 << 20]);
            using (var disk = new FileDisk(path))
            using (var journal = new UndoJournal(Path.Combine(_dir, "u.bin"), "k"))
            {
                List<RepairItemResult> res = RepairExecutor.Apply(acts, disk, journal, null, CancellationToken.None);
                Assert.False(Assert.Single(res).Ok);
            }
        }
    

        [Fact]
        public void GuardRecognisesOnlyTheFinishedCopyOfAMap()
        {
            var copy = new DiskInfo { Number = 3, Size = 2000398934016, FriendlyName = "WD Blue", SerialNumber = "WX1" };
            var map = new AcquisitionMap(1000204886016);
            map.Set(0, map.Size, RangeState.Read);
            var id = new SourceIdentity { Kind = "physical", SizeBytes = map.Size, Serial = "S1" };
            string path = Path.Combine(_dir, "sauvetage-0011.carte.txt");
            File.WriteAllText(path, map.Format(id, DiskCloner.Rescue.RescueGuard.DestinationKey(copy), "FIN"));

            string file;
            long cloned;
            Assert.Equal("", RepairGuard.Check(copy, _dir, out file, out cloned));
            Assert.Equal(path, file);
            Assert.Equal(map.Size, cloned);

            var other = new DiskInfo { Number = 3, Size = copy.Size, FriendlyName = "WD Blue", SerialNumber = "WX2" };
            Assert.NotEqual("", RepairGuard.Check(other, _dir, out file, out cloned));
            copy.IsSystem = true;
            Assert.NotEqual("", RepairGuard.Check(copy, _dir, out file, out cloned));
            copy.IsSystem = false;
            File.WriteAllText(path, map.Format(id, DiskCloner.Rescue.RescueGuard.DestinationKey(copy), "2"));
            Assert.Contains("pas terminée", RepairGuard.Check(copy, _dir, out file, out cloned));
        }
    }
}

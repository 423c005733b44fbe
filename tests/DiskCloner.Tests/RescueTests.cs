using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DiskCloner.Recovery;
using DiskCloner.Rescue;
using Xunit;

namespace DiskCloner.Tests
{
    public class RescueTests
    {
        // Support en memoire dont certains secteurs ne se lisent pas.
        private sealed class FailingSource : BlockSourceBase
        {
            private readonly byte[] _data;
            private readonly HashSet<long> _bad;
            public long LowestRead = long.MaxValue;
            public FailingSource(byte[] data, params long[] badSectors)
            {
                _data = data;
                _bad = new HashSet<long>(badSectors);
                _identity = new SourceIdentity { Kind = "disk", SizeBytes = data.Length };
                _identity.Fingerprint = ComputeFingerprint();
            }
            protected override int ReadRaw(long offset, byte[] buffer, int bufferOffset, int count)
            {
                for (long s = offset / 512; s < (offset + count + 511) / 512; s++)
                    if (_bad.Contains(s)) throw new IOException("erreur CRC secteur " + s);
                LowestRead = Math.Min(LowestRead, offset);
                Buffer.BlockCopy(_data, (int)offset, buffer, bufferOffset, count);
                return count;
            }
            public override void Dispose() { }
        }

        [Fact]
        public void AcquisitionMapsUnreadableSectorsAsBadAndResumesFromItsMap()
        {
            var data = new byte[2 << 20];
            new Random(5).NextBytes(data);
            long[] bad = { 1500, 1501, 3000 };
            var src = new FailingSource(data, bad);
            string dir = Path.Combine(Path.GetTempPath(), "dc-sauvetage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string image = Path.Combine(dir, "disque.img");
            try
            {
                var dest = new VerifiedDestination(dir, -1);
                var opts = new AcquisitionOptions { BlockBytes = 65536, Retries = 2, MapCells = 16 };
                // premiere session : mise en pause apres quelques blocs
                var cts = new CancellationTokenSource();
                int ticks = 0;
                opts.PauseCheck = () => { if (++ticks == 8) cts.Cancel(); return null; };
                AcquisitionResult r = AcquisitionEngine.Run(src, dest, "disque.img", opts, cts.Token, null);
                Assert.False(r.Completed);
                Assert.True(r.Cancelled);
                long saved = r.ReadBytes;
                Assert.InRange(saved, 65536L, data.Length / 2);
                var store = new PathMapStore(image + ".carte.txt");
                Assert.Throws<InvalidOperationException>(() => AcquisitionEngine.RunCore(src, store, "AUTRE", x => null, opts, CancellationToken.None, null));

                // reprise : ce qui etait deja sauve n'est pas relu
                opts.PauseCheck = null;
                src.LowestRead = long.MaxValue;
                var progress = new List<AcquisitionProgress>();
                r = AcquisitionEngine.Run(src, dest, "disque.img", opts, CancellationToken.None, progress.Add);
                Assert.True(r.Completed);
                Assert.Equal("FIN", r.FinalPass);
                Assert.Equal(saved, src.LowestRead);
                Assert.Equal(bad.Select(s => s * 512).ToArray(), r.Map.Snapshot(RangeState.Error).SelectMany(m => Enumerable.Range(0, (int)(m.Length / 512)).Select(i => m.Offset + i * 512L)).ToArray());
                Assert.Equal(data.Length - 3 * 512, r.ReadBytes);
                byte[] copy = File.ReadAllBytes(image);
                foreach (long b in bad) Array.Clear(data, (int)b * 512, 512);
                Assert.Equal(data, copy);
                Assert.Contains(progress, p => p.Pass == "C");
                Assert.Equal((byte)RangeState.Error, progress.Last().Cells[5]);

                // l'image relue a travers sa carte : les secteurs illisibles le restent
                SourceIdentity id; string key, marker;
                AcquisitionMap m2 = AcquisitionMap.Parse(File.ReadAllText(image + ".carte.txt"), out id, out key, out marker);
                Assert.Equal("FIN", marker);
                using (var img = new MappedImageSource(new ImageFileSource(image, 512), m2))
                {
                    var buf = new byte[4096];
                    Assert.Equal(new[] { new ByteRange(1500 * 512, 1024) }, img.Read(1496 * 512, buf, 0, 4096).UnknownRanges.ToArray());
                    Assert.True(((IKnownUnreadable)img).OverlapsUnreadable(3000 * 512, 1));
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // Support de debit connu (chaque lecture dure le temps de ses octets), illisible de badFrom a la fin.
        private sealed class TimedSource : BlockSourceBase
        {
            private readonly long _badFrom;
            public int RawReads;
            public TimedSource(long size, long badFrom)
            {
                _badFrom = badFrom;
                _identity = new SourceIdentity { Kind = "disk", SizeBytes = size, LogicalSectorSize = 512 };
            }
            protected override int ReadRaw(long offset, byte[] buffer, int bufferOffset, int count)
            {
                RawReads++;
                if (offset + count > _badFrom) throw new IOException("secteur illisible");
                Thread.Sleep((int)(count * 10L / (1 << 20)));     // 100 Mo/s
                return count;
            }
            public override void Dispose() { }
        }

        [Fact]
        public void RescueEstimateTimesTheSourceAndGradesUnreadableSectorsWorse()
        {
            const long size = 20L << 30;
            var healthy = new TimedSource(size, size);
            QualityReport q = QualityAnalyzer.Quick(healthy, CancellationToken.None);
            SpeedProfile p = SpeedProbe.Sample(healthy, 16, 4 << 20, CancellationToken.None);
            Assert.Equal(0, q.Grade);
            RescueEstimate e = RescueEstimateService.Compute((ulong)size, q, p);
            Match m = Regex.Match(e.Duration, @"environ (\d+) min (\d+) s");
            Assert.True(m.Success, e.Duration);
            Assert.InRange(int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value), 200, 4000);   // 20 Go a 100 Mo/s : 205 s (plus si la machine est chargée)

            var failing = new TimedSource(size, size - size / 10);
            QualityReport bad = QualityAnalyzer.Quick(failing, CancellationToken.None);
            Assert.Equal(2, bad.Grade);
            Assert.Equal(64, failing.RawReads);                                 // un bloc en echec n'est pas relu secteur par secteur
            Assert.Contains("au moins", RescueEstimateService.Compute((ulong)size, bad, p).Duration);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
                Buffer.BlockCopy(_data, (int)offset, buffer, bufferOffset, count);
                return count;
            }
            public override void Dispose() { }
        }

        private sealed class MemoryTarget : IRescueTarget
        {
            public readonly byte[] Data;
            public MemoryTarget(long size) { Data = new byte[size]; }
            public void WriteAt(long offset, byte[] buffer, int bufferOffset, int count) { Buffer.BlockCopy(buffer, bufferOffset, Data, (int)offset, count); }
            public void FlushToDisk() { }
            public string Location { get { return "memoire"; } }
            public void Dispose() { }
        }

        [Fact]
        public void AcquisitionMapsUnreadableSectorsAsBadAndResumesFromItsMap()
        {
            var data = new byte[2 << 20];
            new Random(5).NextBytes(data);
            long[] bad = { 1500, 1501, 3000 };
            var src = new FailingSource(data, bad);
            string map = Path.Combine(Path.GetTempPath(), "dc-carte-" + Guid.NewGuid().ToString("N") + ".carte.txt");
            try
            {
                var store = new PathMapStore(map);
                var opts = new AcquisitionOptions { BlockBytes = 65536, Retries = 2, MapCells = 16 };
                // premiere session : mise en pause apres 8 blocs
                var cts = new CancellationTokenSource();
                int ticks = 0;
                opts.PauseCheck = () => { if (++ticks == 8) cts.Cancel(); return null; };
                var first = new MemoryTarget(data.Length);
                AcquisitionResult r = AcquisitionEngine.RunCore(src, store, "CIBLE", resume => { Assert.False(resume); return first; }, opts, cts.Token, null);
                Assert.False(r.Completed);
                Assert.True(r.Cancelled);
                long saved = r.ReadBytes;
                Assert.InRange(saved, 65536L, data.Length / 2);
                Assert.Throws<InvalidOperationException>(() => AcquisitionEngine.RunCore(src, store, "AUTRE", x => new MemoryTarget(data.Length), opts, CancellationToken.None, null));

                // reprise : seul ce qui restait est lu
                opts.PauseCheck = null;
                var progress = new List<AcquisitionProgress>();
                var second = new MemoryTarget(data.Length);
                r = AcquisitionEngine.RunCore(src, store, "CIBLE", resume => { Assert.True(resume); return second; }, opts, CancellationToken.None, progress.Add);
                Assert.True(r.Completed);
                Assert.Equal("FIN", r.FinalPass);
                Assert.Equal(bad.Select(s => s * 512).ToArray(), r.Map.Snapshot(RangeState.Error).SelectMany(m => Enumerable.Range(0, (int)(m.Length / 512)).Select(i => m.Offset + i * 512L)).ToArray());
                Assert.Equal(data.Length - 3 * 512, r.ReadBytes);
                Assert.True(second.Data.Take((int)saved).All(b => b == 0));
                for (int i = (int)saved; i < data.Length; i++)
                    if (!bad.Contains(i / 512)) Assert.Equal(data[i], second.Data[i]);
                Assert.Contains(progress, p => p.Pass == "C");
                Assert.Equal((byte)RangeState.Error, progress.Last().Cells[5]);

                // la carte, relue, rend les secteurs illisibles illisibles dans l'image
                SourceIdentity id; string key, marker;
                AcquisitionMap m2 = AcquisitionMap.Parse(File.ReadAllText(map), out id, out key, out marker);
                Assert.Equal("FIN", marker);
                using (var img = new MappedImageSource(new MemorySource(second.Data), m2))
                {
                    var buf = new byte[4096];
                    Assert.Equal(new[] { new ByteRange(1500 * 512, 1024) }, img.Read(1496 * 512, buf, 0, 4096).UnknownRanges.ToArray());
                    Assert.True(((IKnownUnreadable)img).OverlapsUnreadable(3000 * 512, 1));
                }
            }
            finally { File.Delete(map); }
        }
    }
}

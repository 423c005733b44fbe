using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DiskCloner.Recovery;
using DiskCloner.Surface;
using Xunit;

namespace DiskCloner.Tests
{
    public class SurfaceTests
    {
        private static MapRange Err(long off, long len) { return new MapRange { Offset = off, Length = len, State = RangeState.Error }; }

        [Fact]
        public void PlanAlignsMergesAndClampsTheErrorRanges()
        {
            var errs = new List<MapRange> { Err(10000, 100), Err(700, 10), Err(1000, 600), Err(1 << 20, 4096) };
            SurfacePlan plan = SurfacePlan.FromErrorRanges(errs, 512, (1 << 20) + 1024, "carte");
            Assert.Equal(new long[] { 512, 9728 }, plan.Ranges.Take(2).Select(r => r.Offset));
            Assert.Equal(1536, plan.Ranges[0].Length);      // 512..2048 : deux zones fusionnées
            Assert.Equal(1024, plan.Ranges[2].Length);      // bornée à la fin du disque
            Assert.Equal(1536 + 512 + 1024, plan.TotalBytes);
        }

        [Fact]
        public void GuardAcceptsOnlyANonSystemSpinningDisk()
        {
            var d = new DiskInfo { Number = 2, BusType = 11 };
            Assert.Equal("", SurfaceGuard.Check(d, 7200, "", false));
            Assert.Equal("", SurfaceGuard.Check(d, 0, "HDD", false));
            Assert.NotEqual("", SurfaceGuard.Check(d, 1, "", true));          // rotation 1 : SSD, même si l'on force
            Assert.NotEqual("", SurfaceGuard.Check(d, 0, "SSD", true));
            Assert.NotEqual("", SurfaceGuard.Check(d, 0, "", false));          // type inconnu
            Assert.Equal("", SurfaceGuard.Check(d, 0, "", true));
            d.BusType = 17;
            Assert.NotEqual("", SurfaceGuard.Check(d, 7200, "HDD", true));
            d.BusType = 11; d.IsSystem = true;
            Assert.NotEqual("", SurfaceGuard.Check(d, 7200, "HDD", true));
        }

        // Disque dur en mémoire : secteurs physiques de 4 Kio ; un secteur logique illisible
        // tant qu'il n'est pas réécrit, un autre illisible pour toujours.
        private sealed class FakeHdd : ISurfaceDisk
        {
            public readonly byte[] Data = new byte[64 * 1024];
            public readonly HashSet<long> Bad = new HashSet<long>();
            public long Stuck = -1;
            public long Length { get { return Data.Length; } }
            public int SectorSize { get { return 512; } }
            public int PhysicalSectorSize { get { return 4096; } }
            public bool TryRead(long offset, byte[] buffer, int count)
            {
                for (long s = offset / 512; s < (offset + count + 511) / 512; s++) if (Bad.Contains(s)) return false;
                Array.Copy(Data, offset, buffer, 0, count);
                return true;
            }
            public void Write(long offset, byte[] buffer, int count)
            {
                Array.Copy(buffer, 0, Data, offset, count);
                for (long s = offset / 512; s < (offset + count) / 512; s++) if (s != Stuck) Bad.Remove(s);
            }
            public void Flush() { }
            public void Dispose() { }
        }

        [Fact]
        public void RepairerRewritesOnlyUnreadableSectorsAndKeepsTheirNeighbours()
        {
            var hdd = new FakeHdd();
            for (int i = 0; i < hdd.Data.Length; i++) hdd.Data[i] = 0x5A;
            hdd.Bad.Add(9);                      // dans le bloc physique 8192..12287
            hdd.Bad.Add(40); hdd.Stuck = 40;     // résiste à la réécriture
            SurfacePlan plan = SurfacePlan.FromErrorRanges(new List<MapRange> { Err(9 * 512, 512), Err(40 * 512, 512), Err(60 * 512, 512) }, 512, hdd.Length, "analyse");
            SurfaceResult r = SurfaceRepairer.Run(plan, hdd, null, null, CancellationToken.None);
            Assert.True(r.Completed);
            Assert.Equal(512, r.RewrittenBytes);
            Assert.Equal(512, r.ResistingBytes);
            Assert.Equal(512, r.ReadableBytes);  // le secteur 60 se lit de nouveau : rien n'est écrit
            Assert.True(hdd.Data.Skip(9 * 512).Take(512).All(b => b == 0));
            Assert.Equal(0x5A, hdd.Data[8 * 512]);
            Assert.Equal(0x5A, hdd.Data[10 * 512]);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using DiskCloner.Diag;
using Xunit;

namespace DiskCloner.Tests
{
    public class DiagEngineTests
    {
        // Disque MBR lisible, lu sur toute sa surface.
        private static DiagFacts Disk(uint n, string sig)
        {
            var s0 = new byte[512];
            s0[510] = 0x55; s0[511] = 0xAA;
            var d = new DiagFacts { Number = n, Size = 500107862016, BusType = 7, MediaType = "HDD", PartitionStyle = 1,
                Signature = sig, PartitionCount = 1, Sector0 = s0, Sector1 = new byte[512], ProbeAttempted = true };
            d.Samples.Add(new DiagSample { Offset = 0, Ok = true, Ms = 12 });
            return d;
        }

        [Fact]
        public void OfflineTwinGetsANewSignatureNotAPlainOnline()
        {
            DiagFacts a = Disk(1, "1A2B3C4D"), b = Disk(2, "1A2B3C4D");
            a.IsOffline = true; a.OfflineReason = 4;
            DiagResult r = DiagEngine.Analyze(a, new List<DiagFacts> { a, b });
            DiagFinding sig = r.Findings.Single(f => f.Id == "B3");
            Assert.Equal("newsignature", sig.FixKind);
            Assert.True(sig.NeedsConfirm);
            Assert.False(r.Findings.Single(f => f.Id == "B1").IsFixable);
            Assert.Equal(DiagVerdictLevel.Fixable, r.Verdict.Level);
            Assert.Equal(1, r.FixableCount());

            a.IsSystem = true;
            Assert.Equal(0, DiagEngine.Analyze(a, new List<DiagFacts> { a, b }).FixableCount());
        }

        [Fact]
        public void VerdictFollowsWhatTheDiskAnswers()
        {
            DiagFacts d = Disk(3, "");
            Assert.Equal(DiagVerdictLevel.Healthy, DiagEngine.Analyze(d, null).Verdict.Level);

            d.PartitionCount = 0;
            Assert.Equal(DiagVerdictLevel.DataLikely, DiagEngine.Analyze(d, null).Verdict.Level);

            d.Samples[0].Ok = false;
            Assert.Equal(DiagVerdictLevel.Physical, DiagEngine.Analyze(d, null).Verdict.Level);

            DiagFacts dead = Disk(4, "");
            dead.Size = 0;
            DiagResult r = DiagEngine.Analyze(dead, null);
            Assert.Equal(DiagVerdictLevel.Physical, r.Verdict.Level);
            Assert.Contains(r.Findings, f => f.Id == "D3");
        }
    }
}

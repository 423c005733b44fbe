using DiskCloner.Surface;
using Xunit;

namespace DiskCloner.Tests
{
    public class SurfaceJudgeTests
    {
        private static SmartSnap Snap(ulong pending, ulong realloc)
        {
            return new SmartSnap { Available = true, HavePending = true, Pending = pending, HaveRealloc = true, Realloc = realloc, Score = 80 };
        }

        [Fact]
        public void SectorsThatResistTheRewriteCondemnTheDisk()
        {
            var r = new SurfaceResult { Completed = true, RewrittenBytes = 4096, ResistingBytes = 512 };
            SurfaceVerdict v = SurfaceJudge.Judge(r, Snap(8, 0), Snap(1, 8));
            Assert.Equal("bad", v.Level);
            Assert.NotEmpty(v.Advice);
        }

        [Fact]
        public void ARewriteThatTheSmartConfirmsIsOkAndPendingSectorsLeftAreAWarning()
        {
            var r = new SurfaceResult { Completed = true, RewrittenBytes = 4096 };
            Assert.Equal("ok", SurfaceJudge.Judge(r, Snap(8, 0), Snap(0, 0)).Level);
            SurfaceVerdict left = SurfaceJudge.Judge(r, Snap(8, 0), Snap(3, 0));
            Assert.Equal("warn", left.Level);
            Assert.Contains(left.Advice, a => a.Contains("197"));
        }

        [Fact]
        public void AnInterruptedRepairIsNeverOk()
        {
            var r = new SurfaceResult { Completed = false, Cancelled = true, RewrittenBytes = 512, StopReason = "Arrêt demandé." };
            SurfaceVerdict v = SurfaceJudge.Judge(r, null, null);
            Assert.Equal("warn", v.Level);
            Assert.Contains("Arrêt demandé.", v.Detail);
        }
    }
}

using System.Collections.Generic;
using Xunit;

namespace DiskCloner.Tests
{
    public class HealthAnalyzerTests
    {
        private static SmartRawInfo Hdd(params SmartAttribute[] attrs)
        {
            var raw = new SmartRawInfo { Supported = true, Identity = new DriveIdentity { RotationRpm = 7200 } };
            raw.Attributes.AddRange(attrs);
            return raw;
        }

        [Fact]
        public void ReallocatedAndPendingSectorsLowerTheScore()
        {
            // Raw packé par le constructeur : seuls les 16 bits bas comptent (60 secteurs).
            var realloc = new SmartAttribute { Id = 5, Name = "Secteurs réattribués", Current = 100, Worst = 100, Threshold = 36, HasThreshold = true, PreFailure = true, RawValue = 0x00010000003CUL };
            var pending = new SmartAttribute { Id = 197, Name = "Secteurs en attente de réattribution", Current = 100, Worst = 100, HasThreshold = true, RawValue = 10 };
            HealthAnalysis a = HealthAnalyzer.FromSources(new DiskHealthInfo(), Hdd(realloc, pending), null, 1000204886016UL);

            Assert.True(a.HasScore);
            Assert.Equal(38, a.Score);                     // 100 × 0,60 × 0,94
            Assert.Equal(HealthLevel.Warning, a.Level);
            Assert.Equal("Secteurs réalloués : 60", a.Findings[0].Title);
            Assert.Equal(FindingSeverity.Critical, a.Findings[0].Severity);
            Assert.Equal(60, a.Findings[0].Penalty);
            Assert.Equal("Secteurs en attente de réallocation : 10", a.Findings[1].Title);
            Assert.Contains("S.M.A.R.T. (2 attributs)", a.SourceLine);

            // Attribut sous le seuil du constructeur : plafond 20, niveau critique.
            realloc.Current = 30; realloc.Failed = true;
            a = HealthAnalyzer.FromSources(null, Hdd(realloc, pending), null, 0UL);
            Assert.True(a.Score <= 20);
            Assert.Equal(HealthLevel.Critical, a.Level);

            // Rien de mesuré : pas de score inventé.
            a = HealthAnalyzer.FromSources(new DiskHealthInfo(), new SmartRawInfo(), null, 0UL);
            Assert.False(a.HasScore);
            Assert.Equal(HealthLevel.Unknown, a.Level);
        }
    }
}

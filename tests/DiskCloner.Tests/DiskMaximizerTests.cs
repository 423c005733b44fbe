using Xunit;

namespace DiskCloner.Tests
{
    public class DiskMaximizerTests
    {
        const long MiB = 1024 * 1024, GiB = 1024 * MiB;

        static LayoutPartition Part(int index, long startMiB, long sizeMiB, string type, string label = "")
        {
            return new LayoutPartition { Index = index, StartLba = startMiB * 2048, EndLba = (startMiB + sizeMiB) * 2048 - 1, TypeGuid = type, Label = label };
        }

        /// <summary>Disque GPT de 64 Gio : ESP, MSR, Windows (40 Gio), puis la récupération juste après Windows.</summary>
        static DiskLayout Layout(LayoutPartition after)
        {
            var l = new DiskLayout { Style = "GPT", SectorSize = 512, DiskBytes = 64 * GiB, FirstUsableLba = 34, LastUsableLba = 64 * GiB / 512 - 34 };
            l.Partitions.Add(Part(0, 1, 100, "c12a7328-f81f-11d2-ba4b-00a0c93ec93b"));
            l.Partitions.Add(Part(1, 101, 16, "e3c9e316-0b5c-4db8-817d-f92df00215ae"));
            l.Partitions.Add(Part(2, 117, 40 * 1024, DiskLayout.BasicDataGuid));
            l.Partitions.Add(after);
            return l;
        }

        [Fact]
        public void RecoveryAfterWindowsIsMovedToTheEndOrMergedOnRequest()
        {
            long winStart = 117 * MiB;
            DiskLayout l = Layout(Part(3, 117 + 40 * 1024, 600, DiskLayout.RecoveryGuid));
            MaximizePlan plan = DiskMaximizer.Plan(l, winStart);
            Assert.True(plan.Applicable, plan.Reason);
            Assert.Same(l.Partitions[2], plan.Windows);
            Assert.Same(l.Partitions[3], Assert.Single(plan.ToRemove));
            Assert.Equal((l.LastUsableLba + 1) * 512 - l.Partitions[2].EndBytes, plan.GainBytes);
            Assert.Equal(0, plan.LeftGapBytes);
            Assert.True(plan.CanMove, plan.MoveReason);

            MaximizePlan merge = DiskMaximizer.Plan(l, winStart, true);
            Assert.True(merge.Applicable);
            Assert.False(merge.CanMove);

            // Une partition de récupération OEM reconnue à son nom, et l'espace libre devant Windows.
            l = Layout(Part(3, 117 + 40 * 1024, 600, DiskLayout.BasicDataGuid, "Restauration usine"));
            l.Partitions[2] = Part(2, 1024, 40 * 1024, DiskLayout.BasicDataGuid);
            l.Partitions[3] = Part(3, 1024 + 40 * 1024, 600, DiskLayout.BasicDataGuid, "Restauration usine");
            plan = DiskMaximizer.Plan(l, 1024 * MiB);
            Assert.True(plan.Applicable, plan.Reason);
            Assert.Single(plan.ToRemove);
            Assert.Equal(117 * MiB, plan.LeftNewStartBytes);
            Assert.Equal((1024 - 117) * MiB, plan.LeftGapBytes);
            Assert.Equal((l.LastUsableLba + 1) * 512 - l.Partitions[2].EndBytes + plan.LeftGapBytes, plan.GainBytes);
        }

        [Fact]
        public void DataPartitionAfterWindowsOrNoFreeSpaceLeavesTheDiskAlone()
        {
            MaximizePlan plan = DiskMaximizer.Plan(Layout(Part(3, 117 + 40 * 1024, 8 * 1024, DiskLayout.BasicDataGuid, "Données")), 117 * MiB);
            Assert.False(plan.Applicable);
            Assert.Contains("« Données »", plan.Reason);

            DiskLayout full = Layout(Part(2, 117, 64 * 1024 - 117 - 1, DiskLayout.BasicDataGuid));
            full.Partitions.RemoveAt(2);
            plan = DiskMaximizer.Plan(full, 117 * MiB);
            Assert.False(plan.Applicable);
            Assert.StartsWith("La partition Windows occupe déjà", plan.Reason);
        }

        static PartitionInfo P(uint n, long offMiB, long sizeMiB, string gpt, string letter = "")
        {
            return new PartitionInfo { PartitionNumber = n, Offset = (ulong)(offMiB * MiB), Size = (ulong)(sizeMiB * MiB), GptType = gpt, DriveLetter = letter };
        }

        [Fact]
        public void SystemExtendPlansPastWinReAndItsDryRunWalksTheDialogSteps()
        {
            var parts = new System.Collections.Generic.List<PartitionInfo> {
                P(1, 1, 100, "c12a7328-f81f-11d2-ba4b-00a0c93ec93b"), P(3, 117, 40 * 1024, DiskLayout.BasicDataGuid, "C"),
                P(4, 117 + 40 * 1024, 2048, "{" + DiskLayout.RecoveryGuid + "}"),
                new PartitionInfo { IsUnallocated = true, Size = (ulong)((64 * 1024 - 100 - 42 * 1024) * MiB) } };  // GetPartitions : taille du disque moins les partitions
            SysExtendPlan plan = SystemExtend.Plan(parts, "C:", true);
            Assert.True(plan.Applicable, plan.Reason);
            Assert.Equal(4u, plan.Recovery.PartitionNumber);
            Assert.Equal((ulong)((64 * 1024 - 117 - 42 * 1024) * MiB), plan.FreeAfter);
            Assert.Equal(SystemExtend.RecoveryMb, plan.DropSizeMb);

            var lines = new System.Collections.Generic.List<string>();
            SysExtendResult r = SystemExtend.Run(new DiskInfo { Number = 7 }, plan, true, lines.Add);
            Assert.True(r.Success && r.OsExtended && !r.Changed, r.Message);
            string all = string.Join("\n", lines.ToArray());
            foreach (string key in new[] { "copie de sécurité de Winre.wim présente", "diskpart (suppression)", "Resize partition", "taille après agrandissement", "diskpart (recréation" })
                Assert.Contains(key, all);

            Assert.False(SystemExtend.Plan(parts, "D:", true).Applicable);
            parts[2] = P(4, 117 + 40 * 1024, 2048, DiskLayout.BasicDataGuid, "E");
            Assert.False(SystemExtend.Plan(parts, "C:", true).Applicable);
        }
    }
}

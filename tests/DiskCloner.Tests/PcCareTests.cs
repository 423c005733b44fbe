using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DiskCloner.Tests
{
    public class PcCareTests
    {
        [Fact]
        public void LeftoverFoldersAreTheOnesNoInstalledProgramClaims()
        {
            string pf = Path.Combine(Path.GetTempPath(), "pf-" + Guid.NewGuid().ToString("N"));
            foreach (string d in new[] { "Contoso Paint", "Fabrikam", Path.Combine("Tools", "Bin"), "Common Files", "WindowsPowerShell", "Zz", "OldGame" })
                Directory.CreateDirectory(Path.Combine(pf, d));
            File.WriteAllBytes(Path.Combine(pf, "OldGame", "save.dat"), new byte[1000]);
            var programs = new List<InstalledProgram> {
                new InstalledProgram { Name = "Contoso Paint 3 (64 bits)" },                       // par le nom
                new InstalledProgram { Name = "Widget", Publisher = "Fabrikam, Inc." },            // par l'éditeur
                new InstalledProgram { Name = "Outils", InstallLocation = Path.Combine(pf, "Tools", "Bin") + "\\" } };

            List<OrphanFolder> orphans = PcCarePrograms.FindOrphanFolders(programs, new List<string> { pf, Path.Combine(pf, "absent") });

            Assert.Single(orphans);
            Assert.Equal(Path.Combine(pf, "OldGame"), orphans[0].Path);
            Assert.Equal(1000, orphans[0].SizeBytes);
        }

        [Fact]
        public void CleanEmptiesTheSelectedFoldersButKeepsThemAndCountsWhatItFreed()
        {
            string dir = Path.Combine(Path.GetTempPath(), "care-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub", "deeper"));
            File.WriteAllBytes(Path.Combine(dir, "a.tmp"), new byte[100]);
            File.WriteAllBytes(Path.Combine(dir, "sub", "deeper", "b.tmp"), new byte[200]);
            var logs = new List<string>();

            CareCleanResult r = PcCareCleanup.Clean(new List<CareItem> { new CareItem { Id = "temp-user", Title = "Temp", Bytes = 300, Paths = { dir } } }, logs.Add);

            Assert.Equal(2, r.FilesRemoved);
            Assert.Equal(300, r.FreedBytes);
            Assert.Equal(0, r.FilesSkipped);
            Assert.True(Directory.Exists(dir));
            Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
            Assert.Equal(new[] { "Nettoyage : Temp…" }, logs.ToArray());
        }
    }
}

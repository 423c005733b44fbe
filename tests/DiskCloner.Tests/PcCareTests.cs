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
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace DiskCloner.Tests
{
    public class BootPartitionTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "dc-boot-" + Guid.NewGuid().ToString("N"));
        readonly List<string> log = new List<string>();

        public BootPartitionTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

        [Fact]
        public void UnattendBuilderWritesAValidAnswerFileAndRefusesAnInvalidOne()
        {
            var ok = new UnattendSettings { ComputerName = "ATELIER-01", Language = "fr-CA", AccountName = "Client", AccountPassword = "a<b" };
            string note = UnattendBuilder.Write(dir, ok, log.Add);
            Assert.Contains("ATELIER-01", note);
            string path = Path.Combine(dir, "Windows\\Panther\\Unattend", "unattend.xml");
            var doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(path));
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("u", "urn:schemas-microsoft-com:unattend");
            Assert.Equal("ATELIER-01", doc.SelectSingleNode("//u:ComputerName", ns).InnerText);
            Assert.Equal("a<b", doc.SelectSingleNode("//u:Password/u:Value", ns).InnerText);
            Assert.Equal("x86", doc.SelectSingleNode("//u:component", ns).Attributes["processorArchitecture"].Value);

            File.Delete(path);
            var bad = new UnattendSettings { ComputerName = "NOM-BEAUCOUP-TROP-LONG" };
            Assert.NotEqual("", UnattendBuilder.Validate(bad));
            Assert.Equal("", UnattendBuilder.Write(dir, bad, log.Add));
            Assert.False(File.Exists(path));
            Assert.Equal("", UnattendBuilder.Validate(new UnattendSettings { AccountName = "" }));
            Assert.NotEqual("", UnattendBuilder.Validate(new UnattendSettings { AccountName = "Administrateur" }));
        }

        [Fact]
        public void PendingHibernationIsDetectedAndNeutralizedOnlyWhenValid()
        {
            string hib = Path.Combine(dir, "hiberfil.sys");
            Assert.False(BootRepair.HibernationPending(dir));
            File.WriteAllBytes(hib, new byte[] { (byte)'W', (byte)'A', (byte)'K', (byte)'E', 0, 0 });
            Assert.False(BootRepair.HibernationPending(dir));
            Assert.Equal("", BootRepair.NeutralizeHibernation(dir, log.Add));
            Assert.True(File.Exists(hib));

            File.WriteAllBytes(hib, new byte[] { (byte)'h', (byte)'i', (byte)'b', (byte)'r', 1, 2 });
            Assert.True(BootRepair.HibernationPending(dir));
            Assert.NotEqual("", BootRepair.NeutralizeHibernation(dir, log.Add));
            Assert.False(File.Exists(hib));
            Assert.False(BootRepair.HibernationPending(dir));
        }
    }

    /// <summary>Change le dossier courant : jamais en parallèle d'un autre test.</summary>
    [CollectionDefinition("Dossier courant", DisableParallelization = true)]
    public class DossierCourant { }

    [Collection("Dossier courant")]
    public class SysprepPantherTests
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "dc-panther-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void SysprepHelperReadsTheCauseFromAPantherLog()
        {
            string cwd = Environment.CurrentDirectory;
            try
            {
                // Hors Windows, le dossier système est vide : Sysprep\Panther se lit depuis le dossier courant.
                Directory.CreateDirectory(dir);
                Environment.CurrentDirectory = dir;
                string panther = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Sysprep", "Panther");
                Directory.CreateDirectory(panther);
                File.WriteAllLines(Path.Combine(panther, "setupact.log"), new[] {
                    "2023-12-31 18:00:00, Error SYSPRP RearmMaximum: the maximum number of times reached",
                    "2024-01-01 10:00:00, Info SYSPRP Sysprep started",
                    "2024-01-01 10:00:00, Info SYSPRP SkipRearm is set: rearm skipped",
                    "2024-01-01 10:00:01, Error SYSPRP Package Microsoft.Foo_1.2.3.0_x64__8wekyb3d8bbwe was installed for a user, but not provisioned for all users.",
                    "2024-01-01 10:00:02, Error SYSPRP Failed while validating Sysprep session actions; hr = 0x80073cf2" });
                var rep = new SysprepReport();
                SysprepHelper.Diagnose(rep, new DateTime(2024, 1, 1, 10, 0, 0));
                Assert.Equal(new[] { "Microsoft.Foo_1.2.3.0_x64__8wekyb3d8bbwe" }, rep.BlockingPackages.ToArray());
                Assert.False(rep.RearmExhausted);
                Assert.StartsWith("1 application(s) du Microsoft Store", rep.Summary);
                Assert.Equal(2, rep.KeyErrors.Split('\n').Length);

                File.WriteAllText(Path.Combine(panther, "setupact.log"), "2024-01-01 10:05:00, Error SYSPRP RearmMaximum: the maximum number of times reached\n");
                rep = new SysprepReport();
                SysprepHelper.Diagnose(rep, new DateTime(2024, 1, 1, 10, 0, 0));
                Assert.True(rep.RearmExhausted);
                Assert.Empty(rep.BlockingPackages);
            }
            finally { Environment.CurrentDirectory = cwd; Directory.Delete(dir, true); }
        }
    }
}

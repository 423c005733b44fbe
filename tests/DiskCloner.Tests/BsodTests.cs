using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace DiskCloner.Tests
{
    public class BsodTests
    {
        [Fact]
        public void CatalogFindsACodeByNumberAndByNameAndSaysUnknownForACodeItLacks()
        {
            BsodInfo byHex = BsodCatalog.Search("0xF0");
            Assert.Equal("STORAGE_MINIPORT_ERROR", byHex.Name);
            Assert.Equal("DSK", byHex.Category);
            Assert.Equal(2, byHex.Hw);                                  // indice matériel de la catégorie Disque
            Assert.Contains("chkdsk", byHex.AutoFixes);
            Assert.Same(byHex, BsodCatalog.Search("f0"));

            BsodInfo byName = BsodCatalog.Search("critical process died");
            Assert.Equal(0xEFu, byName.Code);
            Assert.Same(BsodCatalog.Get(0x133), BsodCatalog.Search("DPC_WATCHDOG"));

            Assert.Null(BsodCatalog.Get(0x1234ABCD));
            BsodInfo unknown = BsodCatalog.Search("0x1234ABCD");
            Assert.Equal("CODE INCONNU", unknown.Name);
            Assert.Equal(0x1234ABCDu, unknown.Code);
            Assert.Equal("KRN", unknown.Cat.Key);
            Assert.Null(BsodCatalog.Search("PAS_UN_CODE_WINDOWS"));
        }

        [Fact]
        public void DataLinesGiveHandWrittenEntriesTheirCategoryAndHardwareHint()
        {
            BsodInfo irql = BsodCatalog.Get(0x0A);                     // fiche écrite à la main, ligne "DRV/h"
            Assert.StartsWith("Un pilote ou le système", irql.Meaning);
            Assert.Equal("DRV", irql.Cat.Key);
            Assert.Equal(1, irql.Hw);
            Assert.Equal(2, BsodCatalog.Get(0x9C).Hw);                 // catégorie Matériel sans suffixe
            Assert.Equal(0, BsodCatalog.Get(0x7B).Hw);                 // catégorie Démarrage
            Assert.Equal("Suspect matériel probable", BsodCatalog.Get(0x124).HwText);
            Assert.Equal("FAULTY_HARDWARE_CORRUPTED_PAGE", BsodCatalog.Get(0x12B).Name);  // mémoire, pas le FAT (0x23)
            Assert.Equal("DSK", BsodCatalog.Get(0x23).Category);
        }

        // Un Windows fabriqué : dossier <racine>/Windows, vide.
        private static string MadeWindows()
        {
            string win = Path.Combine(Path.GetTempPath(), "bsod-" + Guid.NewGuid().ToString("N"), "Windows");
            Directory.CreateDirectory(win);
            return win;
        }

        // Chemin d'un fichier du Windows composé comme le moteur le compose ("WinSxS\\pending.xml"...).
        private static string At(string win, string rel)
        {
            string p = Path.Combine(win, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            return p;
        }

        private static void WriteDump(string path, string sig, int codeAt, uint code, DateTime when, string driver)
        {
            byte[] d = new byte[8192];
            Encoding.ASCII.GetBytes(sig).CopyTo(d, 0);
            BitConverter.GetBytes(code).CopyTo(d, codeAt);
            if (driver != null)
                for (int i = 0; i < 3; i++) Encoding.Unicode.GetBytes(driver).CopyTo(d, 4096 + i * 64);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, d);
            File.SetLastWriteTime(path, when);
        }

        [Fact]
        public void AnalyzeReportsTheMinidumpCodeAndThePendingUpdates()
        {
            string win = MadeWindows();
            WriteDump(Path.Combine(win, "Minidump", "121025-01.dmp"), "PAGEDU64", 56, 0x7B, new DateTime(2025, 12, 10, 9, 0, 0), "acmestor.sys");
            WriteDump(Path.Combine(win, "MEMORY.DMP"), "PAGEDUMP", 40, 0xD1, new DateTime(2025, 12, 9, 9, 0, 0), "acmenet.sys");
            File.WriteAllText(At(win, "WinSxS\\pending.xml"), "<PendingTransaction/>");

            BsodAnalysis a = BsodRepair.Analyze(win);

            Assert.Equal("", a.Error);
            Assert.False(a.Online);
            Assert.Equal(Path.GetFullPath(win), Path.GetFullPath(a.WinDir));
            Assert.Equal(new uint[] { 0x7B, 0xD1 }, a.Dumps.ConvertAll(d => d.Code).ToArray());
            Assert.True(a.Dumps[0].Is64);
            Assert.Equal(new[] { "acmestor.sys" }, a.Dumps[0].Drivers.ToArray());
            Assert.Empty(a.Dumps[1].Drivers);                           // vidage complet : pas de relevé de pilotes
            Assert.Equal("INACCESSIBLE_BOOT_DEVICE", a.Codes[0].Name);
            Assert.Contains(a.Findings, f => f.Contains("0x0000007B"));
            Assert.Contains(a.Findings, f => f.Contains("pending.xml"));
            FixItem revert = a.Fixes.Find(f => f.Id == "revert-pending");
            Assert.True(revert.Recommended);
            Assert.Equal("mises à jour inachevées", revert.Reason);
            Assert.Contains("0x0000007B", a.Fixes.Find(f => f.Id == "storage").Reason);
            Assert.DoesNotContain(a.Fixes, f => f.Id == "dism-restore"); // réservé au Windows actif
        }

        [Fact]
        public void AnalyzeWithoutDumpsFallsBackToGeneralFixesAndOffersTheRegistryBackup()
        {
            string win = MadeWindows();
            File.WriteAllBytes(At(win, "System32\\config\\SYSTEM"), new byte[4096]);
            using (FileStream fs = File.Create(At(win, "System32\\config\\RegBack\\SYSTEM"))) fs.SetLength(2 << 20);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(win), "hiberfil.sys"), "HIBR");

            BsodAnalysis a = BsodRepair.Analyze(win);

            Assert.Empty(a.Dumps);
            Assert.Contains(a.Findings, f => f.Contains("anormalement petit"));
            Assert.Equal("registre endommagé, sauvegarde disponible", a.Fixes.Find(f => f.Id == "regback").Reason);
            Assert.True(a.Fixes.Find(f => f.Id == "hibernation").Recommended);
            foreach (string id in new[] { "sfc", "chkdsk", "crashcfg" })
                Assert.StartsWith("aucun code d'erreur", a.Fixes.Find(f => f.Id == id).Reason);
            Assert.False(a.Fixes.Find(f => f.Id == "boot").Recommended);
        }

        [Fact]
        public void ApplyRunsTheCheckedAutomaticFixesInTheRepairOrder()
        {
            BsodAnalysis a = BsodRepair.Analyze(MadeWindows());

            List<BsodFixResult> r = BsodRepair.Apply(a, new List<string> { "crashcfg", "drivers", "regback", "hibernation" }, null);

            Assert.Equal(new[] { "hibernation", "regback", "crashcfg" }, r.ConvertAll(x => x.FixId).ToArray()); // registre restauré avant d'y écrire ; pas d'outil interactif
            Assert.True(r[0].Success);
            Assert.Equal("aucun état d'hibernation à supprimer.", r[0].Message);
            Assert.False(r[1].Success);
            Assert.Equal("aucun dossier RegBack sur ce Windows.", r[1].Message);
        }

        [Fact]
        public void ReportAfterAManualRepairListsTheRepairsAndTheFindingsBefore()
        {
            string win = MadeWindows();
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(win), "hiberfil.sys"), "HIBR");
            BsodAnalysis a = BsodRepair.Analyze(win);

            BsodRepair.Apply(a, new List<string> { "hibernation" }, null);
            BsodRepair.Reverify(a);
            AutoRepairReport rep = BsodRepair.Report(a);

            Assert.Equal("hibernation", rep.Actions[0].Id);
            Assert.True(rep.Actions[0].Ok);
            Assert.Contains(rep.FindingsBefore, f => f.Contains("veille prolongée"));
            Assert.DoesNotContain(rep.FindingsAfter, f => f.Contains("veille prolongée"));
            string pdf = Encoding.GetEncoding(28591).GetString(AutoRepair.BuildPdf(rep).ToBytes());
            Assert.Contains("(Supprimer l'\\351tat d'hibernation en attente)", pdf);
            Assert.DoesNotContain("Aucune r\\351paration automatique", pdf);
        }
    }
}

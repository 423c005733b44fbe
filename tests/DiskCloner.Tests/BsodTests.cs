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
        }
    }
}

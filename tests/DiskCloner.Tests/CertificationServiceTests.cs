using System;
using System.IO;
using Xunit;

namespace DiskCloner.Tests
{
    public class CertificationServiceTests : IDisposable
    {
        readonly string efi = Path.Combine(Path.GetTempPath(), "dc-cert-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { try { Directory.Delete(efi, true); } catch (IOException) { } }

        void Put(params string[] rel)
        {
            string f = Path.Combine(efi, Path.Combine(rel));
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllBytes(f, new byte[] { 0x4D, 0x5A, 1, 2, 3 });
        }

        [Fact]
        public void BootPartitionMayBeErasedOnlyWhenBcdbootRecreatesEveryLoader()
        {
            Put("Microsoft", "Boot", "bootmgfw.efi");
            Put("Microsoft", "Boot", "BCD");
            Put("Boot", "bootx64.efi");
            CertificationResult r = CertificationService.Decide(efi, null);
            Assert.Equal(CertificationDecision.Allow, r.Decision);

            Put("ubuntu", "shimx64.efi");
            Put("ubuntu", "grub.cfg");
            Put("Vendor", "db.cer");
            r = CertificationService.Decide(efi, null);
            Assert.Equal(CertificationDecision.Warn, r.Decision);
            Assert.Contains("ubuntu\\shimx64.efi", r.Message);
            Assert.Contains("Vendor\\db.cer", r.Message);
            Assert.DoesNotContain("grub.cfg", r.Message);
            Assert.DoesNotContain("bootx64", r.Message);
        }
    }
}

using System.Collections.Generic;
using Xunit;

namespace DiskCloner.Tests
{
    public class SmartRawTests
    {
        // Page d'attributs ATA (0xD0) : entrées de 12 octets à partir de l'offset 2.
        private static void Attr(byte[] page, int slot, byte id, ushort flags, byte cur, byte worst, ulong raw)
        {
            int b = 2 + slot * 12;
            page[b] = id; page[b + 1] = (byte)flags; page[b + 2] = (byte)(flags >> 8);
            page[b + 3] = cur; page[b + 4] = worst;
            for (int i = 0; i < 6; i++) page[b + 5 + i] = (byte)(raw >> (8 * i));
        }

        private static void Seal(byte[] page)
        {
            int sum = 0;
            for (int i = 0; i < 511; i++) sum += page[i];
            page[511] = (byte)(256 - (sum & 0xFF));
        }

        [Fact]
        public void AtaAttributePageIsDecodedWithThresholds()
        {
            byte[] data = new byte[512], thr = new byte[512];
            Attr(data, 0, 0x01, 0x000B, 10, 5, 0);
            Attr(data, 1, 0x05, 0x0033, 90, 90, 120);
            Attr(data, 2, 0xC5, 0x0012, 100, 100, 8);
            Attr(data, 3, 0xC2, 0x0022, 41, 30, 0x2D00000029UL);
            thr[2] = 0x01; thr[3] = 16;
            thr[4] = 0x05; thr[5] = 36;
            thr[6] = 0xC5; thr[7] = 0;
            Seal(data);

            List<SmartAttribute> list = SmartRaw.ParseAttributes(data, thr);
            Assert.True(SmartRaw.ChecksumValid(data));
            Assert.Equal(4, list.Count);
            Assert.True(list[0].Failed && list[0].WasFailed && list[0].PreFailure);
            SmartAttribute realloc = list[1];
            Assert.Equal("Secteurs réattribués", realloc.Name);
            Assert.Equal(120UL, realloc.RawValue);
            Assert.False(realloc.Failed);
            Assert.False(list[2].Failed);                  // seuil 0 : jamais en échec
            Assert.False(list[3].HasThreshold);
            Assert.Equal(41.0, SmartRaw.EstimateTemperatureFromAttributes(list));
            Assert.Equal(90, SmartRaw.EstimateScoreFromAttributes(list));

            data[100] ^= 1;
            Assert.False(SmartRaw.ChecksumValid(data));
        }

        [Fact]
        public void NvmeHealthLogIsDecoded()
        {
            byte[] log = new byte[512];
            log[0] = 0x04;                                  // fiabilité dégradée
            log[1] = 318 & 0xFF; log[2] = 318 >> 8;         // 318 K
            log[3] = 100; log[4] = 10; log[5] = 7;
            log[48] = 0x80; log[49] = 0x84; log[50] = 0x1E; // 2 000 000 unités écrites
            log[128] = 0xD2; log[129] = 0x04;               // 1234 h
            log[160] = 2;
            SmartNvmeInfo n = SmartRaw.ParseNvmeHealthLog(log);
            Assert.Equal(0x04, n.CriticalWarning);
            Assert.Equal(44.85, n.TemperatureC, 2);
            Assert.Equal(7, n.PercentageUsed);
            Assert.Equal(10, n.AvailableSpareThresholdPercent);
            Assert.Equal(1024.0, n.DataUnitsWrittenGB, 3);
            Assert.Equal(1234UL, n.PowerOnHours);
            Assert.Equal(2UL, n.MediaErrors);
        }
    }
}

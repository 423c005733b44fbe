using System.Collections.Generic;
using DiskCloner.Tri;
using Xunit;

namespace DiskCloner.Tests
{
    public class TriEngineTests
    {
        static TriDevice Dev(string id, string vid = "", string pid = "", int code = 0, string cls = "USB")
        {
            return new TriDevice { InstanceId = id, Vid = vid, Pid = pid, DeviceClass = cls, ErrorCode = code };
        }

        [Fact]
        public void VerdictNamesTheFirstLevelThatBreaksAndTheBridgeBehindTheDisk()
        {
            // Une souris, une puce RTL9210 en erreur, puis le JMS578 dont le disque enfant porte le numéro de série.
            var devices = new List<TriDevice>
            {
                Dev("USB\\VID_046D&PID_C077\\5&1A2B3C", "046D", "C077", cls: "HIDClass"),
                Dev("USB\\VID_0BDA&PID_9210\\0123456789AB", "0BDA", "9210", 43),
                Dev("USB\\VID_152D&PID_0578\\000000ABCDEF", "152D", "0578"),
                Dev("USBSTOR\\DISK&VEN_WDC&PROD_WD10\\000000ABCDEF&0", cls: "DiskDrive")
            };
            TriVerdict boxOnly = TriEngine.Evaluate(new TriArrival { DiskAppeared = true, DiskSize = 0, NewDevices = devices });
            Assert.Equal(3, boxOnly.BreakLevel);
            Assert.Equal("JMS578", boxOnly.Bridge.Chip);
            Assert.Contains(boxOnly.Tips, t => t.Contains("SATA seulement"));

            // Sans enfant de stockage : l'appareil en erreur est celui qu'on diagnostique.
            TriVerdict error = TriEngine.Evaluate(new TriArrival { NewDevices = devices.GetRange(0, 3) });
            Assert.Equal(1, error.BreakLevel);
            Assert.Equal("bad", error.Level);
            Assert.Contains("restart-device", error.Actions);

            var readable = new TriArrival { DiskAppeared = true, DiskSize = 1000204886016UL, NewDevices = devices.GetRange(2, 2),
                ProbeAttempted = true, ProbeTotal = 64, ProbeBad = 5, PartitionsKnown = true, Partitions = 1, LettersKnown = true };
            TriVerdict zones = TriEngine.Evaluate(readable);
            Assert.Equal(4, zones.BreakLevel);
            Assert.Equal("warn", zones.Level);

            readable.ProbeBad = 0; readable.ProbeOk = true;
            TriVerdict noLetter = TriEngine.Evaluate(readable);
            Assert.Equal(6, noLetter.BreakLevel);
            Assert.Contains("assign-letter", noLetter.Actions);
            readable.AnyLetter = true;
            Assert.Equal(0, TriEngine.Evaluate(readable).BreakLevel);
        }
    }
}

using System.Collections.Generic;
using DiskCloner.Tri;
using Xunit;

namespace DiskCloner.Tests
{
    public class TriTests
    {
        private static TriDevice Usb(string vid, string pid, string serial, int error = 0)
        {
            return new TriDevice { InstanceId = "USB\\VID_" + vid + "&PID_" + pid + "\\" + serial, Name = "Boîtier", DeviceClass = "USB", Vid = vid, Pid = pid, ErrorCode = error };
        }

        [Fact]
        public void NothingPluggedBreaksAtTheFirstLevel()
        {
            TriVerdict v = TriEngine.Evaluate(new TriArrival { WaitedSeconds = 30 });
            Assert.Equal(1, v.BreakLevel);
            Assert.Equal("bad", v.Level);
            Assert.Contains("30 s", v.Levels[0].Detail);
        }

        [Fact]
        public void SataOnlyBridgeWithoutDiskBreaksAtLevelThreeAndNamesTheChip()
        {
            TriArrival a = new TriArrival { WaitedSeconds = 20 };
            a.NewDevices.Add(Usb("152D", "0578", "0123456789AB"));
            a.NewDevices.Add(new TriDevice { InstanceId = "USBSTOR\\DISK&VEN_JMICRON\\0123456789AB&0", DeviceClass = "DiskDrive" });
            TriVerdict v = TriEngine.Evaluate(a);
            Assert.Equal(3, v.BreakLevel);
            Assert.Equal("JMS578", v.Bridge.Chip);
            Assert.Contains(v.Tips, t => t.Contains("SATA seulement"));
        }

        [Fact]
        public void DeviceInErrorIsReportedWithItsCode()
        {
            TriArrival a = new TriArrival();
            a.NewDevices.Add(Usb("174C", "2362", "ABCDEF123456", 43));
            TriVerdict v = TriEngine.Evaluate(a);
            Assert.Equal(1, v.BreakLevel);
            Assert.Contains("43", v.Category);
            Assert.Contains("restart-device", v.Actions);
        }

        [Fact]
        public void ReadableDiskWithoutLetterBreaksAtLevelSix()
        {
            TriArrival a = new TriArrival { DiskAppeared = true, DiskSize = 500107862016, ProbeAttempted = true, ProbeOk = true, ProbeTotal = 16, PartitionsKnown = true, Partitions = 2, LettersKnown = true };
            TriVerdict v = TriEngine.Evaluate(a);
            Assert.Equal(6, v.BreakLevel);
            Assert.Contains("assign-letter", v.Actions);
            a.AnyLetter = true;
            Assert.Equal(0, TriEngine.Evaluate(a).BreakLevel);
        }

        [Fact]
        public void BridgePickedIsTheOneWhoseSerialReachesTheStorageChild()
        {
            List<TriDevice> devices = new List<TriDevice>
            {
                Usb("0BDA", "9210", "FFFFFFFFFFFF", 28),
                Usb("152D", "0583", "0000AAAA1111"),
                new TriDevice { InstanceId = "SCSI\\DISK&VEN_NVME\\0000AAAA1111&0" },
            };
            Assert.Equal("0583", TriEngine.PickBridge(devices).Pid);
            devices.RemoveAt(2);
            Assert.Equal("9210", TriEngine.PickBridge(devices).Pid);
        }

        [Fact]
        public void UsbIdsParseAndBridgeTable()
        {
            string vid, pid;
            Assert.True(UsbIds.Parse("USB\\VID_0bda&PID_9210\\123", out vid, out pid));
            Assert.Equal("0BDA", vid);
            Assert.False(UsbIds.Parse("USB\\VID_ZZZZ&PID_9210", out vid, out pid));
            Assert.Equal("NVMe", UsbIds.Lookup("174c", "2362").Kind);
            Assert.Equal("", UsbIds.Compatibility(UsbIds.Lookup("1234", "5678")));
        }
    }
}

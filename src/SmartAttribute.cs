using System.Collections.Generic;
using System.Management;

namespace DiskCloner
{
    /// <summary>
    /// SMART data of a drive (ATA attributes or NVMe health information) and its identity.
    /// </summary>
    public sealed class SmartAttribute
    {
        public byte Id;
        /// <summary>
        /// The string fields start out empty rather than null.
        /// </summary>
        public string Name = "";
        public byte Current;
        public byte Worst;
        public byte Threshold;
        public bool HasThreshold;
        public ulong RawValue;
        public bool PreFailure;
        public bool Failed;
        public bool WasFailed;
    }
    public sealed class SmartNvmeInfo
    {
        public byte CriticalWarning;              // bit field straight from the controller
        public double TemperatureC;
        public int AvailableSparePercent;
        public int AvailableSpareThresholdPercent;
        public int PercentageUsed;
        public double DataUnitsReadGB;
        public double DataUnitsWrittenGB;
        public ulong PowerCycles;
        public ulong PowerOnHours;
        public ulong UnsafeShutdowns;
        public ulong MediaErrors;
    }
    public sealed class DriveIdentity
    {
        /// <summary>
        /// Identity strings start out empty rather than null, so they can be shown without a null
        /// check.
        /// </summary>
        public string Model = "";
        public string Serial = "";
        public string Firmware = "";
        public long CapacityBytes;
        /// <summary>
        /// Zero covers both non-rotating media and an unknown speed, so it cannot be used to tell
        /// SSDs apart.
        /// </summary>
        public int RotationRpm;          // 0 = not rotational (SSD/NVMe) or unknown
        public string FormFactor = "";
        public string LinkSpeed = "";    // e.g. NVMe "PCIe Gen4 x4 (active) / Gen5 x4 (max)" or "SATA 6 Gb/s"
    }
    public sealed class SmartRawInfo
    {
        public DriveIdentity Identity;
        public bool Supported;
        public string Method = "";
        public bool IsNvme;
        /// <summary>
        /// This list starts out empty rather than null.
        /// </summary>
        public List<SmartAttribute> Attributes = new List<SmartAttribute>();
        public SmartNvmeInfo Nvme;                                  // only for IsNvme
        public int? ErrorLogCount;
        public SelfTestSummary SelfTest;
        public string Note = "";
        /// <summary>
        /// This starts out true, so it stays true unless a reader clears it.
        /// </summary>
        public bool ChecksumOk = true;
    }

}

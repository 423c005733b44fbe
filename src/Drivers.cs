/*
 * Plain records: DriverEntry holds one driver's names, provider, class, version and date, and
 * PackageEntry holds one package's name, state, type and install time.
 */
using System;

namespace DiskCloner
{
    public sealed class DriverEntry
    {
        public string Published = "";
        public string Original = "";
        public string Provider = "";
        public string ClassName = "";
        public string Version = "";
        public DateTime Date;
    }

    public sealed class PackageEntry
    {
        public string Name = "";
        public string State = "";
        public string Type = "";
        public DateTime InstallTime;
    }
}

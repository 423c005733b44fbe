/*
 * Plain records for installed programs and leftover folders; each exposes SizeText, formatted
 * through PartitionInfo.FormatBytes.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DiskCloner
{
    public sealed class InstalledProgram
    {
        public string Name = "";
        public string Publisher = "";
        public string Version = "";
        public string InstallDate = "";
        public string UninstallString = "";
        public string InstallLocation = "";
        public long SizeBytes;
        /// <summary>
        /// A zero or negative size shows a dash instead.
        /// </summary>
        public string SizeText { get { return SizeBytes > 0 ? PartitionInfo.FormatBytes((ulong)SizeBytes) : "—"; } }
    }

    public sealed class OrphanFolder
    {
        public string Path = "";
        public long SizeBytes;
        public string SizeText { get { return PartitionInfo.FormatBytes((ulong)Math.Max(0, SizeBytes)); } }
    }
}

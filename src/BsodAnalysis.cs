/*
 * Plain data holders for a BSOD analysis: DumpInfo records one crash dump, FixItem describes one
 * suggested repair, BsodTarget names the Windows installation being examined, and BsodAnalysis
 * gathers dumps, codes, findings, fixes and an error text into one result. Fields are public with
 * no logic beyond two derived properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace DiskCloner
{
    /// <summary>Один дамп памяти (BSOD) с диска, помеченный кодом ошибки.</summary>
    public sealed class DumpInfo
    {
        public DateTime When;
        public bool Is64;
        public uint Code;
        /// <summary>
        /// Formats Code as eight uppercase hex digits, so Code 0x7E yields "0x0000007E".
        /// </summary>
        public string CodeText { get { return "0x" + Code.ToString("X8"); } }
        public string File = "";
        /// <summary>
        /// Starts as four zeroed entries.
        /// </summary>
        public ulong[] Params = new ulong[4];
        public List<string> Drivers = new List<string>();
    }

    /// <summary>Одна рекомендация по исправлению, с запускаемым действием.</summary>
    public sealed class FixItem
    {
        public string Id = "";
        public string Title = "";
        public string Detail = "";
        public string Reason = "";
        public bool Recommended;
        public bool Automatic = true;
        public bool OfflineOnly;
        /// <summary>Затрагивает только живую (загруженную) систему — в оффлайн-разборе недоступно.</summary>
        public bool OnlineOnly;
        public bool Risky;
    }

    public sealed class BsodTarget
    {
        public string Root = @"C:\";
        public string Label = "";
        public bool Online;
        public uint DiskNumber;
        public string WinDir { get { return Path.Combine(Root, "Windows"); } }
        /// <summary>
        /// Takes the first two characters of Root, so "C:\" gives "C:"; a Root shorter than two
        /// characters makes Substring throw.
        /// </summary>
        public string Drive { get { return Root.Substring(0, 2); } }
    }

    public sealed partial class BsodAnalysis
    {
        public List<DumpInfo> Dumps = new List<DumpInfo>();
        public List<BsodInfo> Codes = new List<BsodInfo>();
        public List<string> Findings = new List<string>();
        public List<FixItem> Fixes = new List<FixItem>();
        public string WindowsVersion = "";
        public string Error = "";
    }
}

/*
 * Reads and reshapes disk partitions through the Windows Storage WMI namespace.
 * PartitionService.GetPartitions builds one PartitionInfo per MSFT_Partition and fills the file
 * system and used/free space from the first associated volume. It then sorts the list by number
 * and appends a synthetic unallocated entry for leftover space. PartitionInfo turns those numbers
 * into French display strings. PartitionResizer queries supported sizes with one retry and
 * resizes, returning error text instead of throwing, and ExtendToMax chains those two calls.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace DiskCloner
{
    public sealed partial class PartitionInfo
    {
        public uint PartitionNumber { get; set; }
        public ulong Offset { get; set; }
        public ulong Size { get; set; }                 // taille totale en octets
        public string GptType { get; set; }             // GUID du type GPT, minuscules
        public byte MbrType { get; set; }
        public ulong UsedBytes { get; set; }
        public ulong FreeBytes { get; set; }
        public string FileSystem { get; set; }          // NTFS, FAT32, exFAT, etc.
        public string DriveLetter { get; set; }         // C, D, ... ou vide
        public string TypeLabel { get; set; }           // type en clair
        public bool IsUnallocated { get; set; }         // espace non alloué résiduel

        /// <summary>
        /// The strings start non-null, so the formatted properties never see null. TypeLabel starts
        /// with the generic label, which GetPartitions replaces.
        /// </summary>
        public PartitionInfo()
        {
            FileSystem = ""; DriveLetter = ""; TypeLabel = "partition"; GptType = "";
        }

        // Libellé complet de la partition
        public string ChoiceLabel
        {
            get
            {
                // Unallocated entries have no number or letter, so only the size is shown.
                if (IsUnallocated) { return "Espace non alloué (" + SizeFormatted + ")"; }
                return "Partition " + PartitionNumber +
                       (string.IsNullOrEmpty(DriveLetter) ? "" : " (" + DriveLetter + ":)") +
                       "  ·  " + TypeLabel + "  ·  " + FileSystemFormatted + "  ·  " + SizeFormatted;
            }
        }
        public string LabelColumn                       // colonne "Label"
        {
            get { return string.IsNullOrEmpty(DriveLetter) ? "*:" : DriveLetter + ":"; }
        }
        // Nom du volume (Win32_Volume.Label), lu à la demande par la lettre ; "" sans lettre ou sans nom.
        public string VolumeLabel
        {
            get
            {
                // Accepts forms such as "E", "E:" or " e: ". Anything that is not exactly one
                // character after trimming, including an empty letter, gives "" without querying
                // WMI.
                string l = (DriveLetter ?? "").Trim().TrimEnd(':');
                if (IsUnallocated || l.Length != 1) return "";
                try
                {
                    // The Label of the first matching Win32_Volume is returned at once. A null
                    // label becomes "", and a ManagementException also yields "".
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Label FROM Win32_Volume WHERE DriveLetter='" + l + ":'"))
                        foreach (ManagementObject v in s.Get())
                            return Convert.ToString(v["Label"]) ?? "";
                }
                catch (ManagementException) { }
                return "";
            }
        }
        /// <summary>
        /// A fixed French culture makes sizes use a decimal comma whatever the machine's culture
        /// is.
        /// </summary>
        static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
        /// <summary>
        /// Uses binary units: below 1024 MiB the value is shown in Mo, otherwise in Go, always with
        /// two decimals. For example, 524 288 bytes prints 0,50 Mo, and 1 610 612 736 bytes is 1536
        /// Mo, so it prints 1,50 Go.
        /// </summary>
        public static string FormatBytes(ulong bytes)
        {
            double mb = bytes / 1024.0 / 1024.0;
            if (mb < 1024) { return mb.ToString("N2", Fr) + " Mo"; }
            return (mb / 1024.0).ToString("N2", Fr) + " Go";
        }
        public string SizeFormatted         { get { return FormatBytes(Size); } }
        public string UsedFormatted         { get { return IsUnallocated ? "" : FormatBytes(UsedBytes); } }
        /// <summary>
        /// For an unallocated entry the whole size counts as free and the used text is blank.
        /// </summary>
        public string FreeFormatted         { get { return IsUnallocated ? FormatBytes(Size) : FormatBytes(FreeBytes); } }
        public string FileSystemFormatted   { get { return string.IsNullOrEmpty(FileSystem) ? "Autre" : FileSystem; } }
    }

    /// <summary>
    /// Ok depends only on Error being empty. Min and Max are filled only on success, but Current
    /// can already be set when an error is recorded, because Size is read before GetSupportedSize
    /// is called.
    /// </summary>
    public sealed class PartitionSizeInfo
    {
        public ulong Current;
        public ulong Min;
        public ulong Max;
        public string Error = "";
        public bool Ok { get { return Error.Length == 0; } }
    }

    public static partial class PartitionResizer
    {
        // Lecture/écriture via le WMI du stockage moderne (disponible des
        // Windows 8/Server 2012) : MSFT_Partition.Resize accepte directement
        // une taille en octets, sans passer par diskpart.
        private const string Namespace = @"root\Microsoft\Windows\Storage";

        /// <summary>
        /// After any failure, including "partition not found", it waits 800 ms, blocking the
        /// calling thread, and queries once more. The second result is returned whatever it is.
        /// </summary>
        public static PartitionSizeInfo GetSupportedSize(uint diskNumber, uint partitionNumber)
        {
            PartitionSizeInfo first = GetSupportedSizeOnce(diskNumber, partitionNumber);
            if (!first.Ok) {
                Thread.Sleep(800);
                first = GetSupportedSizeOnce(diskNumber, partitionNumber);
            }
            return first;
        }
        private static PartitionSizeInfo GetSupportedSizeOnce(uint diskNumber, uint partitionNumber)
        {
            var info = new PartitionSizeInfo();
            try {
                using (var searcher = new ManagementObjectSearcher(Namespace,
                    "SELECT * FROM MSFT_Partition WHERE DiskNumber=" + diskNumber + " AND PartitionNumber=" + partitionNumber))
                using (var results = searcher.Get()) {
                    // Only the first matching partition is read. The return inside the loop means
                    // that leaving the loop shows no partition matched.
                    foreach (ManagementObject part in results) {
                        using (part) {
                            info.Current = Convert.ToUInt64(part["Size"]);
                            using (ManagementBaseObject mp = part.GetMethodParameters("GetSupportedSize"))
                            using (ManagementBaseObject r = part.InvokeMethod("GetSupportedSize", mp, null)) {
                                // A null output object is treated as return code 1, so it takes
                                // the error path.
                                uint ret = r != null ? Convert.ToUInt32(r["ReturnValue"]) : 1;
                                if (ret != 0) { info.Error = "Windows n'a pas pu déterminer les tailles possibles (code " + ret + ")" + ExtendedStatus(r) + "."; return info; }
                                info.Min = Convert.ToUInt64(r["SizeMin"]);
                                info.Max = Convert.ToUInt64(r["SizeMax"]);
                            }
                        }
                        return info;
                    }
                }
                info.Error = "Partition introuvable.";
            } catch (Exception ex) { info.Error = ex.Message; }
            return info;
        }
        /// <summary>
        /// Returns "" on success and French error text otherwise, without throwing. newSize is in
        /// bytes and goes unchanged to MSFT_Partition.Resize.
        /// </summary>
        public static string Resize(uint diskNumber, uint partitionNumber, ulong newSize)
        {
            try {
                using (var searcher = new ManagementObjectSearcher(Namespace,
                    "SELECT * FROM MSFT_Partition WHERE DiskNumber=" + diskNumber + " AND PartitionNumber=" + partitionNumber))
                using (var results = searcher.Get()) {
                    foreach (ManagementObject part in results) {
                        using (part)
                        using (ManagementBaseObject mp = part.GetMethodParameters("Resize")) {
                            mp["Size"] = newSize;
                            using (ManagementBaseObject r = part.InvokeMethod("Resize", mp, null)) {
                                uint ret = r != null ? Convert.ToUInt32(r["ReturnValue"]) : 1;
                                return ret == 0 ? "" : "Windows a refusé le redimensionnement (code " + ret + ")" + ExtendedStatus(r) + ".";
                            }
                        }
                    }
                }
                return "Partition introuvable.";
            } catch (Exception ex) { return ex.Message; }
        }

        // Étend la partition jusqu'à sa taille maximale possible dans l'espace
        // non alloué qui la suit immédiatement.
        public static string ExtendToMax(uint diskNumber, uint partitionNumber, out ulong before, out ulong after)
        {
            // The outputs start at zero so they have a value even when the size query fails.
            before = 0; after = 0;
            PartitionSizeInfo s = GetSupportedSize(diskNumber, partitionNumber);
            if (!s.Ok) { return s.Error; }
            before = s.Current; after = s.Current;
            // A gain of 64 MiB or less counts as already at maximum. For example, with Current at
            // 100 GiB and Max at 100 GiB + 32 MiB, nothing is resized, "" is returned and before
            // equals after.
            if (s.Max <= s.Current + 64UL * 1024 * 1024) { return ""; } // déjà au maximum
            string err = Resize(diskNumber, partitionNumber, s.Max);
            if (err.Length > 0) { return err; }
            // Sizes are read again to report the real new size. If that query fails, Max, the size
            // that was requested, is reported instead.
            PartitionSizeInfo after2 = GetSupportedSize(diskNumber, partitionNumber);
            after = after2.Ok ? after2.Current : s.Max;
            return "";
        }

        /// <summary>
        /// Appends the ExtendedStatus Message, when there is one, as a " : message" suffix. Any
        /// failure while reading it yields "", so building an error text never throws.
        /// </summary>
        private static string ExtendedStatus(ManagementBaseObject outParams)
        {
            try {
                if (outParams == null) { return ""; }
                ManagementBaseObject ext = outParams["ExtendedStatus"] as ManagementBaseObject;
                if (ext == null) { return ""; }
                string msg = ext["Message"] as string;
                return string.IsNullOrEmpty(msg) ? "" : " : " + msg.Trim();
            } catch { return ""; }
        }
    }

    public static class PartitionService
    {
        private const string Namespace = @"root\Microsoft\Windows\Storage";

        // Liste les partitions d'un disque (par numéro de disque WMI) avec
        // leur espace utilisé/libre. Les partitions sans point de montage
        // (EFI, MSR, récupération) sont listées avec FS vide et "used" nul.
        public static List<PartitionInfo> GetPartitions(uint diskNumber, ulong diskSize)
        {
            // diskSize is the whole disk in bytes and is used only to work out the unallocated
            // remainder.
            var list = new List<PartitionInfo>();
            using (var searcher = new ManagementObjectSearcher(Namespace,
                     "SELECT * FROM MSFT_Partition WHERE DiskNumber=" + diskNumber))
            using (var results = searcher.Get()) {
                foreach (ManagementObject part in results) {
                    using (part) {
                        var p = new PartitionInfo();
                        p.PartitionNumber = Convert.ToUInt32(part["PartitionNumber"]);
                        p.DiskNumber = diskNumber;
                        p.Size = Convert.ToUInt64(part["Size"]);
                        // Offset and MbrType are optional: a missing or non-convertible value
                        // leaves the default.
                        try { p.Offset = Convert.ToUInt64(part["Offset"]); } catch { }
                        string letter = (part["DriveLetter"] ?? "").ToString().Trim();
                        // A single NUL character is treated as no letter.
                        if (letter == "\0") { letter = ""; }
                        p.DriveLetter = letter;
                        string gptType = part["GptType"] as string;
                        // A non-empty GptType decides the label. Otherwise the MBR type byte
                        // decides it.
                        if (!string.IsNullOrEmpty(gptType)) {
                            p.GptType = gptType.ToLowerInvariant();
                            p.TypeLabel = MapGptType(gptType);
                        } else {
                            byte mbrType = 0;
                            try { mbrType = Convert.ToByte(part["MbrType"]); } catch { }
                            p.MbrType = mbrType;
                            p.TypeLabel = MapMbrType(mbrType);
                        }
                        // Volume associé pour récupérer le système de fichiers
                        // et la place utilisée/libre.
                        try {
                            // Errors in the volume lookup are swallowed, so the partition is still
                            // listed with an empty file system and zero used and free bytes.
                            string partPath = part.Path.RelativePath;
                            using (var volSearcher = new ManagementObjectSearcher(Namespace,
                                     "ASSOCIATORS OF {" + partPath + "} WHERE AssocClass=MSFT_PartitionToVolume"))
                            using (var volumes = volSearcher.Get()) {
                                foreach (ManagementObject vol in volumes) {
                                    using (vol) {
                                        p.FileSystem = vol["FileSystem"] as string ?? "";
                                        ulong volSize = Convert.ToUInt64(vol["Size"]);
                                        ulong remaining = Convert.ToUInt64(vol["SizeRemaining"]);
                                        p.FreeBytes = remaining;
                                        // Used space is the volume size minus the remaining space,
                                        // set to zero when the remaining space is not smaller.
                                        // Only the first volume is read.
                                        p.UsedBytes = volSize > remaining ? volSize - remaining : 0;
                                    }
                                    break;
                                }
                            }
                        } catch { }
                        list.Add(p);
                    }
                }
            }
            // Sorting by partition number makes the order independent of WMI enumeration, and the
            // unallocated entry added next always comes last.
            list = list.OrderBy(p => p.PartitionNumber).ToList();
            // Espace non alloué résiduel (> 8 Mo pour éviter le bruit d'arrondi)
            ulong sum = 0;
            foreach (var x in list) { sum += x.Size; }
            if (diskSize > sum) {
                // The gap is the disk size minus the sum of partition sizes, wherever the free
                // space lies. For example, a 500 GiB disk holding 499.99 GiB of partitions leaves
                // about 10 MiB. That is above 8 MiB, so a "Non alloué" entry is added. A gap of 8
                // MiB or less is ignored.
                ulong gap = diskSize - sum;
                if (gap > 8L * 1024 * 1024) {
                    var u = new PartitionInfo();
                    u.Size = gap; u.TypeLabel = "Non alloué"; u.IsUnallocated = true;
                    list.Add(u);
                }
            }
            return list;
        }

        // Traduction schématique des types GPT courants
        private static string MapGptType(string guid)
        {
            // The match is on the lower-cased GUID, braces included. Unknown or empty types get
            // the generic label.
            if (string.IsNullOrEmpty(guid)) { return "partition"; }
            switch (guid.ToLowerInvariant()) {
                case "{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}": return "partition système EFI";
                case "{e3c9e316-0b5c-4db8-817d-f92df00215ae}": return "partition réservée";
                case "{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}": return "partition de données";
                case "{de94bba4-06d1-4d40-a16a-bfd50179d6ac}": return "partition de récupération";
                default: return "partition";
            }
        }
        private static string MapMbrType(byte mbrType)
        {
            switch (mbrType) {
                case 0x07: return "partition primaire";
                case 0x27: return "partition de récupération";
                case 0x05: case 0x0F: return "partition étendue";
                // Unlisted non-zero MBR types are labelled primary, and only 0 keeps the generic
                // label.
                default: return mbrType == 0 ? "partition" : "partition primaire";
            }
        }
    }
}

/*
 * Reads disk facts for diagnosis without writing to any disk. ListDisks builds one DiagFacts per
 * MSFT_Disk from the Storage WMI namespace, and Collect walks six announced steps over that list:
 * it attaches Win32_PnPEntity problem devices, partition counts and reported health, then takes a
 * read-only sampling of the target disk. FillDriveInfo must run before the PnP matching, because
 * it fills the static _pnpIds map that BelongsTo consults, and that shared map is rebuilt on each
 * Collect. SameDisk re-lists the disks to confirm a number still points at the same hardware, and
 * Quick gives a lighter summary from partitions and health alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DiskCloner.Recovery;
using Microsoft.Win32;

namespace DiskCloner.Diag
{
    /// <summary>
    /// Recueil humble, en lecture seule : WMI, geometrie (PhysicalDiskSource),
    /// partitions (PartitionService), sante (DiskHealth). Aucun appel
    /// d'ecriture.
    /// </summary>
    public static class DiagCollector
    {
        const string StorageNs = @"root\Microsoft\Windows\Storage";

        /// <summary>
        /// Indexed by step number through the m(0)..m(5) calls in Collect, so adding a step means
        /// changing this array, StepCount and those calls together.
        /// </summary>
        public static readonly string[] StepNames = {
            "Inventaire des disques",
            "Périphériques en erreur",
            "Partitions et systèmes de fichiers",
            "Santé annoncée",
            "Lecture de contrôle",
            "Interprétation"
        };

        /// <summary>
        /// Not derived from StepNames, so the two must be kept equal by hand.
        /// </summary>
        public const int StepCount = 6;

        /// <summary>
        /// Inventaire de tous les disques physiques (utilisé pour le
        /// recueil et pour la revérification avant tout calcul).
        /// </summary>
        public static List<DiagFacts> ListDisks()
        {
            List<DiagFacts> list = new List<DiagFacts>();
            // Each MSFT_Disk instance becomes one DiagFacts. Properties that may be absent get 0,
            // empty or false instead of failing, and Number is converted without a null check,
            // where Convert gives 0 for null.
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                StorageNs, "SELECT * FROM MSFT_Disk"))
            using (ManagementObjectCollection col = s.Get())
            {
                foreach (ManagementBaseObject bo in col)
                {
                    using (ManagementObject mo = (ManagementObject)bo)
                    {
                        DiagFacts d = new DiagFacts();
                        d.Number = Convert.ToUInt32(mo["Number"]);
                        // Trimmed, with null turned into empty, so SameDisk can treat an empty
                        // serial as unknown and compare the rest without padding differences.
                        d.Model = ((mo["FriendlyName"] as string) ?? "").Trim();
                        d.Serial = ((mo["SerialNumber"] as string) ?? "").Trim();
                        d.Size = mo["Size"] != null ? Convert.ToUInt64(mo["Size"]) : 0UL;
                        d.BusType = mo["BusType"] != null ? Convert.ToUInt16(mo["BusType"]) : (ushort)0;
                        d.PartitionStyle = mo["PartitionStyle"] != null
                            ? Convert.ToUInt16(mo["PartitionStyle"]) : (ushort)0;
                        d.IsSystem = Truth(mo["IsSystem"]);
                        d.IsBoot = Truth(mo["IsBoot"]);
                        d.IsOffline = Truth(mo["IsOffline"]);
                        d.IsReadOnly = Truth(mo["IsReadOnly"]);
                        // Each optional numeric field is parsed in its own try, so a value of an
                        // unexpected type leaves only that field at its default instead of
                        // dropping the whole disk.
                        if (mo["OfflineReason"] != null)
                            try { d.OfflineReason = Convert.ToInt32(mo["OfflineReason"]); }
                            catch (FormatException) { } catch (InvalidCastException) { }
                        if (mo["HealthStatus"] != null)
                            try { d.HealthStatus = Convert.ToUInt16(mo["HealthStatus"]); }
                            catch (FormatException) { } catch (InvalidCastException) { }
                        if (mo["LogicalSectorSize"] != null)
                            try { d.LogicalSector = Convert.ToUInt32(mo["LogicalSectorSize"]); }
                            catch (FormatException) { } catch (InvalidCastException) { }
                        // A missing, unparsable or zero LogicalSectorSize is treated as 512 bytes.
                        if (d.LogicalSector == 0) d.LogicalSector = 512;
                        // The signature depends on PartitionStyle. Style 1 gives the 32-bit
                        // Signature as eight lowercase hex digits (305419896 becomes 12345678),
                        // and style 2 gives the trimmed, lowercased Guid string. Any other style
                        // leaves Signature untouched.
                        if (d.PartitionStyle == 1 && mo["Signature"] != null)
                            try { d.Signature = Convert.ToUInt32(mo["Signature"])
                                .ToString("x8", CultureInfo.InvariantCulture); }
                            catch (FormatException) { } catch (InvalidCastException) { }
                        else if (d.PartitionStyle == 2)
                            d.Signature = ((mo["Guid"] as string) ?? "").Trim().ToLowerInvariant();
                        list.Add(d);
                    }
                }
            }
            // Sorted by Number, so callers get the same order whatever order WMI enumerates in.
            return list.OrderBy(x => x.Number).ToList();
        }

        /// <summary>
        /// Null counts as false; a non-null value that Convert cannot turn into a bool throws.
        /// </summary>
        static bool Truth(object o) { return o != null && Convert.ToBoolean(o); }

        /// <summary>
        /// Result of Collect. Target is the same object as the entry of All with the requested
        /// Number, so facts written to Target are also visible through All.
        /// </summary>
        public sealed class Collected
        {
            public DiagFacts Target;
            public List<DiagFacts> All = new List<DiagFacts>();
            public List<DiagPnp> Orphans = new List<DiagPnp>();    // orphelins : rattaches a aucun disque
        }

        /// <summary>
        /// Recueille tous les faits techniques. Chaque etape est annoncee via
        /// <paramref name="step"/> ; aucune ne fait d'ecriture.
        /// </summary>
        public static Collected Collect(uint target, Action<int, string> step,
            Action<int, int> sub, CancellationToken cancel)
        {
            Collected r = new Collected();
            // Announces step i with its name. A null step callback only silences the
            // announcements; the work still runs.
            Action<int> m = delegate(int i) { if (step != null) step(i, StepNames[i]); };

            m(0);
            r.All = ListDisks();
            // Matched by Number only. When that disk has vanished, the whole collection stops with
            // an exception instead of returning a partial result.
            r.Target = r.All.FirstOrDefault(x => x.Number == target);
            if (r.Target == null)
                throw new InvalidOperationException("Le disque " + target + " n'est plus détecté par Windows.");
            DiagFacts d = r.Target;
            // Must come before step 1, because it fills _pnpIds, and without that map BelongsTo
            // matches nothing.
            FillDriveInfo(r.All);
            // On cancellation, what was gathered so far is returned: Target and All are set, and
            // later fields keep their defaults.
            if (cancel.IsCancellationRequested) return r;

            m(1);
            List<DiagPnp> pnp = ReadPnpProblems();
            HashSet<string> used = new HashSet<string>();
            // Every problem device is tested against every disk, so one device can attach to
            // several disks. The used set records any device that matched at least once, so it is
            // not also listed as an orphan.
            foreach (DiagFacts a in r.All)
                foreach (DiagPnp p in pnp)
                    if (BelongsTo(p, a)) { a.PnpProblems.Add(p); used.Add(p.InstanceId); }
            // Unmatched devices are kept only when their id, class or name looks storage-related;
            // other failing devices are dropped.
            foreach (DiagPnp p in pnp)
                if (!used.Contains(p.InstanceId) && LooksLikeStorage(p)) r.Orphans.Add(p);
            if (cancel.IsCancellationRequested) return r;

            m(2);
            // Disks reporting size 0 are not queried. PartitionsKnown is cleared first and set
            // only after FillPartitions completes, so a caught WMI or service error leaves it
            // false.
            if (d.Size > 0)
            {
                d.PartitionsKnown = false;
                try { FillPartitions(d); d.PartitionsKnown = true; }
                catch (ManagementException) { }
                catch (InvalidOperationException) { }
            }
            if (cancel.IsCancellationRequested) return r;

            m(3);
            try
            {
                DiskHealthInfo h = DiskHealth.Read(d.Number, d.BusType);
                // Maps the reported level to 3 for critical, 2 for warning, 1 for good and 0 for
                // anything else, the same scale Quick uses.
                d.SmartLevel = h.Level == HealthLevel.Critical ? 3 : h.Level == HealthLevel.Warning ? 2
                    : h.Level == HealthLevel.Good ? 1 : 0;
                d.SmartWarnings = h.Warnings;
                d.WearPercentUsed = h.WearPercentUsed;
                string mt = h.MediaType ?? "";
                // Only an HDD or SSD prefix is kept; any other or missing media type becomes
                // empty.
                d.MediaType = mt.StartsWith("HDD", StringComparison.Ordinal) ? "HDD"
                    : mt.StartsWith("SSD", StringComparison.Ordinal) ? "SSD" : "";
            }
            catch (ManagementException) { }
            catch (InvalidOperationException) { }
            if (cancel.IsCancellationRequested) return r;

            m(4);
            // Probe is the only step that opens the disk. It checks cancellation itself between
            // samples, so m(5) is still announced when sampling stopped early.
            Probe(d, sub, cancel);
            m(5);
            return r;
        }

        /// <summary>
        /// Controle anti-fausse-comparaison : le numero de disque peut
        /// changer apres reconnexion/debranchement. On compare taille,
        /// signature, modele et numero de serie avant tout calcul.
        /// </summary>
        public static bool SameDisk(DiagFacts expected, out string why)
        {
            // Number alone is not trusted: the disk list is re-read, and the entry with the same
            // Number must still match in size and, exactly, in model.
            why = "";
            List<DiagFacts> now = ListDisks();
            DiagFacts d = now.FirstOrDefault(x => x.Number == expected.Number);
            if (d == null) { why = "le disque " + expected.Number + " n'est plus détecté"; return false; }
            if (d.Size != expected.Size || !string.Equals(d.Model, expected.Model, StringComparison.Ordinal))
            { why = "le disque " + expected.Number + " n'est plus le même (taille ou modèle différent)"; return false; }
            // Serial and signature are compared only when both sides have one, ignoring case, so a
            // disk that reports none is not rejected on that ground.
            if (expected.Serial.Length > 0 && d.Serial.Length > 0
                && !string.Equals(expected.Serial, d.Serial, StringComparison.OrdinalIgnoreCase))
            { why = "le disque " + expected.Number + " n'est plus le même (autre numéro de série)"; return false; }
            if (expected.Signature.Length > 0 && d.Signature.Length > 0
                && !string.Equals(expected.Signature, d.Signature, StringComparison.OrdinalIgnoreCase))
            { why = "le disque " + expected.Number + " n'est plus le même (autre signature)"; return false; }
            // Checked last, on the freshly read entry, so a disk that became protected since
            // collection is refused even when every identifier matches.
            if (d.IsProtected)
            { why = "le disque " + expected.Number + " est maintenant le disque du système"; return false; }
            return true;
        }

        /// <summary>
        /// Apercu rapide d'un disque : nombre de partitions, espace utilise
        /// des systemes de fichiers reconnus et niveau de sante annonce.
        /// </summary>
        public static DiagQuick Quick(uint number, ulong size, ushort busType)
        {
            DiagQuick q = new DiagQuick();
            // A size of 0 returns an empty DiagQuick without querying partitions or health.
            if (size == 0) return q;
            try
            {
                List<PartitionInfo> parts = PartitionService.GetPartitions(number, size);
                int count = 0;
                int withFs = 0;
                ulong used = 0;
                // Unallocated gaps are skipped, and Used sums only partitions with a file system.
                // For example, three partitions of which two have file systems using 10 and 30 GB
                // give Parts 3 and Used 40 GB.
                foreach (PartitionInfo p in parts)
                {
                    if (p.IsUnallocated) continue;
                    count++;
                    if (p.FileSystem.Length > 0) { withFs++; used += p.UsedBytes; }
                }
                // Set only after enumeration succeeds, so a caught exception leaves PartKnown
                // false while health is still tried separately.
                q.PartKnown = true;
                q.Parts = count;
                // UsedKnown stays false when no partition has a file system, which keeps unknown
                // usage apart from zero usage.
                if (withFs > 0) { q.UsedKnown = true; q.Used = used; }
            }
            catch (ManagementException) { }
            catch (InvalidOperationException) { }
            try
            {
                DiskHealthInfo h = DiskHealth.Read(number, busType);
                q.HealthLevel = h.Level == HealthLevel.Critical ? 3 : h.Level == HealthLevel.Warning ? 2
                    : h.Level == HealthLevel.Good ? 1 : 0;
            }
            catch (ManagementException) { }
            catch (InvalidOperationException) { }
            return q;
        }

        /// <summary>
        /// Compte les partitions et les partitions brutes (sans systeme de
        /// fichiers, d'au moins 64 Mo), hors EFI, Microsoft Reserved et
        /// recuperation.
        /// </summary>
        static void FillPartitions(DiagFacts d)
        {
            List<PartitionInfo> parts = PartitionService.GetPartitions(d.Number, d.Size);
            int count = 0;
            int raw = 0;
            foreach (PartitionInfo p in parts)
            {
                if (p.IsUnallocated) continue;
                count++;
                // GptType may be null, and it is lowercased so the fixed lowercase fragments below
                // match whatever case the service returns.
                string g = (p.GptType ?? "").ToLowerInvariant();
                // A partition whose GPT type contains one of these fragments, or whose MBR type is
                // one of these two values, is counted but never as raw.
                bool reserved = g.Contains("c12a7328") || g.Contains("e3c9e316")
                    || g.Contains("de94bba4")
                    || p.MbrType == 0x27 || p.MbrType == 0xEF;
                // Raw means not excluded above, with no file system and at least 67108864 bytes
                // (64 × 1024 × 1024). A 32 MB unformatted partition is counted in PartitionCount
                // but not in RawPartitionCount.
                if (!reserved && p.FileSystem.Length == 0 && p.Size >= 67108864UL) raw++;
            }
            d.PartitionCount = count;
            d.RawPartitionCount = raw;
        }

        /// <summary>
        /// Lecture de controle, jamais d'ecriture : secteur 0 puis quelques
        /// zones reparties jusqu'a la fin du disque. Arret apres deux echecs
        /// lents ou au-dela de 120 s au total.
        /// </summary>
        static void Probe(DiagFacts d, Action<int, int> sub, CancellationToken cancel)
        {
            // Set before any check, so a zero-size disk or an open failure still records that the
            // probe was tried.
            d.ProbeAttempted = true;
            if (d.Size == 0) return;
            PhysicalDiskSource src = null;
            // Open failures of the listed kinds become ProbeError and end the probe; any other
            // exception propagates out of Collect.
            try { src = new PhysicalDiskSource((int)d.Number); }
            catch (Exception ex)
            {
                if (ex is System.ComponentModel.Win32Exception || ex is IOException
                    || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
                { d.ProbeError = ex.Message; return; }
                throw;
            }
            using (src)
            {
                // Reads use sectors of at least 512 bytes and blocks of at least 4096 bytes, so
                // with 4096-byte sectors a block is one sector.
                int sector = Math.Max(512, src.SectorSize);
                int block = Math.Max(sector, 4096);
                long len = src.Length;
                if (len <= 0) { d.ProbeError = "taille du disque illisible"; return; }

                // Eight sample positions from the start to the last block. A 1,000,000,000-byte
                // disk gives 0, 10,000,000, 100,000,000, 250,000,000, 500,000,000, 750,000,000,
                // 990,000,000 and 999,995,904 before sector alignment.
                long[] offsets = {
                    0L,
                    len / 100,
                    len / 10,
                    len / 4,
                    len / 2,
                    len * 3 / 4,
                    len * 99 / 100,
                    len - block
                };
                // Large enough for one block or for two sectors, whichever is bigger, so the first
                // sample can read sectors 0 and 1 together.
                byte[] buf = new byte[Math.Max(block, 2 * sector)];
                Stopwatch total = Stopwatch.StartNew();
                int seriousFail = 0;
                for (int i = 0; i < offsets.Length; i++)
                {
                    if (cancel.IsCancellationRequested) return;
                    // Offsets are rounded down to a sector multiple, so 10,000,000 with 512-byte
                    // sectors becomes 9,999,872. A position whose block would run past the end is
                    // pulled back to the last whole block.
                    long off = Math.Max(0L, offsets[i] / sector * sector);
                    if (off + block > len) off = Math.Max(0L, (len - block) / sector * sector);
                    DiagSample s = new DiagSample { Offset = off };
                    Stopwatch sw = Stopwatch.StartNew();
                    // The first sample reads two sectors (1024 bytes with 512-byte sectors), or
                    // less on a smaller disk but never less than one sector; later samples read
                    // one block.
                    int toRead = i == 0 ? Math.Min(buf.Length, (int)Math.Min(len, 2L * sector)) : block;
                    if (toRead < sector) toRead = sector;
                    string err;
                    // Read failures of the listed kinds become a failed sample carrying the
                    // message; other exceptions propagate.
                    try { s.Ok = src.TryReadBlock(off, buf, 0, toRead, out err); }
                    catch (Exception ex)
                    {
                        if (!(ex is IOException) && !(ex is UnauthorizedAccessException)
                            && !(ex is ArgumentException) && !(ex is InvalidOperationException)
                            && !(ex is System.ComponentModel.Win32Exception)) throw;
                        s.Ok = false; err = ex.Message;
                    }
                    sw.Stop();
                    s.Ms = sw.Elapsed.TotalMilliseconds;
                    s.Error = err ?? "";
                    d.Samples.Add(s);
                    // Sector 0 is copied out of the shared buffer, and sector 1 only when two full
                    // sectors were read, because later samples overwrite buf.
                    if (i == 0 && s.Ok)
                    {
                        d.Sector0 = new byte[sector];
                        Array.Copy(buf, d.Sector0, sector);
                        if (toRead >= 2 * sector)
                        {
                            d.Sector1 = new byte[sector];
                            Array.Copy(buf, sector, d.Sector1, 0, sector);
                        }
                    }
                    // Progress is reported as samples done against a total of eight, even when the
                    // loop later stops early.
                    if (sub != null) sub(i + 1, offsets.Length);
                    // Only failures slower than 15 s count as serious. Two of them, or more than
                    // 120 s elapsed in total, end sampling with the remaining positions
                    // unrecorded.
                    if (!s.Ok && s.Ms > 15000) seriousFail++;
                    if (seriousFail >= 2) break;
                    if (total.Elapsed.TotalSeconds > 120) break;
                }
            }
        }

        /// <summary>
        /// PNPDeviceID de Win32_DiskDrive, par numero de disque.
        /// </summary>
        static readonly Dictionary<uint, string> _pnpIds = new Dictionary<uint, string>();

        /// <summary>
        /// Matches the Win32_DiskDrive Index against the MSFT_Disk Number to add DriveSize and
        /// record the PNPDeviceID. Clearing first drops ids left from an earlier Collect, and a WMI
        /// error leaves the map empty, so no PnP problem attaches to any disk.
        /// </summary>
        static void FillDriveInfo(List<DiagFacts> all)
        {
            _pnpIds.Clear();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Index, Size, PNPDeviceID FROM Win32_DiskDrive"))
                using (ManagementObjectCollection col = s.Get())
                {
                    foreach (ManagementBaseObject bo in col)
                    {
                        using (ManagementObject mo = (ManagementObject)bo)
                        {
                            uint idx = Convert.ToUInt32(mo["Index"]);
                            foreach (DiagFacts a in all)
                                if (a.Number == idx)
                                {
                                    if (mo["Size"] != null) a.DriveSize = Convert.ToUInt64(mo["Size"]);
                                    _pnpIds[idx] = (mo["PNPDeviceID"] as string) ?? "";
                                }
                        }
                    }
                }
            }
            catch (ManagementException) { }
        }

        /// <summary>
        /// Only devices with a nonzero ConfigManagerErrorCode are queried, and entries without an
        /// instance id are dropped, so every returned InstanceId is non-empty. A WMI error yields
        /// an empty list.
        /// </summary>
        static List<DiagPnp> ReadPnpProblems()
        {
            List<DiagPnp> list = new List<DiagPnp>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT Name, PNPClass, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
                using (ManagementObjectCollection col = s.Get())
                {
                    foreach (ManagementBaseObject bo in col)
                    {
                        using (ManagementObject mo = (ManagementObject)bo)
                        {
                            DiagPnp p = new DiagPnp();
                            p.Name = (mo["Name"] as string) ?? "";
                            p.DeviceClass = (mo["PNPClass"] as string) ?? "";
                            p.InstanceId = (mo["PNPDeviceID"] as string) ?? "";
                            p.ErrorCode = Convert.ToInt32(mo["ConfigManagerErrorCode"]);
                            if (p.InstanceId.Length > 0) list.Add(p);
                        }
                    }
                }
            }
            catch (ManagementException) { }
            return list;
        }

        /// <summary>
        /// A device belongs to a disk when its id equals the disk's PNPDeviceID. It also belongs
        /// when its id has a storage-style prefix and contains the key, which is the last backslash
        /// segment of the disk id cut before its first '&amp;', provided that key has at least six
        /// characters. For example, a disk id ending in \ABC123456&amp;0 gives the key ABC123456.
        /// </summary>
        static bool BelongsTo(DiagPnp p, DiagFacts f)
        {
            string dev;
            if (!_pnpIds.TryGetValue(f.Number, out dev) || dev.Length == 0) return false;
            if (string.Equals(p.InstanceId, dev, StringComparison.OrdinalIgnoreCase)) return true;
            int slash = dev.LastIndexOf('\\');
            // An id with no backslash, or one ending in a backslash, gives no key.
            if (slash < 0 || slash >= dev.Length - 1) return false;
            string key = dev.Substring(slash + 1);
            int amp = key.IndexOf('&');
            if (amp > 0) key = key.Substring(0, amp);
            // Short keys are rejected so they cannot match unrelated ids by accident.
            if (key.Length < 6) return false;
            return p.InstanceId.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
                   && IsStorageish(p);
        }

        /// <summary>
        /// Case-insensitive prefix test on the instance id. SD needs the backslash, so other ids
        /// that merely start with SD do not match.
        /// </summary>
        static bool IsStorageish(DiagPnp p)
        {
            string id = p.InstanceId.ToUpperInvariant();
            return id.StartsWith("USB", StringComparison.Ordinal)
                   || id.StartsWith("SCSI", StringComparison.Ordinal)
                   || id.StartsWith("STORAGE", StringComparison.Ordinal)
                   || id.StartsWith("IDE", StringComparison.Ordinal)
                   || id.StartsWith("NVME", StringComparison.Ordinal)
                   || id.StartsWith("SD\\", StringComparison.Ordinal);
        }

        // Orphelin : pas de cle DiskDrive reconnaissable, mais plausiblement
        // lie au stockage.
        static bool LooksLikeStorage(DiagPnp p)
        {
            // USBSTOR and SCSI\DISK ids and the DiskDrive class qualify outright. A generic USB\
            // id qualifies only when its name contains one of the English or French fragments,
            // matched after uppercasing.
            string id = p.InstanceId.ToUpperInvariant();
            string nm = p.Name.ToUpperInvariant();
            string cl = p.DeviceClass.ToUpperInvariant();
            if (id.StartsWith("USBSTOR", StringComparison.Ordinal) || cl == "DISKDRIVE"
                || id.StartsWith(@"SCSI\DISK", StringComparison.Ordinal)) return true;
            return id.StartsWith(@"USB\", StringComparison.Ordinal)
                   && (nm.Contains("MASS STORAGE") || nm.Contains("STOCKAGE DE MASSE")
                       || nm.Contains("UNKNOWN") || nm.Contains("INCONNU")
                       || nm.Contains("DESCRIPTOR") || nm.Contains("DESCRIPTEUR"));
        }
    }
}

using System;
using System.Collections.Generic;

namespace DiskCloner.Tri
{
    /// <summary>
    /// Un peripherique tel que remonte par l'enumeration PCI/USB du noyau.
    /// On n'en garde que ce qui interesse le triage : l'identifiant,
    /// le nom et le type, les VID/PID USB, et le service qui le pilote.
    /// </summary>
    public sealed class TriDevice
    {
        public string InstanceId = "";
        public string Name = "";
        public string DeviceClass = ""; // DiskDrive, HIDClass, USB...
        public string Service = "";     // UASPStor, USBSTOR, storahci, nvme...
        public string Vid = "";
        public string Pid = "";
        public int ErrorCode;           // 0 = fonctionne
        /// <summary>
        /// Only the USB device node itself counts. Its USBSTOR child does not start with this
        /// prefix.
        /// </summary>
        public bool IsUsbDevice
        {
            get { return InstanceId.StartsWith("USB\\VID_", StringComparison.OrdinalIgnoreCase); }
        }
        public bool IsInputOrHub
        {
            // A null Name or DeviceClass is treated as empty here, but InstanceId must not be
            // null. The name checks match substrings, so a name that merely contains "hid" or
            // "hub" also counts.
            get
            {
                string n = (Name ?? "").ToLowerInvariant();
                string cls = (DeviceClass ?? "").ToLowerInvariant();
                string id = InstanceId.ToUpperInvariant();
                if (cls == "hidclass" || cls == "keyboard" || cls == "mouse" ||
                    cls == "bluetooth" || cls == "camera" || cls == "image" || cls == "net") return true;
                if (id.Contains("&MI_")) return true; // sous-interface d'un composite (clavier, capteur...)
                return n.Contains("hub") || n.Contains("concentrateur") || n.Contains("clavier") ||
                       n.Contains("keyboard") || n.Contains("souris") || n.Contains("mouse") || n.Contains("hid");
            }
        }
        public bool IsStorageChild
        {
            get
            {
                // DeviceClass must not be null here, unlike in IsInputOrHub.
                string id = InstanceId.ToUpperInvariant();
                return id.StartsWith("USBSTOR\\", StringComparison.Ordinal) ||
                       id.StartsWith("SCSI\\DISK", StringComparison.Ordinal) ||
                       DeviceClass.Equals("DiskDrive", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Pont SATA-USB connu, avec la verite a dire sur ce qu'il fait.
    /// </summary>
    public sealed class BridgeInfo
    {
        public string Vendor = "";
        public string Chip = "";
        public string Kind = ""; // "SATA", "NVMe", "NVMe ou SATA"
        public string Note = "";
    }

    public static class UsbIds
    {
        public static bool Parse(string instanceId, out string vid, out string pid)
        {
            vid = ""; pid = "";
            if (string.IsNullOrEmpty(instanceId)) return false;
            // The results come out upper-case, matching the case labels in Vendor and Lookup.
            string id = instanceId.ToUpperInvariant();
            int v = id.IndexOf("VID_", StringComparison.Ordinal);
            int p = id.IndexOf("PID_", StringComparison.Ordinal);
            // Each marker must be followed by four characters. For example,
            // "USB\VID_152D&PID_0578\..." gives 152D and 0578. Only the first occurrence of each
            // marker is used.
            if (v < 0 || p < 0 || v + 8 > id.Length || p + 8 > id.Length) return false;
            vid = id.Substring(v + 4, 4);
            pid = id.Substring(p + 4, 4);
            foreach (char c in (vid + pid))
            {
                if (!Uri.IsHexDigit(c))
                {
                    // On failure both outputs go back to empty, so callers never see half a
                    // result.
                    vid = ""; pid = "";
                    return false;
                }
            }
            return true;
        }

        public static string Vendor(string vid)
        {
            switch ((vid ?? "").ToUpperInvariant())
            {
                case "152D": return "JMicron";
                case "174C": return "ASMedia";
                case "0BDA": return "Realtek";
                case "067B": return "Prolific";
                case "1058": return "Western Digital";
                case "0BC2": return "Seagate";
                case "04E8": return "Samsung";
                default: return "";
            }
        }

        public static BridgeInfo Lookup(string vid, string pid)
        {
            string k = ((vid ?? "") + ":" + (pid ?? "")).ToUpperInvariant();
            // Lookup never returns null. An unknown pair keeps Chip empty, which Compatibility
            // treats as "nothing to say".
            BridgeInfo b = new BridgeInfo { Vendor = Vendor(vid) };
            switch (k)
            {
                case "152D:0578": b.Chip = "JMS578"; b.Kind = "SATA"; break;
                case "174C:55AA": b.Chip = "ASM1153E"; b.Kind = "SATA"; break;
                case "152D:0583": b.Chip = "JMS583"; b.Kind = "NVMe"; break;
                case "174C:2362": b.Chip = "ASM2362"; b.Kind = "NVMe"; break;
                case "0BDA:9210": b.Chip = "RTL9210"; b.Kind = "NVMe ou SATA"; b.Note = "Selon la version de la puce et l'encoche du boîtier."; break;

            }
            return b;
        }

        public static string Compatibility(BridgeInfo b)
        {
            if (b == null || b.Chip.Length == 0) return "";
            // Kind is compared exactly against the strings set in Lookup. Any other value uses the
            // generic sentence with Note.
            if (b.Kind == "SATA")
                return "Adaptateur " + b.Chip + " (" + b.Vendor + ") : SATA seulement. Un SSD NVMe M.2 ne sera JAMAIS détecté dedans, même s'il est en parfait état. Vérifiez le type du SSD (encoche).";
            if (b.Kind == "NVMe")
                return "Adaptateur " + b.Chip + " (" + b.Vendor + ") : NVMe seulement. Un SSD M.2 de type SATA ne sera pas détecté dedans. Il tire aussi beaucoup de courant : essayez un boîtier ou un hub alimenté.";
            return "Adaptateur " + b.Chip + " (" + b.Vendor + ") : " + b.Kind + ". " + b.Note;
        }
    }

    /// <summary>
    /// Difference entre deux enumerations de peripheriques.
    /// </summary>
    public static class TriDiff
    {
        public static List<TriDevice> New(IList<TriDevice> before, IList<TriDevice> now)
        {
            // InstanceId is compared without regard to case. A null list is treated as empty.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (before != null)
                foreach (TriDevice d in before) seen.Add(d.InstanceId);
            List<TriDevice> fresh = new List<TriDevice>();
            // Keeps the order of now, and keeps duplicates if now holds the same id twice.
            if (now != null)
                foreach (TriDevice d in now)
                    if (!seen.Contains(d.InstanceId)) fresh.Add(d);
            return fresh;
        }

        /// <summary>
        /// Ce qui n'y est plus.
        /// </summary>
        public static List<TriDevice> Gone(IList<TriDevice> before, IList<TriDevice> now)
        {
            // With the arguments swapped, this returns the devices from before that are absent
            // from now.
            return New(now, before);
        }
    }

    /// <summary>
    /// Apparition du disque, mesuree.
    /// </summary>
    public sealed class TriArrival
    {
        public int WaitedSeconds;
        public bool DiskAppeared;
        public ulong DiskSize;
        public bool DiskOffline;
        public bool ProbeAttempted;   // des secteurs ont-ils ete lus ?
        public bool ProbeOk;          // tous les secteurs lus, zero erreur
        public bool ProbeOpenFailed;  // impossible meme d'ouvrir le disque
        public int ProbeTotal;        // secteurs lus
        public int ProbeBad;          // secteurs en erreur
        public bool LettersKnown;     // le systeme a-t-il essaye de l'exposer ?
        public bool SeenThenLost;     // disque present, puis plus la
        public bool PartitionsKnown;  // a-t-on pu lire la table des partitions ?
        public int Partitions;
        public bool AnyLetter;
        public bool HasUnreadableFs;  // une partition visible mais sans systeme exploitable
        public List<TriDevice> NewDevices = new List<TriDevice>();
        public string DiskName = "";
        public string ProbeNote = "";
    }

    /// <summary>
    /// Un niveau de la chaine de detection.
    /// </summary>
    public sealed class TriLevel
    {
        public int N;
        public string Title = "";
        public string Detail = "";
        public TriState State = TriState.Wait;
    }

    /// <summary>
    /// Conclusion du triage : ce qu'il y a a faire, dans l'ordre.
    /// </summary>
    public sealed class TriVerdict
    {
        public int BreakLevel;
        public BridgeInfo Bridge;
        public List<TriLevel> Levels = new List<TriLevel>();

        public string Category = "";
        public string Title = "";
        public string Detail = "";
        public string Level = "info";
        public List<string> Tips = new List<string>();
        public List<string> Actions = new List<string>();
        public string Adapter = "";   // nom de l'adaptateur detecte (ou "")
    }
}

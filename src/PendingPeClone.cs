/*
 * Stores a pending disk clone as a text cookie and reads it back in a later session. FromDisks
 * captures both disks' numbers, serials, names and sizes, and Encode packs them into a
 * marker-prefixed token. LoadFromStartOptions reads the registry value SystemStartOptions and
 * hands it to Decode. FindDisk then maps each recorded disk onto the disks present now, by size
 * plus serial or name. Decode and LoadFromStartOptions return null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace DiskCloner {
    /// <summary>Disk clone waiting for PE: encoded into SystemStartOptions and read back when the
    /// session starts.</summary>
    public sealed class PendingPeClone {
        public const string Marker = "ESPE:";
        public string SrcSerial = "", SrcName = "", DstSerial = "", DstName = "", EntryGuid = "";
        public uint SourceDisk, DestDisk;
        public ulong SrcSize, DstSize;
        public bool SmartClone;

        /// <summary>
        /// Null serials become empty strings and both serials are trimmed, matching how FindDisk
        /// compares them; EntryGuid stays empty.
        /// </summary>
        public static PendingPeClone FromDisks(DiskInfo src, DiskInfo dst, bool smart) {
            return new PendingPeClone {
                SourceDisk = src.Number, DestDisk = dst.Number,
                SrcSerial = (src.SerialNumber ?? "").Trim(), SrcName = src.DisplayName, SrcSize = src.Size,
                DstSerial = (dst.SerialNumber ?? "").Trim(), DstName = dst.DisplayName, DstSize = dst.Size,
                SmartClone = smart};
        }

        /// <summary>
        /// Each field becomes a key=value line after the version line v=1. Text fields are
        /// base64-encoded so a newline or '=' inside a name cannot break the line format. The whole
        /// payload is encoded again, so the token holds only letters, digits, '-' and '_', the
        /// characters Decode's pattern accepts.
        /// </summary>
        public string Encode() {
            string p = "v=1\nsn=" + SourceDisk + "\ndn=" + DestDisk
                     + "\nss=" + B64(SrcSerial) + "\nsm=" + B64(SrcName) + "\nsz=" + SrcSize
                     + "\nds=" + B64(DstSerial) + "\ndm=" + B64(DstName) + "\ndz=" + DstSize
                     + "\nsc=" + (SmartClone ? "1" : "0") + "\ng=" + B64(EntryGuid);
            return Marker + B64(p);
        }
        public static PendingPeClone Decode(string text) {
            try {
                // The marker may sit anywhere in the text among other options; the match ends at
                // the first character outside the URL-safe alphabet, such as a space.
                Match m = Regex.Match(text ?? "", Regex.Escape(Marker) + "([A-Za-z0-9_\\-]+)");
                if (!m.Success) return null;
                var d = new Dictionary<string, string>();
                foreach (string line in UnB64(m.Groups[1].Value).Split('\n')) {
                    int i = line.IndexOf('=');
                    // Each line splits at its first '=', so values may contain '='. Lines with an
                    // empty key are skipped, and a repeated key keeps its last value.
                    if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
                }
                if (!d.ContainsKey("v") || d["v"] != "1") return null;
                var c = new PendingPeClone();
                uint u; ulong z;
                if (d.ContainsKey("sn") && uint.TryParse(d["sn"], out u)) c.SourceDisk = u;
                if (d.ContainsKey("dn") && uint.TryParse(d["dn"], out u)) c.DestDisk = u;
                if (d.ContainsKey("ss")) c.SrcSerial = UnB64(d["ss"]);
                if (d.ContainsKey("sm")) c.SrcName = UnB64(d["sm"]);
                if (d.ContainsKey("sz") && ulong.TryParse(d["sz"], out z)) c.SrcSize = z;
                if (d.ContainsKey("ds")) c.DstSerial = UnB64(d["ds"]);
                if (d.ContainsKey("dm")) c.DstName = UnB64(d["dm"]);
                if (d.ContainsKey("dz") && ulong.TryParse(d["dz"], out z)) c.DstSize = z;
                c.SmartClone = d.ContainsKey("sc") && d["sc"] == "1";
                if (d.ContainsKey("g")) c.EntryGuid = UnB64(d["g"]);
                // Missing or unparsable fields keep their defaults, but both sizes are required
                // because FindDisk matches on exact size. Malformed base64 throws and lands in the
                // catch, which also returns null.
                return (c.SrcSize == 0 || c.DstSize == 0) ? null : c;
            } catch { return null; }
        }

        /// <summary>The cookie the running session received (from SystemStartOptions).</summary>
        public static PendingPeClone LoadFromStartOptions() {
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control")) {
                    object v = k == null ? null : k.GetValue("SystemStartOptions");
                    return v == null ? null : Decode(v.ToString());
                }
            } catch { return null; }
        }

        /// <summary>Disk remapping: requires the SAME size, then matches the serial (or the name when
        /// there is no serial); null when more than one disk matches.</summary>
        public static DiskInfo FindDisk(List<DiskInfo> disks, string serial, string name, ulong size) {
            DiskInfo hit = null;
            foreach (DiskInfo d in disks) {
                if (d.Size != size) continue;
                // With a serial, compare it trimmed and case-insensitively; with an empty serial,
                // fall back to the display name. Example: two disks of the same size with no
                // serial and the same name make the second match return null.
                bool byId = serial.Length > 0
                    ? string.Equals((d.SerialNumber ?? "").Trim(), serial, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(d.DisplayName, name, StringComparison.OrdinalIgnoreCase);
                if (!byId) continue;
                if (hit != null) return null;
                hit = d;
            }
            return hit;
        }

        // URL-safe base64 with no padding
        private static string B64(string s) {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")).TrimEnd('=')
                   .Replace('+', '-').Replace('/', '_');
        }
        private static string UnB64(string s) {
            // Restores the standard alphabet and the stripped padding: a 6-character token gets
            // '==' appended to reach 8.
            string t = s.Replace('-', '+').Replace('_', '/');
            while (t.Length % 4 != 0) t += "=";
            return Encoding.UTF8.GetString(Convert.FromBase64String(t));
        }
    }
}

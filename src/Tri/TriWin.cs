/*
 * Uses WMI to list storage-related Plug and Play devices, and inspects a disk's partitions to find
 * which readable ones have drive letters, asking RepairWin for a letter where one is missing.
 * Devices and AnyLetter return null when a WMI query fails, so callers can tell a failed query
 * from an empty result. AssignLetters catches nothing, so exceptions from its calls reach the
 * caller. Reserved excludes partitions by the GPT type prefixes and MBR type codes it lists, and
 * both partition methods apply it with the same file-system filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using DiskCloner.Repair;

namespace DiskCloner.Tri
{
    internal static class TriWin
    {
        public static List<TriDevice> Devices()
        {
            var devices = new List<TriDevice>();
            try
            {
                // Limits the query to device IDs that begin with USB, SCSI, STORAGE, NVME or IDE,
                // and fetches only the five properties read below.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, PNPClass, PNPDeviceID, Service, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%' OR PNPDeviceID LIKE 'SCSI%' OR PNPDeviceID LIKE 'STORAGE%' OR PNPDeviceID LIKE 'NVME%' OR PNPDeviceID LIKE 'IDE%'"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        // Each WMI object is disposed as soon as its fields have been copied out.
                        using (mo)
                        {
                            var device = new TriDevice();
                            device.InstanceId = mo["PNPDeviceID"] as string ?? "";
                            // Entries without a device ID are skipped, so every returned device
                            // has a non-empty InstanceId.
                            if (device.InstanceId.Length == 0)
                                continue;
                            device.Name = mo["Name"] as string ?? "";
                            device.DeviceClass = mo["PNPClass"] as string ?? "";
                            device.Service = mo["Service"] as string ?? "";
                            // ErrorCode is set only when WMI gives a value that converts to an
                            // int; otherwise it keeps its default.
                            if (mo["ConfigManagerErrorCode"] != null)
                            {
                                try
                                {
                                    device.ErrorCode = Convert.ToInt32(mo["ConfigManagerErrorCode"]);
                                }
                                catch (FormatException) { }
                                catch (InvalidCastException) { }
                            }
                            string vid, pid;
                            // Vid and Pid are filled only when UsbIds.Parse succeeds on the
                            // instance ID.
                            if (UsbIds.Parse(device.InstanceId, out vid, out pid))
                            {
                                device.Vid = vid;
                                device.Pid = pid;
                            }
                            devices.Add(device);
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                // Null rather than an empty list signals that the query itself failed.
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            return devices;
        }

        /// <summary>
        /// The GPT type is lowercased and matched by substring, so braced and bare GUID strings
        /// both match; a null GptType counts as empty.
        /// </summary>
        private static bool Reserved(PartitionInfo p)
        {
            string type = (p.GptType ?? "").ToLowerInvariant();
            return type.Contains("c12a7328") || type.Contains("e3c9e316") || type.Contains("de94bba4")
                || p.MbrType == 0x27 || p.MbrType == 0xEF;
        }

        /// <summary>
        /// Returns one entry per readable partition that has no letter, giving the letter RepairWin
        /// assigned or its reason, joined as in "partition 2 : E: · partition 3 : &lt;reason&gt;".
        /// Returns a French message when no such partition exists.
        /// </summary>
        public static string AssignLetters(uint disk, ulong size)
        {
            List<PartitionInfo> candidates = PartitionService.GetPartitions(disk, size)
                .Where(p => !p.IsUnallocated && !Reserved(p) && p.DriveLetter.Length == 0 && p.FileSystem.Length > 0)
                .ToList();
            if (candidates.Count == 0)
                return "Aucune partition lisible sans lettre.";

            var lines = new List<string>();
            foreach (PartitionInfo p in candidates)
            {
                string why;
                string letter = RepairWin.LetterFor(new DiskInfo { Number = disk, Size = size }, (long)p.Offset, out why);
                lines.Add(letter.Length > 0
                    ? "partition " + p.PartitionNumber + " : " + letter + ":"
                    : "partition " + p.PartitionNumber + " : " + why);
            }
            return string.Join(" · ", lines.ToArray());
        }

        public static bool? AnyLetter(uint disk, ulong size)
        {
            try
            {
                List<PartitionInfo> readable = PartitionService.GetPartitions(disk, size)
                    .Where(p => !p.IsUnallocated && !Reserved(p) && p.FileSystem.Length > 0)
                    .ToList();
                // With no readable partition there is nothing to give a letter to, so the answer
                // is true; for example, two readable partitions, one of them lettered D, also give
                // true.
                if (readable.Count == 0)
                    return true;
                return readable.Any(p => p.DriveLetter.Length > 0);
            }
            catch (ManagementException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}

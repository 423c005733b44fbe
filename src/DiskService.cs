/*
 * Reads physical disks and changes their online state through WMI's storage provider. GetDisks
 * turns each MSFT_Disk instance into a DiskInfo, skips zero-size entries and returns the list
 * sorted by disk number. SetOffline queries one disk by number, calls its Offline or Online
 * method, and throws when the method reports a non-zero code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace DiskCloner
{
    /// <summary>
    /// Acces aux disques physiques via le provider WMI de stockage
    /// (namespace root\Microsoft\Windows\Storage)
    /// </summary>
    public static partial class DiskService
    {
        private const string Namespace = @"root\Microsoft\Windows\Storage";

        public static List<DiskInfo> GetDisks()
        {
            var list = new List<DiskInfo>();

            using (var searcher = new ManagementObjectSearcher(Namespace, "SELECT * FROM MSFT_Disk"))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    using (mo)
                    {
                        // Zero-size disks are skipped entirely, so they never appear in the
                        // returned list.
                        ulong size = Convert.ToUInt64(mo["Size"]);
                        if (size == 0) continue;

                        // Text properties default to empty and are trimmed. Vendor and product IDs
                        // come from PnpPart applied to the Path property with the prefixes ven_
                        // and prod_. A missing partition count becomes 0 and a missing sector size
                        // becomes 512.
                        list.Add(new DiskInfo
                        {
                            Number = Convert.ToUInt32(mo["Number"]),
                            FriendlyName = mo["FriendlyName"] as string ?? "",
                            SerialNumber = (mo["SerialNumber"] as string ?? "").Trim(),
                            FirmwareVersion = (mo["FirmwareVersion"] as string ?? "").Trim(),
                            Model = (mo["Model"] as string ?? "").Trim(),
                            VendorId = PnpPart(mo["Path"] as string, "ven_"),
                            ProductId = PnpPart(mo["Path"] as string, "prod_"),
                            Size = size,
                            BusType = Convert.ToUInt16(mo["BusType"]),
                            PartitionStyle = Convert.ToUInt16(mo["PartitionStyle"]),
                            IsSystem = Convert.ToBoolean(mo["IsSystem"]),
                            IsBoot = Convert.ToBoolean(mo["IsBoot"]),
                            IsOffline = Convert.ToBoolean(mo["IsOffline"]),
                            PartitionCount = mo["NumberOfPartitions"] != null ? Convert.ToInt32(mo["NumberOfPartitions"]) : 0,
                            LogicalSectorSize = mo["LogicalSectorSize"] != null
                                ? (uint)Convert.ToUInt32(mo["LogicalSectorSize"]) : 512
                        });
                    }
                }
            }

            return list.OrderBy(d => d.Number).ToList();
        }

        /// <summary>Met le disque hors ligne ou le remet en ligne</summary>
        public static void SetOffline(uint number, bool offline)
        {
            // The number is inserted into the WQL query as a number. If no disk matches, the loop
            // body never runs and the method returns without error.
            using (var searcher = new ManagementObjectSearcher(Namespace,
                "SELECT * FROM MSFT_Disk WHERE Number=" + number))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    using (mo)
                    {
                        string method = offline ? "Offline" : "Online";
                        using (var inParams = mo.GetMethodParameters(method))
                        using (ManagementBaseObject outParams = mo.InvokeMethod(method, inParams, null))
                        {
                            // Missing output parameters are treated as a return value of 0, i.e.
                            // success.
                            uint ret = outParams != null ? (uint)Convert.ToUInt32(outParams["ReturnValue"]) : 0;
                            if (ret != 0)
                            {
                                string why;
                                // Known return codes are turned into readable reasons. Any other
                                // code is reported as its number.
                                switch (ret)
                                {
                                    case 1: why = "opération non prise en charge"; break;
                                    case 2: why = "erreur non spécifiée"; break;
                                    case 3: why = "délai dépassé"; break;
                                    case 4: why = "échec (souvent un conflit de signature avec un disque déjà en ligne)"; break;
                                    case 5: why = "paramètre invalide"; break;
                                    case 0x9C41: why = "accès refusé"; break;
                                    default: why = "code " + ret; break;
                                }
                                throw new InvalidOperationException(
                                    (offline ? "Mise hors ligne" : "Mise en ligne") + " du disque " + number
                                    + " refusée par Windows : " + why + ".");
                            }
                        }
                    }
                }
            }
        }
    }
}

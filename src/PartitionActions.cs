/*
 * Deletes or quick-formats one partition through the Windows Storage WMI classes, which find it by
 * disk and partition number. Each method queries MSFT_Partition, calls a WMI method on each match,
 * and turns a non-zero ReturnValue into an InvalidOperationException that carries the code.
 * Formatting first follows the MSFT_PartitionToVolume association to reach the volume, because the
 * Format method belongs to the volume.
 */
using System;
using System.Management;

namespace DiskCloner
{
    // Actions simples sur les partitions via le WMI du stockage moderne
    // (suppression, formatage). Le redimensionnement reste dans
    // PartitionResizer car il passe par GetSupportedSize/Resize avec gestion
    // du code retour et du message détaillé.
    public static class PartitionActions
    {
        private const string Namespace = @"root\Microsoft\Windows\Storage";

        public static void DeletePartition(uint diskNumber, uint partitionNumber)
        {
            using (var searcher = new ManagementObjectSearcher(Namespace,
                "SELECT * FROM MSFT_Partition WHERE DiskNumber=" + diskNumber + " AND PartitionNumber=" + partitionNumber))
            using (var results = searcher.Get())
            {
                // With no match, the loop body never runs and the method returns without error, so
                // a missing partition is not reported.
                foreach (ManagementObject part in results)
                {
                    // Each returned object is disposed after its call. The first non-zero return
                    // code throws, and any later matches are left untouched.
                    using (part)
                    using (ManagementBaseObject p = part.GetMethodParameters("DeleteObject"))
                    using (ManagementBaseObject r = part.InvokeMethod("DeleteObject", p, null))
                    {
                        // r holds the method's output parameters. ReturnValue goes through
                        // Convert.ToUInt32, so a null value reads as 0 and counts as success.
                        uint rc = Convert.ToUInt32(r["ReturnValue"]);
                        if (rc != 0)
                            throw new InvalidOperationException("Échec de la suppression de la partition (code " + rc + ").");
                    }
                }
            }
        }

        /// <summary>
        /// fileSystem is passed unchanged to the FileSystem parameter of Format. label is set only
        /// when it is non-empty, so null or "" leaves that parameter unset.
        /// </summary>
        public static void FormatPartition(uint diskNumber, uint partitionNumber, string fileSystem, string label = null)
        {
            // Le formatage s'adresse au volume de la partition (via
            // MSFT_Volume.Format). Une partition sans volume associé n'est
            // pas formatée.
            using (var searcher = new ManagementObjectSearcher(Namespace,
                "SELECT * FROM MSFT_Partition WHERE DiskNumber=" + diskNumber + " AND PartitionNumber=" + partitionNumber))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject part in results)
                {
                    using (part)
                    {
                        // The partition's WMI relative path is placed inside the ASSOCIATORS OF
                        // query to list the volumes linked to it.
                        string partPath = part.Path.RelativePath;
                        using (var volSearcher = new ManagementObjectSearcher(Namespace,
                            "ASSOCIATORS OF {" + partPath + "} WHERE AssocClass=MSFT_PartitionToVolume"))
                        using (var volumes = volSearcher.Get())
                        {
                            foreach (ManagementObject vol in volumes)
                            {
                                using (vol)
                                using (ManagementBaseObject p = vol.GetMethodParameters("Format"))
                                {
                                    // Format rapide (complet=false) : beaucoup plus
                                    // rapide qu'un formatage complet qui analyse
                                    // tout le disque.
                                    p["FileSystem"] = fileSystem;
                                    p["Full"] = false;
                                    if (!string.IsNullOrEmpty(label)) p["FileSystemLabel"] = label;
                                    using (ManagementBaseObject r = vol.InvokeMethod("Format", p, null))
                                    {
                                        uint rc = Convert.ToUInt32(r["ReturnValue"]);
                                        if (rc != 0)
                                            throw new InvalidOperationException("Échec du formatage du volume (code " + rc + ").");
                                    }
                                }
                                // Only the first associated volume is formatted, because the break
                                // runs once its Format call has returned success.
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}

using System;
using System.Management;

namespace DiskCloner
{
    /// <summary>Instantané VSS d'un volume : identifiant et périphérique à lire.</summary>
    public sealed class SnapshotInfo
    {
        public string Id = "";
        /// <summary>\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN</summary>
        public string DevicePath = "";
    }

    /// <summary>
    /// Instantanés VSS (WMI Win32_ShadowCopy) : une image figée d'un volume en cours
    /// d'utilisation, lisible pendant la copie, supprimée ensuite.
    /// </summary>
    public static class SnapshotService
    {
        /// <summary>volume : "C:\" ou "\\?\Volume{GUID}\".</summary>
        public static SnapshotInfo Create(string volume)
        {
            if (!volume.EndsWith("\\")) volume += "\\";
            string id;
            using (var cls = new ManagementClass(@"root\cimv2", "Win32_ShadowCopy", null))
            using (ManagementBaseObject inP = cls.GetMethodParameters("Create"))
            {
                inP["Volume"] = volume;
                inP["Context"] = "ClientAccessible";
                using (ManagementBaseObject outP = cls.InvokeMethod("Create", inP, null))
                {
                    uint ret = Convert.ToUInt32(outP["ReturnValue"]);
                    if (ret != 0) throw new InvalidOperationException("Instantané VSS refusé pour " + volume + " : " + Reason(ret) + ".");
                    id = (string)outP["ShadowID"];
                }
            }
            using (ManagementObject shadow = Find(id))
            {
                if (shadow == null) throw new InvalidOperationException("Instantané VSS " + id + " introuvable après sa création.");
                return new SnapshotInfo { Id = id, DevicePath = (string)shadow["DeviceObject"] };
            }
        }

        /// <summary>Supprime l'instantané (sans effet s'il n'existe plus).</summary>
        public static void Delete(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            using (ManagementObject shadow = Find(id))
                if (shadow != null) shadow.Delete();
        }

        private static ManagementObject Find(string id)
        {
            using (var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM Win32_ShadowCopy WHERE ID='" + id.Replace("'", "") + "'"))
            using (ManagementObjectCollection col = s.Get())
                foreach (ManagementObject mo in col) return mo;
            return null;
        }

        private static string Reason(uint code)
        {
            switch (code)
            {
                case 1: return "accès refusé";
                case 2: return "argument invalide";
                case 3: return "volume introuvable";
                case 4: return "volume non pris en charge";
                case 5: return "contexte non pris en charge";
                case 6: return "espace disque insuffisant";
                case 7: return "volume en cours d'utilisation";
                case 8: return "nombre maximal d'instantanés atteint";
                case 9: return "une autre création d'instantané est en cours";
                case 10: return "le fournisseur d'instantanés a refusé l'opération";
                case 11: return "fournisseur d'instantanés non enregistré";
                case 12: return "échec du fournisseur d'instantanés";
                default: return "code " + code;
            }
        }
    }
}

using System;
using System.Management;

namespace DiskCloner
{
    public static partial class DiskService
    {
        /// <summary>
        /// Prépare le disque de destination à l'écriture : remis en ligne s'il est hors ligne,
        /// lecture seule levée (MSFT_Disk.SetAttributes). Renvoie "" si le disque est prêt,
        /// sinon la raison du refus.
        /// </summary>
        public static string EnsureWritable(uint number)
        {
            try
            {
                bool found = false;
                using (var searcher = new ManagementObjectSearcher(Namespace, "SELECT * FROM MSFT_Disk WHERE Number=" + number))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        using (mo)
                        {
                            found = true;
                            if (Convert.ToBoolean(mo["IsOffline"])) SetOffline(number, false);
                            if (!Convert.ToBoolean(mo["IsReadOnly"])) continue;
                            using (var inParams = mo.GetMethodParameters("SetAttributes"))
                            {
                                inParams["IsReadOnly"] = false;
                                using (ManagementBaseObject outParams = mo.InvokeMethod("SetAttributes", inParams, null))
                                {
                                    uint ret = outParams != null ? Convert.ToUInt32(outParams["ReturnValue"]) : 0;
                                    if (ret != 0)
                                        return "Windows refuse de lever la lecture seule du disque " + number + " (code " + ret + ").";
                                }
                            }
                        }
                    }
                }
                return found ? "" : "Disque " + number + " introuvable.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}

namespace DiskCloner
{
    public static partial class DiskService
    {
        /// <summary>
        /// Champ « ven_ » ou « prod_ » de l'identifiant PnP du disque (MSFT_Disk.Path,
        /// ex. \\?\usbstor#disk&amp;ven_sandisk&amp;prod_cruzer&amp;rev_1.00#…) ; "" s'il n'y figure pas.
        /// </summary>
        internal static string PnpPart(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path)) return "";
            foreach (string segment in path.Split('#'))
                foreach (string part in segment.Split('&'))
                    if (part.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                        return part.Substring(prefix.Length).Replace('_', ' ').Trim();
            return "";
        }
    }
}

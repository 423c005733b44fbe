using System;
using System.Management;
using Microsoft.Win32;

namespace DiskCloner
{
    /// <summary>
    /// Identité de ce PC pour la licence : code machine "MC-" (LicenseCore) tiré du matériel
    /// (UUID SMBIOS et numéro de série de la carte mère, lus par WMI), le même sous Windows et
    /// sous WinPE ; à défaut, le MachineGuid de Windows. Nom de l'ordinateur et de l'utilisateur.
    /// </summary>
    public static class MachineIdentity
    {
        private static string _code;

        public static string Code()
        {
            if (_code == null)
            {
                string seed = Wmi("Win32_ComputerSystemProduct", "UUID") + "|" + Wmi("Win32_BaseBoard", "SerialNumber");
                if (seed == "|") seed = "guid|" + MachineGuid();
                _code = LicenseCore.MachineCodeFromSeed(seed.ToUpperInvariant());
            }
            return _code;
        }

        public static string ComputerName() { return Environment.MachineName; }

        public static string UserName() { return Environment.UserName; }

        // Première valeur exploitable de la propriété WMI ; les UUID factices (000…, FFF…) sont ignorés.
        private static string Wmi(string wmiClass, string property)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        string v = Convert.ToString(o[property]).Trim();
                        if (v.Trim('0', 'F', 'f', '-', ' ').Length > 0 && v.IndexOf("O.E.M", StringComparison.OrdinalIgnoreCase) < 0) return v;
                    }
            }
            catch { }
            return "";
        }

        private static string MachineGuid()
        {
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k == null ? "" : Convert.ToString(k.GetValue("MachineGuid"));
            }
            catch { return ""; }
        }
    }
}

using System;
using System.Management;
using System.Threading;

namespace DiskCloner
{
    /// <summary>Préparation d'un disque de destination avant un déploiement d'image (diskpart, WMI).</summary>
    public static class DiskPartitioner
    {
        /// <summary>Efface la table du disque et le réinitialise en MBR vide ; erreur ou "".</summary>
        public static string ReformatAsMbr(uint diskNumber)
        {
            int code; string outp;
            string script = "select disk " + diskNumber + "\r\nonline disk noerr\r\nattributes disk clear readonly noerr\r\n"
                + "clean\r\nconvert mbr\r\n";
            if (!BootRepair.RunDiskpartScript(script, out code, out outp)) return "diskpart n'a pas répondu";
            try { NativeMethods.RefreshPartitionTable(diskNumber); } catch (Exception) { }
            return code == 0 ? "" : "diskpart a échoué (code " + code + ") : " + BootRepair.CondenseText(outp);
        }

        /// <summary>Attend que Windows voie le disque réinitialisé (MBR vide) ; erreur ou "".</summary>
        public static string WaitLogicalReady(uint diskNumber, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                DiskInfo d = DriveUtils.GetDiskByNumber(diskNumber);
                if (d != null && d.PartitionStyle == 1) return "";
                Thread.Sleep(500);
            }
            while (DateTime.UtcNow < end);
            return "Windows ne voit pas encore le disque " + diskNumber + " réinitialisé après " + seconds + " s.";
        }

        /// <summary>Démonte les volumes du disque (mountvol /p) pour libérer les verrous de Windows.</summary>
        public static void ReleaseExclusiveLocks(uint diskNumber)
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                "SELECT DriveLetter FROM MSFT_Partition WHERE DiskNumber=" + diskNumber))
                foreach (ManagementObject p in s.Get())
                {
                    char letter = Convert.ToChar(p["DriveLetter"] ?? '\0');
                    if (!char.IsLetter(letter)) continue;
                    int code; string outp;
                    BootRepair.RunTool("mountvol.exe", letter + ": /p", 30000, out code, out outp);
                }
        }

        /// <summary>Agrandit la partition Windows du disque jusqu'à la fin (DiskMaximizer), récupération fusionnée si mergeRecovery.</summary>
        public static MaximizeResult MaximizeWindowsVolume(uint diskNumber, bool mergeRecovery)
        {
            DiskInfo d = DriveUtils.GetDiskByNumber(diskNumber);
            if (d == null) return new MaximizeResult { Message = "Disque " + diskNumber + " introuvable." };
            return DiskMaximizer.Run(d, null, true, -1, mergeRecovery);
        }
    }
}

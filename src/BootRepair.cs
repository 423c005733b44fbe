using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;

namespace DiskCloner
{
    /// <summary>
    /// Réparation du démarrage d'un disque Windows branché (clone, déploiement, conversion) avec
    /// les outils officiels : diskpart (lettres, mise en ligne, formatage de l'ESP), bcdboot
    /// (fichiers de démarrage et BCD), puis contrôle du résultat (BootVerifier).
    /// Ouverture d'un Windows hors ligne (lettre temporaire) pour les réparations d'écran bleu.
    /// </summary>
    public static partial class BootRepair
    {
        const string StorageNs = @"root\Microsoft\Windows\Storage";
        const string EspGuid = "{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}";
        const string MsrGuid = "{e3c9e316-0b5c-4db8-817d-f92df00215ae}";
        const string RecoveryGuid = "{de94bba4-06d1-4d40-a16a-bfd50179d6ac}";

        /// <summary>Un Windows hors ligne rendu accessible (lettre temporaire si besoin).</summary>
        public sealed class MountedWindows
        {
            public string Root = "";          // « X:\ »
            public uint DiskNumber;
            public uint PartitionNumber;
            public char Letter;
            public bool Assigned;             // lettre posée par nous : retirée par ReleaseWindows
        }

        // ------------------------------------------------------------------ Windows hors ligne

        /// <summary>Rend accessible le Windows du disque (lettre temporaire si besoin) ; null s'il n'y en a pas.</summary>
        public static MountedWindows MountWindows(uint diskNumber, Action<string> log)
        {
            if (log == null) log = delegate(string s) { };
            List<ManagementObject> parts = Partitions(diskNumber);
            parts.Sort(delegate(ManagementObject a, ManagementObject b) { return Convert.ToUInt64(b["Size"]).CompareTo(Convert.ToUInt64(a["Size"])); });
            foreach (ManagementObject p in parts)
            {
                string gpt = Convert.ToString(p["GptType"]) ?? "";
                if (gpt.Equals(EspGuid, StringComparison.OrdinalIgnoreCase) || gpt.Equals(MsrGuid, StringComparison.OrdinalIgnoreCase)
                    || gpt.Equals(RecoveryGuid, StringComparison.OrdinalIgnoreCase)) continue;
                if (Convert.ToUInt64(p["Size"]) < 8UL * 1024 * 1024 * 1024) continue;
                MountedWindows m = MountPartition(diskNumber, Convert.ToUInt32(p["PartitionNumber"]), log);
                if (m == null) continue;
                if (File.Exists(Path.Combine(m.Root, @"Windows\System32\config\SYSTEM"))) return m;
                ReleaseWindows(m);
            }
            return null;
        }

        /// <summary>Retire la lettre temporaire posée par MountWindows.</summary>
        public static void ReleaseWindows(MountedWindows m)
        {
            if (m == null || !m.Assigned) return;
            int code; string outp;
            RunDiskpartScript("select disk " + m.DiskNumber + "\r\nselect partition " + m.PartitionNumber
                + "\r\nremove letter=" + m.Letter + " noerr\r\n", out code, out outp);
            m.Assigned = false;
        }

        /// <summary>Vrai si un Windows se trouve sur le disque.</summary>
        public static bool DiskHasWindows(uint diskNumber, Action<string> log)
        {
            MountedWindows m = MountWindows(diskNumber, log);
            if (m == null) return false;
            ReleaseWindows(m);
            return true;
        }

        static MountedWindows MountPartition(uint diskNumber, uint partitionNumber, Action<string> log)
        {
            ManagementObject p = Partitions(diskNumber).Find(delegate(ManagementObject x) { return Convert.ToUInt32(x["PartitionNumber"]) == partitionNumber; });
            if (p == null) return null;
            MountedWindows m = new MountedWindows { DiskNumber = diskNumber, PartitionNumber = partitionNumber };
            char have = Convert.ToChar(p["DriveLetter"] ?? '\0');
            if (char.IsLetter(have))
            {
                m.Letter = have;
                m.Root = have + @":\";
                return m;
            }
            char free = DiskCloner.Repair.RepairWin.FindFreeLetter();
            if (free == '\0') { log("aucune lettre de lecteur libre"); return null; }
            int code; string outp;
            if (!RunDiskpartScript("select disk " + diskNumber + "\r\nselect partition " + partitionNumber
                + "\r\nassign letter=" + free + "\r\n", out code, out outp) || code != 0)
            {
                log("lettre " + free + ": refusée pour la partition " + partitionNumber + " (code " + code + ")");
                return null;
            }
            m.Letter = free; m.Assigned = true; m.Root = free + @":\";
            for (int i = 0; i < 20 && !Directory.Exists(m.Root); i++) System.Threading.Thread.Sleep(250);
            log("partition " + partitionNumber + " montée en " + free + ":");
            return m;
        }

        static MountedWindows MountByType(uint diskNumber, string gptType, Action<string> log)
        {
            foreach (ManagementObject p in Partitions(diskNumber))
                if (string.Equals(Convert.ToString(p["GptType"]), gptType, StringComparison.OrdinalIgnoreCase))
                    return MountPartition(diskNumber, Convert.ToUInt32(p["PartitionNumber"]), log);
            return null;
        }

        /// <summary>MBR : la partition active, sinon celle de Windows.</summary>
        static MountedWindows MountActive(uint diskNumber, MountedWindows win, Action<string> log)
        {
            foreach (ManagementObject p in Partitions(diskNumber))
                if (p["IsActive"] is bool && (bool)p["IsActive"] && Convert.ToUInt32(p["PartitionNumber"]) != win.PartitionNumber)
                    return MountPartition(diskNumber, Convert.ToUInt32(p["PartitionNumber"]), log);
            return new MountedWindows { Root = win.Root, DiskNumber = win.DiskNumber, PartitionNumber = win.PartitionNumber, Letter = win.Letter };
        }

        static void SetActive(uint diskNumber, uint partitionNumber, Action<string> log)
        {
            int code; string outp;
            RunDiskpartScript("select disk " + diskNumber + "\r\nselect partition " + partitionNumber + "\r\nactive\r\n", out code, out outp);
            log("partition " + partitionNumber + " marquée active (code " + code + ")");
        }

        // ------------------------------------------------------------------ hibernation

        /// <summary>Vrai si le Windows de cette racine s'est arrêté en veille prolongée (image hiberfil.sys valide).</summary>
        public static bool HibernationPending(string root)
        {
            string hib = Path.Combine(root, "hiberfil.sys");
            if (!File.Exists(hib)) return false;
            byte[] sig = new byte[4];
            using (FileStream fs = new FileStream(hib, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                if (fs.Read(sig, 0, 4) < 4) return false;
            string s = Encoding.ASCII.GetString(sig).ToUpperInvariant();
            return s == "HIBR" || s == "RSTR";
        }

        /// <summary>Supprime l'image d'hibernation en attente (Windows redémarrera à froid) ; "" si rien à faire.</summary>
        public static string NeutralizeHibernation(string root, Action<string> log)
        {
            if (!HibernationPending(root)) return "";
            string hib = Path.Combine(root, "hiberfil.sys");
            File.SetAttributes(hib, FileAttributes.Normal);
            File.Delete(hib);
            if (log != null) log("hibernation : image en attente supprimée (" + hib + ")");
            return "état d'hibernation supprimé (Windows redémarrera normalement)";
        }

        public static string NeutralizeHibernationOnDisk(uint diskNumber, Action<string> log)
        {
            MountedWindows m = MountWindows(diskNumber, log);
            if (m == null) return "";
            try { return NeutralizeHibernation(m.Root, log); }
            finally { ReleaseWindows(m); }
        }

        // ------------------------------------------------------------------ disque et partitions

        /// <summary>Met le disque en ligne (et lève la lecture seule) ; message d'erreur ou "".</summary>
        public static string BringOnline(uint diskNumber, bool clearReadOnly, Action<string> log)
        {
            string err = "";
            if (clearReadOnly) err = DiskService.EnsureWritable(diskNumber);
            else
                try { DiskService.SetOffline(diskNumber, false); }
                catch (Exception ex) { err = ex.Message; }
            if (err.Length == 0 && log != null) log("disque " + diskNumber + " en ligne");
            return err;
        }

        /// <summary>Numéro Windows de la partition qui commence à cet octet, 0 si aucune.</summary>
        public static uint FindPartitionNumberByOffset(uint diskNumber, ulong offset)
        {
            foreach (ManagementObject p in Partitions(diskNumber))
                if (Convert.ToUInt64(p["Offset"]) == offset) return Convert.ToUInt32(p["PartitionNumber"]);
            return 0;
        }

        /// <summary>Formate la partition en FAT32 et en fait la partition système EFI ; erreur ou "".</summary>
        public static string FormatAsEsp(uint diskNumber, uint partitionNumber, Action<string> log)
        {
            int code; string outp;
            string script = "select disk " + diskNumber + "\r\nselect partition " + partitionNumber
                + "\r\nformat fs=fat32 quick label=System\r\nset id=" + EspGuid.Trim('{', '}') + " override\r\n"
                + "gpt attributes=0x8000000000000000\r\n";
            if (!RunDiskpartScript(script, out code, out outp)) return "diskpart n'a pas répondu";
            if (log != null) log("formatage FAT32 de la partition EFI → code " + code);
            return code == 0 ? "" : "diskpart a échoué (code " + code + ") : " + CondenseText(outp);
        }

        static List<ManagementObject> Partitions(uint diskNumber)
        {
            List<ManagementObject> list = new List<ManagementObject>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(StorageNs, "SELECT * FROM MSFT_Partition WHERE DiskNumber=" + diskNumber))
                foreach (ManagementObject p in s.Get()) list.Add(p);
            return list;
        }

        // ------------------------------------------------------------------ outils

        /// <summary>Sortie d'un outil réduite à ses lignes utiles (sans lignes vides ni doublons).</summary>
        public static string CondenseText(string text)
        {
            List<string> keep = new List<string>();
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string l = raw.Trim();
                if (l.Length == 0 || keep.Contains(l)) continue;
                keep.Add(l);
            }
            if (keep.Count > 12) keep.RemoveRange(0, keep.Count - 12);
            string s = string.Join("\n", keep.ToArray());
            return s.Length > 1200 ? s.Substring(s.Length - 1200) : s;
        }

        /// <summary>Script diskpart : celui de DiagFixer (fichier temporaire, diskpart /s).</summary>
        internal static bool RunDiskpartScript(string script, out int code, out string output)
        {
            return DiskCloner.Diag.DiagFixer.RunDiskpart(script, out code, out output);
        }

        /// <summary>Outil Windows lancé sans fenêtre, sortie capturée : celui de DiagFixer.</summary>
        internal static bool RunTool(string exe, string args, int timeoutMs, out int exitCode, out string output)
        {
            return DiskCloner.Diag.DiagFixer.Run(exe, args, timeoutMs, out exitCode, out output);
        }
    }
}

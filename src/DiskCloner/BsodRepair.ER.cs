using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace DiskCloner
{
    /// <summary>Résultat d'une réparation appliquée (identifiant du remède, réussite, message).</summary>
    public sealed class BsodFixResult
    {
        public string FixId = "";
        public bool Success;
        public string Message = "";
    }

    // Écrans bleus : forme « dossier Windows » de l'analyse, puis application et
    // vérification des remèdes sur le Windows que l'analyse a examiné.
    public static partial class BsodRepair
    {
        static void NoLog(string s) { }

        /// <summary>Analyse le Windows du dossier donné (celui de ce PC, ou celui d'un disque monté).</summary>
        public static BsodAnalysis Analyze(string winDir)
        {
            string dir = Path.GetFullPath(winDir).TrimEnd('\\', '/');
            string self = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\', '/');
            BsodTarget t = new BsodTarget();
            t.Online = self.Length > 0 && string.Equals(dir, self, StringComparison.OrdinalIgnoreCase);
            t.Root = Path.GetDirectoryName(dir) ?? Path.GetPathRoot(dir);
            t.Label = t.Online ? "Ce PC" : "Windows de " + t.Root;
            if (!t.Online) t.DiskNumber = DiskOfRoot(t.Root);
            return Analyze(t, NoLog);
        }

        // Disque physique qui porte la lettre du Windows hors ligne (nécessaire à la reconstruction du démarrage).
        static uint DiskOfRoot(string root)
        {
            try
            {
                if (root.Length < 2 || root[1] != ':') return 0;
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                    "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '" + char.ToUpperInvariant(root[0]) + "'"))
                    foreach (ManagementObject o in s.Get())
                        return Convert.ToUInt32(o["DiskNumber"]);
            }
            catch { }
            return 0;
        }

        /// <summary>Applique les remèdes cochés (automatiques et proposés pour ce Windows) dans l'ordre de la
        /// réparation automatique (AutoRepair.Order) : fichiers et registre d'abord, reconstruction du démarrage en dernier.</summary>
        public static List<BsodFixResult> Apply(BsodAnalysis an, List<string> ids, Action<string> status)
        {
            List<BsodFixResult> res = new List<BsodFixResult>();
            Action<string> log = status ?? NoLog;
            foreach (string id in AutoRepair.Order)
            {
                FixItem f = an.Fixes.Find(x => x.Id == id);
                if (f == null || !f.Automatic || !ids.Contains(id)) continue;
                log(f.Title + "…");
                string r = RunFix(f.Id, an.Target, log);
                int sep = r.IndexOf(" : ", StringComparison.Ordinal);
                bool ok = r.StartsWith("OK", StringComparison.Ordinal);
                res.Add(new BsodFixResult { FixId = f.Id, Success = ok,
                    Message = sep > 0 && (ok || r.StartsWith("ÉCHEC", StringComparison.Ordinal)) ? r.Substring(sep + 3) : r });
            }
            return res;
        }

        /// <summary>Même travail sur le Windows de ce PC : RunFix distingue déjà Windows actif et hors ligne.</summary>
        public static List<BsodFixResult> ApplyOnline(BsodAnalysis an, List<string> ids, Action<string> status)
        {
            return Apply(an, ids, status);
        }

        /// <summary>Nouvelle analyse après réparation : l'analyse reflète l'état final (rapport PDF).</summary>
        public static void Reverify(BsodAnalysis an)
        {
            BsodAnalysis after = Analyze(an.Target, NoLog);
            an.Dumps = after.Dumps;
            an.Codes = after.Codes;
            an.Findings = after.Findings;
            an.Fixes = after.Fixes;
            an.WindowsVersion = after.WindowsVersion;
            an.Error = after.Error;
        }

        public static void ReverifyOnline(BsodAnalysis an)
        {
            Reverify(an);
        }
    }
}

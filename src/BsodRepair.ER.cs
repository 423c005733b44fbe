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
        /// réparation automatique (AutoRepair.Order) : fichiers et registre d'abord, reconstruction du démarrage en dernier.
        /// L'analyse garde ses constats d'avant et les résultats (rapport PDF).</summary>
        public static List<BsodFixResult> Apply(BsodAnalysis an, List<string> ids, Action<string> status)
        {
            List<BsodFixResult> res = new List<BsodFixResult>();
            Action<string> log = status ?? NoLog;
            an.FindingsBefore = an.Findings;
            an.Applied = res;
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

        /// <summary>Rapport d'une réparation faite depuis la fenêtre (cases cochées ou code recherché) : constats d'avant,
        /// réparations appliquées, constats de la nouvelle analyse et réparations encore conseillées.</summary>
        public static AutoRepairReport Report(BsodAnalysis an)
        {
            AutoRepairReport rep = new AutoRepairReport { Started = DateTime.Now, Finished = DateTime.Now, Online = an.Online,
                TargetLabel = an.Target.Label, WindowsVersion = an.WindowsVersion, Error = an.Error, Dumps = an.Dumps };
            rep.FindingsBefore.AddRange(an.FindingsBefore);
            rep.FindingsAfter.AddRange(an.Findings);
            foreach (BsodFixResult r in an.Applied)
                rep.Actions.Add(new AutoAction { Id = r.FixId, Title = AllFixes().Find(f => f.Id == r.FixId).Title, Result = r.Message,
                    Ok = r.Success, Warn = r.Message.StartsWith("ATTENTION", StringComparison.Ordinal) });
            foreach (FixItem f in an.Fixes)
                if (f.Recommended) rep.Advice.Add(f.Title + (f.Reason.Length > 0 ? " (" + f.Reason + ")" : ""));
            rep.Verdict = an.Error.Length > 0 ? "Analyse incomplète" : rep.Advice.Count == 0 ? "Aucune réparation restante" : "Réparations encore conseillées";
            rep.VerdictKind = an.Error.Length > 0 ? "error" : rep.Advice.Count == 0 ? "success" : "warning";
            return rep;
        }
    }
}

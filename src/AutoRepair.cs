using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace DiskCloner
{
    /// <summary>
    /// Réparation automatique d'un disque Windows (locale ou hors ligne) : combine le
    /// diagnostic des écrans bleus (BSOD), la réparation du démarrage UEFI et les correctifs
    /// des fichiers système. Produit un rapport PDF détaillé.
    /// </summary>
    public static class AutoRepair
    {
        public static string ReportFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelvoLio"); }
        }

        /// <summary>
        /// Ordre d'application des correctifs : les correctifs de fichiers d'abord, et la
        /// reconstruction du démarrage en dernier (elle doit refléter l'état final).
        /// </summary>
        internal static readonly string[] Order =
            { "hibernation", "regback", "revert-pending", "storage", "chkdsk", "sfc", "dism-restore", "crashcfg", "boot" };

        public static AutoRepairReport Run(DiskInfo disk, bool online, bool includeAdvanced, Action<string> log)
        {
            var rep = new AutoRepairReport { Started = DateTime.Now, Online = online };
            if (log == null) log = delegate(string s) { };

            BootRepair.MountedWindows mounted = null;
            try
            {
                BsodTarget target;
                if (online)
                {
                    string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                    target = new BsodTarget { Root = root, Online = true, Label = "Ce PC" };
                }
                else
                {
                    log("Ouverture du Windows du disque " + disk.Number + "…");
                    mounted = BootRepair.MountWindows(disk.Number, log);
                    if (mounted == null)
                    {
                        rep.Error = "Aucun Windows n'a été trouvé sur ce disque (disque de données, ou système absent).";
                        rep.Verdict = "Aucun Windows trouvé";
                        rep.VerdictKind = "error";
                        return Finish(rep, disk);
                    }
                    target = new BsodTarget { Root = mounted.Root, Online = false, DiskNumber = disk.Number,
                        Label = "Disque " + disk.Number + " - " + disk.DisplayName };
                }
                rep.TargetLabel = target.Label;

                log("Analyse complète (codes d'arrêt, disque, démarrage, hibernation, mises à jour, registre)…");
                BsodAnalysis a = BsodRepair.Analyze(target, log);
                if (a.Error.Length > 0)
                {
                    rep.Error = a.Error;
                    rep.Verdict = "Analyse impossible";
                    rep.VerdictKind = "error";
                    return Finish(rep, disk);
                }

                rep.WindowsVersion = a.WindowsVersion;
                rep.FindingsBefore.AddRange(a.Findings);
                rep.Dumps.AddRange(a.Dumps.Take(8));

                // Démarrage UEFI avant réparation : sert à savoir si « Construire démarrage »
                // doit absolument s'exécuter, et à mesurer l'état final.
                bool bootOkBefore = true;
                if (!target.Online && disk != null && disk.PartitionStyle == 2)
                {
                    string summary;
                    bootOkBefore = SafeVerifyUefi(disk.Number, log, out summary);
                    rep.BootBefore = (bootOkBefore ? "Correct" : "Défaut détecté") + (summary.Length > 0 ? " - " + FirstLines(summary, 4) : "");
                    if (!bootOkBefore)
                        rep.FindingsBefore.Add("Le démarrage UEFI de ce disque présente un défaut (chargeur, magasin de démarrage ou partition EFI).");
                }
                else if (!target.Online)
                {
                    rep.BootBefore = "Contrôle non applicable (disque MBR / BIOS).";
                }

                // État général du disque :
                // un disque SMART critique fait planter Windows malgré tous les correctifs.
                if (disk != null)
                {
                    try
                    {
                        DiskHealthInfo h = DiskHealth.Read(disk.Number, disk.BusType);
                        SmartRawInfo raw = SmartRaw.Read(disk.Number, disk.BusType);
                        HealthAnalysis ha = HealthAnalyzer.FromSources(h, raw, null, disk.Size);
                        if (ha.HasScore)
                        {
                            string lvl = ha.Level == HealthLevel.Good ? "bon état" : (ha.Level == HealthLevel.Warning ? "à surveiller" : "CRITIQUE");
                            rep.DiskHealthLine = "Condition du disque : " + ha.Score + " % (" + lvl + ")";
                            if (ha.Level != HealthLevel.Good)
                            {
                                rep.FindingsBefore.Add("Le disque lui-même est en mauvais état (" + ha.Score + " %) : c'est une cause fréquente d'écrans bleus.");
                                rep.Advice.Add("Disque en état " + lvl + " (" + ha.Score + " %) : sauvegardez les données du client puis remplacez le disque ; les réparations logicielles ne suffiront pas.");
                            }
                        }
                    }
                    catch { }
                }

                // Correctifs à appliquer.
                var toApply = new List<FixItem>();
                foreach (string id in Order)
                {
                    FixItem fx = a.Fixes.FirstOrDefault(x => x.Id == id);
                    if (fx == null || !fx.Automatic || !fx.Recommended) continue;
                    if (fx.Reason.StartsWith("aucun code d'erreur", StringComparison.OrdinalIgnoreCase) && fx.Id != "crashcfg")
                        continue; // pas de problème établi → pas d'action
                    if (fx.Risky && !includeAdvanced)
                    {
                        rep.Advice.Add("Réparation avancée recommandée mais non appliquée (« " + fx.Title + " ») : relancez en cochant « Inclure les réparations avancées ».");
                        continue;
                    }
                    toApply.Add(fx);
                }

                // Un démarrage invalide doit être reconstruit même si aucun symptôme n'a été détecté.
                if (!bootOkBefore && !toApply.Any(x => x.Id == "boot"))
                {
                    FixItem bf = a.Fixes.FirstOrDefault(x => x.Id == "boot");
                    if (bf != null) toApply.Add(bf);
                }

                // Points d'attention matériels identifiés (pilote à examiner, barrettes mémoire).
                foreach (FixItem fx in a.Fixes)
                {
                    if (!fx.Recommended || fx.Automatic) continue;
                    if (fx.Id == "memory")
                        rep.Advice.Add("Tester la mémoire vive (Diagnostic de mémoire Windows ou MemTest86) : une barrette défectueuse ne se répare pas par logiciel.");
                    else if (fx.Id == "drivers")
                    {
                        List<string> drv = new List<string>();
                        foreach (DumpInfo di in a.Dumps)
                            foreach (string d in di.Drivers) if (!drv.Contains(d)) drv.Add(d);
                        rep.Advice.Add("Pilote à examiner" + (drv.Count > 0 ? " (repérés dans les vidages : " + string.Join(", ", drv.Take(6).ToArray()) + ")" : "")
                            + " : utilisez « Retirer un pilote récent » pour retirer celui installé juste avant les écrans bleus.");
                    }
                    else if (fx.Id == "packages")
                        rep.Advice.Add("Si l'écran bleu est apparu juste après une mise à jour Windows : « Désinstaller une mise à jour récente ».");
                }

                if (toApply.Count == 0)
                {
                    log("Aucune réparation automatique nécessaire.");
                }

                foreach (FixItem fx in toApply)
                {
                    log("▶ " + fx.Title);
                    string result = BsodRepair.RunFix(fx.Id, target, log);
                    log("   " + result);
                    rep.Actions.Add(new AutoAction
                    {
                        Id = fx.Id,
                        Title = fx.Title,
                        Result = result,
                        Ok = result.StartsWith("OK"),
                        Warn = result.StartsWith("ATTENTION")
                    });
                }

                // Vérification finale : ré-analyse des symptômes (et du démarrage) après réparations.
                if (toApply.Count > 0)
                {
                    log("Vérification finale…");
                    BsodAnalysis after = BsodRepair.Analyze(target, log);
                    if (after.Error.Length == 0) rep.FindingsAfter.AddRange(after.Findings);
                    if (!target.Online && disk != null && disk.PartitionStyle == 2)
                    {
                        string summary;
                        bool ok = SafeVerifyUefi(disk.Number, log, out summary);
                        rep.BootAfter = (ok ? "Correct" : "Défaut persistant") + (summary.Length > 0 ? " - " + FirstLines(summary, 4) : "");
                    }
                    else if (!target.Online)
                    {
                        rep.BootAfter = "Contrôle non applicable (disque MBR / BIOS).";
                    }
                }

                int failed = rep.Actions.Count(a2 => !a2.Ok && !a2.Warn);
                int warned = rep.Actions.Count(a2 => a2.Warn);
                bool hardwareAdvice = rep.Advice.Any(s => s.StartsWith("Disque en état") || s.StartsWith("Tester la mémoire"));
                if (rep.Actions.Count == 0 && rep.Advice.Count == 0)
                {
                    rep.Verdict = "Aucun problème détecté";
                    rep.VerdictKind = "success";
                }
                else if (failed > 0)
                {
                    rep.Verdict = "Réparations incomplètes";
                    rep.VerdictKind = "error";
                }
                else if (hardwareAdvice)
                {
                    rep.Verdict = "Réparé - intervention matérielle recommandée";
                    rep.VerdictKind = "warning";
                }
                else if (warned > 0 || rep.Advice.Count > 0)
                {
                    rep.Verdict = "Réparé avec réserves";
                    rep.VerdictKind = "warning";
                }
                else
                {
                    rep.Verdict = "Réparé";
                    rep.VerdictKind = "success";
                }
                return Finish(rep, disk);
            }
            catch (Exception ex)
            {
                rep.Error = ex.Message;
                rep.Verdict = "Réparation interrompue";
                rep.VerdictKind = "error";
                return Finish(rep, disk);
            }
            finally
            {
                if (mounted != null)
                {
                    try { BootRepair.ReleaseWindows(mounted); } catch { }
                }
            }
        }

        private static bool SafeVerifyUefi(uint disk, Action<string> log, out string summary)
        {
            try { return BootRepair.VerifyUefiBoot(disk, log, out summary); }
            catch (Exception ex) { summary = ex.Message; return false; }
        }

        private static string FirstLines(string s, int n)
        {
            string[] lines = s.Replace("\r", "").Split('\n');
            IEnumerable<string> keep = lines.Where(x => x.Trim().Length > 0).Take(n).Select(x => x.Trim());
            return string.Join(" ; ", keep.ToArray());
        }

        private static AutoRepairReport Finish(AutoRepairReport rep, DiskInfo disk)
        {
            rep.Finished = DateTime.Now;
            try
            {
                Directory.CreateDirectory(ReportFolder);
                string name = (rep.Online ? "ce-pc" : (disk != null ? "disque" + disk.Number : "disque"));
                string path = Path.Combine(ReportFolder, "rapport-reparation-" + name + "-" + rep.Finished.ToString("yyyyMMdd-HHmmss") + ".pdf");
                File.WriteAllBytes(path, BuildPdf(rep).ToBytes());
                rep.PdfPath = path;
            }
            catch { }
            return rep;
        }

        public static PdfReport BuildPdf(AutoRepairReport r)
        {
            var p = new PdfReport();
            p.HeaderBar("Rapport de réparation Windows", "Disk Cloner BellaLix.ca  -  généré le " + r.Finished.ToString("dd/MM/yyyy HH:mm"));
            p.Heading("Résumé");
            p.KeyValue("Système", r.TargetLabel.Length > 0 ? r.TargetLabel : "-");
            if (r.WindowsVersion.Length > 0) p.KeyValue("Windows", r.WindowsVersion);
            p.KeyValue("Verdict", r.Verdict);
            if (r.DiskHealthLine.Length > 0) p.KeyValue("Disque", r.DiskHealthLine);
            p.KeyValue("Durée", ((int)(r.Finished - r.Started).TotalMinutes) + " min " + (r.Finished - r.Started).Seconds + " s");
            if (r.Error.Length > 0) p.KeyValue("Erreur", r.Error);

            p.Heading("Problèmes détectés");
            if (r.FindingsBefore.Count == 0)
                p.Paragraph("Aucun problème détecté.", 10, false, 0.09, 0.11, 0.16);
            foreach (string f in r.FindingsBefore)
                p.Finding(0.78, 0.47, 0, f, "", "");

            if (r.Dumps.Count > 0)
            {
                p.Heading("Écrans bleus enregistrés");
                var rows = new List<string[]>();
                foreach (DumpInfo d in r.Dumps)
                {
                    BsodInfo meta = BsodCatalog.Get(d.Code);
                    rows.Add(new string[] {
                        d.When.ToString("dd/MM/yy HH:mm"), d.CodeText, meta != null ? meta.Name : "(code inconnu)",
                        d.Drivers.Count > 0 ? string.Join(", ", d.Drivers.Take(2).ToArray()) : "-" });
                }
                p.Table(new string[] { "Date", "Code", "Nom", "Pilotes suspects" }, rows, new double[] { 82, 82, 200, 139 });
                var shown = new HashSet<uint>();
                foreach (DumpInfo d in r.Dumps)
                {
                    if (!shown.Add(d.Code)) continue;
                    BsodInfo meta = BsodCatalog.Get(d.Code);
                    if (meta != null) p.Finding(0.08, 0.40, 0.75, meta.CodeText + " " + meta.Name, meta.Meaning, "");
                }
            }

            p.Heading("Réparations effectuées");
            if (r.Actions.Count == 0)
                p.Paragraph("Aucune réparation automatique n'était nécessaire.", 10, false, 0.09, 0.11, 0.16);
            foreach (AutoAction a in r.Actions)
            {
                double br = a.Ok ? 0.12 : (a.Warn ? 0.78 : 0.85);
                double bg = a.Ok ? 0.56 : (a.Warn ? 0.47 : 0.21);
                double bb = a.Ok ? 0.24 : (a.Warn ? 0.00 : 0.29);
                p.Finding(br, bg, bb, a.Title, a.Result, a.Ok ? "OK" : (a.Warn ? "Réserve" : "Échec"));
            }

            p.Heading("Vérification finale");
            if (r.BootBefore.Length > 0) p.KeyValue("Démarrage avant", r.BootBefore);
            if (r.BootAfter.Length > 0) p.KeyValue("Démarrage après", r.BootAfter);
            if (r.Actions.Count > 0)
            {
                if (r.FindingsAfter.Count == 0)
                    p.Paragraph("Aucune constatation après réparation.", 10, false, 0.09, 0.11, 0.16);
                foreach (string f in r.FindingsAfter)
                    p.Finding(0.12, 0.56, 0.24, f, "", "");
            }
            else
            {
                p.Paragraph("Aucune modification n'ayant été faite, l'état est inchangé.", 10, false, 0.42, 0.45, 0.52);
            }

            if (r.Advice.Count > 0)
            {
                p.Heading("Recommandations");
                foreach (string ad in r.Advice)
                    p.Finding(0.78, 0.47, 0, ad, "", "");
            }

            p.Space(8);
            p.Paragraph("Les fichiers remplacés par une réparation sont conservés sous l'extension .avant-reparation. Redémarrez l'ordinateur concerné pour confirmer que l'écran bleu a disparu.", 9, false, 0.42, 0.45, 0.52);
            p.Footer("Disk Cloner BellaLix.ca - rapport de réparation");
            return p;
        }
    }
}
namespace DiskCloner
{
    /// <summary>Une plage d'octets non lisibles même après plusieurs tentatives.</summary>
    public sealed class BadRegion
    {
        public long Offset;
        public long Length;
    }

    /// <summary>
    /// Lecture robuste type ddrescue : réduit les blocs illisibles jusqu'au secteur, tolère les erreurs,
    /// comble les trous par des zéros et consigne les plages inaccessibles.
    /// </summary>
    public static class BadSectorReader
    {
        public const int MinGranularity = 512;

        /// <summary>Lecture tolérante : la position lue est aussi celle qui est consignée.</summary>
        internal static void ReadTolerant(DiskIo io, long offset, byte[] buffer, int bufferOffset, int count,
            int maxRetries, System.Threading.CancellationToken token, List<BadRegion> badRegions)
        {
            ReadTolerant(io.Read, offset, offset, buffer, bufferOffset, count, maxRetries, token, badRegions);
        }

        internal static void ReadTolerant(DiskIo io, long ioOffset, long reportOffset, byte[] buffer,
            int bufferOffset, int count, int maxRetries, System.Threading.CancellationToken token, List<BadRegion> badRegions)
        {
            ReadTolerant(io.Read, ioOffset, reportOffset, buffer, bufferOffset, count, maxRetries, token, badRegions);
        }

        /// <summary>
        /// Lecture à deux positions : <paramref name="ioOffset"/> = où viennent les données,
        /// <paramref name="reportOffset"/> = position du bloc sur le volume virtuel
        /// (c'est elle qui est consignée dans la bad list).
        /// </summary>
        public static void ReadTolerant(DiskReadFunc read, long ioOffset, long reportOffset, byte[] buffer,
            int bufferOffset, int count, int maxRetries, System.Threading.CancellationToken token, List<BadRegion> badRegions)
        {
            token.ThrowIfCancellationRequested();
            int attempts = 0;
            while (true)
            {
                try
                {
                    int n = read(ioOffset, buffer, bufferOffset, count);
                    if (n == count) return;
                    throw new IOException("Lecture incomplète (" + n + "/" + count + " octets) à la position " + ioOffset + ".");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                    attempts++;
                    if (attempts <= maxRetries)
                    {
                        System.Threading.Thread.Sleep(200 * attempts);
                        continue;
                    }
                    break;
                }
            }

            if (count > MinGranularity)
            {
                // Réduction de la granularité : on coupe en deux (aligné sur les secteurs).
                int half = AlignDown(count / 2, MinGranularity);
                if (half <= 0) half = MinGranularity;
                if (half >= count) half = count - MinGranularity;
                int rest = count - half;
                ReadTolerant(read, ioOffset, reportOffset, buffer, bufferOffset, half, maxRetries, token, badRegions);
                ReadTolerant(read, ioOffset + half, reportOffset + half, buffer, bufferOffset + half, rest, maxRetries, token, badRegions);
                return;
            }

            // Secteur(s) réellement inaccessible(s) : zéros + consignation.
            Array.Clear(buffer, bufferOffset, count);
            lock (badRegions)
            {
                if (badRegions.Count > 0)
                {
                    BadRegion last = badRegions[badRegions.Count - 1];
                    if (last.Offset + last.Length == reportOffset)
                    {
                        last.Length += count;
                        return;
                    }
                }
                badRegions.Add(new BadRegion { Offset = reportOffset, Length = count });
            }
        }

        private static int AlignDown(int value, int align)
        {
            return (value / align) * align;
        }
    }
}
namespace DiskCloner
{
    /// <summary>Un volume concerné, vu par BitLocker.</summary>
    public sealed partial class BlVolume
    {
        public string Letter;          // « C: »
        public string Label = "";      // libellé (peut être vide pour un lecteur verrouillé)
        public bool IsSystem;          // volume de démarrage
        public bool Locked;            // cadenas fermé → clé nécessaire
        public bool ProtectionOn;      // BitLocker actif pour de bon
        public int Conversion;         // 0=non chiffré, 1=chiffré, 2=chiffrement en cours, 3=déchiffrement, 4=chiffrement en pause, 5=déchiffrement en pause
        public double Percent;         // pourcentage de traitement

        /// <summary>Vrai quand le volume est verrouillé, chiffré (même partiellement) ou garde des clés.</summary>
        public bool NeedsWork
        {
            get { return Locked || Conversion != 0 || HasProtectors; }
        }

        /// <summary>Clés de protection encore présentes sur le volume.</summary>
        public bool HasProtectors;

        public bool Decrypting { get { return Conversion == 3; } }

        public string Describe()
        {
            string name = Letter + (Label.Length > 0 ? " (" + Label + ")" : "");
            if (Locked) return name + " : cadenas fermé, une clé est nécessaire";
            if (Conversion == 3) return name + " : déchiffrement en cours (" + Math.Round(100 - Percent) + " %)";
            if (Conversion == 5) return name + " : déchiffrement en pause";
            if (Conversion == 0) return name + " : BitLocker en attente d'activation (cadenas ouvert + point d'exclamation)";
            if (Conversion == 2 || Conversion == 4) return name + " : chiffrement incomplet (point d'exclamation)";
            if (!ProtectionOn) return name + " : protection suspendue (cadenas ouvert + point d'exclamation)";
            return name + " : chiffré par BitLocker (cadenas)";
        }
    }

    /// <summary>
    /// Déverrouille ou déchiffre les volumes BitLocker.
    /// </summary>
    public static class BitLockerFixer
    {
        /// <summary>Renvoie les volumes qui demandent une intervention.</summary>
        public static List<BlVolume> ScanNeedingWork()
        {
            List<BlVolume> all = Backend.Scan();
            var keep = new List<BlVolume>();
            foreach (BlVolume v in all)
                if (v.NeedsWork) keep.Add(v);
            return keep;
        }

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>Demande à l'Explorateur de redessiner icônes et superpositions.</summary>
        public static void RefreshExplorerIcons()
        {
            try { SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero); }
            catch { }
        }

        /// <summary>
        /// Une succession de 48 chiffres (avec ou sans tirets) est une clé de secours.
        /// </summary>
        public static bool LooksLikeRecoveryKey(string s, out string normalized)
        {
            normalized = null;
            if (s == null) return false;
            string digits = System.Text.RegularExpressions.Regex.Replace(s, @"[\s\-]", "");
            if (!System.Text.RegularExpressions.Regex.IsMatch(digits, @"^\d{48}$")) return false;
            var groups = new string[8];
            for (int i = 0; i < 8; i++) groups[i] = digits.Substring(i * 6, 6);
            normalized = string.Join("-", groups);
            return true;
        }

        /// <summary>Implantation utilisée pour joindre BitLocker (WMI).</summary>
        public static IBitLockerBackend Backend = new WmiBitLockerBackend();
    }

    /// <summary>Accès à BitLocker par WMI (root\cimv2\Security\MicrosoftVolumeEncryption).</summary>
    public sealed class WmiBitLockerBackend : IBitLockerBackend
    {
        private const string Scope = @"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption";

        /// <summary>Message d'erreur du dernier balayage qui a échoué (accès refusé, WMI HS...).</summary>
        public string LastError { get; private set; }

        private static uint Num(ManagementBaseObject o, string name)
        {
            object v = o[name];
            return v == null ? 0 : Convert.ToUInt32(v);
        }

        private static string WqlLiteral(string s)
        {
            return s == null ? "" : s.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static BlVolume Read(ManagementObject o)
        {
            object letterObj = o["DriveLetter"];
            if (letterObj == null || letterObj.ToString().Length == 0) return null; // volume sans lettre
            var v = new BlVolume();
            v.Letter = letterObj.ToString().ToUpperInvariant();
            string sys = Environment.GetEnvironmentVariable("SystemDrive");
            v.IsSystem = !string.IsNullOrEmpty(sys) && string.Equals(sys, v.Letter, StringComparison.OrdinalIgnoreCase);

            try
            {
                ManagementBaseObject r = o.InvokeMethod("GetLockStatus", null, null);
                v.Locked = Num(r, "LockStatus") == 1;
            }
            catch { }

            try
            {
                ManagementBaseObject r = o.InvokeMethod("GetProtectionStatus", null, null);
                v.ProtectionOn = Num(r, "ProtectionStatus") == 1;
            }
            catch { }

            if (v.Locked)
            {
                v.Conversion = 1;           // chiffré
                v.Percent = 100;
            }
            else
            {
                try
                {
                    ManagementBaseObject args = o.GetMethodParameters("GetConversionStatus");
                    args["PrecisionFactor"] = 1;
                    ManagementBaseObject r = o.InvokeMethod("GetConversionStatus", args, null);
                    if (Num(r, "ReturnValue") == 0)   // 0 = succès ; d'autres codes (accès refusé) → inconnu
                    {
                        v.Conversion = (int)Num(r, "ConversionStatus");
                        v.Percent = Num(r, "EncryptionPercentage") / 10.0;
                    }
                }
                catch { }
            }

            // Clés de chiffrement : recherchées seulement sur un volume déverrouillé et non chiffré.
            if (!v.Locked && v.Conversion == 0)
            {
                try
                {
                    ManagementBaseObject args = o.GetMethodParameters("GetKeyProtectors");
                    args["KeyProtectorType"] = 0; // 0 = tous types
                    ManagementBaseObject r = o.InvokeMethod("GetKeyProtectors", args, null);
                    string[] ids = r["VolumeKeyProtectorID"] as string[];
                    v.HasProtectors = ids != null && ids.Length > 0;
                }
                catch { }
            }

            try { if (!v.Locked) v.Label = new System.IO.DriveInfo(v.Letter).VolumeLabel; } catch { }
            return v;
        }

        public List<BlVolume> Scan()
        {
            var list = new List<BlVolume>();
            LastError = null;
            try
            {
                var scope = new ManagementScope(Scope);
                scope.Connect();
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_EncryptableVolume")))
                    foreach (ManagementObject o in s.Get())
                    {
                        BlVolume v = Read(o);
                        if (v != null) list.Add(v);
                    }
            }
            catch (ManagementException mx)
            {
                if (mx.ErrorCode == ManagementStatus.InvalidNamespace || mx.ErrorCode == ManagementStatus.InvalidClass || mx.ErrorCode == ManagementStatus.NotFound)
                    return list;   // WMI BitLocker indisponible : rien à faire
                LastError = mx.ErrorCode == ManagementStatus.AccessDenied
                    ? "Windows refuse l'accès à BitLocker : lancez le logiciel en administrateur."
                    : mx.Message;
            }
            catch (UnauthorizedAccessException)
            {
                LastError = "Windows refuse l'accès à BitLocker : lancez le logiciel en administrateur.";
            }
            catch (Exception x)
            {
                LastError = x.Message;
            }
            return list;
        }

        public BlVolume Query(string letter)
        {
            try
            {
                var scope = new ManagementScope(Scope);
                scope.Connect();
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='" + WqlLiteral(letter) + "'")))
                    foreach (ManagementObject o in s.Get()) return Read(o);
            }
            catch { }
            return null;
        }

        /// <summary>Renvoie null si le déverrouillage a réussi, sinon un message d'explication.</summary>
        public string Unlock(string letter, string secret)
        {
            try
            {
                var scope = new ManagementScope(Scope);
                scope.Connect();
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='" + WqlLiteral(letter) + "'")))
                    foreach (ManagementObject o in s.Get())
                    {
                        ManagementBaseObject r;
                        string normalized;
                        if (BitLockerFixer.LooksLikeRecoveryKey(secret, out normalized))
                        {
                            ManagementBaseObject args = o.GetMethodParameters("UnlockWithNumericalPassword");
                            args["NumericalPassword"] = normalized;
                            r = o.InvokeMethod("UnlockWithNumericalPassword", args, null);
                        }
                        else
                        {
                            ManagementBaseObject args = o.GetMethodParameters("UnlockWithPassphrase");
                            args["Passphrase"] = secret;
                            r = o.InvokeMethod("UnlockWithPassphrase", args, null);
                        }
                        uint code = Num(r, "ReturnValue");
                        if (code == 0) return null;
                        if (code == 0x80310027 || code == 0x80310033 || code == 0x8031002C) return "Cette clé ou ce mot de passe n'est pas le bon.";
                        return "Déverrouillage refusé (code 0x" + code.ToString("X") + ").";
                    }
                return "Volume introuvable : il a peut-être été débranché.";
            }
            catch (Exception x)
            {
                return "Déverrouillage impossible : " + x.Message;
            }
        }

        /// <summary>
        /// Lance le déchiffrement, ou supprime les protecteurs (clés) d'un volume non chiffré qui en garde encore.
        /// Renvoie null en cas de succès, sinon un message d'erreur affichable.
        /// </summary>
        public string StartDecrypt(string letter)
        {
            try
            {
                if (letter == null || !System.Text.RegularExpressions.Regex.IsMatch(letter, @"^[A-Za-z]:$"))
                    return "Lettre de lecteur invalide.";

                // Suppression des protecteurs seulement sur un volume déverrouillé, non chiffré, qui garde une clé.
                BlVolume st = Query(letter);
                bool strip = st != null && !st.Locked && st.Conversion == 0 && st.HasProtectors;

                var psi = new ProcessStartInfo("manage-bde.exe", (strip ? "-protectors -delete " : "-off ") + letter);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (var p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(30000))
                    {
                        try { p.Kill(); } catch { }
                        return "BitLocker ne répond pas.";
                    }
                    if (p.ExitCode == 0) return null;
                    string msg = (o + " " + e).Trim();
                    return msg.Length > 0 ? System.Text.RegularExpressions.Regex.Replace(msg, @"\s+", " ") : "Code d'erreur " + p.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return "BitLocker n'est pas disponible dans cet environnement Windows.";
            }
            catch (Exception x)
            {
                return x.Message;
            }
        }
    }
}
namespace DiskCloner
{
    public sealed partial class BootRepairResult
    {
        public bool Success;
        public bool NotApplicable;       // disque non réparable ainsi (MBR par ex.)
        public bool VerifyFailed;        // vérification UEFI échouée après la réparation
        public string Message = "";
        public string Steps = "";
        public string ExtendNote = "";
        public string HardwareNote = "";
        public string UnattendNote = "";
        public string Checks = "";
    }
}

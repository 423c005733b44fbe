/*
 * Reads Windows crash dumps to get stop codes and likely culprit drivers, then turns them into a
 * list of findings and ranked remedies, and carries those remedies out with external tools
 * (chkdsk, sfc, DISM, reg, fsutil). A BsodTarget is either the running Windows (Online) or an
 * installation at another root, and many steps change their commands or are skipped depending on
 * that mode. Analyze calls ReadDumps, which calls ReadDump for each file, and ReadDump calls
 * FindDrivers; Analyze then marks items from AllFixes as recommended, with reasons. RunFix
 * dispatches a remedy by its id. Registry work goes through WithSystemKey, which loads and unloads
 * the offline SYSTEM hive around the change, and remedies report their outcome as one line
 * prefixed OK, ATTENTION or ÉCHEC.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DiskCloner
{
    // Écrans bleus (BSOD) : relevé du code d'erreur dans les fichiers de vidage, diagnostic et
    // remèdes (images Windows « hors ligne » ou Windows actif).
    public static partial class BsodRepair
    {
        // ---------- Lecture des fichiers de vidage ----------
        public static DumpInfo ReadDump(string path)
        {
            // Returns null instead of throwing for anything it cannot use: a missing file, one
            // under 256 bytes, a failed read, or a header whose first eight bytes match neither
            // signature below. Only the first 4096 bytes are read here, and FindDrivers reopens
            // the file for its own scan.
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists || fi.Length < 256) return null;
                byte[] h = new byte[4096];
                int n;
                // ReadWrite and Delete sharing let the read proceed while another process still
                // holds the dump open for writing or deletion.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    n = fs.Read(h, 0, h.Length);
                    if (n < 256) return null;
                }
                DumpInfo d = new DumpInfo();
                d.File = path;
                // The file's last write time is used as the crash time, and ReadDumps sorts on it.
                d.When = fi.LastWriteTime;
                // The header must begin with PAGE, and the next four bytes choose between the two
                // layouts.
                if (h[0] != 'P' || h[1] != 'A' || h[2] != 'G' || h[3] != 'E') return null;
                // In the 64-bit layout the stop code is the 32-bit value at offset 56, and the
                // four parameters are 64-bit values at offsets 64, 72, 80 and 88.
                if (h[4] == 'D' && h[5] == 'U' && h[6] == '6' && h[7] == '4')
                {
                    d.Is64 = true;
                    d.Code = BitConverter.ToUInt32(h, 56);
                    for (int i = 0; i < 4; i++) d.Params[i] = BitConverter.ToUInt64(h, 64 + i * 8);
                }
                else if (h[4] == 'D' && h[5] == 'U' && h[6] == 'M' && h[7] == 'P')
                {
                    // In the 32-bit layout the stop code is at offset 40, and the four parameters
                    // are 32-bit values at 44, 48, 52 and 56, stored in the same Params slots.
                    d.Code = BitConverter.ToUInt32(h, 40);
                    for (int i = 0; i < 4; i++) d.Params[i] = BitConverter.ToUInt32(h, 44 + i * 4);
                }
                else return null;
                // Driver names are gathered only after the header is accepted, so a rejected file
                // is never scanned in full.
                d.Drivers = FindDrivers(path);
                return d;
            }
            catch { return null; }
        }

        // Modules en cause : chaînes « quelquechose.sys » les plus fréquentes dans les 4 premiers Mo du fichier.
        static List<string> FindDrivers(string path)
        {
            // Any failure while reading or matching is swallowed, and whatever list exists at that
            // point is returned, normally an empty one. The result holds at most eight lower-case
            // names, most frequent first.
            List<string> res = new List<string>();
            try
            {
                Dictionary<string, int> freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // At most 4 MiB is read, since 4L << 20 is 4,194,304 bytes: a 10 MB dump gives
                    // only its first 4 MiB, while a 300 KB one is read whole. The loop keeps
                    // reading because one Read call may return fewer bytes than asked.
                    long len = Math.Min(fs.Length, 4L << 20);
                    byte[] buf = new byte[len];
                    int got = 0;
                    while (got < buf.Length)
                    {
                        int r = fs.Read(buf, got, buf.Length - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    // UTF-16 lu aux deux alignements (les noms de pilotes dans les dumps sont en Unicode)
                    string s1 = Encoding.Unicode.GetString(buf, 0, got & ~1);
                    // Decoding from byte 0 and from byte 1 catches UTF-16 names at both even and
                    // odd positions, and each length is rounded down to even with & ~1. With got =
                    // 4,194,304, s1 decodes every byte and s2 decodes 4,194,302 bytes starting at
                    // byte 1. A one-byte read gives an empty s2.
                    string s2 = got > 1 ? Encoding.Unicode.GetString(buf, 1, (got - 1) & ~1) : "";
                    // The newline between the two decodings keeps a match from running from the
                    // end of one into the start of the other. A match is 3 to 32 letters, digits,
                    // underscores or hyphens followed by .sys.
                    foreach (Match m in Regex.Matches(s1 + "\n" + s2, @"[A-Za-z0-9_\-]{3,32}\.sys", RegexOptions.IgnoreCase))
                    {
                        // Keys are lower-cased, so FOO.SYS and foo.sys add to one count.
                        // TryGetValue leaves c at 0 the first time a name is seen.
                        string key = m.Value.ToLowerInvariant();
                        int c; freq.TryGetValue(key, out c);
                        freq[key] = c + 1;
                    }
                }
                // Names are compared without their .sys suffix, and any module in this list is
                // dropped from the ranking. Repeated entries do no harm because they go into a
                // HashSet.
                string[] ignore = { "ntoskrnl", "ntkrnlmp", "hal", "kdcom", "clfs", "ci", "cng", "wdf01000", "wdfldr",
                    "msrpc", "ksecdd", "ksecpkg", "tm", "pshed", "bootvid", "fltmgr", "ntfs", "acpi", "pci", "volmgr", "volmgrx",
                    "partmgr", "disk", "classpnp", "storport", "mup", "ndis", "tcpip", "netio", "fwpkclnt", "msfs", "npfs", "wmilib",
                    "afd", "http", "wof", "cdd", "dxgkrnl", "dxgmms1", "dxgmms2", "win32k", "win32kbase", "win32kfull", "vdrvroot",
                    "spaceport", "storahci", "stornvme", "usbhub3", "ucx01000", "usbxhci", "usbport", "usbhub", "hidclass", "hidparse",
                    "kbdclass", "mouclass", "monitor", "watchdog", "werkernel", "sleepstudyhelper", "condrv", "beep", "null", "vga", "ndiswan", "rdpbus",
                    "mssmbios", "hwpolicy", "acpiex", "msisadrv", "cmimcext", "wdfcoinstaller", "pcw", "dxgkrnl", "tpm", "vwifibus",
                    "mpsdrv", "bam", "cea", "ahcache", "cldflt", "luafv", "npsvctrig", "wcifs", "wcnfs", "filecrypt", "tunnel", "iorate",
                    "storqosflt", "msquic", "wanarp", "rassstp", "ndistapi", "raspppoe", "ndiscap", "mslldp", "vmbus", "netbt", "smb", "mrxsmb", "srv2", "srvnet" };
                HashSet<string> skip = new HashSet<string>(ignore);
                List<KeyValuePair<string, int>> all = new List<KeyValuePair<string, int>>();
                foreach (var kv in freq)
                {
                    // The regex makes every key end in .sys, so removing the last four characters
                    // leaves the bare name: ntfs.sys becomes ntfs and is skipped.
                    string nm = kv.Key.Substring(0, kv.Key.Length - 4);
                    if (!skip.Contains(nm)) all.Add(kv);
                }
                // Sorted by descending count, so the loop below keeps the eight most frequent
                // names.
                all.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value.CompareTo(a.Value); });
                for (int i = 0; i < all.Count && i < 8; i++) res.Add(all[i].Key);
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Collects each readable dump in winDir\Minidump plus winDir\MEMORY.DMP, newest first,
        /// trimmed to max entries. An error while listing the folder stops collection but keeps the
        /// dumps already read.
        /// </summary>
        public static List<DumpInfo> ReadDumps(string winDir, int max)
        {
            List<DumpInfo> all = new List<DumpInfo>();
            try
            {
                string mini = Path.Combine(winDir, "Minidump");
                if (Directory.Exists(mini))
                    foreach (string f in Directory.GetFiles(mini, "*.dmp"))
                    {
                        DumpInfo d = ReadDump(f);
                        if (d != null) all.Add(d);
                    }
                string full = Path.Combine(winDir, "MEMORY.DMP");
                if (File.Exists(full))
                {
                    DumpInfo d = ReadDump(full);
                    // The full memory dump keeps its stop code but its driver list is emptied, so
                    // only minidumps supply module names.
                    if (d != null) { d.Drivers.Clear(); all.Add(d); }
                }
            }
            catch { }
            // The newest dump comes first, so index 0 is the latest crash, which Analyze reports.
            // With 15 readable dumps and max 12, the three oldest are removed.
            all.Sort(delegate (DumpInfo a, DumpInfo b) { return b.When.CompareTo(a.When); });
            if (all.Count > max) all.RemoveRange(max, all.Count - max);
            return all;
        }

        // ---------- Analyse ----------
        public static BsodAnalysis Analyze(BsodTarget t, Action<string> log)
        {
            // Never throws. Problems go into a.Error, either the missing-folder message or the
            // message of an unexpected exception, and the partly filled analysis is still
            // returned.
            BsodAnalysis a = new BsodAnalysis { Target = t };
            try
            {
                if (!Directory.Exists(t.WinDir))
                {
                    a.Error = "Le dossier Windows est introuvable sur " + t.Root + ".";
                    return a;
                }
                try
                {
                    string kn = Path.Combine(t.WinDir, "System32\\ntoskrnl.exe");
                    // WindowsVersion comes from the product version of ntoskrnl.exe. A failure
                    // leaves it unset without stopping the analysis.
                    if (File.Exists(kn)) a.WindowsVersion = FileVersionInfo.GetVersionInfo(kn).ProductVersion;
                }
                catch { }

                a.Dumps = ReadDumps(t.WinDir, 12);
                // Each distinct stop code is described once, in newest-first order. Codes unknown
                // to BsodCatalog get an entry from BsodCatalog.Unknown.
                HashSet<uint> found = new HashSet<uint>();
                foreach (DumpInfo d in a.Dumps)
                    if (found.Add(d.Code)) a.Codes.Add(BsodCatalog.Get(d.Code) ?? BsodCatalog.Unknown(d.Code));

                // When dumps exist, the summary gives their count plus the date and code of
                // Dumps[0], the most recent one.
                if (a.Dumps.Count == 0)
                    a.Findings.Add("Aucun fichier de vidage (minidump) trouvé : Windows n'a pas enregistré le code d'erreur. La réparation « Afficher le code d'erreur » activera l'enregistrement pour le prochain écran bleu.");
                else
                    a.Findings.Add(a.Dumps.Count + " écran(s) bleu(s) enregistré(s), le plus récent le " + a.Dumps[0].When.ToString("dd/MM/yyyy HH:mm") + " : " + a.Dumps[0].CodeText + ".");

                // Remèdes recommandés, avec leurs motifs cumulés
                Dictionary<string, string> why = new Dictionary<string, string>();
                // Add records why a remedy is recommended. The first reason for an id is stored,
                // and later non-empty reasons not already contained in it are appended with " ; ".
                // For example, chkdsk named first by a stop code and then by the dirty-volume
                // check ends up with the code text and name, followed by " ; volume marqué à
                // vérifier".
                Action<string, string> Add = delegate (string id, string reason)
                {
                    if (!why.ContainsKey(id)) why[id] = reason;
                    else if (reason.Length > 0 && !why[id].Contains(reason)) why[id] += " ; " + reason;
                };
                // Every remedy listed in a stop code's AutoFixes is recommended, with the code
                // text and its name as the reason.
                foreach (BsodInfo ci in a.Codes)
                    foreach (string f in ci.AutoFixes) Add(f, ci.CodeText + " " + ci.Name);

                try
                {
                    DriveInfo di = new DriveInfo(t.Root);
                    // Warns when less than 1 GiB is free (1L << 30 is 1,073,741,824 bytes). This
                    // adds a finding only and recommends no remedy.
                    if (di.IsReady && di.AvailableFreeSpace < (1L << 30))
                        a.Findings.Add("Il ne reste que " + PartitionInfo.FormatBytes((ulong)di.AvailableFreeSpace) + " libres sur " + t.Drive + " : un disque presque plein peut provoquer des écrans bleus et des échecs de mise à jour. Libérez de l'espace.");
                }
                catch { }

                // The dirty-volume check runs for both online and offline targets.
                if (VolumeDirty(t.Drive, log))
                {
                    a.Findings.Add("Le volume " + t.Drive + " est marqué « à vérifier » (arrêt brutal, erreurs de disque).");
                    Add("chkdsk", "volume marqué à vérifier");
                }
                // These checks read the files of a Windows that is not running: pending
                // hibernation, unfinished updates, disabled storage drivers and the size of the
                // SYSTEM hive.
                if (!t.Online)
                {
                    if (BootRepair.HibernationPending(t.Root))
                    {
                        a.Findings.Add("Windows s'est arrêté en veille prolongée (hibernation / démarrage rapide en attente) : le reprendre sur un autre matériel ou après un changement du disque provoque un écran bleu.");
                        Add("hibernation", "hibernation en attente");
                    }
                    string pend = Path.Combine(t.WinDir, "WinSxS\\pending.xml");
                    if (File.Exists(pend))
                    {
                        a.Findings.Add("Des mises à jour Windows sont restées inachevées (fichier pending.xml) : cause classique des boucles de redémarrage.");
                        Add("revert-pending", "mises à jour inachevées");
                    }
                    try
                    {
                        List<string> disabled = HardwareReady.DisabledStorageDrivers(t.Root, log);
                        if (disabled.Count > 0)
                        {
                            a.Findings.Add("Des pilotes de stockage sont désactivés au démarrage dans ce Windows (" + String.Join(", ", disabled.ToArray()) + ") : il peut ne plus reconnaître son disque sur cet ordinateur.");
                            Add("storage", "pilotes de stockage désactivés");
                        }
                    }
                    catch { }
                    string sysh = Path.Combine(t.WinDir, "System32\\config\\SYSTEM");
                    string rb = Path.Combine(t.WinDir, "System32\\config\\RegBack\\SYSTEM");
                    // A missing file counts as length 0 in both sizes.
                    long sysLen = File.Exists(sysh) ? new FileInfo(sysh).Length : 0;
                    long bakLen = File.Exists(rb) ? new FileInfo(rb).Length : 0;
                    // A SYSTEM hive under 1 MiB (1 << 20 bytes) is treated as damaged. Restoring
                    // from RegBack is recommended only when that copy is over 1 MiB. A 40 KB
                    // SYSTEM with a 12 MB RegBack copy recommends regback; an empty RegBack adds
                    // only the advice finding.
                    if (sysLen < (1 << 20))
                    {
                        a.Findings.Add(sysLen == 0 ? "Le fichier de registre SYSTEM est absent ou vide : Windows ne peut pas démarrer." : "Le fichier de registre SYSTEM est anormalement petit : registre probablement endommagé.");
                        if (bakLen > (1 << 20)) Add("regback", "registre endommagé, sauvegarde disponible");
                        else a.Findings.Add("Aucune sauvegarde du registre exploitable (RegBack vide) : restaurez plutôt un point de restauration ou réinstallez.");
                    }
                }

                // AllFixes builds new FixItem objects on every call, so the Recommended and Reason
                // values set here belong to this analysis alone. An online target gets no
                // OfflineOnly item, and an offline one gets no OnlineOnly item.
                foreach (FixItem f in AllFixes())
                {
                    if (f.OnlineOnly && !t.Online) continue;
                    if (f.OfflineOnly && t.Online) continue;
                    string reason;
                    f.Recommended = why.TryGetValue(f.Id, out reason);
                    f.Reason = f.Recommended ? reason : "";
                    a.Fixes.Add(f);
                }
                // Recommended items come first, and ties are ordered by title using ordinal
                // comparison.
                a.Fixes.Sort(delegate (FixItem x, FixItem y)
                {
                    int c = y.Recommended.CompareTo(x.Recommended);
                    return c != 0 ? c : String.Compare(x.Title, y.Title, StringComparison.Ordinal);
                });
                // This runs after the sort, so the three items stay where the sort placed them. It
                // applies only to offline targets for which no stop code was read.
                if (!t.Online && a.Codes.Count == 0)
                {
                    // pas de code lisible : proposer par défaut les réparations génériques
                    foreach (FixItem f in a.Fixes)
                        if (f.Id == "sfc" || f.Id == "chkdsk" || f.Id == "crashcfg")
                        {
                            f.Recommended = true;
                            f.Reason = "aucun code d'erreur enregistré : réparations générales";
                        }
                }
            }
            catch (Exception e)
            {
                a.Error = e.Message;
            }
            return a;
        }

        /// <summary>
        /// Fixed catalogue of remedies. The ids are the keys shared by Add in Analyze, by
        /// BsodInfo.AutoFixes and by the switch in RunFix. Items with Automatic = false have no
        /// case in RunFix.
        /// </summary>
        public static List<FixItem> AllFixes()
        {
            return new List<FixItem> {
                new FixItem { Id = "hibernation", Title = "Supprimer l'état d'hibernation en attente",
                    Detail = "Windows s'est arrêté en gardant son état en veille prolongée : le reprendre (après un changement de matériel, de mode de démarrage ou de disque) provoque un écran bleu. Windows redémarre simplement à froid ; aucun fichier n'est perdu.",
                    OfflineOnly = true },
                new FixItem { Id = "boot", Title = "Reconstruire le démarrage (BCD / EFI)",
                    Detail = "Recrée les fichiers de démarrage de Windows pour le mode UEFI ou BIOS du disque.",
                    OfflineOnly = true },
                new FixItem { Id = "storage", Title = "Activer les pilotes de stockage universels",
                    Detail = "Rend Windows capable de reconnaître son disque sur un autre ordinateur (AHCI, NVMe, Intel RST/VMD). Corrige l'écran bleu 0x7B.",
                    OfflineOnly = true },
                new FixItem { Id = "chkdsk", Title = "Vérifier et réparer le disque (chkdsk)",
                    Detail = "Corrige les erreurs du système de fichiers. Peut durer plusieurs minutes." },
                new FixItem { Id = "sfc", Title = "Réparer les fichiers système (sfc)",
                    Detail = "Remplace les fichiers Windows corrompus par les versions d'origine. Peut durer 10 à 30 minutes." },
                new FixItem { Id = "dism-restore", Title = "Réparer les composants Windows (DISM)",
                    Detail = "Répare le magasin de composants de Windows (connexion Internet requise).",
                    OnlineOnly = true },
                new FixItem { Id = "revert-pending", Title = "Annuler les mises à jour inachevées",
                    Detail = "Défait les opérations de mise à jour restées en attente : sort d'une boucle de redémarrage.",
                    OfflineOnly = true, Risky = true },
                new FixItem { Id = "crashcfg", Title = "Afficher le code d'erreur et enregistrer les vidages",
                    Detail = "Désactive le redémarrage automatique (pour lire le code de l'écran bleu) et active l'enregistrement du minidump." },
                new FixItem { Id = "regback", Title = "Restaurer le registre depuis sa sauvegarde",
                    Detail = "Remplace les ruches SYSTEM/SOFTWARE… par la copie automatique de Windows (RegBack). Les fichiers actuels sont conservés en « .avant-reparation ».",
                    OfflineOnly = true, Risky = true },
                new FixItem { Id = "drivers", Title = "Retirer un pilote récent…", Detail = "Affiche les pilotes tiers installés (les plus récents d'abord) pour retirer celui qui cause l'écran bleu.", Automatic = false },
                new FixItem { Id = "packages", Title = "Désinstaller une mise à jour récente…", Detail = "Affiche les mises à jour installées (les plus récentes d'abord) pour retirer celle qui pose problème.", Automatic = false, OfflineOnly = true, Risky = true },
                new FixItem { Id = "diskhealth", Title = "Examiner la santé du disque", Detail = "Ouvre l'analyse S.M.A.R.T. du disque : un disque défaillant provoque de nombreux écrans bleus.", Automatic = false },
                new FixItem { Id = "memory", Title = "Tester la mémoire vive (RAM)", Detail = "Conseil : lancez le Diagnostic de mémoire Windows (mdsched) ou MemTest86 ; retirez les barrettes une à une.", Automatic = false } };
        }

        /// <summary>
        /// Runs one remedy chosen by id and returns a one-line outcome prefixed OK, ATTENTION or
        /// ÉCHEC. Any exception becomes an ÉCHEC line carrying its message, and ids without a case,
        /// such as drivers or memory, get the unknown-remedy message.
        /// </summary>
        public static string RunFix(string id, BsodTarget t, Action<string> log)
        {
            try
            {
                switch (id)
                {
                    case "hibernation":
                        {
                            // An empty string from NeutralizeHibernation is reported as nothing to
                            // remove.
                            string n = BootRepair.NeutralizeHibernation(t.Root, log);
                            return (n.Length > 0 ? "OK : " + n + "." : "OK : aucun état d'hibernation à supprimer.");
                        }
                    case "chkdsk":
                        return RunChkdsk(t, log);
                    case "sfc":
                        return RunSfc(t, log);
                    case "dism-restore":
                        return RunDismRestore(log);
                    case "revert-pending":
                        return RunRevertPending(t, log);
                    case "crashcfg":
                        return RunCrashCfg(t, log);
                    case "regback":
                        return RunRegBack(t, log);
                    case "storage":
                        {
                            string r = HardwareReady.Apply(t.Root, log);
                            return r.Length > 0 ? "OK : " + r + "." : "OK : les pilotes de stockage étaient déjà prêts.";
                        }
                    case "boot":
                        {
                            BootRepairResult r = BootRepair.Repair(t.DiskNumber);
                            // There are three outcomes: success, not-applicable shown as a
                            // warning, and otherwise failure, each followed by the repair's own
                            // message.
                            return (r.Success ? "OK : " : (r.NotApplicable ? "ATTENTION : " : "ÉCHEC : ")) + r.Message;
                        }
                    default:
                        return "ÉCHEC : réparation inconnue (" + id + ").";
                }
            }
            catch (Exception e)
            {
                return "ÉCHEC : " + e.Message;
            }
        }

        /// <summary>
        /// Removes NUL characters from tool output and turns null into an empty string, so the
        /// searches and regexes below work on plain text.
        /// </summary>
        static string Clean(string s) { return s == null ? "" : s.Replace("\0", ""); }
        /// <summary>
        /// True when s contains any of the fragments, ignoring case. Callers pass both English and
        /// French fragments.
        /// </summary>
        static bool Has(string s, params string[] any) { foreach (string a in any) if (s.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0) return true; return false; }

        static string RunChkdsk(BsodTarget t, Action<string> log)
        {
            // For an online target, cmd's echo answers Y to chkdsk's question, and the result
            // reports a check scheduled for the next restart. The tool is given 60 seconds.
            if (t.Online)
            {
                int code; string out1;
                if (!BootRepair.RunTool("cmd.exe", "/c echo Y| chkdsk " + t.Drive + " /f", 60000, out code, out out1)) return "ÉCHEC : chkdsk n'a pas répondu.";
                log("chkdsk planifié : " + BootRepair.CondenseText(Clean(out1)));
                return "OK : la vérification du disque est planifiée au prochain redémarrage de Windows.";
            }
            log("chkdsk " + t.Drive + " /f (peut durer plusieurs minutes)…");
            int code2; string out2;
            // For an offline target, chkdsk runs directly with a one-hour limit (3,600,000 ms).
            // Exit code 0, 1 or 2 counts as success, and any other code as failure that points to
            // disk health.
            if (!BootRepair.RunTool("chkdsk.exe", t.Drive + " /f", 3600000, out code2, out out2)) return "ÉCHEC : chkdsk n'a pas terminé dans le temps imparti.";
            log("chkdsk → code " + code2);
            if (code2 == 0) return "OK : aucune erreur trouvée sur " + t.Drive + ".";
            if (code2 == 1 || code2 == 2) return "OK : des erreurs ont été trouvées et corrigées sur " + t.Drive + ".";
            return "ÉCHEC : chkdsk n'a pas pu corriger toutes les erreurs (code " + code2 + "). Le disque est peut-être défaillant : examinez sa santé.";
        }

        static string RunSfc(BsodTarget t, Action<string> log)
        {
            // For an offline target, /offbootdir is set to the root and /offwindir to its Windows
            // folder, for example E:\ and E:\Windows.
            string args = t.Online ? "/scannow" : "/scannow /offbootdir=" + t.Root + " /offwindir=" + t.WinDir;
            log("sfc " + args + " (10 à 30 minutes)…");
            int code; string outp;
            if (!BootRepair.RunTool("sfc.exe", args, 3600000, out code, out outp)) return "ÉCHEC : sfc n'a pas terminé dans le temps imparti.";
            outp = Clean(outp);
            log("sfc → code " + code);
            // The output is matched in this order: no violations found, files repaired, unable to
            // fix, each in English or French. A non-zero exit code gives a warning only when none
            // of these match, and any other case is reported as success.
            if (Has(outp, "did not find any integrity violations", "n'a trouv", "aucune violation")) return "OK : aucun fichier système corrompu.";
            if (Has(outp, "successfully repaired", "les a r", "réparés", "reparés")) return "OK : des fichiers système corrompus ont été réparés.";
            if (Has(outp, "unable to fix", "n'a pas pu", "impossible de r")) return "ATTENTION : des fichiers corrompus n'ont pas pu être réparés. Essayez la réparation des composants (DISM) depuis Windows, ou une réinstallation en conservant vos fichiers.";
            if (code != 0) return "ATTENTION : sfc s'est terminé avec le code " + code + " : " + BootRepair.CondenseText(outp);
            return "OK : vérification des fichiers système terminée.";
        }

        static string RunDismRestore(Action<string> log)
        {
            log("DISM /RestoreHealth (connexion Internet requise, peut durer 15 à 30 minutes)…");
            int code; string outp;
            // /English requests English output, but only the exit code decides the result here.
            // The limit is one hour.
            if (!BootRepair.RunTool("dism.exe", "/Online /Cleanup-Image /RestoreHealth /English", 3600000, out code, out outp)) return "ÉCHEC : DISM n'a pas terminé dans le temps imparti.";
            log("DISM → code " + code);
            if (code != 0) return "ÉCHEC : DISM a échoué (code " + code + ") : " + BootRepair.CondenseText(Clean(outp));
            return "OK : les composants Windows ont été vérifiés et réparés.";
        }

        static string RunRevertPending(BsodTarget t, Action<string> log)
        {
            log("DISM /RevertPendingActions…");
            int code; string outp;
            // Runs against the offline image at the root, with a 30-minute limit (1,800,000 ms).
            if (!BootRepair.RunTool("dism.exe", "/Image:" + t.Root + " /Cleanup-Image /RevertPendingActions /English", 1800000, out code, out outp)) return "ÉCHEC : DISM n'a pas terminé dans le temps imparti.";
            log("DISM → code " + code);
            string pend = Path.Combine(t.WinDir, "WinSxS\\pending.xml");
            string moved = "";
            try
            {
                // pending.xml is moved aside whatever DISM returned, as long as DISM finished in
                // time. An earlier .avant-reparation file is deleted first so that File.Move does
                // not fail on an existing target. A failed move is added to the message and does
                // not change the result.
                if (File.Exists(pend))
                {
                    string dest = pend + ".avant-reparation";
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(pend, dest);
                    moved = " Le fichier pending.xml a été mis de côté.";
                }
            }
            catch (Exception e) { moved = " (pending.xml non déplacé : " + e.Message + ")"; }
            if (code == 0) return "OK : les opérations de mise à jour en attente ont été annulées." + moved;
            // A non-zero exit code still counts as success when the output says nothing was
            // pending.
            if (Has(outp, "no pending", "aucune")) return "OK : aucune opération en attente à annuler." + moved;
            return "ÉCHEC : l'annulation a échoué (code " + code + ") : " + BootRepair.CondenseText(Clean(outp)) + moved;
        }

        // Travail sur la ruche SYSTEM de l'OS hors-ligne : charger HKLM\ES_OFFLINE_BSOD, agir, décharger.
        static string WithSystemKey(BsodTarget t, Func<string, string> action, Action<string> log)
        {
            // Runs action on the control-set key path of the target and returns its result.
            // Online, that is the live CurrentControlSet and nothing is loaded; offline, the
            // SYSTEM hive is loaded under HKLM\ES_OFFLINE_BSOD and unloaded afterwards.
            if (t.Online) return action("HKLM\\SYSTEM\\CurrentControlSet");
            string hive = Path.Combine(t.WinDir, "System32\\config\\SYSTEM");
            if (!File.Exists(hive)) return "ÉCHEC : ruche SYSTEM introuvable.";
            int code; string outp;
            bool loaded = false;
            try
            {
                string backup = hive + ".avant-reparation";
                // The hive is copied once before loading. An existing .avant-reparation file is
                // left untouched, so it keeps the earliest copy, and a failed copy does not stop
                // the repair.
                try { if (!File.Exists(backup)) File.Copy(hive, backup); } catch { }
                // If loading fails, loaded stays false and no unload is attempted. The returned
                // message carries reg's exit code.
                if (!HardwareReady.Reg("load HKLM\\ES_OFFLINE_BSOD \"" + hive + "\"", out code, out outp) || code != 0) return "ÉCHEC : le registre du disque n'a pas pu être ouvert (code " + code + ").";
                loaded = true;
                // Select\Current names the control set in use, and a missing or non-positive value
                // keeps 1. Current = 2 gives ControlSet002, and the default gives ControlSet001.
                int current = 1;
                if (HardwareReady.Reg("query HKLM\\ES_OFFLINE_BSOD\\Select /v Current", out code, out outp) && code == 0)
                {
                    int cs = HardwareReady.ParseDword(outp);
                    if (cs > 0) current = cs;
                }
                return action("HKLM\\ES_OFFLINE_BSOD\\ControlSet" + current.ToString("000"));
            }
            finally
            {
                // The finally block unloads even when action throws. Up to six attempts are made,
                // each preceded by a forced collection that waits for finalizers, with a 700 ms
                // pause after each failed attempt.
                if (loaded)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        GC.Collect(); GC.WaitForPendingFinalizers();
                        if (HardwareReady.Reg("unload HKLM\\ES_OFFLINE_BSOD", out code, out outp) && code == 0) break;
                        Thread.Sleep(700);
                    }
                }
            }
        }

        static string RunCrashCfg(BsodTarget t, Action<string> log)
        {
            // The CrashControl values are written through WithSystemKey, so the same code works on
            // the live registry and on the loaded offline hive.
            return WithSystemKey(t, delegate (string prefix)
            {
                string crash = prefix + "\\Control\\CrashControl";
                int c; string o;
                bool ok = true;
                // &= does not short-circuit, so every value is written even after an earlier
                // failure. ok stays true only if all four reg commands return exit code 0.
                ok &= HardwareReady.Reg("add \"" + crash + "\" /v AutoReboot /t REG_DWORD /d 0 /f", out c, out o) && c == 0;
                ok &= HardwareReady.Reg("add \"" + crash + "\" /v CrashDumpEnabled /t REG_DWORD /d 3 /f", out c, out o) && c == 0; // minidump
                ok &= HardwareReady.Reg("add \"" + crash + "\" /v LogEvent /t REG_DWORD /d 1 /f", out c, out o) && c == 0;
                ok &= HardwareReady.Reg("add \"" + crash + "\" /v MinidumpsCount /t REG_DWORD /d 20 /f", out c, out o) && c == 0;
                log("réglages CrashControl écrits : " + (ok ? "oui" : "avec erreurs"));
                return ok
                    ? "OK : au prochain écran bleu, Windows restera affiché (code lisible) et enregistrera un minidump exploitable par cet outil."
                    : "ÉCHEC : certains réglages n'ont pas pu être écrits.";
            }, log);
        }

        /// <summary>
        /// Copies each RegBack hive over its live counterpart in System32\config.
        /// </summary>
        static string RunRegBack(BsodTarget t, Action<string> log)
        {
            string configDir = Path.Combine(t.WinDir, "System32\\config");
            string regBack = Path.Combine(configDir, "RegBack");
            if (!Directory.Exists(regBack)) return "ÉCHEC : aucun dossier RegBack sur ce Windows.";
            int copied = 0;
            // The five hives are handled independently: a failure on one is logged and the others
            // still proceed.
            string[] hives = { "SYSTEM", "SOFTWARE", "SAM", "SECURITY", "DEFAULT" };
            foreach (string h in hives)
            {
                string src = Path.Combine(regBack, h);
                string dest = Path.Combine(configDir, h);
                // Missing copies and copies under 32 KiB (32,768 bytes) are skipped, so an empty
                // RegBack placeholder counts as nothing to restore.
                if (!File.Exists(src) || new FileInfo(src).Length < 32 * 1024) continue;
                try
                {
                    string backup = dest + ".avant-reparation";
                    // The live hive is backed up only when no .avant-reparation file exists yet,
                    // so a second run keeps the first backup. The RegBack copy then overwrites the
                    // live file.
                    if (File.Exists(dest) && !File.Exists(backup)) File.Copy(dest, backup);
                    File.Copy(src, dest, true);
                    copied++;
                    log("restauré : " + h);
                }
                catch (Exception e) { log("échec " + h + " : " + e.Message); }
            }
            // When every hive was skipped or failed, the result is ÉCHEC.
            if (copied == 0) return "ÉCHEC : la sauvegarde du registre (RegBack) est vide : Windows 10/11 ne la remplit plus par défaut.";
            return "OK : " + copied + " fichier(s) du registre restauré(s) depuis la sauvegarde (les anciens sont conservés en « .avant-reparation »).";
        }

        // Le volume porte l'indicateur sale = Windows a demandé une vérification disque.
        static bool VolumeDirty(string drive, Action<string> log)
        {
            // Returns true only when fsutil's output says the volume is dirty. A tool failure,
            // going past the 30-second limit or an exception all count as not dirty.
            try
            {
                int c; string o;
                if (!BootRepair.RunTool("fsutil.exe", "dirty query " + drive, 30000, out c, out o)) return false;
                o = Clean(o);
                // Clean phrases are tested before dirty ones. In French output, n'est pas counts
                // as clean only when incorrect does not appear.
                if (o.IndexOf("NOT Dirty", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (o.IndexOf("n'est pas", StringComparison.OrdinalIgnoreCase) >= 0 && o.IndexOf("incorrect", StringComparison.OrdinalIgnoreCase) < 0)) return false;
                return o.IndexOf("is Dirty", StringComparison.OrdinalIgnoreCase) >= 0 || o.IndexOf("est incorrect", StringComparison.OrdinalIgnoreCase) >= 0 || o.IndexOf("is dirty", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// DISM scope: the running system, or the offline image rooted at the target.
        /// </summary>
        static string DismTarget(BsodTarget t) { return t.Online ? "/Online" : ("/Image:" + t.Root); }

        /// <summary>
        /// Lists driver packages reported by DISM, newest date first. A DISM failure or going past
        /// the five-minute limit gives an empty list.
        /// </summary>
        public static List<DriverEntry> ListDrivers(BsodTarget t, Action<string> log)
        {
            List<DriverEntry> list = new List<DriverEntry>();
            int code; string outp;
            if (!BootRepair.RunTool("dism.exe", DismTarget(t) + " /Get-Drivers /English", 300000, out code, out outp)) return list;
            outp = Clean(outp);
            // DISM separates entries with blank lines. A block without a Published Name, such as
            // the tool's header text, is skipped.
            foreach (string block in Regex.Split(outp, @"\r?\n\s*\r?\n"))
            {
                string pub = Field(block, "Published Name");
                if (pub.Length == 0) continue;
                DriverEntry d = new DriverEntry();
                d.Published = pub;
                d.Original = Field(block, "Original File Name");
                d.Provider = Field(block, "Provider Name");
                d.ClassName = Field(block, "Class Name");
                d.Version = Field(block, "Version");
                DateTime dt;
                // Dates are parsed with en-US rules to match the /English output. A date that
                // cannot be parsed leaves Date unchanged.
                if (DateTime.TryParse(Field(block, "Date"), CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out dt)) d.Date = dt;
                list.Add(d);
            }
            list.Sort(delegate (DriverEntry a, DriverEntry b) { return b.Date.CompareTo(a.Date); });
            return list;
        }

        public static string RemoveDriver(BsodTarget t, string published, Action<string> log)
        {
            // Only names made of oem, digits and .inf are accepted, for example oem12.inf.
            // Anything else is refused before DISM runs, so the command line receives one plain
            // token.
            if (!Regex.IsMatch(published, @"^oem\d+\.inf$", RegexOptions.IgnoreCase)) return "ÉCHEC : nom de pilote invalide.";
            int code; string outp;
            if (!BootRepair.RunTool("dism.exe", DismTarget(t) + " /Remove-Driver /Driver:" + published + " /English", 300000, out code, out outp)) return "ÉCHEC : DISM n'a pas répondu.";
            log("dism /Remove-Driver " + published + " → code " + code);
            if (code != 0) return "ÉCHEC : le pilote n'a pas pu être retiré (code " + code + ") : " + BootRepair.CondenseText(Clean(outp));
            return "OK : le pilote " + published + " a été retiré.";
        }

        /// <summary>
        /// Lists installed updates reported by DISM, newest install first, with a ten-minute limit
        /// and an empty list on failure.
        /// </summary>
        public static List<PackageEntry> ListPackages(BsodTarget t, Action<string> log)
        {
            List<PackageEntry> list = new List<PackageEntry>();
            int code; string outp;
            if (!BootRepair.RunTool("dism.exe", DismTarget(t) + " /Get-Packages /English", 600000, out code, out outp)) return list;
            outp = Clean(outp);
            foreach (string block in Regex.Split(outp, @"\r?\n\s*\r?\n"))
            {
                string name = Field(block, "Package Identity");
                if (name.Length == 0) continue;
                PackageEntry p = new PackageEntry();
                p.Name = name;
                p.State = Field(block, "State");
                p.Type = Field(block, "Release Type");
                DateTime dt;
                if (DateTime.TryParse(Field(block, "Install Time"), CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out dt)) p.InstallTime = dt;
                // An entry is kept only if its State contains Installed and its Release Type
                // contains Update, Security or Hotfix.
                if (p.State.IndexOf("Installed", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (p.Type.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0 || p.Type.IndexOf("Security", StringComparison.OrdinalIgnoreCase) >= 0 || p.Type.IndexOf("Hotfix", StringComparison.OrdinalIgnoreCase) >= 0))
                    list.Add(p);
            }
            list.Sort(delegate (PackageEntry a, PackageEntry b) { return b.InstallTime.CompareTo(a.InstallTime); });
            return list;
        }

        public static string RemovePackage(BsodTarget t, string packageName, Action<string> log)
        {
            // Names are limited to letters, digits and the characters . _ ~ -; anything else is
            // refused before DISM runs. The limit is 30 minutes.
            if (!Regex.IsMatch(packageName, @"^[A-Za-z0-9._~\-]+$")) return "ÉCHEC : nom de mise à jour invalide.";
            int code; string outp;
            if (!BootRepair.RunTool("dism.exe", DismTarget(t) + " /Remove-Package /PackageName:" + packageName + " /English", 1800000, out code, out outp)) return "ÉCHEC : DISM n'a pas répondu.";
            log("dism /Remove-Package → code " + code);
            if (code != 0) return "ÉCHEC : la mise à jour n'a pas pu être désinstallée (code " + code + ") : " + BootRepair.CondenseText(Clean(outp));
            return "OK : la mise à jour a été désinstallée.";
        }

        static string Field(string block, string name)
        {
            // Finds the first line in the block that starts with the field name, optional spaces
            // and a colon, and returns the rest of that line trimmed: "Class Name : Display" gives
            // Display. Trim also removes the carriage return of Windows line endings, which the
            // dot matches. If there is no such line, the result is an empty string.
            Match m = Regex.Match(block, @"^\s*" + Regex.Escape(name) + @"\s*:\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }
    }
}

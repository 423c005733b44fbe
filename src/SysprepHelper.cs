/*
 * Launches sysprep to generalize the system disk, then works out why it failed and offers repairs.
 * Run checks that sysprep.exe exists and that licence rearms remain, starts sysprep and waits for
 * it to exit. A zero exit code counts as success only if a real system shutdown follows. Otherwise
 * Diagnose reads the Panther logs written since the launch time, fills the SysprepReport flags and
 * chooses one summary. The BitLocker helpers and RemovePackages are separate repair actions a
 * caller can run after reading the report, before trying Run again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;

namespace DiskCloner {
    /// <summary>
    /// Diagnostic et réparation d'un disque maître récalcitrant.
    ///
    /// Trois causes courantes font échouer la généralisation : une application du Store
    /// installée pour un seul utilisateur, un disque système chiffré BitLocker, ou
    /// l'épuisement du nombre de réarmements de licence.
    /// </summary>
    public sealed class SysprepReport {
        /// <summary>
        /// Set to true as soon as Process.Start returns inside Run; it stays false when sysprep.exe
        /// is missing or rearms are exhausted.
        /// </summary>
        public bool Started;
        /// <summary>
        /// True only when sysprep exited with code 0 and a SessionEnding event followed within 20
        /// seconds.
        /// </summary>
        public bool GenConfirmed;
        public bool BitLocker;
        public bool RearmExhausted;
        /// <summary>
        /// Stays at -1 whenever sysprep was never actually launched.
        /// </summary>
        public int ExitCode = -1;
        /// <summary>
        /// Distinct package full names found in the log, kept in the order they first appear.
        /// </summary>
        public System.Collections.Generic.List<string> BlockingPackages = new System.Collections.Generic.List<string>();
        public int RemainingRearms = -1; // -1 = inconnu
        /// <summary>
        /// Up to 12 distinct trimmed log lines containing both "Error" and "SYSPRP", joined with
        /// newlines.
        /// </summary>
        public string KeyErrors = "";
        public string Summary = "";
    }

    public static class SysprepHelper {
        // Dossier de sysprep : System32\Sysprep.
        static readonly string SysprepDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "Sysprep");
        /// <summary>
        /// Folder holding setuperr.log and setupact.log; Diagnose reads both and LogFolder exposes
        /// it.
        /// </summary>
        static string PantherDir { get { return Path.Combine(SysprepDir, "Panther"); } }

        // ── mesures Windows ────────────────────────────────────────
        public static bool BitLockerActive() {
            // Falls back to "C:" when the SystemDrive variable is missing or empty.
            string driveLetter = Environment.GetEnvironmentVariable("SystemDrive");
            if (string.IsNullOrEmpty(driveLetter)) driveLetter = "C:";
            try {
                // Connecting to the BitLocker WMI namespace throws when it is absent or access is
                // refused; the catch then reports no encryption.
                var scope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
                scope.Connect();
                // Escapes backslashes and single quotes for the WQL string literal; a normal value
                // such as "C:" passes through unchanged.
                string escapedDrive = driveLetter.Replace("\\", "\\\\").Replace("'", "\\'");
                var query = new ObjectQuery(
                    "SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter='" + escapedDrive + "'");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                    foreach (ManagementObject vol in searcher.Get()) {
                        object prot = vol["ProtectionStatus"];
                        // ProtectionStatus 1 means protection is on.
                        if (prot != null && Convert.ToInt32(prot) == 1) return true;
                        object conv = vol["ConversionStatus"];
                        // A non-zero ConversionStatus means the volume is not fully decrypted, so
                        // a volume with suspended protection still counts as encrypted.
                        if (conv != null && Convert.ToInt32(conv) != 0) return true;
                    }
            } catch { }
            return false;
        }

        static string SystemDriveLetter() {
            string d = Environment.GetEnvironmentVariable("SystemDrive");
            return string.IsNullOrEmpty(d) ? "C:" : d;
        }

        // Le déchiffrement se poursuit en arrière-plan après le démarrage :
        // sysprep ne peut pas être relancé avant qu'il soit terminé.
        public static string StartBitLockerDecryption(Action<string> log) {
            // The command always targets the system drive, the same one BitLockerActive checks.
            string drive = SystemDriveLetter();
            try {
                ProcessStartInfo psi = new ProcessStartInfo("manage-bde.exe", "-off " + drive) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (Process p = Process.Start(psi)) {
                    string o = p.StandardOutput.ReadToEnd(), e = p.StandardError.ReadToEnd();
                    p.WaitForExit(30000);
                    log("manage-bde -off " + drive + " : code " + p.ExitCode);
                    // Success requires both that the process ended within the 30 seconds and that
                    // it returned 0; otherwise the trimmed stdout and stderr are appended to the
                    // message, or "(cause inconnue)" if both are empty.
                    return p.HasExited && p.ExitCode == 0
                        ? "Déchiffrement démarré sur " + drive + ". Il se poursuit en arrière-plan (cela peut prendre du temps selon la taille du disque) : vérifiez la progression avant de relancer sysprep."
                        : "Impossible de démarrer le déchiffrement" + ((o + " " + e).Trim().Length > 0 ? " : " + (o + " " + e).Trim() : " (cause inconnue).");
                }
            } catch (Exception ex) {
                return "Impossible de démarrer le déchiffrement : " + ex.Message;
            }
        }

        public static string GetBitLockerStatusText(Action<string> log) {
            string drive = SystemDriveLetter();
            try {
                ProcessStartInfo psi = new ProcessStartInfo("manage-bde.exe", "-status " + drive) {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
                };
                using (Process p = Process.Start(psi)) {
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);
                    log("manage-bde -status " + drive + " : code " + p.ExitCode);
                    // Scans lines in output order and returns the first one matching either test,
                    // for example an encryption percentage line or a protection-off line.
                    foreach (string line in o.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                        string t = line.Trim();
                        // Catches lines made only of spaces, which RemoveEmptyEntries does not
                        // drop.
                        if (t.Length == 0) continue;
                        if (System.Text.RegularExpressions.Regex.IsMatch(t, "chiffr|encrypt", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                            && System.Text.RegularExpressions.Regex.IsMatch(t, "%|Pourcentage|Percentage", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            return t;
                        if (System.Text.RegularExpressions.Regex.IsMatch(t, "Protection.*(Off|Désactiv)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                            || System.Text.RegularExpressions.Regex.IsMatch(t, "FullyDecrypted|Entièrement déchiffré", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            return t;
                    }
                    // No recognised line: the whole raw output is returned so the user still sees
                    // something.
                    return o.Trim().Length > 0 ? "État brut : " + o.Trim() : "État introuvable.";
                }
            } catch (Exception ex) {
                return "Impossible de lire l'état : " + ex.Message;
            }
        }

        // Réarmements de licence restants, lus auprès du service de licence ; -1 si inconnu.
        public static int RemainingRearmCount() {
            try {
                var scope = new ManagementScope(@"\\.\root\CIMV2");
                scope.Connect();
                var query = new ObjectQuery("SELECT RemainingWindowsReArmCount FROM SoftwareLicensingService");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                    foreach (ManagementObject svc in searcher.Get()) {
                        object v = svc["RemainingWindowsReArmCount"];
                        // Returns the first non-null value found; -1 means no instance, no value,
                        // or a WMI failure.
                        if (v != null) return Convert.ToInt32(v);
                    }
            } catch { }
            return -1;
        }

        public static bool SysprepRunning() {
            // A failure while listing processes is reported as "not running".
            try { return Process.GetProcessesByName("sysprep").Length > 0; } catch { return false; }
        }

        // ── sysprep ────────────────────────────────────────────────
        public static SysprepReport Run(Action<string> log) {
            var rep = new SysprepReport();
            string exe = Path.Combine(SysprepDir, "sysprep.exe");
            // Returns early with Started false and ExitCode -1.
            if (!File.Exists(exe)) { rep.Summary = "L'outil " + exe + " est introuvable sur ce PC."; return rep; }

            rep.RemainingRearms = RemainingRearmCount();
            log("réarmements de licence restants sur cette installation : " + rep.RemainingRearms + " (-1 = inconnu)");
            // Only an exact 0 stops the launch; an unknown count (-1) still lets sysprep run.
            if (rep.RemainingRearms == 0) {
                rep.RearmExhausted = true;
                rep.Summary = "Cette installation de Windows a atteint la limite de généralisations (réarmements) autorisée par Windows lui-même : sysprep échouera systématiquement, quel que soit l'état des applications ou de BitLocker. Il n'existe aucun moyen d'augmenter cette limite — il faut repartir d'une installation Windows neuve (jamais sysprep) pour créer un nouveau disque maître.";
                return rep;
            }

            // Moved back two seconds so Diagnose still keeps log lines stamped just before the
            // launch, since log timestamps only have one-second precision.
            DateTime started = DateTime.Now.AddSeconds(-2);
            try {
                // WaitForExit has no timeout here, so the calling thread blocks until sysprep
                // ends.
                using (Process p = Process.Start(new ProcessStartInfo(exe, "/generalize /oobe /shutdown /quiet") {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = SysprepDir
                })) { rep.Started = true; p.WaitForExit(); rep.ExitCode = p.ExitCode; }
            } catch (Exception ex) { rep.Summary = "Impossible de lancer sysprep : " + ex.Message; return rep; }

            log("sysprep termine, code " + rep.ExitCode);
            if (rep.ExitCode == 0) {
                // Le code 0 ne suffit pas : avec /shutdown, une vraie réussite est suivie
                // d'un arrêt réel du système, que l'on attend ici.
                rep.GenConfirmed = WaitForRealShutdown(TimeSpan.FromSeconds(20), log);
                // On a confirmed success, Diagnose is skipped and Summary stays empty.
                if (rep.GenConfirmed) return rep;
            }

            // Reached on a non-zero exit code, or on a zero code with no shutdown observed.
            Diagnose(rep, started);
            if (rep.Summary.Length == 0)
                rep.Summary = rep.ExitCode == 0
                    ? "Sysprep a rendu la main sans code d'erreur, mais l'ordinateur n'a montré aucun signe réel d'arrêt dans les secondes qui ont suivi, comme il devrait le faire en cas de vraie réussite (l'option /shutdown a été demandée). La généralisation a probablement échoué silencieusement."
                    : "Sysprep a rendu la main avec le code d'erreur " + rep.ExitCode + ", sans cause reconnue dans le journal.";
            return rep;
        }

        /// <summary>
        /// Subscribes to SessionEnding and polls every 250 ms; a 20-second timeout therefore gives
        /// at most about 80 checks.
        /// </summary>
        static bool WaitForRealShutdown(TimeSpan timeout, Action<string> log) {
            bool seen = false;
            Microsoft.Win32.SessionEndingEventHandler h = (s, e) => { seen = true; };
            Microsoft.Win32.SystemEvents.SessionEnding += h;
            try {
                DateTime until = DateTime.Now.Add(timeout);
                while (!seen && DateTime.Now < until) System.Threading.Thread.Sleep(250);
            } finally {
                // Removed in finally so the handler does not stay attached to the static
                // SystemEvents after the wait.
                Microsoft.Win32.SystemEvents.SessionEnding -= h;
            }
            log(seen ? "arrêt système réel détecté : généralisation confirmée"
                     : "aucun arrêt système détecté après " + timeout.TotalSeconds + " s : généralisation non confirmée");
            return seen;
        }

        public static void ShutdownNow() {
            try {
                // Immediate shutdown with no delay; any start failure is silently ignored.
                Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 0") { UseShellExecute = false, CreateNoWindow = true });
            } catch { }
        }

        /// <summary>
        /// Relit les journaux de sysprep (Panther) et classe l'échec : applications du
        /// Store installées pour un seul utilisateur d'abord, puis BitLocker, puis la
        /// limite de réarmements.
        /// </summary>
        public static void Diagnose(SysprepReport rep, DateTime since) {
            var lines = new System.Collections.Generic.List<string>();
            // setuperr.log is read first, so its lines come before those of setupact.log and get
            // first claim on the 12 KeyErrors slots.
            foreach (string f in new[] { "setuperr.log", "setupact.log" }) {
                try {
                    string path = Path.Combine(PantherDir, f);
                    if (!File.Exists(path)) continue;
                    // The share flags let the file be read even while another process still has it
                    // open for writing or deletion.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8)) {
                        var all = new System.Collections.Generic.List<string>();
                        string l;
                        bool keep = false;
                        while ((l = sr.ReadLine()) != null) {
                            DateTime ts;
                            // Only lines that start with a "yyyy-MM-dd HH:mm:ss" timestamp update
                            // keep. Continuation lines follow the last decision, and lines before
                            // the first timestamp are dropped because keep starts as false.
                            if (l.Length >= 19 && DateTime.TryParseExact(l.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out ts))
                                keep = ts >= since;
                            if (keep) all.Add(l);
                        }
                        // Keeps only the last 2500 selected lines of each file; for example, 3000
                        // lines gives start = 500.
                        int start = Math.Max(0, all.Count - 2500);
                        for (int i = start; i < all.Count; i++) lines.Add(all[i]);
                    }
                } catch { }
            }

            // The captured name uses the same character set that RemovePackages accepts, so names
            // taken from the log pass its filter.
            var pkgRe = new System.Text.RegularExpressions.Regex(
                @"Package\s+([A-Za-z0-9._~\-]+)\s+was installed for a user, but not provisioned for all users",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var keys = new System.Collections.Generic.List<string>();
            foreach (string line in lines) {
                var m = pkgRe.Match(line);
                if (m.Success && !rep.BlockingPackages.Contains(m.Groups[1].Value)) rep.BlockingPackages.Add(m.Groups[1].Value);
                if (line.IndexOf("BitLocker is on for the OS volume", StringComparison.OrdinalIgnoreCase) >= 0)
                    rep.BitLocker = true;
                if (System.Text.RegularExpressions.Regex.IsMatch(line, "0x800F0975|maximum number of times",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    rep.RearmExhausted = true;
                if (line.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0
                    && line.IndexOf("SYSPRP", StringComparison.OrdinalIgnoreCase) >= 0
                    && keys.Count < 12 && !keys.Contains(line.Trim()))
                    keys.Add(line.Trim());
            }
            // A live WMI check can set the flag even when the log never mentions BitLocker.
            if (BitLockerActive()) rep.BitLocker = true;
            rep.KeyErrors = string.Join("\n", keys.ToArray());

            // Only one summary is chosen, in fixed priority order: blocking packages, then
            // BitLocker, then rearm limit, then a generic message.
            if (rep.BlockingPackages.Count > 0)
                rep.Summary = rep.BlockingPackages.Count + " application(s) du Microsoft Store installée(s) pour un seul utilisateur bloquent sysprep. L'application peut les retirer (ce sont des applications du Store, sans effet sur vos logiciels ni vos données).";
            else if (rep.BitLocker)
                rep.Summary = "Le chiffrement BitLocker est actif sur le disque système : sysprep ne peut pas généraliser un disque chiffré. Déchiffrez d'abord le disque (commande : manage-bde -off C:), attendez la fin, puis relancez.";
            else if (rep.RearmExhausted)
                rep.Summary = "Windows a déjà utilisé le nombre maximal de généralisations autorisées : sysprep ne peut plus être lancé sur cette installation. Utilisez une installation de Windows neuve pour le disque maître.";
            else
                rep.Summary = "Sysprep n'a pas pu valider cette installation de Windows. La cause n'est pas l'une des trois causes courantes (applications du Store, BitLocker, limite de généralisation).";
        }

        /// <summary>
        /// Retire les applications du Store installées pour un seul utilisateur
        /// (Remove-AppxPackage pour tous les utilisateurs). Retourne le nombre retiré.
        /// </summary>
        public static int RemovePackages(System.Collections.Generic.List<string> fullNames, Action<string> log) {
            int n = 0;
            foreach (string name in fullNames) {
                // identifiant sûr pour une ligne de commande : lettres, chiffres, .  _  ~  -
                if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z0-9._~\-]+$")) { log("nom de paquet ignoré : " + name); continue; }
                try {
                    using (Process p = Process.Start(new ProcessStartInfo("powershell.exe",
                        "-NoProfile -Command \"Remove-AppxPackage -Package '" + name + "' -AllUsers -ErrorAction Stop\"")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true })) {
                        string err = p.StandardError.ReadToEnd();
                        // Waits up to two minutes; a process still running then has HasExited
                        // false, so it is logged as a failure and not counted.
                        p.WaitForExit(120000);
                        if (p.HasExited && p.ExitCode == 0) { n++; log("retiré : " + name); }
                        else log("échec du retrait de " + name + " : " + err.Trim());
                    }
                } catch (Exception ex) { log("retrait impossible de " + name + " : " + ex.Message); }
            }
            // Counts only packages whose PowerShell command exited with 0; skipped or failed names
            // are only logged.
            return n;
        }

        /// <summary>
        /// Path to the Panther logs, so a caller can show the user where the logs are.
        /// </summary>
        public static string LogFolder { get { return PantherDir; } }
    }
}

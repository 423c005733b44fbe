using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DiskCloner
{
    /// <summary>
    /// Prépare le Windows installé pour un matériel qui lui est INCONNU. Tout se fait dans des
    /// ruches chargées HORS-LIGNE, juste après l'application de l'image :
    ///   1) les pilotes de stockage universels déjà installés dans Windows sont activés au
    ///      démarrage (sans en ajouter, sans toucher un fichier) ;
    ///   2) le drapeau « Windows To Go » (PortableOperatingSystem) hérité de l'USB est ôté.
    /// L'état de généralisation Sysprep est seulement lu, jamais modifié.
    /// Toujours non bloquant : un échec ne réduit JAMAIS le succès d'un clonage déjà écrit.
    /// </summary>
    public static class HardwareReady
    {
        /// <summary>
        /// Each method mounts under its own key (ES_OFFLINE_SYS, ES_OFFLINE_SYS2, ES_OFFLINE_SYS3),
        /// so a hive left loaded by one call does not block the load in another.
        /// </summary>
        const string MountKey = "ES_OFFLINE_SYS";

        // Les pilotes d'accès au stockage qui font leur travail sans leur propre interface PnP :
        // après un clonage ou sur un matériel différent du disque source, les réactiver permet
        // au Windows cloné de voir ses disques au premier démarrage.
        static readonly string[] StorageServices = new[]
        {
            "storahci", "stornvme", "storufs", "msahci", "amdsata", "amdxata",
            "iaStorV", "iaStorAC", "iaStorAVC", "iaStorAfs", "vmd", "iaStorVD"
        };

        /// <returns>Une ligne de synthèse pour le journal, ou chaîne vide.</returns>
        public static string Apply(string winRoot, Action<string> log)
        {
            string sysHive = Path.Combine(winRoot, @"Windows\System32\config\SYSTEM");
            if (!File.Exists(sysHive)) { log("matériel : ruche SYSTEM introuvable, étape ignorée"); return ""; }

            bool mounted = false;
            try
            {
                // The copy is made only once, so a second run never overwrites the pre-deployment
                // copy with an already modified hive. If the copy fails, nothing is written.
                string backup = sysHive + ".avant-deploiement";
                try { if (!File.Exists(backup)) File.Copy(sysHive, backup); }
                catch (Exception e) { log("matériel : sauvegarde de la ruche impossible (" + e.Message + ")"); return ""; }

                int code; string o;
                // The code stays -1 when reg.exe could not be started or timed out.
                if (!Reg(@"load HKLM\" + MountKey + " \"" + sysHive + "\"", out code, out o) || code != 0)
                {
                    log("matériel : ruche non chargée (code " + code + ")");
                    return "";
                }
                mounted = true;

                // Select\Current gives the active control set. The default is 1 when it is missing
                // or unreadable (ParseDword gives -1). For example, Current = 2 gives
                // "ControlSet002".
                int current = 1;
                if (Reg(@"query HKLM\" + MountKey + @"\Select /v Current", out code, out o) && code == 0)
                {
                    int v = ParseDword(o);
                    if (v > 0) current = v;
                }
                string cs = "ControlSet" + current.ToString("000");

                // (1) Pilote de stockage universel présent mais non chargé au démarrage (Start ≠ 0) → activer.
                //     Un pilote absent du système n'est PAS recréé : il serait orphelin.
                var enabled = new List<string>();
                foreach (string svc in StorageServices)
                {
                    string path = @"HKLM\" + MountKey + @"\" + cs + @"\Services\" + svc;
                    // A service with no key is skipped and never created.
                    if (!(Reg("query " + path + " /v Start", out code, out o) && code == 0)) continue;
                    int start = ParseDword(o);
                    // An unreadable Start (-1) is not 0, so it falls through like any other
                    // non-boot value.
                    if (start == 0) continue;                    // 0 : déjà chargé au démarrage, ne pas toucher

                    // Le pilote doit exister dans CE Windows, sinon on ne touche à rien.
                    string imagePath = null;
                    if (Reg("query " + path + " /v ImagePath", out code, out o) && code == 0)
                        imagePath = ParseString(o);
                    // With no ImagePath, the file is looked up as drivers\<svc>.sys.
                    string driver = ResolveDriver(winRoot, imagePath, svc);
                    if (driver == null || !File.Exists(driver))
                    {
                        log("matériel : pilote " + svc + " sans fichier dans ce Windows, laissé tel quel");
                        continue;
                    }
                    if (Reg("add " + path + " /v Start /t REG_DWORD /d 0 /f", out code, out o) && code == 0)
                    {
                        enabled.Add(svc);
                        log("matériel : pilote de stockage " + svc + " activé au démarrage (était " + start + ")");
                    }
                }

                // (2) Marqueur Windows To Go hérité de l'USB, dans chaque jeu de contrôle.
                string flagNote = "";
                // cs is usually ControlSet001 again. On the repeat pass the value already reads 0,
                // so nothing is written twice.
                foreach (string cs2 in new[] { "ControlSet001", "ControlSet002", cs })
                {
                    string ctl = @"HKLM\" + MountKey + @"\" + cs2 + @"\Control";
                    if (Reg("query " + ctl + " /v PortableOperatingSystem", out code, out o) && code == 0)
                    {
                        int v = ParseDword(o);
                        if (v != 0 && Reg("add " + ctl + " /v PortableOperatingSystem /t REG_DWORD /d 0 /f", out code, out o) && code == 0)
                        {
                            flagNote = "marqueur « Windows To Go » retiré (plus de message « gardez la clé USB connectée »)";
                            log("matériel : PortableOperatingSystem remis à 0 dans " + cs2);
                        }
                    }
                }

                // flagNote is empty when no control set carried the flag, so the summary can be
                // "".
                if (enabled.Count == 0)
                {
                    log("matériel : pilotes de stockage déjà prêts");
                    return flagNote;
                }
                return "pilotes de stockage universels activés (" + string.Join(", ", enabled.ToArray()) + ")"
                    + (flagNote.Length > 0 ? " ; " + flagNote : "");
            }
            catch (Exception ex) { log("matériel : étape interrompue (" + ex.Message + ")"); return ""; }
            finally
            {
                if (mounted)
                {
                    // A loaded hive cannot be unloaded while handles to it are open. Collecting
                    // first releases the ones held by unfinalized objects of this process. There
                    // are at most 6 tries, about 4.2 s of waiting. If every try fails, the hive
                    // stays mounted and nothing is logged.
                    for (int i = 0; i < 6; i++)
                    {
                        try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
                        int rc; string o;
                        if (Reg(@"unload HKLM\" + MountKey, out rc, out o) && rc == 0) break;
                        System.Threading.Thread.Sleep(700);
                    }
                }
            }
        }

        /// <summary>
        /// Pilotes de stockage présents (leur fichier existe) mais non chargés au démarrage
        /// (Start ≠ 0). Ne modifie RIEN. Sert uniquement à SIGNALER un risque juste avant
        /// d'écrire le disque — jamais à bloquer le clonage.
        /// </summary>
        public static List<string> DisabledStorageDrivers(string winRoot, Action<string> log)
        {
            var found = new List<string>();
            string sysHive = Path.Combine(winRoot, @"Windows\System32\config\SYSTEM");
            if (!File.Exists(sysHive)) return found;
            // Clé de montage distincte de celle d'Apply().
            const string key = "ES_OFFLINE_SYS3";
            bool mounted = false;
            try
            {
                int code; string o;
                // Any load failure yields an empty list, the same as "nothing to report".
                if (!Reg("load HKLM\\" + key + " \"" + sysHive + "\"", out code, out o) || code != 0) return found;
                mounted = true;

                int current = 1;
                if (Reg(@"query HKLM\" + key + @"\Select /v Current", out code, out o) && code == 0)
                {
                    int v = ParseDword(o);
                    if (v > 0) current = v;
                }
                string cs = "ControlSet" + current.ToString("000");
                foreach (string svc in StorageServices)
                {
                    string path = @"HKLM\" + key + @"\" + cs + @"\Services\" + svc;
                    if (!(Reg("query " + path + " /v Start", out code, out o) && code == 0)) continue;
                    if (ParseDword(o) == 0) continue;   // 0 = déjà chargé au démarrage
                    string imagePath = null;
                    if (Reg("query " + path + " /v ImagePath", out code, out o) && code == 0)
                        imagePath = ParseString(o);
                    string driver = ResolveDriver(winRoot, imagePath, svc);
                    // These are the same tests Apply uses before writing, so this list is what
                    // Apply would enable. It follows StorageServices order.
                    if (driver != null && File.Exists(driver)) found.Add(svc);
                }
            }
            catch (Exception ex) { if (log != null) log("pilotes de stockage : " + ex.Message); }
            finally
            {
                if (mounted)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
                        int rc; string o;
                        if (Reg(@"unload HKLM\" + key, out rc, out o) && rc == 0) break;
                        System.Threading.Thread.Sleep(700);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// GeneralizationState du Sysprep du Windows cloné, ou -1 si elle est absente ou
        /// illisible. MESURE SEULE, rien n'est écrit.
        /// </summary>
        public static int GeneralizationState(string winRoot, Action<string> log)
        {
            string sysHive = Path.Combine(winRoot, @"Windows\System32\config\SYSTEM");
            if (!File.Exists(sysHive)) return -1;
            bool mounted = false;
            try
            {
                int code; string o;
                if (!Reg(@"load HKLM\ES_OFFLINE_SYS2 """ + sysHive + "\"", out code, out o) || code != 0)
                { log("sysprep : ruche non lisible (code " + code + ")"); return -1; }
                mounted = true;
                if (Reg(@"query HKLM\ES_OFFLINE_SYS2\Setup\Status\SysprepStatus /v GeneralizationState", out code, out o) && code == 0)
                {
                    // A value that is not a REG_DWORD also comes back as -1, the same as "absent".
                    int v = ParseDword(o);
                    log("sysprep : GeneralizationState = " + v);
                    return v;
                }
                log("sysprep : état de généralisation absent");
                return -1;
            }
            catch (Exception ex) { log("sysprep : lecture impossible (" + ex.Message + ")"); return -1; }
            finally
            {
                if (mounted)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
                        int rc; string o;
                        if (Reg(@"unload HKLM\ES_OFFLINE_SYS2", out rc, out o) && rc == 0) break;
                        System.Threading.Thread.Sleep(700);
                    }
                }
            }
        }

        // ---------------- utilitaires ----------------

        internal static string ResolveDriver(string winRoot, string imagePath, string svc)
        {
            if (string.IsNullOrEmpty(imagePath))
                return Path.Combine(winRoot, @"Windows\System32\drivers\" + svc + ".sys");
            // Examples: "\SystemRoot\System32\drivers\stornvme.sys" →
            // winRoot\Windows\System32\drivers\stornvme.sys; "\??\C:\Windows\x.sys" →
            // winRoot\Windows\x.sys; "System32\drivers\x.sys" →
            // winRoot\Windows\System32\drivers\x.sys.
            string p = imagePath.Trim().Trim('"');
            // Normalise les formes \SystemRoot\..., \??\C:\... en chemin relatif au volume Windows.
            if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) p = p.Substring(12);
            else if (p.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase)) p = p.Substring(4);
            // The drive letter is dropped because it names the source volume, not winRoot.
            if (p.Length > 2 && p[1] == ':') p = p.Substring(3);
            p = p.TrimStart('\\');
            if (p.StartsWith("Windows\\", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(winRoot, p);
            return Path.Combine(winRoot, "Windows", p);
        }

        /// <summary>
        /// Takes the first token after REG_DWORD. For example, "Start    REG_DWORD    0x3" gives 3.
        /// The 9 is the length of "REG_DWORD". Null input, a missing type or a bad token give -1.
        /// </summary>
        internal static int ParseDword(string output)
        {
            if (output == null) return -1;
            int i = output.IndexOf("REG_DWORD", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return -1;
            string rest = output.Substring(i + 9).Trim();
            int j = 0; while (j < rest.Length && !char.IsWhiteSpace(rest[j])) j++;
            string token = rest.Substring(0, j);
            try
            {
                if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    return Convert.ToInt32(token.Substring(2), 16);
                return Convert.ToInt32(token);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the rest of the first line that holds the type, trimmed. The 13 and 6 are the
        /// lengths of the two type names. Variables such as %SystemRoot% are returned unexpanded.
        /// </summary>
        internal static string ParseString(string output)
        {
            if (output == null) return null;
            int i = output.IndexOf("REG_EXPAND_SZ", StringComparison.OrdinalIgnoreCase);
            int len = 13;
            if (i < 0) { i = output.IndexOf("REG_SZ", StringComparison.OrdinalIgnoreCase); len = 6; }
            if (i < 0) return null;
            string rest = output.Substring(i + len);
            int nl = rest.IndexOf('\n');
            if (nl >= 0) rest = rest.Substring(0, nl);
            return rest.Trim();
        }

        /// <summary>
        /// Lance reg.exe avec le jeton du processus. Si un « load » ou un « unload » échoue
        /// (privilège manquant par exemple), la commande est relancée via un processus SYSTÈME.
        /// Le repli ne sert qu'en cas d'échec, jamais en fonctionnement normal.
        /// </summary>
        internal static bool Reg(string args, out int code, out string output)
        {
            bool ok = RegDirect(args, out code, out output);
            // Repli seulement là où une ruche se charge/se décharge : c'est là que le
            // privilège de reg.exe peut manquer. Une lecture en jeton direct suffit
            // pour tous les autres appels.
            bool loadUnload = args.StartsWith("load ", StringComparison.OrdinalIgnoreCase)
                           || args.StartsWith("unload ", StringComparison.OrdinalIgnoreCase);
            // If the SYSTEM fallback also fails, the direct result is returned unchanged.
            if (loadUnload && (!ok || code != 0))
            {
                int c; string o;
                // The fallback waits up to 90 s, three times the direct timeout.
                if (SystemTask.Run("reg.exe", args, 90000, out c, out o)) { code = c; output = o; return true; }
            }
            return ok;
        }

        static bool RegDirect(string args, out int code, out string output)
        {
            code = -1; output = "";
            try
            {
                var psi = new ProcessStartInfo("reg.exe", args);
                psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true; psi.CreateNoWindow = true;
                using (var p = Process.Start(psi))
                {
                    // Standard error is read and discarded. Only standard output is parsed.
                    string so = p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                    // On timeout the process is killed and code stays -1.
                    if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return false; }
                    // true only means reg.exe ran. Callers must still check code.
                    code = p.ExitCode; output = so; return true;
                }
            }
            catch { return false; }
        }
    }
}

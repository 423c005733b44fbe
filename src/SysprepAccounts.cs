using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;

namespace DiskCloner {
    // Préparation d'un disque maître.
    //
    // Un disque cloné garde les comptes locaux du PC maître : la copie affiche donc
    // encore l'ancien compte, souvent nominatif.
    //
    // Ce module génère un script qui supprime ces comptes le PREMIER démarrage après le
    // déploiement, et qui se désintègre ensuite.
    //
    // Filet de sécurité : le script ne touche rien tant que Windows n'a pas repris une
    // identité neuve (SID de domaine machine différent de celui du disque maître) et
    // qu'un nouveau compte administrateur local n'existe pas.
    public static class SysprepAccounts {

        public const string TaskName = "ES-RemoveOldAccounts";
        private const string Marker = "REM ES-RemoveOldAccounts";
        private static readonly string CallLine =
@"powershell.exe -NoProfile -ExecutionPolicy RemoteSigned -File ""%WINDIR%\Setup\Scripts\ES-RemoveOldAccounts.ps1""";

        static string ScriptsDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Setup\Scripts"); }
        }
        public static string ScriptPath { get { return Path.Combine(ScriptsDir, "ES-RemoveOldAccounts.ps1"); } }
        public static string SetupCompletePath { get { return Path.Combine(ScriptsDir, "SetupComplete.cmd"); } }

        // Comptes locaux humains (ni système, ni service, ni invité).
        public static List<LocalUserInfo> ListLocalUsers() {
            var list = new List<LocalUserInfo>();
            // Any WMI failure is swallowed, so the caller gets an empty list rather than an
            // exception.
            try {
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, SID, Disabled FROM Win32_UserAccount WHERE LocalAccount=True")) {
                    foreach (ManagementObject o in s.Get()) {
                        string sid = Convert.ToString(o["SID"]) ?? "";
                        if (IsBuiltinSid(sid)) continue;
                        // A missing Disabled value counts as enabled.
                        if (o["Disabled"] != null && Convert.ToBoolean(o["Disabled"])) continue;
                        string name = Convert.ToString(o["Name"]) ?? "";
                        if (name.Length == 0) continue;
                        list.Add(new LocalUserInfo {
                            Name = name, Sid = sid,
                            IsCurrent = string.Equals(name, Environment.UserName,
                                                      StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
            } catch { }
            // The current user comes first, and the others follow by name, ignoring case.
            list.Sort((a, b) => a.IsCurrent == b.IsCurrent
                ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                : (a.IsCurrent ? -1 : 1));
            return list;
        }

        // comptes intégrés exclus : Administrateur (500), Invité (501), DefaultAccount, WDAGUtility
        public static bool IsBuiltinSid(string sid) {
            // The hyphen in each suffix means only the final component of the SID matches, so a
            // relative ID such as 1500 is never mistaken for 500.
            return sid.EndsWith("-500") || sid.EndsWith("-501")
                || sid.EndsWith("-503") || sid.EndsWith("-504");
        }

        /// <summary>
        /// Doubling single quotes is the escape inside a PowerShell single-quoted literal. A null
        /// becomes ''.
        /// </summary>
        static string PsQuote(string s) { return "'" + (s ?? "").Replace("'", "''") + "'"; }

        // Script PowerShell autonome, exécuté en tâche planifiée au premier démarrage.
        public static string BuildScript(IList<string> names, string masterSid) {
            var q = new List<string>();
            foreach (string n in names) q.Add(PsQuote(n));
            var sb = new StringBuilder();
            sb.AppendLine("# Disk Cloner E-S : supprime l'ancien compte du PC maitre apres un deploiement sysprep.");
            sb.AppendLine("param([switch]$DryRun)");
            sb.AppendLine("$ErrorActionPreference = 'Continue'");
            sb.AppendLine("$old = @(" + string.Join(", ", q.ToArray()) + ")");
            sb.AppendLine("$masterSid = " + PsQuote(masterSid));
            // The log goes next to the script as ES-RemoveOldAccounts.log and is left behind after
            // the self-removal.
            sb.AppendLine("$log = Join-Path $PSScriptRoot " + PsQuote(Path.GetFileName(Marker.Replace("REM ", "")) + ".log"));
            sb.AppendLine("function L($m) { try { Add-Content -Path $log -Value ((Get-Date -Format 's') + '  ' + $m) } catch { } }");
            sb.AppendLine("try {");
            // 1. garde SID : sysprep a-t-il vraiment été appliqué à cette copie ?
            sb.AppendLine("  $cur = ((Get-LocalUser | Select-Object -First 1).SID.Value -replace '-\\d+$', '')");
            // An empty $masterSid would skip this guard, but Install never writes an empty one
            // because it refuses an empty SID first.
            sb.AppendLine("  if ($masterSid -and $cur -eq $masterSid) { L 'Ce PC a encore l''identite du PC maitre (sysprep non applique) : rien n''est supprime.'; exit 0 }");
            // 2. nouveau compte administrateur present ?
            sb.AppendLine("  $builtin = '-(500|501|503|504)$'");
            sb.AppendLine("  $users = @(Get-LocalUser | Where-Object { $_.Enabled -and $_.SID.Value -notmatch $builtin })");
            sb.AppendLine("  $admins = @()");
            sb.AppendLine("  try { $admins = @(Get-LocalGroupMember -SID 'S-1-5-32-544' -ErrorAction Stop | ForEach-Object { $_.SID.Value }) } catch { L ('groupe administrateurs illisible : ' + $_.Exception.Message) }");
            // The kept admin must be outside the old list and in Administrators (S-1-5-32-544) by
            // SID. If the group cannot be read, $admins stays empty and nothing is deleted.
            sb.AppendLine("  $keepAdmin = @($users | Where-Object { ($old -notcontains $_.Name) -and ($admins -contains $_.SID.Value) })");
            sb.AppendLine("  if ($keepAdmin.Count -eq 0) { L 'Aucun NOUVEAU compte administrateur pour le moment : rien n''est supprime.'; exit 0 }");
            // 3. suppression, une session ouverte = on reporte
            sb.AppendLine("  $remaining = $false");
            sb.AppendLine("  foreach ($n in $old) {");
            sb.AppendLine("    $u = Get-LocalUser -Name $n -ErrorAction SilentlyContinue");
            sb.AppendLine("    if (-not $u) { continue }");
            sb.AppendLine("    $sid = $u.SID.Value");
            sb.AppendLine("    $prof = @(Get-CimInstance Win32_UserProfile | Where-Object { $_.SID -eq $sid })");
            // A loaded profile means the account is in use, so it is skipped. $remaining keeps the
            // task and script for the next boot or logon.
            sb.AppendLine("    if ($prof | Where-Object { $_.Loaded }) { L ($n + ' : session encore ouverte, report au prochain passage'); $remaining = $true; continue }");
            // A dry run only logs, and because of the check below it never unregisters the task or
            // deletes the script.
            sb.AppendLine("    if ($DryRun) { L ('[simulation] ' + $n + ' serait supprime (nouveau compte present : ' + $keepAdmin[0].Name + ')'); continue }");
            sb.AppendLine("    try { $prof | Remove-CimInstance -ErrorAction Stop } catch { L ($n + ' : profil non supprime (' + $_.Exception.Message + ')') }");
            // On failure, continue also skips the Winlogon step for this account and keeps the
            // retry alive.
            sb.AppendLine("    try { Remove-LocalUser -InputObject $u -ErrorAction Stop; L ($n + ' : compte supprime') } catch { L ($n + ' : suppression impossible (' + $_.Exception.Message + ')'); $remaining = $true; continue }");
            // le mot de passe en clair de l'ouverture de session automatique ne doit pas survivre
            sb.AppendLine("    try { $wl = 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon'; if ((Get-ItemProperty $wl -ErrorAction Stop).DefaultUserName -eq $n) { Set-ItemProperty $wl -Name AutoAdminLogon -Value '0'; Remove-ItemProperty $wl -Name DefaultPassword -ErrorAction SilentlyContinue; L 'ouverture de session automatique retiree' } } catch { }");
            sb.AppendLine("  }");
            // 4. auto-desintegration
            sb.AppendLine("  if (-not $remaining -and -not $DryRun) {");
            sb.AppendLine("    L 'Nettoyage termine.'");
            // This literal must stay equal to TaskName, or the task would outlive the cleanup.
            sb.AppendLine("    try { Unregister-ScheduledTask -TaskName 'ES-RemoveOldAccounts' -Confirm:$false -ErrorAction SilentlyContinue } catch { }");
            sb.AppendLine("    try { Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue } catch { }");
            sb.AppendLine("  }");
            sb.AppendLine("} catch { L ('erreur : ' + $_.Exception.Message) }");
            return sb.ToString();
        }

        // Tâche planifiée : XML écrit à la main (encodage UTF-16).
        // Compte SYSTEM : la suppression doit fonctionner peu importe qui ouvre la session.
        static string BuildTaskXml() {
            string exe = "powershell.exe";
            // The script path goes inside XML, so it is escaped there.
            string args = "-NoProfile -ExecutionPolicy RemoteSigned -File \"" + ScriptPath + "\"";
            // The task starts 1 minute after boot and 20 seconds after each logon, runs as SYSTEM
            // (S-1-5-18), skips a second instance while one runs, and stops after 10 minutes.
            return
"<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
"<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
"  <RegistrationInfo><Description>Disk Cloner E-S : supprime l'ancien compte du PC maitre apres deploiement.</Description></RegistrationInfo>\r\n" +
"  <Triggers>\r\n" +
"    <BootTrigger><Delay>PT1M</Delay></BootTrigger>\r\n" +
"    <LogonTrigger><Delay>PT20S</Delay></LogonTrigger>\r\n" +
"  </Triggers>\r\n" +
"  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
"  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT10M</ExecutionTimeLimit><Enabled>true</Enabled></Settings>\r\n" +
"  <Actions Context=\"Author\"><Exec><Command>" + exe + "</Command><Arguments>" + System.Security.SecurityElement.Escape(args) + "</Arguments></Exec></Actions>\r\n" +
"</Task>\r\n";
        }

        static int Run(string exe, string args, out string output) {
            output = "";
            ProcessStartInfo psi = new ProcessStartInfo(exe, args) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(psi)) {
                output = (p.StandardOutput.ReadToEnd() + " " + p.StandardError.ReadToEnd()).Trim();
                // Both streams are read to the end before waiting, so the 30-second timeout only
                // starts once the process closes its output. A timeout returns -1.
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return -1; }
                return p.ExitCode;
            }
        }

        // SID racine de cette machine (sert de garde contre un clone non sysprepé).
        public static string MachineSid() {
            try {
                using (var s = new ManagementObjectSearcher(
                    "SELECT SID FROM Win32_UserAccount WHERE LocalAccount=True")) {
                    foreach (ManagementObject o in s.Get()) {
                        string sid = Convert.ToString(o["SID"]) ?? "";
                        int i = sid.LastIndexOf('-');
                        // The first local account with a hyphen after position 0 decides the
                        // result. The method returns "" when there is none or WMI fails.
                        if (i > 0) return sid.Substring(0, i);
                    }
                }
            } catch { }
            return "";
        }

        // Installe le mécanisme. Retourne null en cas de succès, sinon le motif.
        public static string Install(IList<string> names, Action<string> log) {
            return Install(names, log, null);
        }

        // masterSidOverride : SID racine du PC MAÎTRE, capturé avant le déploiement.
        // Capital : une fois le disque cloné sur la machine cible, le SID machine LU en
        // direct (MachineSid) est déjà celui de la cible — la garde « Windows a repris une
        // identité neuve » comparerait alors chaque clone à lui-même et passerait toujours,
        // même quand sysprep était ignoré. Avec le SID maître en paramètre, la garde compare
        // ce qu'elle doit : identité actuelle du PC contre identité du maître.
        public static string Install(IList<string> names, Action<string> log, string masterSidOverride) {
            // No names means nothing is installed, and that still counts as success.
            if (names == null || names.Count == 0) return null;
            try {
                string sid = masterSidOverride ?? MachineSid();
                if (sid.Length == 0) return "l'identité Windows de ce PC est illisible";
                Directory.CreateDirectory(ScriptsDir);
                // The BOM makes Windows PowerShell read accented account names as UTF-8.
                File.WriteAllText(ScriptPath, BuildScript(names, sid), new UTF8Encoding(true));

                // SetupComplete.cmd : s'il existe déjà, on AJOUTE la ligne, sans l'écraser.
                string existing = File.Exists(SetupCompletePath) ? File.ReadAllText(SetupCompletePath) : "";
                // The marker makes a repeated install leave a single call line.
                if (existing.IndexOf(Marker, StringComparison.Ordinal) < 0) {
                    // The backup is made only on the first install, so it always holds the file as
                    // it was before this tool touched it.
                    if (existing.Length > 0 && !File.Exists(SetupCompletePath + ".avant-es"))
                        File.Copy(SetupCompletePath, SetupCompletePath + ".avant-es", false);
                    if (existing.Length == 0) existing = "@echo off\r\n";
                    else if (!existing.EndsWith("\n")) existing += "\r\n";
                    // cmd.exe reads SetupComplete.cmd in the ANSI code page, hence
                    // Encoding.Default.
                    File.WriteAllText(SetupCompletePath, existing + Marker + "\r\n" + CallLine + "\r\n", Encoding.Default);
                }

                // Tâche planifiée de secours.
                string xml = Path.Combine(Path.GetTempPath(), TaskName + ".xml");
                // Encoding.Unicode matches the UTF-16 declared in the XML header.
                File.WriteAllText(xml, BuildTaskXml(), Encoding.Unicode);
                string outp;
                // /F replaces a task of the same name, so reinstalling refreshes it.
                int rc = Run("schtasks.exe", "/Create /TN \"" + TaskName + "\" /XML \"" + xml + "\" /F", out outp);
                try { File.Delete(xml); } catch { }
                // On this path the script and the SetupComplete line stay in place; only an
                // exception triggers Remove.
                if (rc != 0) { log("tâche planifiée non créée (" + outp + ")"); return "la tâche planifiée de secours n'a pas pu être créée (" + outp + ")"; }
                log("nettoyage des anciens comptes préparé : " + string.Join(", ", new List<string>(names).ToArray()));
                return null;
            } catch (Exception ex) {
                // Any exception rolls back everything written so far.
                Remove(log);
                return ex.Message;
            }
        }

        // Retire tout — à appeler si le déploiement échoue, pour ne pas piéger la copie.
        public static void Remove(Action<string> log) {
            try { string o; Run("schtasks.exe", "/Delete /TN \"" + TaskName + "\" /F", out o); } catch { }
            try { if (File.Exists(ScriptPath)) File.Delete(ScriptPath); } catch { }
            try {
                if (File.Exists(SetupCompletePath)) {
                    string txt = File.ReadAllText(SetupCompletePath);
                    if (txt.IndexOf(Marker, StringComparison.Ordinal) >= 0) {
                        var keep = new List<string>();
                        string[] lines = txt.Replace("\r", "").Split('\n');
                        foreach (string l in lines)
                            if (l.IndexOf(TaskName, StringComparison.Ordinal) < 0) keep.Add(l);
                        string left = string.Join("\r\n", keep.ToArray()).Trim();
                        string bak = SetupCompletePath + ".avant-es";
                        // The backup wins: it restores the earlier content exactly, including
                        // undoing later edits made by others.
                        if (File.Exists(bak)) { File.Copy(bak, SetupCompletePath, true); File.Delete(bak); }
                        else if (left.Length == 0 || left == "@echo off") File.Delete(SetupCompletePath);
                        else File.WriteAllText(SetupCompletePath, left + "\r\n", Encoding.Default);
                    }
                }
            } catch { }
            log("nettoyage des anciens comptes retiré");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace DiskCloner
{
    /// <summary>
    /// Programmes installés (clés Uninstall du registre : machine 64 et 32 bits, utilisateur),
    /// dossiers résidus de programmes déjà désinstallés, et lancement du désinstalleur d'origine.
    /// Lecture seule : rien n'est supprimé ici.
    /// </summary>
    public static class PcCarePrograms
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        // Dossiers de Windows (Windows*) et des composants partagés, jamais signalés comme résidus.
        static readonly string[] Shared = { "common files", "internet explorer", "microsoft", "microsoft.net", "modifiablewindowsapps",
            "reference assemblies", "msbuild", "dotnet", "uninstall information", "installshield installation information",
            "microsoft update health tools" };

        public static List<InstalledProgram> Scan()
        {
            var list = new List<InstalledProgram>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Read(list, seen, RegistryHive.LocalMachine, RegistryView.Registry64);
            if (Environment.Is64BitOperatingSystem) Read(list, seen, RegistryHive.LocalMachine, RegistryView.Registry32);
            Read(list, seen, RegistryHive.CurrentUser, RegistryView.Default);
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return list;
        }

        public static List<InstalledProgram> ListInstalled() { return Scan(); }

        static void Read(List<InstalledProgram> list, HashSet<string> seen, RegistryHive hive, RegistryView view)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey un = root.OpenSubKey(UninstallKey))
                {
                    if (un == null) return;
                    foreach (string sub in un.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey k = un.OpenSubKey(sub))
                            {
                                string name = Str(k, "DisplayName");
                                if (name.Length == 0 || Convert.ToInt32(k.GetValue("SystemComponent", 0)) == 1) continue;
                                if (Str(k, "ParentKeyName").Length > 0) continue;                    // mise à jour d'un autre produit
                                string rt = Str(k, "ReleaseType");
                                if (rt.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0 || rt.IndexOf("Hotfix", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                var p = new InstalledProgram
                                {
                                    Name = name, Publisher = Str(k, "Publisher"), Version = Str(k, "DisplayVersion"),
                                    InstallDate = Str(k, "InstallDate"), InstallLocation = Str(k, "InstallLocation").Trim('"'),
                                    UninstallString = Str(k, "UninstallString"),
                                    SizeBytes = Convert.ToInt64(k.GetValue("EstimatedSize", 0)) * 1024
                                };
                                if (seen.Add(p.Name + "|" + p.Version)) list.Add(p);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        static string Str(RegistryKey k, string name)
        {
            return (Convert.ToString(k.GetValue(name)) ?? "").Trim();
        }

        /// <summary>Dossiers de Program Files et Program Files (x86) qu'aucun programme installé ne revendique.</summary>
        public static List<OrphanFolder> FindOrphanFolders(List<InstalledProgram> programs)
        {
            var roots = new List<string>();
            foreach (string r in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                if (r.Length > 0 && !roots.Exists(x => string.Equals(x, r, StringComparison.OrdinalIgnoreCase))) roots.Add(r);
            return FindOrphanFolders(programs, roots);
        }

        internal static List<OrphanFolder> FindOrphanFolders(List<InstalledProgram> programs, List<string> roots)
        {
            var res = new List<OrphanFolder>();
            var keys = new List<string>();
            var locations = new List<string>();
            foreach (InstalledProgram p in programs)
            {
                keys.Add(Key(p.Name));
                keys.Add(Key(p.Publisher));
                if (p.InstallLocation.Length > 0) locations.Add(p.InstallLocation.TrimEnd('\\', '/'));
            }
            foreach (string root in roots)
            {
                string[] dirs;
                try { dirs = Directory.GetDirectories(root); } catch { continue; }
                foreach (string d in dirs)
                {
                    string name = Path.GetFileName(d);
                    if (Array.IndexOf(Shared, name.ToLowerInvariant()) >= 0 || name.StartsWith("Windows", StringComparison.OrdinalIgnoreCase)) continue;
                    if (Claimed(d, Key(name), keys, locations)) continue;
                    int files;
                    res.Add(new OrphanFolder { Path = d, SizeBytes = PcCareCleanup.DirSize(d, out files) });
                }
            }
            res.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
            return res;
        }

        // Un dossier appartient à un programme si celui-ci s'y installe (ou dessous), ou si les noms se recoupent.
        static bool Claimed(string dir, string key, List<string> keys, List<string> locations)
        {
            string full = dir.TrimEnd('\\', '/');
            foreach (string loc in locations)
                if (string.Equals(loc, full, StringComparison.OrdinalIgnoreCase)
                    || loc.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || loc.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            if (key.Length < 3) return true;   // nom trop court pour conclure : on s'abstient
            foreach (string k in keys)
                if (k.Length >= 3 && (k.Contains(key) || key.Contains(k))) return true;
            return false;
        }

        // Nom réduit à ses lettres et chiffres, en minuscules : « Foo-Bar Inc. » → « foobarinc ».
        static string Key(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "") if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>Lance le désinstalleur d'origine du programme. Renvoie "" ou le message d'erreur.</summary>
        public static string LaunchUninstaller(InstalledProgram p)
        {
            string cmd = Environment.ExpandEnvironmentVariables(p.UninstallString.Trim());
            if (cmd.Length == 0) return "Ce programme n'indique pas de désinstalleur.";
            string exe = PcCareStartup.ExePath(cmd);
            string args = cmd.Substring(Math.Min(cmd.Length, exe.Length + (cmd.StartsWith("\"") ? 2 : 0))).Trim();
            try
            {
                Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
                return "";
            }
            catch (Exception ex)
            {
                return "Impossible de lancer le désinstalleur de « " + p.Name + " » : " + ex.Message;
            }
        }
    }
}

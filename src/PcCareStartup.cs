using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace DiskCloner
{
    /// <summary>Un programme lancé à l'ouverture de Windows (clé Run du registre ou dossier Démarrage).</summary>
    public sealed class StartupItem
    {
        public string Name = "";
        public string Publisher = "";
        public bool IsFolderItem;
        public bool IsMicrosoft;
        public RegistryHive Hive = RegistryHive.CurrentUser;
        public bool Wow32;                  // clé Run 32 bits (WOW6432Node)
        public string ValueName = "";       // nom de la valeur Run, ou nom du fichier du dossier Démarrage
    }

    /// <summary>Durée d'un démarrage de Windows, relevée dans le journal Diagnostics-Performance.</summary>
    public sealed class BootTiming
    {
        public long Milliseconds;
    }

    /// <summary>
    /// Démarrage de Windows : programmes des clés Run (utilisateur, machine, 32 bits) et des dossiers
    /// Démarrage ; activation / désactivation comme le Gestionnaire des tâches (clés StartupApproved,
    /// sans rien supprimer) ; durées de démarrage (événement 100 de Diagnostics-Performance).
    /// </summary>
    public static class PcCareStartup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public static List<StartupItem> Scan()
        {
            var list = new List<StartupItem>();
            ReadRun(list, RegistryHive.CurrentUser, RegistryView.Default, false);
            ReadRun(list, RegistryHive.LocalMachine, RegistryView.Registry64, false);
            if (Environment.Is64BitOperatingSystem) ReadRun(list, RegistryHive.LocalMachine, RegistryView.Registry32, true);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine);
            list.RemoveAll(it => !IsEnabled(it));
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return list;
        }

        public static List<StartupItem> Inspect() { return Scan(); }

        static void ReadRun(List<StartupItem> list, RegistryHive hive, RegistryView view, bool wow32)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey k = root.OpenSubKey(RunKey))
                {
                    if (k == null) return;
                    foreach (string name in k.GetValueNames())
                    {
                        string cmd = Convert.ToString(k.GetValue(name)) ?? "";
                        if (name.Length == 0 || cmd.Trim().Length == 0) continue;
                        list.Add(Describe(new StartupItem { Name = name, Hive = hive, Wow32 = wow32, ValueName = name }, ExePath(cmd)));
                    }
                }
            }
            catch { }
        }

        static void ReadFolder(List<StartupItem> list, string dir, RegistryHive hive)
        {
            try
            {
                if (dir.Length == 0 || !Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir))
                {
                    string file = Path.GetFileName(f);
                    if (file.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    string target = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShortcutTarget(f) : f;
                    list.Add(Describe(new StartupItem { Name = Path.GetFileNameWithoutExtension(f),
                        IsFolderItem = true, Hive = hive, ValueName = file }, target));
                }
            }
            catch { }
        }

        static StartupItem Describe(StartupItem it, string exe)
        {
            try
            {
                if (exe.Length > 0 && File.Exists(exe))
                    it.Publisher = (FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "").Trim();
            }
            catch { }
            it.IsMicrosoft = it.Publisher.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
            return it;
        }

        // Chemin de l'exécutable d'une ligne de commande : entre guillemets, ou jusqu'au « .exe ».
        internal static string ExePath(string cmd)
        {
            string c = Environment.ExpandEnvironmentVariables(cmd.Trim());
            if (c.StartsWith("\""))
            {
                int end = c.IndexOf('"', 1);
                return end > 1 ? c.Substring(1, end - 1) : c.Trim('"');
            }
            int x = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (x > 0) return c.Substring(0, x + 4);
            int sp = c.IndexOf(' ');
            return sp > 0 ? c.Substring(0, sp) : c;
        }

        // Cible d'un raccourci, lue par l'objet COM WScript.Shell de Windows.
        static string ShortcutTarget(string lnk)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return "";
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return Convert.ToString(sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null)) ?? "";
            }
            catch { return ""; }
        }

        static string ApprovedSubKey(StartupItem it)
        {
            return ApprovedKey + (it.IsFolderItem ? "StartupFolder" : it.Wow32 ? "Run32" : "Run");
        }

        // Valeur StartupApproved : premier octet pair = activé, impair (03) = désactivé.
        static bool IsEnabled(StartupItem it)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(it.Hive, RegistryView.Registry64))
                using (RegistryKey k = root.OpenSubKey(ApprovedSubKey(it)))
                {
                    byte[] v = k == null ? null : k.GetValue(it.ValueName) as byte[];
                    return v == null || v.Length == 0 || (v[0] & 1) == 0;
                }
            }
            catch { return true; }
        }

        static string SetApproved(StartupItem it, bool enabled)
        {
            try
            {
                byte[] v = new byte[12];
                v[0] = (byte)(enabled ? 0x02 : 0x03);
                if (!enabled) Array.Copy(BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()), 0, v, 4, 8);
                using (RegistryKey root = RegistryKey.OpenBaseKey(it.Hive, RegistryView.Registry64))
                using (RegistryKey k = root.CreateSubKey(ApprovedSubKey(it)))
                    k.SetValue(it.ValueName, v, RegistryValueKind.Binary);
                return "";
            }
            catch (Exception ex)
            {
                return "Impossible de modifier le démarrage de « " + it.Name + " » : " + ex.Message;
            }
        }

        /// <summary>Désactive le lancement automatique (rien n'est supprimé). Renvoie "" ou le message d'erreur.</summary>
        public static string Disable(StartupItem it) { return SetApproved(it, false); }

        public static string Enable(StartupItem it) { return SetApproved(it, true); }

        /// <summary>Dernières durées de démarrage (les plus récentes d'abord) ; vide sans droits administrateur.</summary>
        public static List<BootTiming> ReadBootTimings(int max)
        {
            var list = new List<BootTiming>();
            try
            {
                var q = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational", PathType.LogName, "*[System[(EventID=100)]]");
                q.ReverseDirection = true;
                using (var reader = new EventLogReader(q))
                {
                    for (EventRecord r = reader.ReadEvent(); r != null && list.Count < max; r = reader.ReadEvent())
                        using (r)
                        {
                            long ms = BootTimeOf(r.ToXml());
                            if (ms > 0) list.Add(new BootTiming { Milliseconds = ms });
                        }
                }
            }
            catch { }
            return list;
        }

        static long BootTimeOf(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            foreach (XmlNode n in doc.GetElementsByTagName("Data"))
                if (n.Attributes != null && n.Attributes["Name"] != null && n.Attributes["Name"].Value == "BootTime")
                {
                    long ms;
                    return long.TryParse(n.InnerText, out ms) ? ms : 0;
                }
            return 0;
        }
    }
}

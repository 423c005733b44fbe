using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace DiskCloner
{
    /// <summary>
    /// Journal de démarrage (%ProgramData%\DiskClonerES\demarrage.log) et détection de WinPE
    /// (clé HKLM\SYSTEM\CurrentControlSet\Control\MiniNT, présente seulement sous WinPE).
    /// </summary>
    public static class StartupTrace
    {
        private static readonly object Sync = new object();
        private static int _winPE = -1;

        public static bool IsWinPE
        {
            get
            {
                if (_winPE < 0)
                {
                    bool pe = false;
                    try
                    {
                        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT"))
                            pe = k != null;
                    }
                    catch { }
                    _winPE = pe ? 1 : 0;
                }
                return _winPE == 1;
            }
        }

        /// <summary>Ajoute une ligne horodatée au journal ; ne lève jamais d'exception.</summary>
        public static void Log(string message)
        {
            lock (Sync)
            {
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "demarrage.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}

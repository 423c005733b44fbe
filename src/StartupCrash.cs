using System;
using System.IO;
using System.Text;
using System.Windows;

namespace DiskCloner
{
    /// <summary>
    /// Rapport de plantage : l'exception complète est écrite dans %ProgramData%\DiskClonerES\plantage-AAAAMMJJ-HHMMSS.log
    /// (et résumée dans le journal de démarrage). Si la fenêtre principale n'est pas encore ouverte (plantage au
    /// démarrage), un message indique au technicien où trouver le rapport.
    /// </summary>
    public static class StartupCrash
    {
        public static void Report(Exception ex)
        {
            if (ex == null) return;
            string file = null;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES");
                Directory.CreateDirectory(dir);
                file = Path.Combine(dir, "plantage-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                var sb = new StringBuilder();
                sb.AppendLine("Disk Cloner : erreur inattendue le " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Windows " + Environment.OSVersion.VersionString + (StartupTrace.IsWinPE ? " (WinPE)" : "") + ", .NET " + Environment.Version);
                sb.AppendLine();
                sb.AppendLine(ex.ToString());
                File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
            }
            catch { file = null; }
            StartupTrace.Log("Plantage : " + ex.GetType().Name + " : " + ex.Message + (file != null ? " (rapport : " + file + ")" : ""));

            bool windowOpen = false;
            try { windowOpen = Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded; }
            catch { }
            if (windowOpen) return;
            try
            {
                MessageBox.Show("Disk Cloner n'a pas pu démarrer :\n\n" + ex.Message
                    + (file != null ? "\n\nLe rapport détaillé est enregistré dans :\n" + file : ""),
                    "Disk Cloner", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
    }
}

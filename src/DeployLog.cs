/*
 * Appends one semicolon-separated line per deployment to a CSV journal kept under the common
 * application data folder, writing the header row only when the file does not exist yet. Append
 * resolves the path through FilePath, opens the file in append mode as UTF-8, and swallows every
 * exception, so a logging failure never reaches the caller. Text fields pass through CsvEscape,
 * while the two numbers are rounded to whole units.
 */
using System;
using System.IO;
using System.Text;

namespace DiskCloner
{
    /// <summary>
    /// Journal des déploiements (CSV dans %ProgramData%\DiskClonerES), pour mesurer les temps de
    /// déploiement réels.
    /// </summary>
    public static class DeployLog
    {
        /// <summary>
        /// Recomputed on every read, and creates the folder when it is missing, so the returned
        /// path always has an existing directory.
        /// </summary>
        private static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return Path.Combine(dir, "journal_deploiement.csv");
            }
        }

        public static string CurrentFilePath { get { return FilePath; } }

        public static void Append(string imageName, string diskLabel, string diskSize, double elapsedSeconds, double avgMBs, bool success, bool verified, string bootStatus, string errorMessage)
        {
            try
            {
                string path = FilePath;
                // Checked before the StreamWriter opens, because opening in append mode creates
                // the file and would hide that it was new.
                bool newFile = !File.Exists(path);
                using (var w = new StreamWriter(path, true, Encoding.UTF8))
                {
                    if (newFile) w.WriteLine("Horodatage;Image;Disque;Taille;Duree (s);Vitesse moyenne (Mo/s);Resultat;Verifie;Demarrage;Erreur");
                    // Numbers use the "0" format, so 12.6 seconds is written as 13; the timestamp
                    // is local time.
                    w.WriteLine(string.Join(";", new string[] {
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        CsvEscape(imageName), CsvEscape(diskLabel), CsvEscape(diskSize),
                        elapsedSeconds.ToString("0"), avgMBs.ToString("0"),
                        success ? "Succès" : "Échec", verified ? "Oui" : "Non",
                        CsvEscape(bootStatus), CsvEscape(errorMessage)
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Quotes a field only when it contains a semicolon, double quote or line feed, doubling
        /// inner quotes: a"b;c becomes "a""b;c". Null or empty input gives an empty field.
        /// </summary>
        private static string CsvEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOf(';') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

    }
}

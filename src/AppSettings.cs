using System;
using System.IO;
using System.Xml.Serialization;

namespace DiskCloner
{
    /// <summary>Réglages de l'application, conservés dans %ProgramData%\DiskClonerES\reglages.xml.</summary>
    public sealed class AppSettings
    {
        /// <summary>Empreinte SHA-256 du mot de passe d'effacement (vide = aucun mot de passe).</summary>
        public string ErasePasswordHash = "";

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES", "reglages.xml"); }
        }

        /// <summary>Réglages enregistrés, ou réglages par défaut si le fichier est absent ou illisible.</summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    using (FileStream f = File.OpenRead(FilePath))
                        return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(f) ?? new AppSettings();
            }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return new AppSettings();
        }

        /// <summary>Enregistre les réglages (écriture dans un fichier temporaire puis remplacement).</summary>
        public void Save()
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            using (FileStream f = File.Create(tmp))
                new XmlSerializer(typeof(AppSettings)).Serialize(f, this);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}

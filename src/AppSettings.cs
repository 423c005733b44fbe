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

        /// <summary>Contrôle de santé proposé à chaque disque branché.</summary>
        public bool AutoHealthCheck = true;
        /// <summary>Après une copie : la partition Windows occupe toute la capacité du disque.</summary>
        public bool AutoMaximizeWindows = true;
        /// <summary>Pendant l'agrandissement : la partition de récupération est fusionnée dans Windows (sinon déplacée).</summary>
        public bool AutoMergeRecovery;
        /// <summary>Copies simultanées d'une série multi-disques (0 = toutes).</summary>
        public int MaxParallelCopies = 6;
        /// <summary>Thème de l'interface (vide = premier thème).</summary>
        public string Theme = "";
        public bool AnimatedIcons = true;
        /// <summary>Réponses automatiques (unattend.xml) appliquées au Windows déployé.</summary>
        public bool UnattendEnabled;
        public UnattendSettings Unattend = new UnattendSettings();
        /// <summary>Déploiement : contrôle d'intégrité SHA-256 de l'image.</summary>
        public bool VerifyHashOnDeploy = true;
        /// <summary>Reprise d'un déploiement interrompu depuis son point de sécurité.</summary>
        public bool ResumeInterrupted = true;
        /// <summary>Nouvelle réparation du démarrage après l'agrandissement quand l'architecture a changé.</summary>
        public bool AutoPostRepair = true;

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

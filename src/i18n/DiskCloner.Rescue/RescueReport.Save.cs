using System.IO;
using System.Text;

namespace DiskCloner.Rescue
{
    public sealed partial class RescueReportData
    {
        /// <summary>Partie du nom du rapport propre a la paire de disques (celle du nom de sa carte).</summary>
        public string KeyPart
        {
            get
            {
                string map = RescueGuard.MapFileName(Source, Target);
                return map.Substring("sauvetage-".Length, map.Length - "sauvetage-".Length - ".carte.txt".Length);
            }
        }

        /// <summary>Enregistre le rapport en texte dans dir : « aaaa-mm-jj_hh-mm-ss_cle.txt ».</summary>
        public void Save(string dir)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Started.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + KeyPart + ".txt"), ToText(), new UTF8Encoding(true));
        }
    }
}

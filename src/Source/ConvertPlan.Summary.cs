using System.Text;
using System.Text.RegularExpressions;

namespace DiskCloner
{
    public sealed partial class ConvertPlan
    {
        /// <summary>Opération prévue : styles, partitions conservées et ce que la conversion fait de chacune.</summary>
        public string Summary
        {
            get
            {
                StringBuilder sb = new StringBuilder(From + " → " + To + " : " + Parts.FindAll(c => !c.Dropped).Count + " partition(s) après la conversion.");
                foreach (ConvPart c in Parts) if (c.Note.Length > 0) sb.Append("\n• " + c.Note);
                foreach (ShrinkStep s in Shrinks) sb.Append("\n• réduction par Windows de la dernière partition : " + s.Why);
                return sb.ToString();
            }
        }

        /// <summary>Seules les tables changent : aucune partition créée, réduite, reformatée ni retirée.</summary>
        public bool PartitionsOnly
        {
            get { return Shrinks.Count == 0 && NewEspIndex < 0 && BootPartIndex < 0 && !Parts.Exists(c => c.Dropped); }
        }
    }

    public sealed partial class TableBackup
    {
        /// <summary>Disque sauvegardé, d'après le nom du fichier (« …disque3-… ») ; 0 s'il est illisible.</summary>
        public uint DiskNumber
        {
            get
            {
                Match m = Regex.Match(System.IO.Path.GetFileName(Path ?? ""), @"disque(\d+)-", RegexOptions.IgnoreCase);
                uint n;
                return m.Success && uint.TryParse(m.Groups[1].Value, out n) ? n : 0;
            }
        }
    }
}

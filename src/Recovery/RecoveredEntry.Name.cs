namespace DiskCloner.Recovery
{
    public sealed partial class RecoveredEntry
    {
        /// <summary>Nom et taille du fichier decrit par la fiche.</summary>
        public string Name = "";
        public long Size;
    }
}

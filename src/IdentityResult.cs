namespace DiskCloner
{
    /// <summary>Résultat d'une opération sur l'identité d'un disque.</summary>
    public sealed class IdentityResult
    {
        public bool Applied;
        public bool Skipped;
        public bool Failed;
        public byte[] Previous;
        /// <summary>
        /// Style and Message start as empty strings rather than null.
        /// </summary>
        public string Style = "";
        public string Message = "";
    }
}

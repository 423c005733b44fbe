using System.Collections.Generic;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Note d'un fichier reconstitue : statut des metadonnees et du contenu,
    /// chemin de sortie et preuves de validation.
    /// </summary>
    public sealed class RecoveredEntry
    {
        public long Id;
        public string OriginalPath;
        public MetadataStatus Metadata;
        public ContentStatus Content;
        public string FsVariant = "";
        public string SafeExportPath = "";     // relatif a la racine de sortie
        /// <summary>Extensions sources, dans l'ordre logique du fichier.</summary>
        public readonly List<ByteRange> Extents = new List<ByteRange>();
        /// <summary>Origine du contenu.</summary>
        public string Provenance = "";
        /// <summary>
        /// Kept apart from Extents: only ranges whose bytes could not be read reliably.
        /// </summary>
        public readonly List<ByteRange> UnknownRanges = new List<ByteRange>();
        public readonly List<string> ValidationEvidence = new List<string>();
    }
}

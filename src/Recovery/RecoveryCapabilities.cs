using System.Collections.Generic;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Capacites distinctes, jamais melangees dans la decision :
    /// detecter une variante ne vaut pas l'enumerer ni la reconstruire.
    /// </summary>
    public sealed class RecoveryCapabilities
    {
        /// <summary>Variante reconnue.</summary>
        public bool Detection;
        /// <summary>Arborescence active enumeree.</summary>
        public bool Enumeration;
        /// <summary>Entrees supprimees trouvees (pour le rapport).</summary>
        public bool Deleted;
        /// <summary>Reconstruction fichier par fichier livree.</summary>
        public bool Reconstruction;
        /// <summary>Variante detectee sur cette image.</summary>
        public string Variant = "";
        /// <summary>Variantes chiffrees signalees.</summary>
        public readonly List<string> EncryptedVariants = new List<string>();
        /// <summary>Fonctions testees.</summary>
        public readonly List<string> TestedFeatures = new List<string>();
        /// <summary>
        /// Limits for this variant, recorded apart from the capability flags.
        /// </summary>
        public readonly List<string> Limitations = new List<string>();
    }
}

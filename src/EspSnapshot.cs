using System;
using System.Management;

namespace DiskCloner
{
    /// <summary>Signature d'un fichier de l'ESP</summary>
    public sealed class EspSigInfo
    {
        public bool Signed;
        public bool TrustOk;
        public bool IsMicrosoft;
        public string Subject = "";
        public string Issuer = "";
        public string Sha256 = "";
        /// <summary>
        /// Returns the first CN value up to the next comma, e.g. "CN=Foo CA, O=Bar" gives "Foo CA".
        /// Without "CN=" the whole Issuer is returned.
        /// </summary>
        public string IssuerName
        {
            get {
                int i = Issuer.IndexOf("CN=", StringComparison.Ordinal);
                if (i < 0) return Issuer;
                var s = Issuer.Substring(i + 3);
                int j = s.IndexOf(',');
                return j < 0 ? s : s.Substring(0, j);
            }
        }
    }

    /// <summary>Instantané de l'ESP en dossier temporaire</summary>
    public sealed class EspSnapshot
    {
        public long Bytes;               // taille totale
        public string TempDir = "";      // chemin ABSOLU du dossier temporaire
        public System.Collections.Generic.List<string> Relative = new System.Collections.Generic.List<string>(); // chemins RELATIFS
    }
}

using System;

namespace DiskCloner
{
    /// <summary>Textes et adresse affichés par les fenêtres de licence.</summary>
    public static partial class LicenseActivator
    {
        /// <summary>Message quand on enregistre ses coordonnées sans clé alors qu'aucune activation
        /// rattachée à une clé ne peut les recevoir.</summary>
        public const string IdentityPendingMessage =
            "Aucune licence rattachée à une clé n'est active sur ce PC : saisissez votre clé de licence pour enregistrer vos coordonnées avec elle.";

        /// <summary>Site du revendeur reçu du serveur (https seulement), sinon le site de BellaLix.</summary>
        public static string SiteUrl
        {
            get
            {
                string site = OnlineLicense.LoadState().Site;
                return site.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? site : "https://www.bellalix.ca";
            }
        }
    }
}

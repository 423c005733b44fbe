using System.Threading;

namespace DiskCloner
{
    /// <summary>Membres d'OnlineLicense appelés par les fenêtres de licence.</summary>
    public static partial class OnlineLicense
    {
        // Appels au serveur en cours (vérification de fond, activation, réclamation, libération).
        private static int _callsInFlight;

        /// <summary>Un appel au serveur de licences est en cours : l'écran de verrou attend qu'il
        /// se termine avant de lancer sa propre vérification.</summary>
        public static bool OpPending
        {
            get { return Volatile.Read(ref _callsInFlight) > 0; }
        }

        /// <summary>Oublie les coordonnées du bénéficiaire mémorisées sur ce PC (le reste de
        /// l'état en ligne est conservé).</summary>
        public static void DeleteContact()
        {
            OnlineState st = LoadState();
            st.CFirst = st.CLast = st.CCompany = st.CEmail = st.CPhone = "";
            SaveState(st);
        }
    }
}

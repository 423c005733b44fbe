namespace DiskCloner
{
    public sealed partial class BlVolume
    {
        /// <summary>Nom du volume pour l'utilisateur (« D: (Données) ») ; withState : suivi de son état BitLocker.</summary>
        public string FriendlyCode(bool withState)
        {
            return withState ? Describe() : Letter + (Label.Length > 0 ? " (" + Label + ")" : "");
        }
    }
}

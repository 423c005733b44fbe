namespace DiskCloner
{
    public sealed partial class UnattendSettings
    {
        /// <summary>Réponses valides avec un compte initial nommé (son mot de passe n'est jamais enregistré).</summary>
        public bool IsComplete
        {
            get { return (AccountName ?? "").Trim().Length > 0 && UnattendBuilder.Validate(this).Length == 0; }
        }
    }
}

namespace DiskCloner {
    // Un compte local humain du PC (liste de SysprepAccounts.ListLocalUsers).
    public sealed class LocalUserInfo {
        public string Name = "";
        public string Sid = "";
        public bool IsCurrent;      // compte de la session en cours
    }
}

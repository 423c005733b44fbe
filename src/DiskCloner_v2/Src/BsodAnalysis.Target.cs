namespace DiskCloner
{
    // Une analyse garde le Windows qu'elle a examiné : les réparations et la
    // vérification qui suivent s'appliquent à ce même Windows (disque ou ce PC).
    public sealed partial class BsodAnalysis
    {
        public BsodTarget Target = new BsodTarget();
        public bool Online { get { return Target.Online; } }
        public string WinDir { get { return Target.WinDir; } }
    }
}

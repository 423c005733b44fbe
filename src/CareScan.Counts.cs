namespace DiskCloner
{
    // Nettoyage : nombre de fichiers de chaque poste et choix de l'utilisateur
    // (coché d'office quand le poste est sûr).
    public sealed partial class CareItem
    {
        public int Files;
        bool? _selected;
        public bool IsSelected { get { return _selected ?? SafeByDefault; } set { _selected = value; } }
    }

    public sealed partial class CareScanResult
    {
        public int TotalFiles { get { int t = 0; foreach (CareItem i in Items) { t += i.Files; } return t; } }
    }
}

using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // Couleurs de la boîte « Gestion de licence » (ShowLicenseDialog) : état valide (vert) ou
        // invalide (rouge), mêmes teintes que les cartes de résultat.
        private const string GoodAccent = "#1E8E3E";
        private const string GoodLight = "#E9F7EF";
        private const string BadAccent = "#D9364A";
        private const string BadLight = "#FBEAEC";

        // Texte d'état (date d'expiration, détail) et texte d'aide discret.
        private static readonly Brush FeedbackBrush = Frozen(Color.FromRgb(0x5B, 0x64, 0x78));
        private static readonly Brush HintBrush = Frozen(Color.FromRgb(0x8B, 0x95, 0xA8));

        private static Color MakeColor(byte r, byte g, byte b)
        {
            return Color.FromRgb(r, g, b);
        }
    }
}

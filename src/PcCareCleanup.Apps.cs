// Le tableau de bord « Tout analyser » appelle l'analyse du nettoyage PcCareApps.AnalyzeCleanup :
// c'est PcCareCleanup, sous un second nom.
global using PcCareApps = DiskCloner.PcCareCleanup;

namespace DiskCloner
{
    public static partial class PcCareCleanup
    {
        public static CareScanResult AnalyzeCleanup()
        {
            return Scan(null);
        }
    }
}

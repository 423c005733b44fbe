using System;
using System.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        #region Recovery page · état de l'analyse et de la récupération des fichiers

        // Analyse en cours (fichiers supprimés, contenu, partitions) ou lecture d'une partition retrouvée.
        private static bool _rcScanning;
        private static bool _rcExploring;
        private static string _rcScanError;
        private static bool _rcCancelled;
        private static bool _rcNoPartition;
        private static CancellationTokenSource _rcScanCts;
        // Rafraîchit la page d'analyse (posé par BuildRcScanning).
        private static Action _rcScanTick;
        // Source ouverte en lecture seule : gardée pour l'aperçu et la récupération des fichiers trouvés.
        private static DiskCloner.Recovery.IReadOnlySource _rcScanSrc;
        private static DateTime _rcT0;
        // Avancement en octets (contenu, partitions) et zones illisibles.
        private static long _rcDone;
        private static long _rcTotal;
        private static long _rcUnread;
        private static string _rcLastFound;
        private static string _rcPhase;
        private static int _rcPartSel;

        // Liste des fichiers trouvés : les petits fichiers (vignettes, icônes) peuvent être masqués et décochés.
        private const long RcSmallBytes = 20L * 1024L;
        private static bool _rcHideSmall;
        private static bool _rcSmallApplied;
        // Aperçu en cours : un aperçu plus ancien que ce numéro est abandonné.
        private static volatile int _rcPreviewSeq;

        // Récupération (copie vers la destination) en cours.
        private static bool _rcExporting;
        private static string _rcExportMsg;
        private static volatile bool _rcExpCancel;
        private static bool _rcExpMinimized;
        private static DiskCloner.Recovery.RecoveryExporter.ExportProgress _rcExpProg;
        private static Action _rcExpTick;
        private static ActivityItem _rcAct;

        #endregion
    }
}

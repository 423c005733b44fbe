using System.Collections.Generic;
using System.Management;

namespace DiskCloner
{
    #region Types d'échange

    /// <summary>Synthèse d'un journal d'autotest SMART.</summary>
    public sealed class SelfTestSummary
    {
        public int Total;           // entrées du journal
        public int Failed;          // parmi elles, combien signalent un échec
        public bool LatestFailed;   // l'entrée la plus RÉCENTE est-elle un échec ?
        public uint FailingLba;     // premier bloc en défaut
    }

    /// <summary>Résultat d'un test de surface par lectures échantillonnées.</summary>
    public sealed class SurfaceTestResult
    {
        public bool Ran;
        public int Regions;             // nombre de lectures tentées
        public int RegionBytes;         // taille de chaque lecture, en octets

        public int ReadErrors;
        public int SlowReads;
        public double MaxMs;
        public double AvgMs;
        public double ThroughputMBs;
        public double ElapsedSec;

        /// <summary>Vrai si le test a été interrompu à son délai maximal.</summary>
        public bool TimedOut;
        public List<long> ErrorOffsets = new List<long>();
        public string Note = "";
    }

    /// <summary>
    /// Tout ce que la collecte peut apporter. Chaque champ peut rester « non mesuré ».
    /// </summary>
    public sealed class AnalysisInput
    {
        public bool ChecksumOk = true;

        public SmartNvmeInfo Nvme;
        public bool? IsSsd;

        public ulong? PowerOnHours;
        public double? TemperatureC, TemperatureMaxC;
        public int? WindowsWearPercent;
        public ulong? WindowsReadErrors, WindowsWriteErrors;
        public bool WindowsAvailable;
        public HealthLevel WindowsLevel = HealthLevel.Unknown;
        public bool WindowsPredictiveFailure, WindowsUnhealthy;

        // Autres sources
        public int? ErrorLogCount;
        public SelfTestSummary SelfTest;
        public SurfaceTestResult Surface;

        // Contexte
        public ulong? CapacityBytes;

        public List<SmartAttribute> Attributes = new List<SmartAttribute>();
    }

    #endregion
}

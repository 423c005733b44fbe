/*
 * Plain container for one disk's health: SMART readings, Windows' own status and warnings.
 * Nullable numbers let any reading stay unset, and the fields are filled by other code.
 */
using System.Collections.Generic;

namespace DiskCloner
{
    /// <summary>
    /// Santé d'un disque : données SMART et état signalé par Windows.
    /// </summary>
    public sealed class DiskHealthInfo
    {
        public bool Available;
        /// <summary>
        /// Shows "Non disponible" until a reading sets another label.
        /// </summary>
        public string LevelLabel = "Non disponible";
        public HealthLevel Level;
        public bool WindowsUnhealthy;
        public string OperationalStatus = "";
        public string MediaType = "";
        public double? TemperatureC;
        public double? TemperatureMaxC;
        public int?    WearPercentUsed;
        public ulong?  PowerOnHours;
        public ulong?  PowerCycleCount;
        public ulong?  ReadErrorsUncorrected;
        public ulong?  WriteErrorsUncorrected;
        public int?    ScorePercent;
        public List<string> Warnings = new List<string>();
        public string  Note = "";
    }
}

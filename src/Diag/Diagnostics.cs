/*
 * Data holders for disk diagnostics: DiagFacts carries raw identification, SMART, device-manager
 * and sector data plus sample reads, while DiagFinding and DiagVerdict carry interpretations, and
 * DiagResult groups facts, findings and verdict. The only logic is in derived members: bus and
 * device-kind names, health text, used fraction and the count of fixable findings. Strings start
 * empty and lists start as new instances, so a freshly built object can be read without null
 * checks.
 */
using System;
using System.Collections.Generic;

namespace DiskCloner.Diag
{
    /// <summary>Résultat d'une lecture test (Offset en octets depuis le début du disque).</summary>
    public sealed class DiagSample
    {
        public long Offset;
        public bool Ok;
        public double Ms;
        /// <summary>
        /// Empty unless the read recorded an error.
        /// </summary>
        public string Error = "";
    }

    /// <summary>Appareil ayant signalé un problème dans le gestionnaire de périphériques.</summary>
    public sealed class DiagPnp
    {
        public int ErrorCode;
        public string InstanceId = "";
        public string Name = "";
        public string DeviceClass = "";
    }

    /// <summary>Faits bruts collectés sur un disque (aucune interprétation).</summary>
    public sealed class DiagFacts
    {
        // --- identification ---
        public uint Number;
        public string Model = "";
        public string Serial = "";
        public ulong Size;
        public ulong DriveSize;
        public ushort BusType;                // 7 = USB, 17 = NVMe…
        public string MediaType = "";         // SSD / HDD / UNSPECIFIED
        public ushort PartitionStyle;
        public string OperationalStatus = "";
        public bool IsOffline;
        public int OfflineReason;
        public bool IsReadOnly;
        public bool IsSystem;
        public bool IsBoot;
        public ushort HealthStatus;
        public string Signature = "";
        public int PartitionCount;
        public int RawPartitionCount;
        /// <summary>
        /// Stays at 512 until a measured value is assigned.
        /// </summary>
        public uint LogicalSector = 512;
        public bool PartitionsKnown = true;    // false : ne pas interpréter PartitionCount = 0

        // --- SMART / fiabilité ---
        public int SmartLevel;
        public List<string> SmartWarnings = new List<string>();
        /// <summary>
        /// Null means no wear value was recorded.
        /// </summary>
        public int? WearPercentUsed;
        public List<DiagPnp> PnpProblems = new List<DiagPnp>();

        // --- secteurs bruts ---
        public byte[] Sector0;                 // premier secteur logique
        public byte[] Sector1;                 // second secteur logique

        // --- sondage (lecture seule) ---
        public bool ProbeAttempted;
        public string ProbeError = "";
        public List<DiagSample> Samples = new List<DiagSample>();

        /// <summary>
        /// True when the disk is either the system disk or the boot disk.
        /// </summary>
        public bool IsProtected { get { return IsSystem || IsBoot; } }
        public bool IsUsb { get { return BusType == 7; } }
        public string BusName
        {
            get
            {
                // Only six bus codes are named; every other value falls through to "Inconnu".
                switch (BusType)
                {
                    case 7: return "USB";
                    case 11: return "SATA";
                    case 17: return "NVMe";
                    case 3: return "ATA";
                    case 8: return "RAID";
                    case 10: return "SAS";
                    default: return "Inconnu";
                }
            }
        }
        /// <summary>Nature probable du périphérique (USB/NVMe/SATA + support).</summary>
        public string KindName
        {
            get
            {
                // Checks run in priority order: an NVMe bus wins over MediaType, and SSD or HDD
                // media wins over the model and USB tests. A USB disk reporting MediaType "SSD"
                // therefore returns "SSD". A model such as "GENERIC SD CARD READER" on USB with
                // unspecified media returns "Carte mémoire", because the model test runs before
                // the USB enclosure test.
                if (BusType == 17) return "NVMe";
                string m = (MediaType ?? "").ToUpperInvariant();
                if (m == "SSD") return "SSD";
                if (m == "HDD") return "HDD";
                string model = (Model ?? "").ToUpperInvariant();
                if (model.Contains("SD") && (model.Contains("CARD") || model.Contains("READER") || model.Contains("MMC"))) return "Carte mémoire";
                if (BusType == 7 && (m == "" || m == "UNSPECIFIED")) return "Boîtier USB / clé";
                return "Disque";
            }
        }
    }

    /// <summary>Indice rapide par disque : partitions, espace utilisé et santé.</summary>
    public sealed class DiagQuick
    {
        public bool PartKnown;           // false : ne rien affirmer sur le nombre de partitions
        public int Parts;
        public bool UsedKnown;
        public ulong Used;               // octets utilisés
        public int HealthLevel;          // 0 inconnu / 1 bon / 2 surveiller / 3 critique

        /// <summary>
        /// Returns 0 when usage is unknown or size is 0, which avoids dividing by zero, and caps
        /// the result at 1.0: Used 25 with size 100 gives 0.25, while Used 120 with size 100 gives
        /// 1.0.
        /// </summary>
        public double UsedFraction(ulong size) { return UsedKnown && size > 0 ? Math.Min(1.0, (double)Used / size) : 0; }
        public string HealthText
        {
            get
            {
                // Level 0, or any value outside 1 to 3, yields an empty string.
                switch (HealthLevel)
                {
                    case 1: return "Santé : bonne";
                    case 2: return "Santé : à surveiller";
                    case 3: return "Santé : critique";
                    default: return "";
                }
            }
        }
    }

    public sealed class DiagFinding
    {
        public DiagState State;
        public string Id = "";
        public string Title = "";
        public string Detail = "";
        /// <summary>Action de réparation proposée, chaîne vide si aucune.</summary>
        public string FixKind = "";
        public string FixTarget = "";
        public bool NeedsConfirm;
        /// <summary>
        /// Both conditions are required, so a Fixable finding with an empty FixKind is not counted
        /// as repairable.
        /// </summary>
        public bool IsFixable { get { return State == DiagState.Fixable && FixKind.Length > 0; } }
    }

    /// <summary>Synthèse du verdict.</summary>
    public sealed class DiagVerdict
    {
        /// <summary>
        /// Starts as Unknown until a verdict is assigned.
        /// </summary>
        public DiagVerdictLevel Level = DiagVerdictLevel.Unknown;
        public string Title = "";
        public string Detail = "";
    }

    public sealed class DiagResult
    {
        /// <summary>
        /// No initializer, so this is null until facts are assigned.
        /// </summary>
        public DiagFacts Facts;
        public List<DiagFinding> Findings = new List<DiagFinding>();
        public DiagVerdict Verdict = new DiagVerdict();
        /// <summary>
        /// Counts the findings whose IsFixable is true; an empty list gives 0.
        /// </summary>
        public int FixableCount() { int n = 0; foreach (var f in Findings) if (f.IsFixable) n++; return n; }
    }
}

/*
 * Data passed from the disk-cleaning scan to the clean step: a CareScanResult holds one CareItem
 * per measured category with its byte count and paths, and a CareCleanResult gathers counters and
 * notes while cleaning runs.
 */
using System;
using System.Collections.Generic;

namespace DiskCloner
{
    // R.5c : nettoyage du disque — postes mesurés par le scan et bilan du
    // nettoyage.

    public sealed partial class CareItem
    {
        public string Id = "";              // identifiant stable
        public string Title = "";
        public string Detail = "";
        public long Bytes;
        public bool SafeByDefault = true;   // coché par défaut
        public List<string> Paths = new List<string>();
        public bool IsRecycleBin;           // corbeille
        /// <summary>
        /// Negative byte counts are clamped to zero before the unsigned cast, so -5 shows as 0,00
        /// Mo instead of a wrapped, huge value.
        /// </summary>
        public string SizeText { get { return PartitionInfo.FormatBytes((ulong)Math.Max(0, Bytes)); } }
    }
    public sealed partial class CareScanResult
    {
        public List<CareItem> Items = new List<CareItem>();
        public string Error = "";
        public long TotalBytes { get { long t = 0; foreach (CareItem i in Items) { t += i.Bytes; } return t; } }
    }
    public sealed class CareCleanResult
    {
        public long FreedBytes;
        public int FilesRemoved;
        public int FilesSkipped;
        public long ProcessedBytes;        // progression pour la barre
        internal int LastTick;
        public List<string> Notes = new List<string>();
        public bool Success { get { return true; } }
    }
}

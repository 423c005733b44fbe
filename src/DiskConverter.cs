/*
 * Declares the data carried through a disk-layout conversion. ConvertPlan holds the source
 * geometry, the ConvPart list and any ShrinkStep entries, and ConvertResult reports the outcome
 * with its log.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DiskCloner.Recovery;

namespace DiskCloner
{
    /// <summary>Une partition pendant la conversion.</summary>
    public sealed class ConvPart
    {
        public long StartLba, Sectors;
        public byte MbrType;
        public Guid TypeGuid;
        public bool Active, Logical, Dropped;
        public bool NewlyCreated;
        /// <summary>
        /// Inclusive last sector: StartLba 2048 with 1024 sectors ends at 3071, and zero sectors
        /// would give an end before the start.
        /// </summary>
        public long EndLba { get { return StartLba + Sectors - 1; } }

        public string Kind = "data";
        public string Fs = "";
        public string Name = "";
        public string Note = "";
    }

    /// <summary>Plan de conversion.</summary>
    public sealed class ConvertPlan
    {
        public bool Feasible;
        public int Sector;
        public long TotalSectors;
        public bool WindowsDisk, ExistingEsp;
        public string From = "";
        public string To = "";
        public string Error = "";
        public List<string> Warnings = new List<string>();
        public List<ConvPart> Parts = new List<ConvPart>();
        /// <summary>
        /// Default -1, meaning no index into Parts has been set.
        /// </summary>
        public int BootPartIndex = -1;
        /// <summary>
        /// Same convention as BootPartIndex: -1 until an index into Parts is assigned.
        /// </summary>
        public int NewEspIndex = -1;
        public List<ShrinkStep> Shrinks = new List<ShrinkStep>();

        internal long SrcEntriesLba, SrcAltLba;
        internal uint SrcNumEntries, SrcEntrySize;
    }

    /// <summary>Une retraction de partition.</summary>
    public sealed class ShrinkStep
    {
        public long StartLba;
        public long RemoveSectors;
        public string Why = "";
    }

    public sealed class ConvertResult
    {
        public bool Success;
        public string Message = "";
        public List<string> Log = new List<string>();
        public string BackupPath = "";
        public bool RolledBack;
    }
}

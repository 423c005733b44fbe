/*
 * Plain data holders: a shrink plan with start and size figures in bytes, and a list of tail
 * ranges, each with an old start, a length and a new start.
 */
using System.Collections.Generic;

namespace DiskCloner
{
    public sealed class ShrinkTail
    {
        public long OldStartBytes;
        public long LengthBytes;
        public long NewStartBytes;
    }

    public sealed class ShrinkPlan
    {
        public bool Needed;
        public uint DiskNumber;
        public uint WinPartNumber;
        public long WinStartBytes;
        public long OldWinBytes;
        public long NewWinBytes;
        public long MinWinBytes;
        public long UsedWinBytes;
        public long CompactMinTarget;
        public long BackupTailBytes;
        public bool Applied;
        /// <summary>
        /// Computed on each read, not stored: start plus new size, e.g. 1,048,576 + 2,097,152 gives
        /// 3,145,728.
        /// </summary>
        public long HeadEndBytes { get { return WinStartBytes + NewWinBytes; } }
        /// <summary>
        /// These start as empty strings and an empty list, so they are never null unless code
        /// assigns null.
        /// </summary>
        public string Error = "";
        public string Warning = "";
        public string WinLetter = "";
        public List<ShrinkTail> Tails = new List<ShrinkTail>();
    }
}

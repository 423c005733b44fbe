using System.Collections.Generic;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Resultat d'une lecture sur support fragile : a l'octet pres, quelles
    /// donnees refletent ce qui est effectivement sur le support.
    /// </summary>
    public sealed class ReadResult
    {
        public long Offset;
        public int RequestedLength;

        /// <summary>Intervalles lus et verifies cote support.</summary>
        public readonly List<ByteRange> KnownRanges = new List<ByteRange>();
        /// <summary>Intervalles dont la lecture a echoue : non fiables.</summary>
        public readonly List<ByteRange> UnknownRanges = new List<ByteRange>();
        public readonly List<string> Errors = new List<string>();

        /// <summary>
        /// Complete only means no range failed. KnownBytes can still be below RequestedLength.
        /// </summary>
        public bool Complete { get { return UnknownRanges.Count == 0; } }

        public long KnownBytes
        {
            get { long n = 0; foreach (ByteRange r in KnownRanges) n += r.Length; return n; }
        }
    }
}

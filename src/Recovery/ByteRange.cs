/*
 * Holds a half-open byte interval whose offset and length are checked non-negative once, so End is
 * the first byte past the range.
 */
using System;

namespace DiskCloner.Recovery
{
    /// <summary>Intervalle d'octets lus : [Offset, Offset+Length).</summary>
    public struct ByteRange
    {
        public readonly long Offset;
        public readonly long Length;

        public ByteRange(long offset, long length)
        {
            if (offset < 0 || length < 0) throw new ArgumentOutOfRangeException("offset");
            Offset = offset; Length = length;
        }

        /// <summary>
        /// Example: offset 100 and length 50 give End 150.
        /// </summary>
        public long End { get { return Offset + Length; } }

        public override string ToString()
        {
            return Offset + "+" + Length;
        }
    }
}

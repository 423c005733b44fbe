/*
 * Adapts an open DestinationFile to the rescue target interface. Positioned writes, flushing and
 * Location pass straight through, and disposing this target closes the wrapped file.
 */
using System;

namespace DiskCloner.Recovery
{
    /// <summary>IRescueTarget = DestinationFile (racine deja verifiee).</summary>
    public sealed class ImageRescueTarget : IRescueTarget, IDisposable
    {
        private readonly DestinationFile _f;

        public ImageRescueTarget(DestinationFile f) { _f = f; }

        public void WriteAt(long offset, byte[] buffer, int bufferOffset, int count)
        {
            _f.WriteAt(offset, buffer, bufferOffset, count);
        }

        public void FlushToDisk() { _f.FlushToDisk(); }

        public string Location { get { return _f.FullPath; } }

        public void Dispose() { _f.Dispose(); }
    }
}

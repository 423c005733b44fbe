/*
 * Disk contract for surface scanning that also exposes the physical sector size next to the
 * logical one.
 */
using System;

namespace DiskCloner.Surface
{
    public interface ISurfaceDisk : IDisposable
    {
        long Length { get; }
        int SectorSize { get; }
        int PhysicalSectorSize { get; }
        bool TryRead(long offset, byte[] buffer, int count);
        void Write(long offset, byte[] buffer, int count);
        void Flush();
    }
}

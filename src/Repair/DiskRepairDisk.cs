/*
 * Wraps a physical disk as a repair target. The constructor refuses a null or protected disk,
 * records the disk's length and sector size, and opens the drive. Reads and writes are checked
 * against that length: a read reports failure as false, and a write throws.
 */
using System;
using System.IO;

namespace DiskCloner.Repair
{
    /// <summary>
    /// The copy as a repair target: the whole physical disk, read and written
    /// only within its length. The system disk is refused.
    /// </summary>
    internal sealed class DiskRepairDisk : IRepairDisk, IDisposable
    {
        readonly DiskIo _io;
        readonly long _len;
        readonly int _ss;

        public DiskRepairDisk(DiskInfo d)
        {
            if (d == null) throw new ArgumentNullException("d");
            if (d.IsProtected) throw new InvalidOperationException("Refus : le disque du système ne peut pas être réparé par cet outil.");
            _len = (long)d.Size;
            // The sector size is never below 512. A reported 0 gives 512, and 4096 stays 4096.
            _ss = (int)Math.Max(512u, d.LogicalSectorSize);
            _io = DiskIo.Open(@"\\.\PhysicalDrive" + d.Number, true, true);
        }

        public long Length { get { return _len; } }

        public int SectorSize { get { return _ss; } }

        public bool TryRead(long offset, byte[] buffer, int count)
        {
            try
            {
                // The range checks run first, so the device is never touched for an offset outside
                // the disk. A short read also counts as failure.
                return offset >= 0 && offset + count <= _len && _io.Read(offset, buffer, 0, count) == count;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public void Write(long offset, byte[] buffer, int count)
        {
            if (offset < 0 || offset + count > _len) throw new IOException("Écriture hors du disque refusée.");
            _io.Write(offset, buffer, count);
        }

        public void Flush() { _io.Flush(); }

        public void Dispose() { _io.Dispose(); }
    }
}

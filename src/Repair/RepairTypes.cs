/*
 * Disk access contract for repair code: byte-offset reads that report failure as false, plus
 * writes and a flush.
 */
using System;

namespace DiskCloner.Repair
{
    public interface IRepairDisk : IDisposable
    {
        long Length { get; }
        int SectorSize { get; }
        bool TryRead(long offset, byte[] buffer, int count);
        void Write(long offset, byte[] buffer, int count);
        void Flush();
    }

    public enum RepairRisk { Safe, Decide }
}

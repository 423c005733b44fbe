using System;
using DiskCloner.Recovery;
using DiskCloner.Repair;

namespace DiskCloner.Surface
{
    /// <summary>
    /// Le disque dur à réparer : le disque de la réparation de copie (DiskRepairDisk, lu et
    /// écrit dans ses limites, disque du système refusé), avec sa taille de secteur physique.
    /// </summary>
    internal sealed class DiskSurfaceDisk : ISurfaceDisk
    {
        readonly DiskRepairDisk _disk;
        readonly int _phys;

        public DiskSurfaceDisk(DiskInfo d, int phys)
        {
            _disk = new DiskRepairDisk(d);
            _phys = Math.Max(_disk.SectorSize, phys);
        }

        public long Length { get { return _disk.Length; } }
        public int SectorSize { get { return _disk.SectorSize; } }
        public int PhysicalSectorSize { get { return _phys; } }

        public bool TryRead(long offset, byte[] buffer, int count) { return _disk.TryRead(offset, buffer, count); }

        public void Write(long offset, byte[] buffer, int count) { _disk.Write(offset, buffer, count); }

        public void Flush() { _disk.Flush(); }

        public void Dispose() { _disk.Dispose(); }
    }

    /// <summary>Destination de l'analyse de surface : les lectures ne sont copiées nulle part.</summary>
    public sealed class DiscardTarget : IRescueTarget
    {
        public void WriteAt(long offset, byte[] buffer, int bufferOffset, int count) { }
        public void FlushToDisk() { }
        public string Location { get { return "analyse seule (rien n'est écrit)"; } }
        public void Dispose() { }
    }

    /// <summary>Le bilan d'une réparation de surface : relevés SMART avant / après, résultat, verdict.</summary>
    public sealed class SurfaceSummary
    {
        public DiskInfo Disk;
        public DateTime Started = DateTime.Now;
        public DateTime Ended = DateTime.Now;
        public SmartSnap Before;
        public SmartSnap After;
        public SurfaceResult Result;
        public SurfaceVerdict Verdict;
        public string Note = "";
    }
}

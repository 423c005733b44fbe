using System;
using System.IO;
using DiskCloner.Recovery;

namespace DiskCloner.Surface
{
    /// <summary>
    /// Le disque dur à réparer, lu et écrit dans ses limites par secteurs ; le disque
    /// du système est refusé.
    /// </summary>
    internal sealed class DiskSurfaceDisk : ISurfaceDisk
    {
        readonly DiskIo _io;
        readonly long _len;
        readonly int _ss, _phys;

        public DiskSurfaceDisk(DiskInfo d, int phys)
        {
            if (d == null) throw new ArgumentNullException("d");
            if (d.IsProtected) throw new InvalidOperationException("Refus : le disque du système n'est jamais réparé par cet outil.");
            _len = (long)d.Size;
            _ss = (int)Math.Max(512u, d.LogicalSectorSize);
            _phys = Math.Max(_ss, phys);
            _io = DiskIo.Open(@"\\.\PhysicalDrive" + d.Number, true, true);
        }

        public long Length { get { return _len; } }
        public int SectorSize { get { return _ss; } }
        public int PhysicalSectorSize { get { return _phys; } }

        public bool TryRead(long offset, byte[] buffer, int count)
        {
            try { return offset >= 0 && offset + count <= _len && _io.Read(offset, buffer, 0, count) == count; }
            catch (IOException) { return false; }
        }

        public void Write(long offset, byte[] buffer, int count)
        {
            if (offset < 0 || offset + count > _len) throw new IOException("Écriture hors du disque refusée.");
            _io.Write(offset, buffer, count);
        }

        public void Flush() { _io.Flush(); }

        public void Dispose() { _io.Dispose(); }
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

using System;
using System.Diagnostics;
using System.IO;

namespace DiskCloner
{
    /// <summary>
    /// Test de surface rapide : des lectures de 1 Mo réparties régulièrement sur tout
    /// le disque, bornées dans le temps. Lecture seule.
    /// </summary>
    public static class SurfaceTest
    {
        const int RegionBytes = 1 << 20;
        const int Align = 4096;
        const double SlowMs = 1500;   // lecture lente : plus d'une seconde et demie (HealthAnalyzer)

        public static SurfaceTestResult Run(uint number, long size, int regions, int budgetSec, Action<int, int> progress)
        {
            var r = new SurfaceTestResult { RegionBytes = RegionBytes };
            if (regions <= 0 || size < RegionBytes) { r.Note = "Disque trop petit pour le test de lecture."; return r; }
            Stopwatch clock = Stopwatch.StartNew();
            double totalMs = 0;
            long readBytes = 0;
            try
            {
                using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + number, true, false))
                {
                    var buf = new byte[RegionBytes];
                    long span = (size - RegionBytes) / Align;
                    for (int i = 0; i < regions; i++)
                    {
                        if (clock.Elapsed.TotalSeconds >= budgetSec) { r.TimedOut = true; break; }
                        long off = (regions == 1 ? 0 : span * i / (regions - 1)) * Align;
                        Stopwatch one = Stopwatch.StartNew();
                        try
                        {
                            if (io.Read(off, buf, 0, RegionBytes) != RegionBytes)
                                throw new IOException("fin de disque inattendue");
                            double ms = one.Elapsed.TotalMilliseconds;
                            totalMs += ms;
                            readBytes += RegionBytes;
                            if (ms > r.MaxMs) r.MaxMs = ms;
                            if (ms >= SlowMs) r.SlowReads++;
                        }
                        catch (IOException)
                        {
                            r.ReadErrors++;
                            r.ErrorOffsets.Add(off);
                        }
                        r.Regions++;
                        if (progress != null) progress(i + 1, regions);
                    }
                }
            }
            catch (IOException ex)
            {
                r.Note = "Test de lecture impossible : " + ex.Message;
                r.ElapsedSec = clock.Elapsed.TotalSeconds;
                return r;
            }
            catch (UnauthorizedAccessException ex)
            {
                r.Note = "Test de lecture refusé : " + ex.Message;
                r.ElapsedSec = clock.Elapsed.TotalSeconds;
                return r;
            }
            r.Ran = r.Regions > 0;
            r.ElapsedSec = clock.Elapsed.TotalSeconds;
            int good = r.Regions - r.ReadErrors;
            if (good > 0)
            {
                r.AvgMs = totalMs / good;
                r.ThroughputMBs = totalMs > 0 ? readBytes / (1024.0 * 1024.0) / (totalMs / 1000.0) : 0;
            }
            if (r.TimedOut)
                r.Note = "Arrêt au délai de " + budgetSec + " s : " + r.Regions + " zone(s) lue(s) sur " + regions + ".";
            return r;
        }
    }
}

using System;
using System.IO;
using System.Threading;
using DiskCloner.Recovery;

namespace DiskCloner.Surface
{
    /// <summary>
    /// Réécrit les secteurs illisibles d'un disque dur pour que le disque les
    /// réattribue. Travail par secteur physique : un bloc qui se lit de nouveau n'est
    /// pas touché ; sinon ses secteurs logiques lisibles sont conservés, seuls les
    /// illisibles deviennent des zéros, puis le bloc est écrit et relu.
    /// </summary>
    public static class SurfaceRepairer
    {
        public static SurfaceResult Run(SurfacePlan plan, ISurfaceDisk disk, Func<string> pauseCheck,
            Action<SurfaceProgress> progress, CancellationToken token)
        {
            var res = new SurfaceResult();
            var p = new SurfaceProgress { TotalBytes = plan.TotalBytes };
            int ss = Math.Max(512, disk.SectorSize);
            int phys = Math.Max(ss, disk.PhysicalSectorSize);
            var block = new byte[phys];
            var one = new byte[ss];
            try
            {
                foreach (MapRange r in plan.Ranges)
                {
                    long from = r.Offset / phys * phys;
                    for (long at = from; at < r.End && at < disk.Length; at += phys)
                    {
                        token.ThrowIfCancellationRequested();
                        WaitWhilePaused(pauseCheck, p, progress, token);
                        int n = (int)Math.Min(phys, disk.Length - at);
                        long lo = Math.Max(at, r.Offset), hi = Math.Min(at + n, r.End);
                        long targeted = hi - lo;
                        if (disk.TryRead(at, block, n))
                            res.ReadableBytes += targeted;
                        else
                        {
                            int bad = 0;
                            for (int o = 0; o < n; o += ss)
                            {
                                if (disk.TryRead(at + o, one, ss)) Array.Copy(one, 0, block, o, ss);
                                else { Array.Clear(block, o, ss); bad++; }
                            }
                            bool ok;
                            try
                            {
                                disk.Write(at, block, n);
                                disk.Flush();
                                var back = new byte[n];
                                ok = disk.TryRead(at, back, n) && Same(back, block, n);
                            }
                            catch (IOException) { ok = false; }
                            long badBytes = (long)bad * ss;
                            if (ok) res.RewrittenBytes += badBytes;
                            else res.ResistingBytes += badBytes;
                        }
                        p.DoneBytes += targeted;
                        p.RewrittenBytes = res.RewrittenBytes;
                        p.ResistingBytes = res.ResistingBytes;
                        p.ReadableBytes = res.ReadableBytes;
                        if (progress != null) progress(p);
                    }
                }
                res.Completed = true;
            }
            catch (OperationCanceledException)
            {
                res.Cancelled = true;
                res.StopReason = "Réparation arrêtée à la demande.";
            }
            return res;
        }

        static void WaitWhilePaused(Func<string> pauseCheck, SurfaceProgress p, Action<SurfaceProgress> progress, CancellationToken token)
        {
            if (pauseCheck == null) return;
            string why;
            while ((why = pauseCheck() ?? "").Length > 0)
            {
                p.PauseReason = why;
                if (progress != null) progress(p);
                if (token.WaitHandle.WaitOne(1000)) token.ThrowIfCancellationRequested();
            }
            p.PauseReason = "";
        }

        static bool Same(byte[] a, byte[] b, int n)
        {
            for (int i = 0; i < n; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}

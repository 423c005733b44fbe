using System;
using System.Collections.Generic;
using System.Globalization;
using DiskCloner.Recovery;

namespace DiskCloner.Surface
{
    /// <summary>
    /// Les secteurs visés par une réparation de surface : les zones illisibles d'une
    /// carte (analyse ou sauvetage), triées, fusionnées, alignées sur les secteurs et
    /// bornées à la taille du disque.
    /// </summary>
    public sealed class SurfacePlan
    {
        public string Origin = "";
        public int SectorSize = 512;
        public List<MapRange> Ranges = new List<MapRange>();
        /// <summary>Identité du disque analysé : la réparation refuse un autre disque.</summary>
        public SourceIdentity Identity;

        public long TotalBytes
        {
            get { long n = 0; foreach (MapRange r in Ranges) n += r.Length; return n; }
        }

        public static SurfacePlan FromErrorRanges(List<MapRange> errs, int sector, long length, string origin)
        {
            var plan = new SurfacePlan { Origin = origin ?? "", SectorSize = Math.Max(512, sector) };
            var spans = new List<MapRange>();
            foreach (MapRange e in errs ?? new List<MapRange>())
            {
                long start = e.Offset / plan.SectorSize * plan.SectorSize;
                long end = Math.Min(length, (e.End + plan.SectorSize - 1) / plan.SectorSize * plan.SectorSize);
                if (start < 0 || end <= start) continue;
                spans.Add(new MapRange { Offset = start, Length = end - start, State = RangeState.Error });
            }
            spans.Sort(delegate (MapRange a, MapRange b) { return a.Offset.CompareTo(b.Offset); });
            foreach (MapRange s in spans)
            {
                MapRange last = plan.Ranges.Count > 0 ? plan.Ranges[plan.Ranges.Count - 1] : null;
                if (last != null && s.Offset <= last.End)
                    last.Length = Math.Max(last.End, s.End) - last.Offset;
                else
                    plan.Ranges.Add(s);
            }
            return plan;
        }
    }

    /// <summary>Avancement d'une réparation de surface.</summary>
    public sealed class SurfaceProgress
    {
        public long DoneBytes;
        public long TotalBytes;
        public long RewrittenBytes;
        public long ResistingBytes;
        public long ReadableBytes;
        /// <summary>Raison d'une pause en cours (température, demande), vide sinon.</summary>
        public string PauseReason = "";
    }

    /// <summary>Ce que la réparation a fait, secteur par secteur.</summary>
    public sealed class SurfaceResult
    {
        /// <summary>Octets illisibles réécrits puis relus à l'identique.</summary>
        public long RewrittenBytes;
        /// <summary>Octets toujours illisibles ou refusés après réécriture.</summary>
        public long ResistingBytes;
        /// <summary>Octets visés qui se lisaient de nouveau : rien n'y est écrit.</summary>
        public long ReadableBytes;
        public bool Completed;
        public bool Cancelled;
        public string StopReason = "";
    }

    /// <summary>Relevé SMART d'un disque dur, avant ou après réparation.</summary>
    public sealed class SmartSnap
    {
        public bool Available;
        public bool HavePending;
        public ulong Pending;
        public bool HaveRealloc;
        public ulong Realloc;
        public int? Score;
    }

    /// <summary>Verdict affiché à la fin d'une réparation de surface.</summary>
    public sealed class SurfaceVerdict
    {
        public string Level = "info";
        public string Title = "";
        public string Detail = "";
        public string Usage = "";
        public List<string> Advice = new List<string>();
    }

    public static class SurfaceJudge
    {
        static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-CA");

        /// <summary>Une taille en mégaoctets, en français.</summary>
        public static string Mo(long bytes)
        {
            return (bytes / (1024.0 * 1024.0)).ToString(bytes < 10L * 1024 * 1024 ? "0.##" : "0", Fr) + " Mo";
        }
    }
}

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

        /// <summary>
        /// Verdict d'une réparation de surface : ce que la réparation a fait (secteurs réécrits,
        /// résistants, de nouveau lisibles) et ce que le disque en dit (SMART avant / après).
        /// Niveau « ok », « warn » ou « bad ».
        /// </summary>
        public static SurfaceVerdict Judge(SurfaceResult r, SmartSnap before, SmartSnap after)
        {
            var v = new SurfaceVerdict();
            r = r ?? new SurfaceResult();
            bool smart = before != null && after != null && before.Available && after.Available;
            bool pendingLeft = after != null && after.Available && after.HavePending && after.Pending > 0;
            ulong reallocGrowth = smart && before.HaveRealloc && after.HaveRealloc && after.Realloc > before.Realloc ? after.Realloc - before.Realloc : 0;
            bool lowScore = after != null && after.Available && after.Score.HasValue && after.Score.Value <= 25;

            if (!r.Completed)
            {
                v.Level = "warn";
                v.Title = r.Cancelled ? "Réparation arrêtée" : "Réparation interrompue";
                v.Detail = (r.StopReason.Length > 0 ? r.StopReason + " " : "") + "Déjà fait : " + Mo(r.RewrittenBytes) + " réécrits et relus, "
                    + Mo(r.ResistingBytes) + " résistent. Relancez la réparation pour traiter le reste.";
                v.Usage = "À ne pas utiliser tant que la réparation n'est pas terminée";
            }
            else if (r.ResistingBytes > 0 || lowScore)
            {
                v.Level = "bad";
                v.Title = r.ResistingBytes > 0 ? "Des secteurs restent illisibles" : "Disque en fin de vie";
                v.Detail = r.ResistingBytes > 0
                    ? Mo(r.ResistingBytes) + " refusent encore la lecture après réécriture : le disque ne peut plus les remplacer."
                    : "La réparation est terminée, mais l'état SMART du disque est critique (" + after.Score.Value + " %).";
                v.Usage = "Récupérer les données, puis remplacer le disque";
                v.Advice.Add("Copiez les données importantes sans attendre (sauvetage de disque).");
                v.Advice.Add("Ne confiez plus de système ni de données uniques à ce disque.");
            }
            else if (r.RewrittenBytes == 0)
            {
                v.Level = pendingLeft ? "warn" : "ok";
                v.Title = "Aucun secteur à réécrire";
                v.Detail = "Les " + Mo(r.ReadableBytes) + " visés se lisent de nouveau : rien n'a été écrit.";
                v.Usage = pendingLeft ? "Utilisable, à surveiller" : "Utilisable";
            }
            else
            {
                v.Level = pendingLeft || reallocGrowth > 0 ? "warn" : "ok";
                v.Title = "Surface réparée";
                v.Detail = Mo(r.RewrittenBytes) + " réécrits puis relus sans erreur" + (r.ReadableBytes > 0 ? " ; " + Mo(r.ReadableBytes) + " se lisaient de nouveau et n'ont pas été touchés" : "") + ".";
                v.Usage = v.Level == "ok" ? "Utilisable, à surveiller" : "Disque de stockage secondaire, à surveiller";
            }

            if (reallocGrowth > 0)
                v.Advice.Add("Le disque a remplacé " + reallocGrowth + " secteur(s) par sa réserve : un nombre qui continue de grandir annonce sa fin.");
            if (pendingLeft)
                v.Advice.Add(after.Pending + " secteur(s) restent en attente (197) : lancez une nouvelle analyse de surface.");
            if (!smart)
                v.Advice.Add("Relevé SMART indisponible avant ou après : seul le résultat de la réécriture est connu.");
            return v;
        }
    }
}

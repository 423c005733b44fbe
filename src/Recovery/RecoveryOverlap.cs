using System;
using System.Collections.Generic;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Fichiers supprimes dont les segments occupent les memes emplacements sur le support : le plus ancien a
    /// probablement ete ecrase par le plus recent. On le signale et on le declare partiel au lieu de presenter
    /// deux fichiers recuperes intacts.
    /// </summary>
    public static class RecoveryOverlap
    {
        /// <summary>
        /// Only deleted candidates are compared. Segments read from the source are swept in offset
        /// order.
        /// </summary>
        public static void Resolve(IList<FsCandidate> list)
        {
            // segments de fichiers supprimes lus depuis la source, tries par offset
            var segs = new List<KeyValuePair<ContentSegment, FsCandidate>>();
            foreach (var cand in list)
            {
                if (!cand.Deleted) continue;
                foreach (var s in cand.Segments())
                    if (s.Inline == null && !s.Zero && s.Length > 0)
                        segs.Add(new KeyValuePair<ContentSegment, FsCandidate>(s, cand));
            }
            segs.Sort(delegate(KeyValuePair<ContentSegment, FsCandidate> a, KeyValuePair<ContentSegment, FsCandidate> b)
                { return a.Key.SourceOffset.CompareTo(b.Key.SourceOffset); });

            var weakerSide = new Dictionary<FsCandidate, FsCandidate>();   // perdant -> vainqueur (pour le message)
            var window = new List<KeyValuePair<ContentSegment, FsCandidate>>();
            foreach (var cur in segs)
            {
                // Drops segments ending at or before cur's start. Because of the sort, every
                // segment left in the window overlaps cur.
                window.RemoveAll(delegate(KeyValuePair<ContentSegment, FsCandidate> p)
                    { return p.Key.SourceOffset + p.Key.Length <= cur.Key.SourceOffset; });
                foreach (var p in window)
                {
                    // Overlaps between two segments of the same file are ignored.
                    if (p.Value == cur.Value) continue;
                    if (p.Value.Modified == cur.Value.Modified)
                    {
                        // dates identiques : impossible de savoir lequel a ecrase l'autre, les deux sont signales
                        if (!weakerSide.ContainsKey(p.Value)) weakerSide[p.Value] = cur.Value;
                        // Only the first winner found is kept for the message.
                        if (!weakerSide.ContainsKey(cur.Value)) weakerSide[cur.Value] = p.Value;
                        continue;
                    }
                    // Modification times are strictly different here.
                    FsCandidate newer = p.Value.Modified > cur.Value.Modified ? p.Value : cur.Value;
                    FsCandidate older = newer == cur.Value ? p.Value : cur.Value;
                    // le plus ancien a probablement ete ecrase par le plus recent
                    if (!weakerSide.ContainsKey(older)) weakerSide[older] = newer;
                }
                window.Add(cur);
            }

            foreach (var kv in weakerSide)
            {
                var e = kv.Key.Entry;
                // The status is lowered only from Complete or Hypothesis, but the evidence is
                // added to every loser.
                if (e.Content == ContentStatus.Complete || e.Content == ContentStatus.Hypothesis) e.Content = ContentStatus.Partial;
                e.ValidationEvidence.Add("Emplacement partage avec un autre fichier supprime (" + kv.Value.Name + ") qui l'a peut-etre reecrit : contenu d'origine probablement ecrase.");
            }
        }
    }
}

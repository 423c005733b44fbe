using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Copie des fichiers retrouves vers une destination verifiee, sans jamais ecraser, avec un rapport
    /// (statut, origine, preuves et zones illisibles de chaque fichier). Lecture du contenu pour l'apercu.
    /// La source n'est que lue.
    /// </summary>
    public static class RecoveryExporter
    {
        private const int Chunk = 1 << 20;
        public const string ReportName = "Rapport de récupération.txt";

        public sealed class ExportProgress
        {
            public long BytesDone;
            public long BytesTotal;
            public double BytesPerSecond;
            public int FileIndex;       // 1 = premier fichier
            public int FileCount;
            public string CurrentName = "";
        }

        public sealed class ExportResult
        {
            public int Exported;
            /// <summary>Fichiers copies dont le contenu est partiel ou abime.</summary>
            public int Partial;
            /// <summary>Fichiers copies dont le contenu n'a pas pu etre verifie.</summary>
            public int Unverified;
            public readonly List<string> Errors = new List<string>();
            public string ReportPath = "";
            public bool Cancelled;
        }

        public static ExportResult Export(IReadOnlySource src, List<FsCandidate> items, VerifiedDestination dest,
            string folder, Func<ExportProgress, bool> progress)
        {
            var res = new ExportResult();
            var p = new ExportProgress { FileCount = items.Count };
            foreach (FsCandidate c in items) if (c.Exportable) p.BytesTotal += c.Size;
            var clock = Stopwatch.StartNew();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var report = new StringBuilder();
            report.AppendLine("Rapport de récupération de fichiers · " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            report.AppendLine("Source : " + src.Identity.Kind + " " + src.Identity.Path + " (" + src.Length.ToString("N0") + " octets), jamais modifiée.");
            report.AppendLine();

            for (int i = 0; i < items.Count; i++)
            {
                FsCandidate c = items[i];
                RecoveredEntry e = c.Entry;
                p.FileIndex = i + 1;
                p.CurrentName = c.Name;
                if (progress != null && !progress(p)) { res.Cancelled = true; break; }
                if (!c.Exportable)
                {
                    report.AppendLine("[non copié] " + (e.OriginalPath ?? c.Name) + " : aucun contenu accessible (" + e.Content + ").");
                    Evidence(report, e);
                    continue;
                }
                string inner = Unique(dest, folder, RelativePath(c), used);
                string rel = Path.Combine(folder, inner);
                e.SafeExportPath = inner;
                e.UnknownRanges.Clear();
                bool created = false, finished = false;
                string failed = null;
                try
                {
                    using (DestinationFile f = DestinationFile.CreateNew(dest, rel))
                    {
                        created = true;
                        long before = p.BytesDone;
                        finished = Copy(src, c, c.Size, delegate(byte[] b, int n) { f.Append(b, 0, n); }, e.UnknownRanges,
                            delegate(long pos)
                            {
                                p.BytesDone = before + pos;
                                p.BytesPerSecond = clock.Elapsed.TotalSeconds > 0 ? p.BytesDone / clock.Elapsed.TotalSeconds : 0;
                                return progress == null || progress(p);
                            });
                        if (finished) f.SetTimes(c.Created, c.Modified);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
                {
                    failed = c.Name + " : " + ex.Message;
                    res.Errors.Add(failed);
                    report.AppendLine("[erreur] " + inner + " : " + ex.Message);
                }
                if (!finished)
                {
                    // fichier inacheve (arret demande ou erreur) : retire, jamais laisse a moitie ecrit
                    if (created) DestinationFile.DiscardPartial(dest, rel);
                    if (failed == null) { res.Cancelled = true; break; }
                    continue;
                }
                res.Exported++;
                if (e.UnknownRanges.Count > 0 && (e.Content == ContentStatus.Complete || e.Content == ContentStatus.Hypothesis))
                {
                    e.Content = ContentStatus.Partial;
                    e.ValidationEvidence.Add("Zones illisibles pendant la copie : remplies de zeros dans le fichier copie.");
                }
                if (e.Content == ContentStatus.Partial) res.Partial++;
                else if (e.Content == ContentStatus.Hypothesis) res.Unverified++;
                report.AppendLine("[" + Label(e.Content) + "] " + inner + " · " + c.Size.ToString("N0") + " octets"
                    + (e.OriginalPath != null ? " · chemin d'origine " + e.OriginalPath : " · chemin d'origine inconnu"));
                Evidence(report, e);
            }

            report.AppendLine();
            report.AppendLine(res.Exported + " fichier(s) copié(s), dont " + res.Partial + " partiel(s) et " + res.Unverified
                + " non vérifiable(s) ; " + res.Errors.Count + " erreur(s)" + (res.Cancelled ? " ; arrêt demandé." : "."));
            try
            {
                string relReport = Unique(dest, folder, ReportName, used);
                using (DestinationFile f = DestinationFile.CreateNew(dest, Path.Combine(folder, relReport)))
                {
                    byte[] text = new UTF8Encoding(true).GetPreamble();
                    f.Append(text, 0, text.Length);
                    text = Encoding.UTF8.GetBytes(report.ToString());
                    f.Append(text, 0, text.Length);
                    res.ReportPath = f.FullPath;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                res.Errors.Add("Rapport : " + ex.Message);
            }
            return res;
        }

        /// <summary>
        /// Debut du contenu (au plus max octets) pour l'apercu. incomplete : une partie n'a pas pu etre lue ou
        /// le fichier est partiel. null si l'apercu a ete abandonne (cancelled).
        /// </summary>
        public static byte[] ReadForPreview(IReadOnlySource src, FsCandidate cand, int max, out bool incomplete,
            Action<double> progress, Func<bool> cancelled)
        {
            incomplete = false;
            long n = Math.Min(Math.Max(0L, cand.Size), Math.Max(0, max));
            var ms = new MemoryStream((int)n);
            var unknown = new List<ByteRange>();
            bool ok = Copy(src, cand, n, delegate(byte[] b, int k) { ms.Write(b, 0, k); }, unknown, delegate(long pos)
            {
                if (progress != null) progress(n > 0 ? (double)pos / n : 1d);
                return cancelled == null || !cancelled();
            });
            if (!ok) return null;
            incomplete = unknown.Count > 0 || cand.Entry.Content == ContentStatus.Partial;
            return ms.ToArray();
        }

        /// <summary>Nom de fichier valide sous Windows : caracteres interdits remplaces, noms reserves evites.</summary>
        public static string SafeName(string name)
        {
            var sb = new StringBuilder(name ?? "");
            for (int i = 0; i < sb.Length; i++)
                if (sb[i] < 32 || "<>:\"/\\|?*".IndexOf(sb[i]) >= 0) sb[i] = '_';
            string s = sb.ToString().TrimEnd(' ', '.');
            if (s.Length == 0) return "sans nom";
            string stem = s.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
                || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] >= '1' && stem[3] <= '9'))
                s = "_" + s;
            if (s.Length > 180)
            {
                string ext = Path.GetExtension(s);
                if (ext.Length > 16) ext = "";
                s = s.Substring(0, 180 - ext.Length) + ext;
            }
            return s;
        }

        // Copie les count premiers octets du contenu vers sink, par morceaux. Les zones illisibles, et ce que le
        // plan ne couvre pas, sont des zeros notes dans unknown (positions dans le fichier). false : abandon.
        internal static bool Copy(IReadOnlySource src, FsCandidate c, long count, Action<byte[], int> sink,
            List<ByteRange> unknown, Func<long, bool> keepGoing)
        {
            var buf = new byte[(int)Math.Max(1, Math.Min(Chunk, count))];
            long pos = 0;
            foreach (ContentSegment seg in c.Segments())
            {
                for (long at = 0; at < seg.Length && pos < count; )
                {
                    int n = (int)Math.Min(buf.Length, Math.Min(seg.Length - at, count - pos));
                    if (seg.Inline != null)
                    {
                        Array.Clear(buf, 0, n);
                        if (at < seg.Inline.Length) Buffer.BlockCopy(seg.Inline, (int)at, buf, 0, (int)Math.Min(n, seg.Inline.Length - at));
                    }
                    else if (seg.Zero || seg.SourceOffset + at < 0) Array.Clear(buf, 0, n);
                    else
                    {
                        ReadResult rr = src.Read(seg.SourceOffset + at, buf, 0, n);
                        foreach (ByteRange u in rr.UnknownRanges)
                            Note(unknown, pos + (u.Offset - (seg.SourceOffset + at)), u.Length);
                    }
                    sink(buf, n);
                    at += n;
                    pos += n;
                    if (keepGoing != null && !keepGoing(pos)) return false;
                }
                if (pos >= count) break;
            }
            if (pos < count)
            {
                Note(unknown, pos, count - pos);
                Array.Clear(buf, 0, buf.Length);
                while (pos < count)
                {
                    int n = (int)Math.Min(buf.Length, count - pos);
                    sink(buf, n);
                    pos += n;
                    if (keepGoing != null && !keepGoing(pos)) return false;
                }
            }
            return true;
        }

        private static void Note(List<ByteRange> list, long offset, long length)
        {
            if (length <= 0) return;
            if (list.Count > 0 && list[list.Count - 1].End == offset)
                list[list.Count - 1] = new ByteRange(list[list.Count - 1].Offset, list[list.Count - 1].Length + length);
            else list.Add(new ByteRange(offset, length));
        }

        // Chemin dans le dossier d'export : arborescence d'origine, sinon le dossier suggere, sinon les orphelins.
        private static string RelativePath(FsCandidate c)
        {
            string p = c.Entry.OriginalPath;
            string dir = p != null ? (p.LastIndexOf('\\') > 0 ? p.Substring(0, p.LastIndexOf('\\')) : "")
                       : (c.ExportFolderHint ?? "Orphelins");
            var sb = new StringBuilder();
            foreach (string part in dir.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                sb.Append(SafeName(part)).Append(Path.DirectorySeparatorChar);
            return sb.Append(SafeName(c.Name)).ToString();
        }

        // Jamais d'ecrasement : un nom deja pris recoit « (2) », « (3) »... avant son extension.
        private static string Unique(VerifiedDestination dest, string folder, string rel, HashSet<string> used)
        {
            string ext = Path.GetExtension(rel), stem = rel.Substring(0, rel.Length - ext.Length), cand = rel;
            for (int n = 2; used.Contains(cand) || DestinationFile.Exists(dest, Path.Combine(folder, cand)); n++)
                cand = stem + " (" + n + ")" + ext;
            used.Add(cand);
            return cand;
        }

        private static string Label(ContentStatus s)
        {
            switch (s)
            {
                case ContentStatus.Complete: return "vérifié";
                case ContentStatus.Partial: return "partiel";
                case ContentStatus.Hypothesis: return "non vérifiable";
                default: return "inaccessible";
            }
        }

        private static void Evidence(StringBuilder report, RecoveredEntry e)
        {
            if (e.Provenance.Length > 0) report.AppendLine("    origine : " + e.Provenance);
            foreach (string s in e.ValidationEvidence) report.AppendLine("    - " + s);
            foreach (ByteRange r in e.UnknownRanges) report.AppendLine("    zone illisible (zeros) : octets " + r.Offset.ToString("N0") + " a " + (r.End - 1).ToString("N0"));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DiskCloner.Recovery
{
    /// <summary>Resultat de la recherche des fichiers sur tous les volumes d'une source.</summary>
    public sealed class RecoveryResult
    {
        /// <summary>Fiches de tous les fichiers retrouves, tous volumes confondus.</summary>
        public readonly List<RecoveredEntry> All = new List<RecoveredEntry>();
    }

    /// <summary>
    /// Recherche des fichiers sur tous les volumes lisibles d'une source (fichiers supprimes de NTFS, exFAT,
    /// FAT12/16/32 ; fichiers presents d'un volume ext), puis extraction du contenu d'une fiche vers un fichier.
    /// </summary>
    public static class RecoveryEngine
    {
        // Plan de contenu de chaque fiche rendue : le fichier tel que son analyseur le decrit (contenu
        // resident, zones creuses, chaine de clusters), ce que les seules extensions de la fiche ne disent pas.
        private static readonly ConditionalWeakTable<RecoveredEntry, FsCandidate> Plans = new ConditionalWeakTable<RecoveredEntry, FsCandidate>();

        /// <summary>
        /// Parcourt chaque volume NTFS, exFAT, FAT ou ext de la source. progress : pourcentage de l'ensemble.
        /// Un volume qui ne s'ouvre pas est passe. Arret demande : OperationCanceledException.
        /// </summary>
        public static RecoveryResult AcquireUniverse(IReadOnlySource src, CancellationToken token, Action<int> progress)
        {
            List<VolumeCandidate> vols = RecoveryPartitions.FindVolumes(src).FindAll(v => v.FileSystem == "NTFS" || v.FileSystem == "exFAT"
                || v.FileSystem.StartsWith("FAT") || v.FileSystem.StartsWith("ext"));
            var found = new List<FsCandidate>();
            int shown = -1;
            for (int i = 0; i < vols.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                VolumeCandidate v = vols[i];
                int vi = i;
                // avancement : volumes deja parcourus, plus la part faite du volume en cours
                Func<double, bool> step = delegate(double part)
                {
                    int pc = (int)((vi + Math.Min(1d, part)) * 100 / vols.Count);
                    if (pc > shown && progress != null) { shown = pc; progress(pc); }
                    return !token.IsCancellationRequested;
                };
                Func<long, long, bool> dirs = delegate(long seen, long pending) { return step((double)seen / (seen + pending + 1)); };
                string why;
                if (v.FileSystem == "NTFS")
                {
                    NtfsVolume nv = NtfsVolume.Open(src, v.Offset, v.Length, out why);
                    if (nv != null) found.AddRange(NtfsRecovery.Analyze(nv, false, delegate(long r) { return step((double)r / Math.Max(1L, nv.RecordCount)); }));
                }
                else if (v.FileSystem == "exFAT")
                {
                    ExFatVolume xv = ExFatVolume.Open(src, v.Offset, out why);
                    if (xv != null) found.AddRange(ExFatRecovery.Analyze(xv, false, dirs));
                }
                else if (v.FileSystem.StartsWith("ext"))
                {
                    // ext efface l'emplacement du contenu a la suppression : seuls les fichiers presents se retrouvent
                    ExtVolume ev = ExtVolume.Open(src, v.Offset, v.Length, out why);
                    if (ev != null) found.AddRange(ExtRecovery.Analyze(ev, true, dirs));
                }
                else
                {
                    FatVolume fv = FatVolume.Open(src, v.Offset, out why);
                    if (fv != null) found.AddRange(FatRecovery.Analyze(fv, false, dirs));
                }
            }
            token.ThrowIfCancellationRequested();
            RecoveryChecks.DowngradeUnreadable(src, found);
            var res = new RecoveryResult();
            res.All.AddRange(ToEntries(found));
            return res;
        }

        /// <summary>Fiches des fichiers trouves, chacune avec son nom, sa taille et le plan de son contenu.</summary>
        public static List<RecoveredEntry> ToEntries(IEnumerable<FsCandidate> found)
        {
            var list = new List<RecoveredEntry>();
            foreach (FsCandidate c in found)
            {
                RecoveredEntry e = c.Entry;
                e.Name = c.Name;
                e.Size = c.Size;
                Plans.Remove(e);
                Plans.Add(e, c);
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Ecrit le contenu de la fiche dans le fichier path (cree ou remplace) ; false : aucun contenu localise.
        /// Les zones illisibles deviennent des zeros notes dans la fiche, qui passe alors en partielle.
        /// Arret demande : le fichier inacheve est retire et OperationCanceledException est levee.
        /// </summary>
        public static bool WriteEntryToFile(IReadOnlySource src, RecoveredEntry e, string path, CancellationToken token, Action<double> progress)
        {
            FsCandidate c;
            if (!Plans.TryGetValue(e, out c)) c = new FsCandidate(e);
            if (!c.Exportable) return false;
            e.UnknownRanges.Clear();
            bool done = false;
            try
            {
                using (var f = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    done = RecoveryExporter.Copy(src, c, c.Size, delegate(byte[] b, int n) { f.Write(b, 0, n); }, e.UnknownRanges,
                        delegate(long pos)
                        {
                            if (progress != null) progress(c.Size > 0 ? (double)pos / c.Size : 1d);
                            return !token.IsCancellationRequested;
                        });
            }
            finally
            {
                if (!done) File.Delete(path);
            }
            if (!done) throw new OperationCanceledException(token);
            if (e.UnknownRanges.Count > 0 && (e.Content == ContentStatus.Complete || e.Content == ContentStatus.Hypothesis))
            {
                e.Content = ContentStatus.Partial;
                e.ValidationEvidence.Add("Zones illisibles pendant la copie : remplies de zeros dans le fichier copie.");
            }
            return true;
        }
    }
}

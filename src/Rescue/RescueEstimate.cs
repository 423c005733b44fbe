using System;
using System.Diagnostics;
using System.Management;
using System.Threading;
using DiskCloner.Recovery;

namespace DiskCloner.Rescue
{
    /// <summary>Lectures chronometrees d'une source : tentees, en echec, lentes, octets lus et temps passe.</summary>
    public sealed class SpeedProfile
    {
        public int Reads;
        /// <summary>Lectures dont une partie n'a pas pu etre lue.</summary>
        public int Errors;
        /// <summary>Lectures sans erreur mais de plus de SpeedProbe.SlowMs.</summary>
        public int Slow;
        /// <summary>Octets lus et temps de toutes les lectures, echecs et lenteurs compris.</summary>
        public long BytesRead;
        public double Seconds;
        /// <summary>Octets et temps des seules lectures saines.</summary>
        public long GoodBytes;
        public double GoodSeconds;
    }

    /// <summary>Mesure du debit reel d'un disque par des lectures reparties sur toute sa surface.</summary>
    public static class SpeedProbe
    {
        // lecture lente : plus d'une seconde et demie (comme l'analyse de sante)
        internal const double SlowMs = 1500;

        /// <summary>Debit du disque : 16 lectures de 4 Mo du debut a la fin.</summary>
        public static SpeedProfile Profile(DiskInfo d, CancellationToken token)
        {
            using (var s = new PhysicalDiskSource((int)d.Number)) return Sample(s, 16, 4 << 20, token);
        }

        /// <summary>count lectures de bytes octets, a intervalles reguliers du debut a la fin de la source.</summary>
        internal static SpeedProfile Sample(IReadOnlySource s, int count, int bytes, CancellationToken token)
        {
            var p = new SpeedProfile();
            int sector = Math.Max(512, s.SectorSize);
            int n = (int)Math.Min(bytes, s.Length);
            if (n <= 0) return p;
            var buf = new byte[n];
            for (int i = 0; i < count; i++)
            {
                token.ThrowIfCancellationRequested();
                long at = count > 1 ? (s.Length - n) / (count - 1) * i / sector * sector : 0;
                Stopwatch clock = Stopwatch.StartNew();
                // lecture d'un bloc sans reprise secteur par secteur : un disque abime n'est pas insiste
                string error;
                bool ok = s.TryReadBlock(at, buf, 0, n, out error);
                double sec = clock.Elapsed.TotalSeconds;
                p.Reads++;
                if (ok) p.BytesRead += n;
                p.Seconds += sec;
                if (!ok) p.Errors++;
                else if (sec * 1000 >= SlowMs) p.Slow++;
                else { p.GoodBytes += n; p.GoodSeconds += sec; }
            }
            return p;
        }
    }

    /// <summary>Etat d'un disque a sauver, d'apres un echantillon de lectures et ce que Windows dit de ses volumes.</summary>
    public sealed class QualityReport
    {
        /// <summary>0 bon, 1 fragile (lectures lentes), 2 abime (secteurs illisibles).</summary>
        public int Grade;
        public string Label = "";
        /// <summary>Octets utilises des volumes lisibles d'apres Windows ; 0 : inconnu.</summary>
        public ulong UsedBytes;
        /// <summary>Partitions de taille notable sans volume lisible par Windows : leur contenu n'est pas compte.</summary>
        public int UnreadableVolumes;
    }

    /// <summary>Examen rapide d'un disque a sauver : 64 petites lectures sur toute sa surface, puis ses volumes.</summary>
    public static class QualityAnalyzer
    {
        // Une partition sans volume plus petite (reservee au systeme) ne cache pas de donnees a compter.
        private const ulong NotableBytes = 1UL << 30;

        public static QualityReport Quick(DiskInfo d, CancellationToken token)
        {
            QualityReport q;
            using (var s = new PhysicalDiskSource((int)d.Number)) q = Quick(s, token);
            try
            {
                foreach (PartitionInfo p in PartitionService.GetPartitions(d.Number, d.Size))
                {
                    if (p.IsUnallocated) continue;
                    if (p.FileSystem.Length > 0) q.UsedBytes += p.UsedBytes;
                    else if (p.Size >= NotableBytes) q.UnreadableVolumes++;
                }
            }
            catch (Exception ex) when (ex is ManagementException || ex is InvalidOperationException)
            {
                q.UsedBytes = 0;
            }
            return q;
        }

        /// <summary>Note de la source d'apres l'echantillon : un echec la dit abimee, une lenteur fragile.</summary>
        internal static QualityReport Quick(IReadOnlySource s, CancellationToken token)
        {
            SpeedProfile p = SpeedProbe.Sample(s, 64, 65536, token);
            var q = new QualityReport { Grade = p.Errors > 0 ? 2 : p.Slow > 0 ? 1 : 0 };
            q.Label = q.Grade == 2 ? "disque abîmé, " + p.Errors + " lecture(s) d’essai sur " + p.Reads + " en échec"
                : q.Grade == 1 ? "disque fragile, " + p.Slow + " lecture(s) d’essai lente(s) sur " + p.Reads
                : "disque en bon état, " + p.Reads + " lectures d’essai sans erreur";
            return q;
        }
    }

    /// <summary>Estimation d'un clone de sauvetage, en quatre lignes a montrer telles quelles.</summary>
    public sealed class RescueEstimate
    {
        /// <summary>Duree de reference : tout le disque au debit d'une zone saine.</summary>
        public string Baseline = "";
        /// <summary>Destination minimale.</summary>
        public string Minimum = "";
        /// <summary>Duree attendue au debit reel mesure, selon l'etat du disque.</summary>
        public string Duration = "";
        /// <summary>Ce que ferait gagner le sauvetage des seuls fichiers.</summary>
        public string Gain = "";
    }

    /// <summary>Estimation d'un clone de sauvetage : taille a copier et debit mesure donnent la duree.</summary>
    public static class RescueEstimateService
    {
        public static RescueEstimate Compute(ulong size, QualityReport q, SpeedProfile p)
        {
            var e = new RescueEstimate();
            double good = p.GoodSeconds > 0 ? p.GoodBytes / p.GoodSeconds : 0d;
            double real = p.Seconds > 0 ? p.BytesRead / p.Seconds : 0d;
            e.Baseline = good > 0
                ? "Disque abîmé : " + RescueGuard.Gb(size) + ". Sans zone difficile, à " + RescueReportData.Sz((long)good) + "/s : environ " + Time(size, good) + "."
                : "Disque abîmé : " + RescueGuard.Gb(size) + ". Aucune lecture saine pendant la mesure : pas de durée de référence.";
            e.Minimum = "Clone complet : destination d’au moins " + RescueGuard.Gb(size) + ".";
            e.Duration = real > 0
                ? "Durée estimée (" + q.Label + ") : " + (q.Grade > 0 ? "au moins " : "environ ") + Time(size, real)
                  + (q.Grade == 2 ? " ; les zones illisibles sont ensuite relues, ce qui peut beaucoup l’allonger." : ".")
                : "Durée impossible à estimer (" + q.Label + ") : aucune lecture n’a abouti pendant la mesure.";
            if (q.UsedBytes == 0 || q.UnreadableVolumes > 0)
                e.Gain = "Taille des données inconnue (volume illisible par Windows) : le gain d’une copie des seuls fichiers ne peut pas être chiffré.";
            else
                e.Gain = "Données utilisées d’après Windows : environ " + RescueGuard.Gb(q.UsedBytes) + ". Ne sauver que les fichiers (Récupération de données) "
                    + (real > 0 ? "prendrait environ " + Time(q.UsedBytes, real) + ", " : "") + "sur un disque d’environ " + RescueGuard.Gb(q.UsedBytes + q.UsedBytes / 10) + ".";
            return e;
        }

        private static string Time(ulong bytes, double perSecond)
        {
            return RescueReportData.Dur(TimeSpan.FromSeconds(Math.Ceiling(bytes / perSecond)));
        }
    }
}

/*
 * DiagEngine turns one collected DiagFacts record into an ordered list of DiagFinding entries plus
 * a single DiagVerdict, and does no I/O of its own. Analyze drives the run: it checks device
 * errors, capacity, the read probe, offline and read-only state, signature clashes with the other
 * disks passed in, partition structure, and health and SMART data. It then hands the finished list
 * to ComputeVerdict, which reads the finding ids and states to choose one verdict level.
 * AnalyzeOrphans and PnpExplain serve storage devices that have no disk object, and Sz formats
 * every byte count shown in the texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DiskCloner.Diag
{
    // Interprétation du diagnostic, SANS la moindre entrée/sortie :
    // un DiagFacts recueilli devient une liste de constats avec un seul
    // verdict et leur correction éventuelle.
    public static class DiagEngine
    {
        /// <summary>
        /// Used for every user-visible number, so sizes and timings come out with the
        /// French-Canadian decimal comma, such as "1,5 Go".
        /// </summary>
        static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-CA");

        /// <summary>
        /// Formats a byte count with binary (1024) steps. Plain bytes get no decimals and larger
        /// units get one, for example 1536 → 1.5 after one division → "1,5 Ko".
        /// </summary>
        public static string Sz(ulong b)
        {
            string[] u = { "o", "Ko", "Mo", "Go", "To" };
            double v = b; int i = 0;
            // The loop stops at the last unit, so 2^50 bytes reads as "1024,0 To" rather than
            // overflowing the unit table.
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            // Only the byte unit (i == 0) is shown as a whole number, because its value never
            // passed through a division.
            return v.ToString(i == 0 ? "0" : "0.0", Fr) + " " + u[i];
        }

        /// <summary>
        /// The findings are appended in a fixed order (recognition, device errors, capacity, probe,
        /// online, signature, read-only, structure, health, SMART, wear), and the result shows them
        /// in that order. The all list is used only to look for a duplicate signature, and d itself
        /// may be part of it.
        /// </summary>
        public static DiagResult Analyze(DiagFacts d, IList<DiagFacts> all)
        {
            DiagResult r = new DiagResult { Facts = d };
            List<DiagFinding> F = r.Findings;
            // On a protected (system) disk no finding is ever made Fixable, so the verdict can
            // never offer to change it.
            bool isSys = d.IsProtected;

            // Always the first finding: the disk exists in Windows' view. A zero size is shown as
            // unknown capacity here and is reported as a failure further down.
            F.Add(new DiagFinding { Id = "A0", State = DiagState.Ok, Title = "Windows reconnaît l'appareil",
                Detail = d.KindName + " " + d.BusName + " · " + (d.Size > 0 ? Sz(d.Size) : "capacité inconnue") });

            foreach (DiagPnp p in d.PnpProblems)
            {
                DiagFinding f = new DiagFinding { Id = "A3", State = DiagState.ToDo, FixTarget = p.InstanceId };
                f.Title = "Windows signale une erreur sur le périphérique (code " + p.ErrorCode + ")";
                f.Detail = PnpExplain(p.ErrorCode) + (p.Name.Length > 0 ? " Périphérique : " + p.Name + "." : "");
                if (!isSys)
                {
                    f.State = DiagState.Fixable;
                    // Error code 22 is the disabled-device case in PnpExplain, so it gets an
                    // enable action. Every other code gets a device restart.
                    f.FixKind = p.ErrorCode == 22 ? "enabledevice" : "restartdevice";
                    f.Detail += p.ErrorCode == 22 ? " Il sera réactivé."
                                                  : " Le périphérique sera redémarré (sans toucher aux données).";
                }
                F.Add(f);
            }

            // A zero capacity is reported here, and both the probe and the structure checks skip
            // such a disk. ComputeVerdict then turns it into the Physical verdict.
            if (d.Size == 0)
            {
                // The flag is true for any kind other than "HDD". Those disks get B5 with the
                // controller text, and a hard disk gets D3 with the firmware/heads text.
                bool hdd = d.KindName != "HDD";
                F.Add(new DiagFinding { Id = hdd ? "B5" : "D3", State = DiagState.Failed,
                    Title = "Capacité nulle : l'appareil ne donne pas sa taille",
                    Detail = hdd
                        ? "Typique d'un contrôleur en mode secours (par exemple SSD Phison « SATAFIRM S11 ») ou d'une carte/clé dont le contrôleur est en panne. Les données sont sur les puces mais le contrôleur ne sait plus les présenter."
                        : "Un disque dur qui ne donne pas sa capacité a en général un firmware ou une zone service illisible, ou des têtes défaillantes. Le logiciel ne touche pas à la zone service." });
            }
            else if (d.DriveSize > 0 && AbsDiff(d.DriveSize, d.Size) > Math.Max(1024ul * 1024 * 64, d.Size / 100))
            {
                // The two sizes must differ by more than the larger of 64 MiB and 1 % of Size. For
                // a 500 GB disk that means more than 5 GB; for a 1 GiB disk 1 % is about 10.7 MB,
                // so the 64 MiB floor applies.
                F.Add(new DiagFinding { Id = "A4", State = DiagState.Info,
                    Title = "Deux tailles différentes selon l'interface de Windows",
                    Detail = "Windows annonce " + Sz(d.Size) + " d'un côté et " + Sz(d.DriveSize) + " de l'autre. Fréquent avec certains boîtiers USB : la taille réelle doit être contrôlée avant toute copie." });
            }

            // The probe must be analysed before the verdict, because ComputeVerdict looks for
            // failed A5 and D1 entries in the list.
            AnalyzeProbe(d, F);

            // The duplicate check is computed before the offline test, because a signature clash
            // changes what the B1 finding can offer.
            string dup = DuplicateSignatureWith(d, all);
            if (d.IsOffline)
            {
                DiagFinding f = new DiagFinding { Id = "B1", State = DiagState.ToDo,
                    Title = "Le disque est « Hors ligne »",
                    Detail = "Windows l'a mis de côté" + OfflineWhy(d.OfflineReason) + ". Les données ne sont pas modifiées par la mise en ligne." };
                if (isSys) f.Detail += " (Disque système : aucune modification proposée.)";
                else if (dup.Length > 0) f.Detail += " Windows refusera la mise en ligne tant que le conflit de signature ci-dessous n'est pas réglé.";
                else { f.State = DiagState.Fixable; f.FixKind = "online"; }
                F.Add(f);
            }
            else
            {
                // B1 and B3 are always added, either as a problem or as an Ok line, so the report
                // always shows both checks.
                F.Add(new DiagFinding { Id = "B1", State = DiagState.Ok, Title = "Le disque est en ligne", Detail = "" });
            }

            if (dup.Length > 0)
            {
                DiagFinding f = new DiagFinding { Id = "B3", State = DiagState.ToDo,
                    Title = "Conflit de signature avec le disque " + dup,
                    Detail = "Deux disques portent la même identité : Windows en laisse un hors ligne pour éviter de les confondre." };
                // Writing a new signature changes on-disk bytes. That is why NeedsConfirm is set
                // here and on no other finding in this engine.
                if (!isSys)
                {
                    f.State = DiagState.Fixable; f.FixKind = "newsignature"; f.NeedsConfirm = true;
                    f.Detail += " Une nouvelle signature (4 octets dans le secteur de démarrage) peut être attribuée à ce disque ; cela écrit sur le disque, une confirmation sera demandée.";
                }
                F.Add(f);
            }
            else
            {
                F.Add(new DiagFinding { Id = "B3", State = DiagState.Ok, Title = "Pas de conflit de signature avec un autre disque", Detail = "" });
            }

            // Only Windows' read-only attribute is reported here; a hardware lock would not show
            // up in this flag.
            if (d.IsReadOnly)
            {
                DiagFinding f = new DiagFinding { Id = "B2", State = DiagState.ToDo,
                    Title = "Disque en lecture seule",
                    Detail = "Attribut posé par Windows ; il ne vient pas d'un verrou matériel." };
                if (!isSys) { f.State = DiagState.Fixable; f.FixKind = "readonly"; f.Detail += " Il peut être levé sans toucher aux données."; }
                F.Add(f);
            }

            // Structure checks need a readable disk size; zero-size disks were already classified
            // as failed.
            if (d.Size > 0)
            {
                AnalyzeStructure(d, F);
            }

            // HealthStatus 2 is treated as a failure and 1 as a warning. Any other value adds
            // nothing.
            if (d.HealthStatus == 2)
                F.Add(new DiagFinding { Id = "C4", State = DiagState.Failed,
                    Title = "Windows déclare le disque en mauvais état",
                    Detail = "Copier les données d'abord (clone de sauvetage) avant toute réparation." });
            else if (d.HealthStatus == 1)
                F.Add(new DiagFinding { Id = "C4", State = DiagState.ToDo,
                    Title = "Windows signale un avertissement de santé",
                    Detail = "Le disque fonctionne mais se dégrade. Copier les données en priorité." });

            if (d.SmartLevel >= 2)
            {
                string msg = d.SmartWarnings.Count > 0 ? string.Join(" · ", d.SmartWarnings.ToArray())
                                                       : "Indicateurs SMART dégradés.";
                // The id depends on the disk kind: C8 for a hard disk, C6 for anything else.
                F.Add(new DiagFinding { Id = d.KindName == "HDD" ? "C8" : "C6",
                    State = d.SmartLevel >= 3 ? DiagState.Failed : DiagState.ToDo,
                    Title = d.SmartLevel >= 3 ? "Indicateurs SMART critiques" : "Indicateurs SMART à surveiller",
                    Detail = msg });
            }
            if (d.WearPercentUsed.HasValue && d.WearPercentUsed.Value >= 90)
                F.Add(new DiagFinding { Id = "C7", State = DiagState.ToDo,
                    Title = "Usure de la mémoire : " + d.WearPercentUsed.Value + " %",
                    Detail = "Fin de vie proche : le disque peut passer en lecture seule. Copier sans attendre." });


            // The verdict is computed last, from the complete list of findings.
            r.Verdict = ComputeVerdict(d, F);
            return r;
        }

        // Périphériques de stockage déclarés en problème mais sans disque
        // associé : un constat à traiter par périphérique.
        public static List<DiagFinding> AnalyzeOrphans(IList<DiagPnp> orphans)
        {
            List<DiagFinding> F = new List<DiagFinding>();
            foreach (DiagPnp p in orphans)
            {
                // The device name is used when there is one, and the instance id otherwise, so the
                // title is never left without an identifier.
                F.Add(new DiagFinding { Id = "A3", State = DiagState.ToDo, FixKind = "", FixTarget = p.InstanceId,
                    Title = "Périphérique de stockage détecté mais sans disque : " + (p.Name.Length > 0 ? p.Name : p.InstanceId) + " (code " + p.ErrorCode + ")",
                    Detail = PnpExplain(p.ErrorCode) + " Aucun disque n'a été créé : essayez un autre port et un autre câble. Si le code revient, le contrôleur de l'appareil est probablement en panne." });
            }
            return F;
        }

        /// <summary>
        /// Adds exactly one read-probe finding, or none when the capacity is zero.
        /// </summary>
        static void AnalyzeProbe(DiagFacts d, List<DiagFinding> F)
        {
            if (d.Size == 0) return;   // déjà traité comme panne de contrôleur
            // A probe that was never started is only Info, so it does not affect the verdict.
            if (!d.ProbeAttempted)
            {
                F.Add(new DiagFinding { Id = "A5", State = DiagState.Info,
                    Title = "Lecture de contrôle non réalisée", Detail = "Le test de lecture n'a pas été lancé." });
                return;
            }
            // An empty sample list on an offline disk is expected and stays Info. On an online
            // disk it becomes a failed A5, which ComputeVerdict treats as an incomplete diagnosis
            // when nothing is fixable.
            if (d.Samples.Count == 0)   // lecture tentée, rien lu
            {
                if (d.IsOffline)
                    F.Add(new DiagFinding { Id = "A5", State = DiagState.Info,
                        Title = "Lecture de contrôle impossible tant que le disque est hors ligne",
                        Detail = "Elle sera refaite automatiquement après la mise en ligne." + (d.ProbeError.Length > 0 ? " (" + d.ProbeError + ")" : "") });
                else
                    F.Add(new DiagFinding { Id = "A5", State = DiagState.Failed,
                        Title = "Le disque ne peut pas être ouvert en lecture",
                        Detail = d.ProbeError.Length > 0 ? d.ProbeError : "Windows refuse l'accès au disque." });
                return;
            }

            // Counts good, failed and slow reads and keeps the slowest time. Failed offsets are
            // kept as formatted sizes so the detail can list where reads failed.
            int okN = 0, badN = 0, slowN = 0; double worstMs = 0;
            List<string> badPos = new List<string>();
            foreach (DiagSample s in d.Samples)
            {
                if (s.Ok) okN++;
                else { badN++; badPos.Add(Sz((ulong)Math.Max(0, s.Offset))); }
                // A read is slow when it takes more than 2000 ms, whether or not it succeeded.
                if (s.Ms > 2000) slowN++;
                if (s.Ms > worstMs) worstMs = s.Ms;
            }
            int total = d.Samples.Count;
            // The cases are tested from best to worst coverage: all clean, then all failed, then
            // some failed, then only slow. When reads both fail and run slow, only the failures
            // are reported.
            if (badN == 0 && slowN == 0)
            {
                F.Add(new DiagFinding { Id = "A5", State = DiagState.Ok, Title = "Le disque répond aux lectures",
                    Detail = total + " positions testées sur toute la surface, toutes lues (réponse la plus lente : " + worstMs.ToString("0", Fr) + " ms)." });
            }
            else if (badN == total)
            {
                // D1 is the id ComputeVerdict looks for to declare a physical fault. With 3
                // samples and 3 failures, this branch is taken rather than the partial-failure
                // one.
                F.Add(new DiagFinding { Id = "D1", State = DiagState.Failed, Title = "Aucune lecture n'aboutit",
                    Detail = "Les " + total + " positions testées ont échoué. Insister peut aggraver la panne : ne pas relancer de tests répétés." });
            }
            else if (badN > 0)
            {
                // For example, 2 failures out of 20 give "2 position(s) sur 20" plus the two
                // offsets.
                F.Add(new DiagFinding { Id = "C4", State = DiagState.ToDo,
                    Title = "Zones illisibles : " + badN + " position(s) sur " + total,
                    Detail = "Lecture échouée vers : " + string.Join(", ", badPos.ToArray()) + ". Faire d'abord une copie de sauvetage (module Récupération, sauvetage) avant toute réparation." });
            }
            else
            {
                // This is reached only when every read succeeded but at least one took more than 2
                // s.
                F.Add(new DiagFinding { Id = "C5", State = DiagState.ToDo,
                    Title = "Réponses très lentes (" + slowN + " lecture(s) de plus de 2 s)",
                    Detail = "Le disque lit mais peine : signe de zones fragiles. Copier en priorité, sans multiplier les tests." });
            }
        }

        /// <summary>
        /// Compares the partition style Windows reports with the raw first two sectors, then looks
        /// at partition counts. The checks stop early when the disk is uninitialised or its
        /// partitions could not be listed.
        /// </summary>
        static void AnalyzeStructure(DiagFacts d, List<DiagFinding> F)
        {
            bool s0ok = d.Sector0 != null && d.Sector0.Length >= 512;
            bool s1ok = d.Sector1 != null && d.Sector1.Length >= 512;
            bool mbrSig = s0ok && d.Sector0[510] == 0x55 && d.Sector0[511] == 0xAA;
            // Tests the eight-byte GPT header signature at the start of the second sector. Each
            // signature check needs the sector to be at least 512 bytes long.
            bool gptSig = s1ok && d.Sector1[0] == 0x45 && d.Sector1[1] == 0x46 && d.Sector1[2] == 0x49 && d.Sector1[3] == 0x20
                               && d.Sector1[4] == 0x50 && d.Sector1[5] == 0x41 && d.Sector1[6] == 0x52 && d.Sector1[7] == 0x54;
            // Only the first 512 bytes are checked, so a larger sector buffer with data beyond
            // that still counts as empty.
            bool allZero0 = s0ok && IsAllZero(d.Sector0, 512);
            // An unread first sector means emptiness cannot be judged, so the finding says so
            // instead of guessing.
            bool unknown = !s0ok;

            // PartitionStyle 0 is the uninitialised case: an unread sector gives B4, an empty
            // sector with no GPT header gives C1, and any other content gives C2.
            if (d.PartitionStyle == 0)
            {
                if (unknown)
                    F.Add(new DiagFinding { Id = "B4", State = DiagState.ToDo, Title = "Disque non initialisé",
                        Detail = "Le premier secteur n'a pas pu être lu pour savoir s'il contient quelque chose." });
                else if (allZero0 && !gptSig)
                    F.Add(new DiagFinding { Id = "C1", State = DiagState.ToDo,
                        Title = "Aucune table de partitions (premier secteur vide)",
                        Detail = "Le disque est peut-être neuf, ou sa table a été effacée. Ne l'initialisez pas : utilisez « Partition perdue » (module Récupération) pour chercher d'anciennes partitions." });
                else
                    F.Add(new DiagFinding { Id = "C2", State = DiagState.ToDo,
                        Title = "Table de partitions illisible ou corrompue",
                        Detail = "Le premier secteur contient des données mais Windows n'y reconnaît aucune table. Les partitions existent peut-être encore : utilisez « Partition perdue » (module Récupération) ; ne l'initialisez pas." });
                return;
            }

            // The signature checks run only when the matching sector was read. Otherwise the table
            // is reported as readable from Windows' style value alone.
            if (s0ok && d.PartitionStyle == 1 && !mbrSig)
                F.Add(new DiagFinding { Id = "C2", State = DiagState.ToDo, Title = "Signature de la table MBR absente",
                    Detail = "Windows indique une table MBR mais le marqueur de fin de secteur 0x55AA est absent. Utilisez « Partition perdue » avant de réparer." });
            else if (s1ok && d.PartitionStyle == 2 && !gptSig)
                F.Add(new DiagFinding { Id = "C2", State = DiagState.ToDo, Title = "En-tête GPT principal absent ou abîmé",
                    Detail = "La copie de secours de la table, en fin de disque, permet souvent de la reconstruire. La reconstruction se fera sur copie (étape suivante du module)." });
            else
                F.Add(new DiagFinding { Id = "C2", State = DiagState.Ok,
                    Title = "Table de partitions " + (d.PartitionStyle == 2 ? "GPT" : "MBR") + " lisible",
                    Detail = d.PartitionsKnown ? d.PartitionCount + " partition(s) déclarée(s)." : "" });

            // Without a partition list, the count and RAW checks below would be meaningless, so
            // the method stops here with an Info finding.
            if (!d.PartitionsKnown)
            {
                F.Add(new DiagFinding { Id = "C3", State = DiagState.Info,
                    Title = "Partitions non lues par Windows",
                    Detail = "Windows n'a pas pu lister les partitions de ce disque : le nombre de partitions et leur état ne sont pas indiqués." });
                return;
            }
            if (d.PartitionCount == 0)
            {
                F.Add(new DiagFinding { Id = "C1", State = DiagState.ToDo, Title = "La table ne contient aucune partition",
                    Detail = "Disque vide ou partitions supprimées : utilisez « Partition perdue » (module Récupération)." });
            }
            else if (d.RawPartitionCount > 0)
            {
                F.Add(new DiagFinding { Id = "C3", State = DiagState.ToDo,
                    Title = d.RawPartitionCount + " partition(s) sans système de fichiers reconnu (RAW)",
                    Detail = "Le système de fichiers est abîmé, ou la partition est chiffrée (BitLocker), ou d'un type que Windows ne lit pas (Linux, par exemple). Ne formatez pas : lancez une analyse dans le module Récupération." });
            }
            else
            {
                F.Add(new DiagFinding { Id = "C3", State = DiagState.Ok, Title = "Systèmes de fichiers reconnus", Detail = "Aucune partition RAW." });
            }
        }

        /// <summary>
        /// Reads only the ids and states of the findings, plus Size and KindName. The first
        /// matching rule wins: Physical, then Unknown, Fixable, DataLikely and finally Healthy.
        /// </summary>
        static DiagVerdict ComputeVerdict(DiagFacts d, List<DiagFinding> F)
        {
            DiagVerdict v = new DiagVerdict();
            bool zeroSize = d.Size == 0;
            bool cantRead = false;
            foreach (DiagFinding f in F)
            {
                // D1 is added only in the Failed state, so finding the id in that state means no
                // probe read succeeded.
                if (f.Id == "D1" && f.State == DiagState.Failed) cantRead = true;
            }
            bool probeFailed = false;
            foreach (DiagFinding f in F) if (f.Id == "A5" && f.State == DiagState.Failed) probeFailed = true;

            int fixableN = 0, todoN = 0, failedN = 0, structN = 0;
            foreach (DiagFinding f in F)
            {
                if (f.IsFixable) fixableN++;
                else if (f.State == DiagState.ToDo)
                {
                    todoN++;
                    if (f.Id == "C1" || f.Id == "C2" || f.Id == "C3" || f.Id == "B4") structN++;
                }
                else if (f.State == DiagState.Failed) failedN++;
            }

            // A zero size or a fully failed probe outranks everything else, including fixes that
            // are ready.
            if (zeroSize || cantRead)
            {
                v.Level = DiagVerdictLevel.Physical;
                v.Title = "Panne physique ou de contrôleur probable : ne pas insister";
                v.Detail = d.KindName == "HDD"
                    ? "Un disque qui ne répond plus s'abîme à chaque tentative (têtes, moteur, carte ou firmware). Le logiciel ne peut rien faire de plus : envoi en laboratoire de récupération."
                    : "Le contrôleur ou la mémoire ne répond plus. Aucun logiciel ne peut y remédier : envoi en laboratoire (programmeur de contrôleur ou lecture directe des puces).";
                return v;
            }
            // A failed probe with a fix available falls through to Fixable, since for example
            // bringing the disk online may allow the probe to work.
            if (probeFailed && fixableN == 0)
            {
                v.Level = DiagVerdictLevel.Unknown;
                v.Title = "Diagnostic incomplet";
                v.Detail = "Windows refuse l'accès au disque sans qu'une cause corrigeable soit trouvée. Essayez un autre port, puis relancez l'analyse.";
                return v;
            }
            // With two fixes ready, the title reads "2 corrections sûres sont prêtes".
            if (fixableN > 0)
            {
                v.Level = DiagVerdictLevel.Fixable;
                v.Title = fixableN == 1 ? "Une correction sûre est prête" : fixableN + " corrections sûres sont prêtes";
                v.Detail = "Elles ne modifient pas les données. Après correction, l'analyse est relancée pour constater le résultat."
                         + (structN > 0 ? " La structure du disque devra ensuite être traitée sur une copie." : "");
                return v;
            }
            if (failedN > 0 || todoN > 0)
            {
                v.Level = DiagVerdictLevel.DataLikely;
                v.Title = structN > 0 ? "Disque vivant, données probablement présentes" : "Disque vivant mais fragile";
                v.Detail = structN > 0
                    ? "Aucune correction automatique n'est sûre ici. Faites d'abord une copie du disque, puis recherchez la partition perdue ou analysez le disque (module Récupération)."
                    : "Aucune correction automatique n'est nécessaire. Copiez les données en priorité avant toute autre manipulation.";
                return v;
            }
            // Reached only when every finding is Ok or Info.
            v.Level = DiagVerdictLevel.Healthy;
            v.Title = "Aucun problème trouvé";
            v.Detail = "Tout ce qui a été testé est normal. Si le disque pose toujours problème, relancez l'analyse après avoir changé de port ou de câble.";
            return v;
        }

        // Noms numériques des disques portant la même signature (hors soi).
        public static string DuplicateSignatureWith(DiagFacts d, IList<DiagFacts> all)
        {
            // Returns "" when there is no list or no signature, or when the signature has only
            // '0', '-', '{' or '}' characters, so such values never count as a clash.
            if (all == null || d.Signature.Length == 0 || IsZeroSignature(d.Signature)) return "";
            List<string> hits = new List<string>();
            foreach (DiagFacts o in all)
            {
                // Skips the disk itself by reference and by number, so a copy of d with the same
                // number in the list is not reported.
                if (object.ReferenceEquals(o, d) || o.Number == d.Number) continue;
                // The comparison ignores case, so the same signature written in upper or lower
                // case still matches.
                if (o.Signature.Length > 0 && string.Equals(o.Signature, d.Signature, StringComparison.OrdinalIgnoreCase))
                    hits.Add(o.Number.ToString(CultureInfo.InvariantCulture));
            }
            // Several matches give numbers such as "2, 5"; no match gives "", which callers test
            // with Length > 0.
            return string.Join(", ", hits.ToArray());
        }

        /// <summary>
        /// An empty string also returns true, as the loop never runs.
        /// </summary>
        static bool IsZeroSignature(string s)
        {
            foreach (char c in s) if (c != '0' && c != '-' && c != '{' && c != '}') return false;
            return true;
        }

        /// <summary>
        /// Turns the offline reason code into a parenthesised suffix for the B1 detail. Code 0 adds
        /// nothing, and unknown codes show their number.
        /// </summary>
        static string OfflineWhy(int reason)
        {
            switch (reason)
            {
                case 0: return "";
                case 1: return " (règle de Windows pour ce type de disque)";
                case 4: return " (conflit avec un autre disque)";
                case 6: return " (erreurs d'écriture critiques)";
                case 7: return " (Windows demande une vérification d'intégrité)";
                default: return " (raison Windows n° " + reason + ")";
            }
        }

        /// <summary>
        /// Subtracts the smaller value from the larger, so unsigned sizes never wrap around.
        /// </summary>
        static ulong AbsDiff(ulong a, ulong b) { return a > b ? a - b : b - a; }

        /// <summary>
        /// Stops at n or at the end of the array, whichever comes first.
        /// </summary>
        static bool IsAllZero(byte[] b, int n)
        {
            for (int i = 0; i < n && i < b.Length; i++) if (b[i] != 0) return false;
            return true;
        }

        /// <summary>
        /// Maps a Windows device error code to a French sentence. Codes not listed fall back to
        /// showing the number itself.
        /// </summary>
        public static string PnpExplain(int code)
        {
            switch (code)
            {
                case 1: return "Le périphérique n'est pas configuré correctement.";
                case 10: return "Le périphérique ne peut pas démarrer.";
                case 22: return "Le périphérique est désactivé.";
                case 28: return "Les pilotes du périphérique ne sont pas installés.";
                case 31: return "Le périphérique ne fonctionne pas correctement : Windows ne peut pas charger les pilotes requis.";
                case 39: return "Windows ne peut pas charger le pilote du périphérique (pilote endommagé ou absent).";
                case 43: return "Windows a arrêté le périphérique parce qu'il a signalé un problème (souvent un contrôleur USB qui ne répond plus).";
                case 45: return "Le périphérique est déconnecté.";
                case 52: return "Windows ne peut pas vérifier la signature numérique du pilote.";
                default: return "Code d'erreur Windows " + code + ".";
            }
        }
    }

    // Une entrée du journal de la fonctionnalité.
    public sealed class DiagAction
    {
        /// <summary>
        /// Each entry records the local time at which it was created.
        /// </summary>
        public DateTime Time = DateTime.Now;
        public string Text = "";
        public bool Ok = true;
        public string Tag = "";
    }
}

/*
 * Turns disk data that has already been read (Windows disk status, raw S.M.A.R.T. attributes or
 * the NVMe health log, an optional surface read test) into a 0–100 score, a level and a list of
 * findings sorted by gravity. FromSources copies those inputs into an AnalysisInput, applying
 * precedence rules between sources, and then hands over to Analyze. Analyze works through fixed
 * sections in order: vendor attributes, NVMe log, SSD wear, common indicators, Windows status,
 * surface test, then verdict. Inside Analyze, a running multiplicative health value, a cap, an
 * indicator counter and a source list are shared by every section and together decide the score
 * and whether it is shown at all.
 */
using System;
using System.Collections.Generic;

namespace DiskCloner
{
    /// <summary>
    /// Declaration order is load-bearing: observe clamps with "sev &gt; Minor" and the final sort
    /// compares these values, so Info &lt; Minor &lt; Major &lt; Critical must be kept.
    /// </summary>
    public enum FindingSeverity
    {
        Info,
        Minor,
        Major,
        Critical
    }

    public sealed class HealthFinding
    {
        public FindingSeverity Severity;
        public string Title;
        public string Detail;    // explication en français courant
        /// <summary>
        /// Set to the rounded drop in running health, not to the percentage applied. For example, a
        /// 40 % penalty applied when health is already 55 stores 22. Observations store 0.
        /// </summary>
        public int Penalty;      // points retirés au score, pour la transparence

        /// <summary>
        /// Any value other than the three named levels, including Info, falls through to the Info
        /// label.
        /// </summary>
        public string SeverityText
        {
            get
            {
                switch (Severity)
                {
                    case FindingSeverity.Critical: return "🛑 Critique";
                    case FindingSeverity.Major: return "⚠️ Important";
                    case FindingSeverity.Minor: return "🔍 Mineur";
                    default: return "ℹ️ Info";
                }
            }
        }
    }

    public sealed class HealthAnalysis
    {
        /// <summary>False seulement si la machine n'a rien fourni d'analysable du tout.</summary>
        public bool HasScore;
        /// <summary>True si le score ne repose que sur l'état Windows, sans aucune mesure détaillée
        /// : affiché différemment du cas « analyse complète ».</summary>
        public bool Limited;
        /// <summary>
        /// Clamped between 0 and the cap imposed by confirmed failures. Analyze sets it even when
        /// HasScore is false, so callers should check HasScore or Level first.
        /// </summary>
        public int Score;
        /// <summary>
        /// Unknown whenever HasScore is false. Otherwise it is derived from Score through
        /// LevelFromScore.
        /// </summary>
        public HealthLevel Level;
        public List<HealthFinding> Findings = new List<HealthFinding>();
        public List<string> Sources = new List<string>();
        /// <summary>
        /// Counts individual readings examined, not sources. The NVMe log adds 5 at once and a
        /// completed surface test adds 2, while several raw attributes only count when non-zero.
        /// </summary>
        public int IndicatorsAnalyzed;
        /// <summary>Pourcentage de vie restante d'un SSD, quand une source le fournit directement
        /// (attribut d'usure, journal de santé NVMe, état Windows).</summary>
        public int? SsdLifeLeftPercent;
        /// <summary>Qualité, sources et limites, en français : affichées tel quel dans l'interface,
        /// pour que le lecteur sache exactement sur quoi repose le chiffre.</summary>
        public string SourceLine;
    }

    /// <summary>
    /// L'ÉVALUATION — la méthode, et rien d'autre.
    ///
    /// Le score part de 100 et chaque constat confirmé en retire une part ; les pannes
    /// confirmées imposent un plafond. Niveau : ≤ 50 → Jaune · ≤ 25 → Rouge.
    /// Le score agrège des données déjà mesurées — jamais de seconde mesure, jamais
    /// d'information créée de toutes pièces.
    /// </summary>
    public static class HealthAnalyzer
    {
        // Seuils du niveau affiché : ≤ 50 → jaune, ≤ 25 → rouge.
        public const int YellowAtOrBelow = 50;
        /// <summary>
        /// Both bounds are inclusive on the worse side, matching the strict "&gt;" tests in
        /// LevelFromScore.
        /// </summary>
        public const int RedAtOrBelow = 25;

        /// <summary>
        /// Worked boundaries: 51 gives Good, 50 gives Warning, 26 gives Warning, 25 gives Critical.
        /// </summary>
        public static HealthLevel LevelFromScore(int score)
        {
            if (score > YellowAtOrBelow) return HealthLevel.Good;
            if (score > RedAtOrBelow) return HealthLevel.Warning;
            return HealthLevel.Critical;
        }

        /// <summary>
        /// Attributs dont la valeur normalisée n'est pas une marge au seuil (heures de
        /// fonctionnement, démarrages/arrêts, température, chargements des têtes, volumes
        /// écrits/lus...) : en extraire un risque créerait des alertes fantômes.
        /// </summary>
        private static bool MarginExempt(byte id)
        {
            // Consulted only by the "margin consumed" branch of the attribute loop in Analyze.
            // Failed and WasFailed attributes are still reported even when their id is listed
            // here.
            return id == 9 || id == 12 || id == 190 || id == 192 ||
                   id == 193 || id == 194 || id == 240 || id == 241 || id == 242;
        }

        /// <summary>
        /// Keeps only the low 32 bits of the raw value, so anything stored in the higher bits never
        /// reaches the counters built from it.
        /// </summary>
        private static uint Raw32(SmartAttribute a)
        {
            return (uint)(a.RawValue & 0xFFFFFFFFUL);
        }

        /// <summary>
        /// Adaptateur : transforme les données déjà lues par le programme en <see cref="AnalysisInput"/>,
        /// puis délègue au calcul — lequel ne dépend d'aucune
        /// interface graphique ni d'aucun appel système, ce qui le rend testable.
        /// </summary>
        public static HealthAnalysis FromSources(
            DiskHealthInfo h, SmartRawInfo raw, SurfaceTestResult surface)
        {
            // A capacity of 0 is treated as unknown, so ResolveWear keeps the normalized value for
            // ambiguous wear attributes.
            return FromSources(h, raw, surface, 0UL);
        }

        /// <param name="capacityBytes">Capacité du disque — départage le compteur de l'usure ;
        /// 0 = inconnue.</param>
        public static HealthAnalysis FromSources(
            DiskHealthInfo h, SmartRawInfo raw, SurfaceTestResult surface, ulong capacityBytes)
        {
            // CapacityBytes is set only for a non-zero capacity, so "unknown" reaches Analyze as
            // no value rather than as zero.
            var input = new AnalysisInput();
            if (capacityBytes > 0UL)
                input.CapacityBytes = capacityBytes;
            // With no Windows data, every Windows-derived field stays at the AnalysisInput
            // default, and the section-4 checks in Analyze depend on WindowsAvailable.
            if (h != null)
            {
                input.WindowsAvailable = h.Available;
                input.WindowsLevel = h.Level;
                input.TemperatureC = h.TemperatureC;
                input.TemperatureMaxC = h.TemperatureMaxC;
                input.WindowsWearPercent = h.WearPercentUsed;
                input.PowerOnHours = h.PowerOnHours;
                input.WindowsReadErrors = h.ReadErrorsUncorrected;
                input.WindowsWriteErrors = h.WriteErrorsUncorrected;
                input.WindowsUnhealthy = h.WindowsUnhealthy;
                // Predictive failure is detected by a case-insensitive substring match on the
                // operational status text. A null status counts as no prediction.
                input.WindowsPredictiveFailure =
                    h.OperationalStatus != null &&
                    h.OperationalStatus.IndexOf("Predictive", StringComparison.OrdinalIgnoreCase) >= 0;
                // The prefix test is case-sensitive. Any other media type leaves IsSsd unset, so a
                // later source or Analyze's attribute-based guess decides.
                if (h.MediaType != null && h.MediaType.StartsWith("SSD"))
                    input.IsSsd = true;
                else if (h.MediaType != null && h.MediaType.StartsWith("HDD"))
                    input.IsSsd = false;
            }
            // The order of these blocks sets precedence: Windows media type first, then the
            // drive's reported rotation rate, then an NVMe log, which forces SSD whatever came
            // before.
            if (raw != null)
            {
                // Type de support déclaré par le disque lui-même (vitesse de rotation) :
                // 1 = SSD, au-delà = disque à plateaux ; prime sur l'état Windows.
                if (raw.Identity != null)
                {
                    // A rotation rate of 0 (not reported) leaves the earlier value untouched.
                    if (raw.Identity.RotationRpm == 1) input.IsSsd = true;
                    else if (raw.Identity.RotationRpm > 1) input.IsSsd = false;
                }
                // Only attributes and the NVMe log depend on Supported. The error-log count,
                // self-test summary and checksum flag below are copied from raw in every case.
                if (raw.Supported)
                {
                    if (raw.IsNvme && raw.Nvme != null)
                    {
                        input.Nvme = raw.Nvme;
                        input.IsSsd = true;
                        // Windows readings take precedence: the NVMe temperature and hours only
                        // fill values Windows did not supply.
                        if (!input.TemperatureC.HasValue)
                            input.TemperatureC = raw.Nvme.TemperatureC;
                        if (!input.PowerOnHours.HasValue)
                            input.PowerOnHours = raw.Nvme.PowerOnHours;
                    }
                    else if (raw.Attributes != null && raw.Attributes.Count > 0)
                    {
                        // Attributes are only kept when the drive is not handled as NVMe, so
                        // Analyze never sees both sets at once. An estimated temperature again
                        // only fills a gap left by Windows.
                        input.Attributes = raw.Attributes;
                        if (!input.TemperatureC.HasValue)
                            input.TemperatureC = SmartRaw.EstimateTemperatureFromAttributes(raw.Attributes);
                    }
                }
                // Copied even when raw.Supported is false.
                input.ErrorLogCount = raw.ErrorLogCount;
                input.SelfTest = raw.SelfTest;
                input.ChecksumOk = raw.ChecksumOk;
            }
            // May be null. Analyze checks both null and Ran before using it.
            input.Surface = surface;
            return Analyze(input);
        }

        /// <summary>
        /// Low 16 bits only. Used for the sector and spin-retry counters, so for example a raw
        /// value of 0x10005 reads as 5.
        /// </summary>
        private static uint Lo16(SmartAttribute a) { return (uint)(a.RawValue & 0xFFFFu); }

        /// <summary>
        /// Un attribut d'usure peut exprimer soit la marge restante (100 neuf), soit l'usure
        /// consommée, selon le constructeur. Quand la valeur normalisée et la valeur brute
        /// sont complémentaires (somme ≈ 100), le volume réellement écrit en flash
        /// (attribut 241 ou 246) et la capacité départagent les deux lectures. À défaut,
        /// la valeur normalisée est retenue.
        /// </summary>
        internal static int ResolveWear(
            SmartAttribute t, Dictionary<byte, SmartAttribute> byId, ulong? capacityBytes)
        {
            // An ambiguity is only suspected when raw is between 1 and 99, normalized plus raw is
            // 100 within ±2, and the two differ. Example: current 97, raw 3, a 500 GB capacity and
            // attribute 241 at 15000 give 15000 GB written. derivedRc = 100·15000/(500·300) = 10 %
            // consumed. Reading current as remaining life means 3 % used and reading raw as
            // remaining means 97 % used. |3−10| is smaller, so 97 is returned.
            int current = t.Current;
            ulong raw = t.RawValue & 0xFFFFFFFFUL;
            // Values outside 1..99 cannot be a complementary percentage, so the normalized value
            // is returned unchanged.
            if (raw < 1UL || raw > 99UL) return current;
            int rc = (int)raw;
            // Equal values such as 50/50 give no way to tell the two readings apart, so the
            // normalized value wins.
            if (Math.Abs(current + rc - 100) > 2 || current == rc) return current;
            if (!capacityBytes.HasValue || capacityBytes.Value == 0UL) return current;
            double capGb = capacityBytes.Value / 1.0e9;
            double nandGb = -1.0;
            SmartAttribute nand;
            // Attribute 241's raw (low 48 bits) is taken as gigabytes only when it is positive and
            // no more than 1000 times the capacity in GB. Otherwise attribute 246 is tried as a
            // count of 512-byte units converted to GB.
            if (byId.TryGetValue(241, out nand) && (nand.RawValue & 0xFFFFFFFFFFFFUL) > 0 &&
                (nand.RawValue & 0xFFFFFFFFFFFFUL) <= capGb * 1000.0)
                nandGb = (nand.RawValue & 0xFFFFFFFFFFFFUL);
            else if (byId.TryGetValue(246, out nand) && (nand.RawValue & 0xFFFFFFFFFFFFUL) > 0)
                nandGb = (nand.RawValue & 0xFFFFFFFFFFFFUL) * 512.0 / 1.0e9;
            // Without a usable written volume there is nothing to arbitrate with, so the
            // normalized value is kept.
            if (nandGb <= 0.0) return current;
            // Endurance supposée : 300 écritures complètes de la capacité ; usure dérivée plafonnée à 100 %.
            double derivedRc = Math.Min(100.0, 100.0 * nandGb / (capGb * 300.0));
            double distMarge = 100 - current;
            double distUsure = 100 - rc;
            // Whichever reading implies a consumed percentage closer to the derived one wins. On
            // an exact tie the normalized value is returned.
            return Math.Abs(distUsure - derivedRc) < Math.Abs(distMarge - derivedRc) ? rc : current;
        }

        /// <summary>
        /// Le cœur de l'analyse. Pas de dépendance à l'Interface Graphique, ni aucun accès au
        /// système.
        /// </summary>
        public static HealthAnalysis Analyze(AnalysisInput inp)
        {
            var res = new HealthAnalysis();
            int cap = 100;   // plafond imposé par les pannes déjà confirmées
            int indicators = 0;
            // Penalties compound multiplicatively on the health that remains, never subtracting
            // points directly. Two penalties of 30 % and 50 % give 100 × 0.7 × 0.5 = 35.
            double health = 100.0;
            string wearSource = "";
            // When an id appears more than once in the input list, the last occurrence overwrites
            // the earlier ones.
            var attrs = new Dictionary<byte, SmartAttribute>();
            if (inp.Attributes != null)
                foreach (var a in inp.Attributes) attrs[a.Id] = a;

            // Une pénalité proportionnelle : on retire X % de ce qui reste de santé.
            Action<string, string, double, double, double> penalize = (title, detail, count, weight, limit) =>
            {
                // Example: 12 reallocated sectors at weight 1.0 give pen 12, which is Major.
                // Health goes from 100 to 88 and the finding records 12. A count of 0 or less
                // gives pen ≤ 0 and adds no finding.
                double pen = Math.Min(limit, count * weight);
                if (pen <= 0) return;
                double before = health;
                health *= (100.0 - pen) / 100.0;
                FindingSeverity sev = pen >= 40 ? FindingSeverity.Critical
                            : pen >= 10 ? FindingSeverity.Major : FindingSeverity.Minor;
                res.Findings.Add(new HealthFinding { Severity = sev, Title = title,
                                 Detail = detail, Penalty = (int)Math.Round(before - health) });
            };
            // Observation signalée, SANS effet sur le score ni l'icône : sévérité plafonnée
            // à Mineur.
            Action<FindingSeverity, string, string> observe = (sev, title, detail) =>
            {
                // Relies on the enum order, so Major and Critical requests are stored as Minor
                // while Info stays Info.
                if (sev > FindingSeverity.Minor) sev = FindingSeverity.Minor;
                res.Findings.Add(new HealthFinding { Severity = sev, Title = title,
                                 Detail = detail, Penalty = 0 });
            };

            bool isNvme = inp.Nvme != null;
            // An explicit IsSsd from FromSources always wins. Otherwise the drive is treated as an
            // SSD when it is NVMe or carries any of the listed wear or life attributes.
            bool isSsd = (inp.IsSsd.HasValue)
                ? inp.IsSsd.Value
                : (isNvme || attrs.ContainsKey(177) || attrs.ContainsKey(231) || attrs.ContainsKey(233) || attrs.ContainsKey(202));

            // ---- 1) S.M.A.R.T. : attributs normalisés vendeur ----
            if (attrs.Count > 0)
            {
                // The attribute count is recorded even if no attribute below yields an indicator,
                // which is enough to satisfy the source condition of HasScore.
                res.Sources.Add("S.M.A.R.T. (" + attrs.Count + " attributs)");
                foreach (var kv in attrs.Values)
                {
                    // Only the threshold comparison loop skips attributes with no threshold or a
                    // zero threshold. The raw-counter checks after the loop look attributes up by
                    // id regardless of threshold.
                    if (!kv.HasThreshold || kv.Threshold == 0) continue;
                    indicators++;
                    // An empty name falls back to a generic label with the numeric id.
                    string label = kv.Name.Length > 0 ? kv.Name : ("Attribut " + kv.Id);

                    // The three branches are exclusive and are tried in this order: currently
                    // failed, failed at some point in the past, then margin consumed.
                    if (kv.Failed)
                    {
                        // Attribut sous le seuil vendeur = disque en échec, prédiction de panne.
                        double before = health;
                        // Applied directly rather than through penalize so the finding is always
                        // Critical. Each failed attribute compounds another 45 % cut, and cap then
                        // limits the score to 20 whatever health remains.
                        health *= 0.55;
                        res.Findings.Add(new HealthFinding
                        {
                            Severity = FindingSeverity.Critical,
                            Title = label + " sous le seuil du constructeur",
                            Detail = "Valeur " + kv.Current + " pour un seuil de " + kv.Threshold +
                                     " : le disque lui-même signale un échec (prédiction de panne).",
                            Penalty = (int)Math.Round(before - health)
                        });
                        cap = Math.Min(cap, 20);
                    }
                    else if (kv.WasFailed)
                    {
                        // Le pire de la vie passé sous le seuil puis remonté : signalement
                        // sans pénalité.
                        observe(FindingSeverity.Minor,
                            label + " a déjà franchi son seuil",
                            "La pire valeur enregistrée (" + kv.Worst + ") est passée sous le " +
                            "seuil (" + kv.Threshold + "). Sans effet sur le score (méthode HD Sentinel).");
                    }
                    else if (kv.PreFailure && kv.Threshold < 100 && kv.Current < 100 &&
                             !MarginExempt(kv.Id))
                    {
                        // Part de la marge entre 100 et le seuil déjà consommée : signalée à
                        // partir de 60 %, sans pénalité.
                        double fill = (100.0 - kv.Current) / (100.0 - kv.Threshold);
                        // Example: current 70 with threshold 50 gives (100−70)/(100−50) = 0.6,
                        // which is reported. The earlier "Threshold < 100" test keeps the divisor
                        // above zero.
                        if (fill >= 0.6)
                            observe(FindingSeverity.Minor,
                                label + " en baisse",
                                "Valeur " + kv.Current + " pour un seuil de " + kv.Threshold +
                                " (" + (int)(fill * 100) + " % de la marge consommée). " +
                                "Sans effet sur le score (méthode HD Sentinel).");
                    }
                }

                // Indicateurs bruts.

                SmartAttribute a;
                if (attrs.TryGetValue(5, out a))
                {
                    indicators++;
                    // Weight 1.0 with a limit of 70: 12 sectors cost 12 %, while 100 sectors are
                    // capped at 70 % and graded Critical. The detail text is chosen by the same
                    // count.
                    uint v = Lo16(a);
                    if (v >= 1)
                        penalize("Secteurs réalloués : " + v,
                                 v >= 100 ? "Nombre élevé de secteurs défectueux remplacés par des secteurs de réserve."
                                 : v >= 10 ? "Des secteurs défectueux ont été remplacés ; à surveiller de près."
                                 : "Quelques secteurs défectueux ont déjà été remplacés.",
                                 v, 1.0, 70);
                }
                if (attrs.TryGetValue(196, out a))
                {
                    indicators++;
                    // Weight 0.6 with a limit of 30, so 50 or more events reach the 30 % maximum.
                    uint v = Lo16(a);
                    if (v >= 1)
                        penalize("Événements de réallocation : " + v,
                                 "Nombre de tentatives de remplacement de secteurs défectueux.", v, 0.6, 30);
                }
                if (attrs.TryGetValue(197, out a))
                {
                    indicators++;
                    // Weight 0.6 with a limit of 48. For example, 80 pending sectors reach the
                    // limit, and 48 ≥ 40 makes the finding Critical.
                    uint v = Lo16(a);
                    if (v >= 1)
                        penalize("Secteurs en attente de réallocation : " + v,
                                 v >= 5 ? "Des secteurs instables ont été détectés (données potentiellement illisibles)."
                                        : "Un secteur instable a été détecté.", v, 0.6, 48);
                }
                if (attrs.TryGetValue(198, out a))
                {
                    indicators++;
                    // Same scale as reallocated sectors: one percent per sector, up to 70.
                    uint v = Lo16(a);
                    if (v >= 1)
                        penalize("Secteurs incorrigibles (hors ligne) : " + v,
                                 "Des secteurs n'ont pu être lus ni corrigés lors des vérifications internes.",
                                 v, 1.0, 70);
                }
                if (attrs.TryGetValue(10, out a))
                {
                    indicators++;
                    // Weight 3 with a limit of 60, so 20 retries already reach the maximum.
                    uint v = Lo16(a);
                    if (v >= 1)
                        penalize("Nouvelles tentatives de démarrage du plateau : " + v,
                                 "Le moteur a dû réessayer de démarrer : défaillance mécanique possible.",
                                 v, 3, 60);
                }
                if (attrs.TryGetValue(7, out a))
                {
                    indicators++;
                    // The raw count is only penalized when the normalized value itself has used at
                    // least 60 % of its margin. With current 90 and threshold 50 (fill 0.2), any
                    // raw count is ignored, but the indicator is still counted.
                    bool seekTrusted = a.HasThreshold && a.Threshold > 0 && a.Threshold < 100 &&
                                       a.Current < 100 && (100.0 - a.Current) / (100.0 - a.Threshold) >= 0.6;
                    uint v = Lo16(a);
                    if (seekTrusted && v >= 1)
                        penalize("Erreurs de positionnement des têtes : " + v,
                                 "Les têtes ont eu du mal à se placer sur la piste demandée.", v, 0.5, 20);
                }
                // Unlike the sector counters above, this indicator is only counted when its raw
                // value is non-zero.
                if (attrs.TryGetValue(187, out a) && Raw32(a) >= 1)
                {
                    indicators++;
                    observe(FindingSeverity.Minor,
                        "Erreurs incorrigibles signalées : " + Raw32(a),
                        "Le disque a rapporté des erreurs de lecture impossibles à corriger " +
                        "(note : n'entre pas dans le calcul de la Condition).");
                }
                if (attrs.TryGetValue(188, out a))
                {
                    indicators++;
                    // Trois compteurs de 16 bits dans la valeur brute : on les additionne.
                    ulong r188 = a.RawValue;
                    // Example: raw 0x0001_0002_0003 gives 3 + 2 + 1 = 6, which is below 10, so
                    // nothing is reported.
                    uint v = (uint)((r188 & 0xFFFFUL) + ((r188 >> 16) & 0xFFFFUL) + ((r188 >> 32) & 0xFFFFUL));
                    if (v >= 10)
                        observe(FindingSeverity.Minor,
                            "Délais de commande dépassés : " + v,
                            "Le disque a parfois cessé de répondre à temps (note : sans effet sur la Condition).");
                }
                if (attrs.TryGetValue(184, out a) && Raw32(a) >= 1)
                {
                    indicators++;
                    observe(FindingSeverity.Minor,
                        "Erreurs de bout en bout : " + Raw32(a),
                        "Des données ont été corrompues entre le contrôleur et sa mémoire tampon (note : sans effet sur la Condition).");
                }
                if (attrs.TryGetValue(199, out a))
                {
                    indicators++;
                    uint v = Raw32(a);
                    // Below 20 errors nothing is reported, and at any count it is only Info.
                    if (v >= 20)
                        observe(FindingSeverity.Info,
                            "Erreurs de transmission (CRC) : " + v,
                            "Le plus souvent le câble, le connecteur ou le boîtier — pas le disque (note : sans effet sur la Condition).");
                }
                // Only examined for drives not classified as SSD.
                if (!isSsd && attrs.TryGetValue(193, out a))
                {
                    indicators++;
                    uint v = Raw32(a);
                    if (v >= 300000)
                        observe(FindingSeverity.Info,
                            "Cycles de stationnement des têtes : " + v,
                            "Proche de la durée de vie nominale typique (≈ 600 000) (note : sans effet sur la Condition).");
                }
                // Échecs de programmation/effacement flash et attribut 183 : signalés,
                // jamais pénalisés.
                foreach (byte id in new byte[] { 181, 182, 171, 172, 183 })
                {
                    // Each listed id with a non-zero low 32-bit raw adds one indicator and a
                    // zero-penalty finding. Id 183 is Info, the others Minor.
                    if (attrs.TryGetValue(id, out a) && Raw32(a) >= 1)
                    {
                        indicators++;
                        observe(id == 183 ? FindingSeverity.Info : FindingSeverity.Minor,
                            (id == 183 ? "Attribut 183 (blocs défectueux ou renégociations SATA selon le constructeur)"
                            : (id == 181 || id == 171) ? "Échecs de programmation flash" : "Échecs d'effacement flash") +
                            " : " + Raw32(a), id == 183 ? "Sur beaucoup de SSD (Kingston, Phison...) c'est un simple compteur de renégociations de la liaison SATA ; sur d'autres, des blocs défectueux. Sans effet sur la Condition, comme dans HD Sentinel." : "Des cellules mémoire du SSD ont échoué (note : sans effet sur la Condition).");
                    }
                }
                // Vie restante : premier attribut d'usure disponible, sinon l'attribut 202.
                int? life = null;
                // The first id in this order whose normalized value is between 1 and 100 decides.
                // Its value goes through ResolveWear and the loop stops.
                foreach (byte id in new byte[] { 231, 177, 233, 169 })
                {
                    if (attrs.TryGetValue(id, out a) && a.Current > 0 && a.Current <= 100)
                    {
                        indicators++;
                        life = ResolveWear(a, attrs, inp.CapacityBytes);
                        wearSource = "attribut " + id;
                        break;
                    }
                }
                // Attribute 202's raw value is read as percent consumed, so a raw 12 gives 88 %
                // life left. It is used only when no wear attribute matched and the raw value is
                // at most 100.
                if (!life.HasValue && attrs.TryGetValue(202, out a) && Raw32(a) <= 100)
                {
                    indicators++;
                    life = 100 - (int)Raw32(a);
                    wearSource = "attribut 202";
                }
                // Set from S.M.A.R.T. here. The NVMe block below overwrites it, and the Windows
                // wear index only fills it when still empty.
                if (life.HasValue) res.SsdLifeLeftPercent = life;
            }

            // ---- 2) Santé NVMe : journal normalisé ----
            if (isNvme)
            {
                res.Sources.Add("journal de santé NVMe");
                var n = inp.Nvme;
                // A fixed 5 indicators are credited for the NVMe log regardless of its contents.
                indicators += 5;

                // Avertissement critique : défaillance du contrôleur.
                if (n.CriticalWarning != 0)
                {
                    // Each known bit adds a description. A warning made only of other bits falls
                    // back to the hex code in the detail.
                    var parts = new List<string>();
                    if ((n.CriticalWarning & 0x01) != 0) parts.Add("réserve disponible sous le seuil");
                    if ((n.CriticalWarning & 0x02) != 0) parts.Add("température hors limites");
                    if ((n.CriticalWarning & 0x04) != 0) parts.Add("fiabilité dégradée");
                    if ((n.CriticalWarning & 0x08) != 0) parts.Add("passé en lecture seule");
                    if ((n.CriticalWarning & 0x10) != 0) parts.Add("mémoire tampon de secours défaillante");
                    double before = health;
                    // The same 45 % cut and cap of 20 as a failed vendor attribute.
                    health *= 0.55;
                    res.Findings.Add(new HealthFinding {
                        Severity = FindingSeverity.Critical,
                        Title = "Avertissement critique du disque NVMe",
                        Detail = parts.Count > 0 ? string.Join(", ", parts.ToArray()) + "."
                                    : "Code 0x" + n.CriticalWarning.ToString("X2") + ".",
                        Penalty = (int)Math.Round(before - health)
                    });
                    cap = Math.Min(cap, 20);
                }

                // Réserve de remplacement (spare)
                if (n.AvailableSparePercent <= n.AvailableSpareThresholdPercent)
                    penalize("Réserve de remplacement épuisée",
                             "Réserve disponible " + n.AvailableSparePercent + " % pour un seuil de " + n.AvailableSpareThresholdPercent + " %.",
                             1, 40, 40);
                else if (n.AvailableSparePercent <= 20)
                    observe(FindingSeverity.Minor, "Réserve de remplacement faible",
                             "Réserve disponible : " + n.AvailableSparePercent + " %.");

                // Durée de vie consommée
                int used = Math.Max(0, Math.Min(100, n.PercentageUsed));
                // PercentageUsed is clamped to 0..100, so 120 gives 0 % left. The value replaces
                // any life derived from attributes.
                res.SsdLifeLeftPercent = 100 - used;
                wearSource = "journal de santé NVMe";

                // Media errors are clamped to 1000 before converting to double. At weight 1.0 with
                // a limit of 70, 70 or more errors cost the maximum.
                if (n.MediaErrors >= 1)
                    penalize("Erreurs d'intégrité des données : " + n.MediaErrors,
                             "Le contrôleur a rapporté des erreurs de média non corrigées.",
                             (double)Math.Min(n.MediaErrors, 1000UL), 1.0, 70);

                // This NVMe check uses the log's own temperature, while the common check further
                // down uses inp.TemperatureC, so a hot NVMe drive can receive a finding from each.
                if (n.TemperatureC >= 70)
                    observe(FindingSeverity.Minor, "Température très élevée : " + n.TemperatureC.ToString("0") + " °C",
                                 "Risque de limitation de performances (note : sans effet sur la Condition).");
            }
            // The Windows wear percentage is used only when neither attributes nor the NVMe log
            // produced a life value. It is clamped to 0..100 first.
            if (inp.WindowsWearPercent.HasValue && !res.SsdLifeLeftPercent.HasValue)
            {
                // Indice constructeur côté Windows (MSFT_PhysicalDisk), faute d'autre source
                res.SsdLifeLeftPercent = 100 - Math.Max(0, Math.Min(100, inp.WindowsWearPercent.Value));
                wearSource = "état Windows";
                indicators++;
            }

            // Usure du SSD : pénalité proportionnelle au pourcentage consommé, et estimation
            // de la durée de vie restante au rythme observé.
            if (res.SsdLifeLeftPercent.HasValue)
            {
                // Weight 1.0 with a limit of 100, so 30 % consumed multiplies health by 0.7, and a
                // fully worn drive drops it to 0.
                int ssdUsed = 100 - res.SsdLifeLeftPercent.Value;
                if (ssdUsed >= 1)
                {
                    penalize("Usure du SSD : " + ssdUsed + " % de la durée de vie consommée" + (wearSource.Length > 0 ? " (" + wearSource + ")" : ""),
                                 res.SsdLifeLeftPercent.Value <= 10 ? "Fin de vie imminente : remplacement recommandé rapidement."
                                 : ssdUsed >= 50 ? "Usure avancée : à surveiller."
                                 : "Usure normale pour l'âge du disque.", ssdUsed, 1.0, 100);
                    ulong elapsedH = inp.PowerOnHours.HasValue ? (ulong)inp.PowerOnHours.Value : 0UL;
                    // Example: 6000 h powered on with 12 % used gives a projected total of 50000
                    // h. That leaves 44000 h ≈ 1833 days, which is 730 or more, so it is shown in
                    // years: 5.0, formatted "5". Below 3 % used no estimate is made.
                    if (elapsedH > 0UL && ssdUsed >= 3)
                    {
                        double totalH = elapsedH * 100.0 / ssdUsed;
                        double remainingDays = Math.Max(0.0, totalH - elapsedH) / 24.0;
                        // The fr-FR culture makes the one decimal use a comma, for example "2,5".
                        string rem = remainingDays < 730 ? ("≈ " + Math.Round(remainingDays) + " jours")
                            : ("≈ " + Math.Round(remainingDays / 365.0, 1).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " ans");
                        observe(FindingSeverity.Info, "Durée de vie restante estimée : " + rem,
                                     "Estimation indicative, au rythme d'usure observé depuis la mise en service.");
                    }
                }
            }

            // ---- 3) Indicateurs communs ----
            ulong hours = inp.PowerOnHours.HasValue ? (ulong)inp.PowerOnHours.Value : 0UL;
            // Raw attribute 9 serves only as a fallback when no power-on hours arrived, and only
            // when it is at most 400000, so an implausible raw value leaves hours at 0.
            if (hours == 0UL && attrs.ContainsKey(9) && attrs[9].RawValue <= 400000UL)
                hours = attrs[9].RawValue;
            // Drive age is only counted for non-SSD drives. These hours are not fed back into the
            // wear-based life estimate above.
            if (!isSsd && hours > 0UL)
            {
                indicators++;
                if (hours >= 45000UL)
                    observe(FindingSeverity.Info, "Âge : " + hours + " h de fonctionnement",
                        "Un disque mécanique de plus de 45 000 h (≈ 5 ans en continu) est en fin de vie moyenne (note : sans effet sur la Condition).");
            }
            if (inp.TemperatureC.HasValue)
            {
                indicators++;
                double temp = inp.TemperatureC.Value;
                // Thresholds: 65 °C for SSDs and 55 °C for other drives.
                if (temp >= (isSsd ? 65 : 55))
                    observe(FindingSeverity.Minor, "Température élevée : " + temp.ToString("0") + " °C",
                        "Une chaleur prolongée réduit la durée de vie du disque (note : sans effet sur la Condition).");
            }

            if (inp.ErrorLogCount.HasValue)
            {
                // A count of zero still adds the error log as a source and an indicator.
                res.Sources.Add("journal d'erreurs ATA");
                indicators++;
                if (inp.ErrorLogCount.Value >= 5)
                    observe(FindingSeverity.Info,
                        "Journal d'erreurs du disque : " + inp.ErrorLogCount.Value + " erreurs",
                        "Erreurs de commande enregistrées depuis la mise en service (note : sans effet sur la Condition).");
            }
            if (inp.SelfTest != null && inp.SelfTest.Total > 0)
            {
                res.Sources.Add("journal d'auto-tests");
                indicators++;
                // The failing sector is shown only when it is neither 0 nor all ones.
                if (inp.SelfTest.LatestFailed)
                    observe(FindingSeverity.Minor,
                        "Dernier auto-test du disque : ÉCHEC",
                        "Le test interne le plus récent a échoué" +
                        (inp.SelfTest.FailingLba != 0 && inp.SelfTest.FailingLba != uint.MaxValue
                            ? " (secteur " + inp.SelfTest.FailingLba + ")" : "") +
                        " (note : sans effet sur la Condition — relancez un test complet pour vérifier).");
            }

            // ---- 4) État général déclaré par Windows (MSFT_PhysicalDisk) ----
            if (inp.WindowsAvailable)
            {
                res.Sources.Add("état Windows");
                indicators++;
                // One more indicator is credited when Windows provides either error counter, even
                // a zero one.
                if (inp.WindowsReadErrors.HasValue || inp.WindowsWriteErrors.HasValue)
                    indicators++;
                // Missing counters count as 0, and the two are summed as long before conversion.
                ulong werr = (ulong)((long)(inp.WindowsReadErrors ?? 0L) + (long)(inp.WindowsWriteErrors ?? 0L));
                if (werr >= 1)
                    observe(FindingSeverity.Minor, "Erreurs non corrigées vues par Windows : " + werr,
                                 "Erreurs de lecture/écriture signalées à Windows (note : sans effet sur la Condition).");
                // A predictive failure takes precedence over the plain unhealthy flag. The
                // unhealthy flag alone only caps the score at 20, and only when neither attributes
                // nor an NVMe log were available.
                if (inp.WindowsPredictiveFailure)
                {
                    double before = health;
                    // A 40 % cut with the tightest cap in the method, 15.
                    health *= 0.60;
                    res.Findings.Add(new HealthFinding {
                        Severity = FindingSeverity.Critical,
                        Title = "Windows prédit une panne imminente",
                        Detail = "Le disque a signalé une prédiction de défaillance à Windows.",
                        Penalty = (int)Math.Round(before - health)
                    });
                    cap = Math.Min(cap, 15);
                }
                else if (inp.WindowsUnhealthy && attrs.Count == 0 && !isNvme)
                {
                    // Sans autre preuve : Windows dit « malade » → plafond Condition 20.
                    cap = Math.Min(cap, 20);
                }
            }

            // ---- 5) Test de lecture de surface (complément, jamais majorant) ----
            SurfaceTestResult surface = inp.Surface;
            if (surface != null && surface.Ran)
            {
                res.Sources.Add("test de lecture (" + surface.Regions + " zones)");
                // A completed test counts as 2 indicators whatever its outcome.
                indicators += 2;
                if (surface.ReadErrors >= 2)
                {
                    penalize("Test de lecture : " + surface.ReadErrors + " zones illisibles sur " + surface.Regions,
                             "Le disque n'a pas pu lire des zones réparties sur sa surface : secteurs défectueux confirmés.",
                             1, 55, 55);
                    // Two or more unreadable zones cost 55 % and cap the score at 40. A single
                    // zone costs 30 % with no cap.
                    cap = Math.Min(cap, 40);
                }
                else if (surface.ReadErrors == 1)
                {
                    penalize("Test de lecture : 1 zone illisible sur " + surface.Regions,
                             "Une zone n'a pas pu être lue : secteur défectueux probable.",
                             1, 30, 30);
                }
                // A timeout and slow reads are only observations. They can appear together with
                // the success entry when slow reads occurred without errors or a timeout.
                if (surface.TimedOut)
                    observe(FindingSeverity.Minor, "Test de lecture interrompu (trop lent)",
                                 "Le disque a mis anormalement longtemps à répondre (note : sans effet sur la Condition).");
                if (surface.SlowReads >= 1)
                    observe(FindingSeverity.Info, "Lectures lentes : " + surface.SlowReads + " zone(s)",
                                 "Certaines zones ont mis plus d'une seconde et demie à être lues (note : sans effet sur la Condition).");
                if (surface.ReadErrors == 0 && !surface.TimedOut)
                    observe(FindingSeverity.Info,
                        "Test de lecture réussi",
                        surface.Regions + " zones lues sans erreur · " +
                        surface.ThroughputMBs.ToString("0") + " Mo/s en moyenne · lecture la plus lente : " +
                        surface.MaxMs.ToString("0") + " ms.");
            }

            // Reported whenever the flag is false, whether or not any attribute data was actually
            // used.
            if (!inp.ChecksumOk)
                observe(FindingSeverity.Info, "Données S.M.A.R.T. à interpréter avec prudence",
                             "La somme de contrôle des données reçues est invalide (boîtier ou pilote peu fiable).");

            // ---- 6) Verdict ----
            // Sans source de mesure réelle, pas de score trompeur : le niveau reste inconnu.
            res.IndicatorsAnalyzed = indicators;
            // A score needs at least one named source. Temperature or drive age alone raise the
            // indicator count but add no source, so they cannot produce a score.
            res.HasScore = res.Sources.Count > 0 && indicators > 0;

            // Compares with the exact text added in section 4, so the two strings must stay
            // identical.
            res.Limited = res.Sources.Count == 1 && res.Sources[0] == "état Windows";

            // Example: health 88.4 with cap 20 gives 20. Negative values cannot occur, and the
            // lower bound of 0 only guards the clamp.
            int score = Math.Max(0, Math.Min(cap, (int)Math.Round(health)));
            res.Score = score;
            var lvl = LevelFromScore(score);
            res.Level = !res.HasScore ? HealthLevel.Unknown : lvl;

            // Les constats les plus graves en premier.
            res.Findings.Sort((x, y) =>
            {
                // Sorted by severity, highest first, then by larger penalty. List.Sort is not
                // stable, so findings equal on both keys may change order.
                int c = y.Severity.CompareTo(x.Severity);
                return c != 0 ? c : y.Penalty.CompareTo(x.Penalty);
            });

            if (res.HasScore)
            {
                // Left null when there is no score.
                res.SourceLine = res.Limited
                    ? "Basée uniquement sur l'état général déclaré par Windows : aucune mesure détaillée " +
                      "n'a pu être lue."
                    : "Calcul selon la méthode HD Sentinel, sur " + indicators +
                      " indicateurs réels : " + string.Join(", ", res.Sources.ToArray()) + ".";
            }
            return res;
        }
    }
}

/*
 * Diagnoses why a newly plugged storage device does not show up by walking six detection levels
 * over a TriArrival snapshot: port, storage driver, disk, read test, partitions and drive letter.
 * It stops at the first level that fails. Evaluate picks the USB bridge device with PickBridge and
 * looks up its vendor and chip through UsbIds. It then fills a TriVerdict with per-level states, a
 * failing level, a category, French texts, tips and action keys. TriLog writes recorded outcomes
 * as semicolon-separated lines, parses them back, counts entries per category and renders a
 * printable HTML report. IdleTimer is a separate fixed-length timer driven by times the caller
 * passes in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DiskCloner.Tri
{
    /// <summary>Carte de diagnostic: 6 niveaux, le verdict donne le premier qui echoue.</summary>
    public static class TriEngine
    {
        /// <summary>
        /// Entry i is the title of level i+1. Evaluate reads exactly six entries by index, so the
        /// array must keep six titles in level order.
        /// </summary>
        public static readonly string[] LevelTitles = new string[]
        {
            "Le port voit l'appareil",
            "Un pilote de stockage le prend en charge",
            "Windows crée un disque",
            "Le disque répond à la lecture",
            "Partitions",
            "Volume et lettre de lecteur",
        };

        /// <summary>Choisit la puce a conserver pour le verdict: d'abord celle dont l'identifiant se retrouve
        /// dans un enfant de stockage, sinon la premiere en erreur, sinon la premiere puce USB.</summary>
        public static TriDevice PickBridge(IList<TriDevice> devices)
        {
            TriDevice broken = null;   // Premier appareil avec un code d'erreur
            TriDevice fallback = null; // Premier appareil USB
            // Only USB devices that are neither input devices nor hubs are considered. A device
            // whose key matches a storage child is returned at once, even if an erroring device
            // was seen earlier.
            foreach (TriDevice d in devices)
            {
                if (!d.IsUsbDevice || d.IsInputOrHub) continue;
                if (fallback == null) fallback = d;
                if (broken == null && d.ErrorCode != 0) broken = d;

                // Le noeud USB dont la fin de l'InstanceId se retrouve dans un appareil de stockage est retenu.
                int cut = d.InstanceId.LastIndexOf('\\');
                // The key is the text after the last backslash of InstanceId, for example
                // "A\B\SERIAL01" gives "SERIAL01". It is empty when there is no backslash or the
                // backslash is the last character.
                string key = (cut >= 0 && cut < d.InstanceId.Length - 1) ? d.InstanceId.Substring(cut + 1) : "";
                // Keys shorter than six characters never count as a match. Such a device can still
                // become the broken or fallback pick, because those were set above.
                if (key.Length < 6) continue;
                foreach (TriDevice x in devices)
                {
                    // Case-insensitive substring test against every storage child in the same
                    // list, including children listed before d.
                    if (x.IsStorageChild && x.InstanceId.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) return d;
                }
            }
            // Example with nothing matched: USB device A with code 0, then USB device B with code
            // 43. Fallback is A and broken is B, so B is returned. The result is null when no
            // eligible USB device exists.
            return broken ?? fallback; // broken > fallback > null
        }

        /// <summary>
        /// Returns PickBridge's choice over the new devices, which is not necessarily the first USB
        /// entry.
        /// </summary>
        private static TriDevice FirstUsb(TriArrival a)
        {
            return PickBridge(a.NewDevices);
        }

        /// <summary>
        /// True as soon as one new device is a storage child. An empty list gives false.
        /// </summary>
        private static bool HasStorageChild(TriArrival a)
        {
            foreach (TriDevice d in a.NewDevices) if (d.IsStorageChild) return true;
            return false;
        }

        /// <summary>
        /// Turns a Windows device problem code into French text. Any other code, 0 included, falls
        /// to the generic message that quotes the number.
        /// </summary>
        public static string CodeText(int code)
        {
            switch (code)
            {
                case 10: return "L'appareil ne peut pas démarrer.";
                case 28: return "Les pilotes de l'appareil ne sont pas installés.";
                case 31: return "Windows ne peut pas charger les pilotes requis.";
                case 39: return "Le pilote de l'appareil est endommagé ou absent.";
                case 43: return "Windows a arrêté l'appareil : il a signalé un problème (descripteur illisible). Typique d'un câble, d'un port, d'une alimentation insuffisante ou d'un boîtier défaillant.";
                case 45: return "L'appareil est déconnecté.";
                default: return "Code d'erreur Windows " + code + ".";
            }
        }

        /// <summary>
        /// All six levels are created first, so callers always receive six rows. Each check then
        /// sets its own row and returns early on failure. The rows after the failing one stay as
        /// constructed, and BreakLevel holds the number of the failing level.
        /// </summary>
        public static TriVerdict Evaluate(TriArrival a)
        {
            TriVerdict v = new TriVerdict();
            for (int i = 0; i < 6; i++)
            {
                TriLevel l = new TriLevel();
                l.N = i + 1;
                l.Title = LevelTitles[i];
                v.Levels.Add(l);
            }

            TriDevice usb = FirstUsb(a);
            if (usb != null)
            {
                // Adapter examples: vendor "X" with chip "Y" gives "X Y". Vendor "X" with an empty
                // chip gives "X " followed by VID:PID. Both empty gives VID:PID alone. This relies
                // on Lookup returning an object whose Vendor and Chip are not null.
                v.Bridge = UsbIds.Lookup(usb.Vid, usb.Pid);
                v.Adapter = v.Bridge.Chip.Length > 0 ? v.Bridge.Vendor + " " + v.Bridge.Chip : (v.Bridge.Vendor.Length > 0 ? v.Bridge.Vendor + " " : "") + usb.Vid + ":" + usb.Pid;
            }
            // compat is empty when no bridge was found. It is only added to tips at levels 2 and
            // 3, and only when non-empty.
            string compat = v.Bridge != null ? UsbIds.Compatibility(v.Bridge) : "";

            // ----- Level 1: le port voit l'appareil -----
            if (a.NewDevices.Count == 0 && !a.DiskAppeared && a.SeenThenLost)
            {
                // Level 1 fails only when no new device and no disk appeared. A disk that appears
                // without any new device entry skips both level-1 branches.
                v.Levels[0].State = TriState.Bad;
                v.Levels[0].Detail = "Un appareil est apparu puis a disparu pendant l'écoute.";
                v.BreakLevel = 1;
                v.Category = "1 · vu puis perdu (intermittent)";
                v.Level = "bad";
                v.Title = "L'appareil est apparu puis a disparu";
                v.Detail = "Le port a bien vu l'appareil, mais il s'est déconnecté : alimentation insuffisante, câble ou connecteur intermittent, ou disque qui redémarre en boucle.";
                v.Tips.Add("Brancher un boîtier ou un hub alimenté, changer de câble, ne pas toucher au câble pendant l'essai.");
                v.Tips.Add("SSD NVMe : la sous-alimentation est la cause la plus fréquente de disparition.");
                return v;
            }
            // This branch also catches SeenThenLost being false. The intermittent case above has
            // to stay first, because it is the narrower test sharing the same two conditions.
            if (a.NewDevices.Count == 0 && !a.DiskAppeared)
            {
                v.Levels[0].State = TriState.Bad;
                v.Levels[0].Detail = "Aucun appareil nouveau pendant " + a.WaitedSeconds + " s.";
                v.BreakLevel = 1;
                v.Category = "1 · rien ne se branche";
                v.Level = "bad";
                v.Title = "Rien n'apparaît : le port ne voit aucun appareil";
                v.Detail = "Windows n'a reçu aucun signal pendant " + a.WaitedSeconds + " s. Le problème est avant le logiciel : câble, port, alimentation, boîtier ou carte électronique du disque.";
                v.Tips.Add("Changer de câble, puis de port (directement sur le PC, sans hub) et si possible de PC.");
                v.Tips.Add("Disque 2,5″ ou NVMe : essayer un boîtier ou un hub alimenté (un port USB seul fournit peu de courant).");
                v.Tips.Add("Faire le test direct : SATA ou M.2 sur le PC d'atelier, puis regarder le BIOS. Si le BIOS ne le voit pas non plus, le disque est en cause.");
                return v;
            }

            // ----- Un appareil est vu -----
            v.Levels[0].State = TriState.Ok;
            // When usb is non-null, Adapter was assigned above, so its Length is safe to read
            // here. A null usb means a disk appeared with no eligible USB device, reported as
            // internal.
            v.Levels[0].Detail = usb != null ? ("USB " + usb.Vid + ":" + usb.Pid + (v.Adapter.Length > 0 ? " · " + v.Adapter : "")) : "Appareil détecté hors USB (SATA / NVMe interne).";

            // With no storage child and no disk, the first erroring USB device replaces the pick
            // so its code gets reported. Bridge and Adapter still describe the earlier pick.
            if (usb != null && !HasStorageChild(a) && !a.DiskAppeared)
            {
                // Aucun stockage vu : on diagnostique plutot un appareil en erreur s'il y en a un.
                foreach (TriDevice d in a.NewDevices)
                {
                    if (d.IsUsbDevice && !d.IsInputOrHub && d.ErrorCode != 0) { usb = d; break; }
                }
            }

            // This check runs even when a disk appeared. Example: a code 43 on the chosen device
            // makes level 1 Bad, puts "(code 43)" in the category and title, takes the detail from
            // CodeText and adds the "restart-device" action.
            if (usb != null && usb.ErrorCode != 0)
            {
                v.Levels[0].State = TriState.Bad;
                v.Levels[0].Detail = "Erreur Windows " + usb.ErrorCode + " : " + CodeText(usb.ErrorCode);
                v.BreakLevel = 1;
                v.Category = "1 · appareil en erreur (code " + usb.ErrorCode + ")";
                v.Level = "bad";
                v.Title = "L'appareil est vu mais en erreur (code " + usb.ErrorCode + ")";
                v.Detail = CodeText(usb.ErrorCode);
                v.Actions.Add("restart-device");
                v.Tips.Add("Essayer un autre câble, un autre port (USB 2.0 si possible) et une alimentation externe.");
                v.Tips.Add("Si le code revient avec un autre câble et un autre port, le boîtier ou le disque est défaillant.");
                return v;
            }

            // ----- Niveau 2: pilote de stockage -----
            bool hasChild = HasStorageChild(a) || a.DiskAppeared;
            // DiskAppeared alone satisfies level 2, so a disk without a storage-child entry
            // passes. This failure is rated "warn", not "bad".
            if (!hasChild)
            {
                v.Levels[1].State = TriState.Bad;
                v.Levels[1].Detail = "L'appareil USB est là mais aucun pilote de stockage ne s'est chargé.";
                v.BreakLevel = 2;
                v.Category = "2 · pas de pilote de stockage";
                v.Level = "warn";
                v.Title = "Appareil vu, mais aucun pilote de stockage ne le prend";
                v.Detail = "Soit ce n'est pas un boîtier de disque, soit le pilote ne s'est pas chargé (conflit, pilote bloqué).";
                v.Actions.Add("restart-device");
                v.Tips.Add("Cliquer sur « Redémarrer le périphérique », puis rebrancher.");
                v.Tips.Add("Comparer avec un autre PC : si le disque y apparaît, le problème vient du pilote USB de ce PC.");
                if (compat.Length > 0) v.Tips.Add(compat);
                return v;
            }
            v.Levels[1].State = TriState.Ok;
            v.Levels[1].Detail = "Un pilote de stockage a pris l'appareil.";

            // ----- Niveau 3: un disque cree -----
            if (!a.DiskAppeared || a.DiskSize == 0)
            {
                // A zero DiskSize counts as no disk. The detail text tells the two cases apart: a
                // zero-capacity disk versus no disk at all.
                v.Levels[2].State = TriState.Bad;
                v.Levels[2].Detail = a.DiskAppeared ? "Un disque existe mais sa capacité est nulle : le boîtier répond, le disque derrière ne répond pas." : "Le boîtier répond mais n'annonce aucun disque derrière lui.";
                v.BreakLevel = 3;
                v.Category = "3 · boîtier vu, disque absent";
                v.Level = "warn";
                v.Title = "Boîtier vu, disque absent";
                v.Detail = "Le port et le pilote vont bien. Le problème est derrière le boîtier : alimentation du disque, connecteur, adaptateur incompatible avec ce type de SSD, ou disque qui ne démarre pas (contrôleur en protection).";
                v.Actions.Add("rescan");
                if (compat.Length > 0) v.Tips.Add(compat);
                v.Tips.Add("Essayer un autre adaptateur, avec alimentation externe pour un NVMe.");
                v.Tips.Add("SSD : test direct sur le PC (SATA ou M.2) et regarder le BIOS ; puis laisser sous tension 30 minutes (protocole SSD).");
                v.Tips.Add("HDD qui claque ou ne tourne pas : arrêter, ne pas insister (têtes, moteur ou carte électronique).");
                return v;
            }
            v.Levels[2].State = TriState.Ok;
            // Example: DiskName "SSD" with DiskSize 500107862016 gives "SSD · 465,8 Go".
            v.Levels[2].Detail = (a.DiskName.Length > 0 ? a.DiskName + " · " : "") + FormatSize(a.DiskSize);

            // ----- Niveau 4: lecture réelle -----
            if (!a.ProbeAttempted)
            {
                // A probe that has not run leaves level 4 at Wait and evaluation continues. Only a
                // completed probe with failed reads stops here.
                v.Levels[3].State = TriState.Wait;
                v.Levels[3].Detail = "Lecture de contrôle pas encore faite.";
            }
            else if (a.ProbeOpenFailed || (a.ProbeTotal == 0 && !a.ProbeOk))
            {
                // An open failure, or zero reads with no success, counts as untested rather than
                // failed. ProbeNote is appended in parentheses when non-empty.
                v.Levels[3].State = TriState.Wait;
                v.Levels[3].Detail = a.DiskOffline ? "Non testée : le disque est hors ligne." : ("Non testée : le disque n'a pas pu être ouvert" + (a.ProbeNote.Length > 0 ? " (" + a.ProbeNote + ")." : "."));
            }
            else if (a.ProbeTotal > 0 && a.ProbeBad >= a.ProbeTotal)
            {
                // Every read failed, for example 8 of 8. This is the only read outcome rated
                // "bad".
                v.Levels[3].State = TriState.Bad;
                v.Levels[3].Detail = "Aucune des " + a.ProbeTotal + " lectures n'aboutit.";
                v.BreakLevel = 4;
                v.Category = "4 · ne répond pas";
                v.Level = "bad";
                v.Title = "Le disque est créé mais ne répond pas aux lectures";
                v.Detail = "Insister peut aggraver la panne. Têtes, moteur, firmware ou mémoire : laboratoire de récupération.";
                v.Tips.Add("Ne pas relancer de tests répétés sur ce disque.");
                v.Actions.Add("diagnostic");
                return v;
            }
            else if (a.ProbeBad > 0)
            {
                // Partial failure, for example 2 of 8, gives "2 position(s) illisible(s) sur 8"
                // and is rated "warn".
                v.Levels[3].State = TriState.Bad;
                v.Levels[3].Detail = a.ProbeBad + " position(s) illisible(s) sur " + a.ProbeTotal + " : le disque répond mais des zones sont abîmées.";
                v.BreakLevel = 4;
                v.Category = "4 · zones illisibles";
                v.Level = "warn";
                v.Title = "Le disque répond, mais des zones sont illisibles";
                v.Detail = "Ce n'est pas une panne totale : faire d'abord une copie de sauvetage avant toute autre manipulation.";
                v.Tips.Add("Ouvrir le diagnostic, puis le clone de sauvetage vers un autre disque.");
                v.Actions.Add("diagnostic");
                return v;
            }
            else
            {
                // Reached when the probe ran with no failed read. This includes ProbeTotal 0 with
                // ProbeOk set.
                v.Levels[3].State = TriState.Ok;
                v.Levels[3].Detail = "Lectures de contrôle réussies.";
            }

            // ----- Niveau 5/6: partitions et lettre -----
            if (a.DiskOffline || (a.PartitionsKnown && a.Partitions == 0) || a.HasUnreadableFs)
            {
                // An unknown partition count does not fail level 5. An offline disk can fail here
                // even when level 4 stayed at Wait, and offline takes precedence over RAW in both
                // detail and title.
                v.Levels[4].State = TriState.Bad;
                v.Levels[4].Detail = a.DiskOffline ? "Le disque est hors ligne." : (a.HasUnreadableFs ? "Partition(s) sans système de fichiers reconnu (RAW)." : "Aucune partition.");
                v.BreakLevel = 5;
                v.Category = "5 · structure (partitions)";
                v.Level = "warn";
                v.Title = a.DiskOffline ? "Disque vu mais hors ligne" : (a.HasUnreadableFs ? "Partition non reconnue par Windows" : "Disque vu mais sans partition");
                v.Detail = a.HasUnreadableFs ? "Le disque répond. La partition est abîmée, chiffrée (BitLocker), ou d'un type que Windows ne lit pas (Linux, Mac) : ne pas formater. Le diagnostic complet donne la suite." : "Le disque répond : le problème est logique, pas physique. Le diagnostic complet le règle ou propose la suite (partition perdue, réparation sur copie).";
                v.Actions.Add("diagnostic");
                v.Tips.Add("Ne pas formater. Ouvrir le diagnostic de ce disque.");
                return v;
            }
            // Partitions not yet read leave level 5 at Wait instead of stopping.
            v.Levels[4].State = a.PartitionsKnown ? TriState.Ok : TriState.Wait;
            v.Levels[4].Detail = a.PartitionsKnown ? (a.Partitions + " partition(s) lisible(s).") : "Partitions pas encore lues.";

            // Level 6 fails only when partitions and letters are both known and no volume has a
            // letter.
            if (a.PartitionsKnown && a.LettersKnown && !a.AnyLetter)
            {
                v.Levels[5].State = TriState.Bad;
                v.Levels[5].Detail = "Aucune lettre de lecteur : l'Explorateur ne montre rien.";
                v.BreakLevel = 6;
                v.Category = "6 · pas de lettre";
                v.Level = "warn";
                v.Title = "Disque lisible mais sans lettre de lecteur";
                v.Detail = "Le disque est sain et ses partitions sont lues, mais aucune lettre n'est attribuée (lettre prise par un lecteur réseau, montage automatique désactivé).";
                v.Actions.Add("assign-letter");
                v.Tips.Add("Cliquer sur « Attribuer une lettre libre » : sans risque pour les données.");
                return v;
            }
            v.Levels[5].State = (a.PartitionsKnown && a.LettersKnown) ? TriState.Ok : TriState.Wait;
            v.Levels[5].Detail = (a.PartitionsKnown && a.LettersKnown) ? "Un volume avec lettre est visible." : "Pas encore testé.";

            // The final "ok" needs partitions and letters known, ProbeOk set and level 4 at Ok.
            // Otherwise the verdict is "info" and BreakLevel and Category stay as constructed. For
            // example, a probe that has not run leads to "info".
            if (a.PartitionsKnown && a.LettersKnown && a.ProbeOk && v.Levels[3].State == TriState.Ok)
            {
                v.BreakLevel = 0;
                v.Category = "0 · détecté sans problème";
                v.Level = "ok";
                v.Title = "Disque détecté normalement";
                v.Detail = "Les 6 niveaux sont passés. Si le disque posait problème, utilisez le diagnostic.";
                v.Actions.Add("diagnostic");
            }
            else
            {
                v.Level = "info";
                v.Title = "Analyse en cours…";
                v.Detail = "Les niveaux restants sont en cours de contrôle.";
            }
            return v;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches To. Bytes show no
        /// decimals and other units show one. The fr-CA culture uses a comma, so 500107862016 gives
        /// "465,8 Go". Sizes of 1024 To or more stay in To, for example "2048,0 To".
        /// </summary>
        public static string FormatSize(ulong b)
        {
            string[] units = { "o", "Ko", "Mo", "Go", "To" };
            double v = b;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString(u == 0 ? "0" : "0.0", CultureInfo.GetCultureInfo("fr-CA")) + " " + units[u];
        }
    }

    /// <summary>Minuteur a duree fixe: temps ecoule borne entre zero et la duree totale.</summary>
    public sealed class IdleTimer
    {
        public readonly TimeSpan Total;
        private DateTime? _start;
        private TimeSpan _paused;

        public IdleTimer(TimeSpan total) { Total = total; }
        /// <summary>
        /// Calling Start again restarts the count from the given time.
        /// </summary>
        public void Start(DateTime now) { _start = now; _paused = TimeSpan.Zero; }
        /// <summary>
        /// After Reset, Running is false, Elapsed is zero, Remaining equals Total and Done is
        /// false.
        /// </summary>
        public void Reset() { _start = null; }
        public bool Running { get { return _start.HasValue; } }
        /// <summary>
        /// Clamped between zero and Total, so a now earlier than the start gives zero. Example:
        /// with Total 30 s, asking 45 s after Start gives 30 s, Remaining 0 and Done true.
        /// </summary>
        public TimeSpan Elapsed(DateTime now)
        {
            if (!_start.HasValue) return TimeSpan.Zero;
            TimeSpan e = now - _start.Value;
            if (e > Total) return Total;
            return e > TimeSpan.Zero ? e : TimeSpan.Zero;
        }
        public TimeSpan Remaining(DateTime now) { return Total - Elapsed(now); }
        public bool Done(DateTime now) { return _start.HasValue && Elapsed(now) >= Total; }
        /// <summary>
        /// Ranges from 0 to 1. A zero or negative Total gives 0 instead of dividing by zero.
        /// </summary>
        public double Fraction(DateTime now) { return Total.TotalSeconds <= 0 ? 0 : Elapsed(now).TotalSeconds / Total.TotalSeconds; }
    }

    /// <summary>
    /// One record per sorted disk. The ten fields map one-to-one, in order, onto the CSV columns.
    /// Strings default to empty so the Length checks in Html never meet null, Time defaults to
    /// construction time and Level defaults to "info".
    /// </summary>
    public sealed class TriLogEntry
    {
        public DateTime Time = DateTime.Now;
        public string Device = "";
        public string Adapter = "";
        public int BreakLevel;
        public string Category = "";
        public string Verdict = "";
        public string Tried = "";
        public string Noise = "";
        public string Bios = "";
        public string Level = "info";
    }

    /// <summary>Enregistrements du tri: lignes CSV et compte-rendu HTML.</summary>
    public static class TriLog
    {
        /// <summary>
        /// Keeps each field in one column on one line: null becomes empty, semicolons become commas
        /// and CR or LF become spaces. For example "a;b\nc" gives "a,b c".
        /// </summary>
        private static string C(string s) { return (s ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " "); }

        /// <summary>
        /// The column order must match both CsvLine and the indexes ParseLine reads.
        /// </summary>
        public static string CsvHeader
        {
            get { return "Heure;Appareil;Adaptateur;Niveau;Categorie;Verdict;Essais;Bruit;BIOS;Gravite"; }
        }

        public static string CsvLine(TriLogEntry e)
        {
            // The invariant time format is the exact one ParseLine expects, so lines written here
            // parse back.
            return string.Join(";", new string[] {
                e.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), C(e.Device), C(e.Adapter),
                e.BreakLevel.ToString(CultureInfo.InvariantCulture), C(e.Category),
                C(e.Verdict), C(e.Tried), C(e.Noise), C(e.Bios), C(e.Level)
            });
        }

        public static TriLogEntry ParseLine(string line)
        {
            // A null line becomes a single empty field and is rejected. Fields after index 9 are
            // ignored.
            string[] p = (line ?? "").Split(';');
            if (p.Length < 10) return null;
            DateTime t;
            // A time in another format or a non-integer level returns null, so callers must skip
            // null results.
            if (!DateTime.TryParseExact(p[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return null;
            int level;
            if (!int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out level)) return null;
            return new TriLogEntry { Time = t, Device = p[1], Adapter = p[2], BreakLevel = level, Category = p[4], Verdict = p[5], Tried = p[6], Noise = p[7], Bios = p[8], Level = p[9] };
        }

        /// <summary>Tendances: nombre d'entrees par categorie, categories triees en ordre ordinal.</summary>
        public static List<KeyValuePair<string, int>> Stats(IList<TriLogEntry> list)
        {
            // Entries with an empty category are counted under "?". Each category enters keys
            // once. Example: "3 · x", "1 · y", "3 · x" gives [("1 · y",1),("3 · x",2)].
            Dictionary<string, int> counts = new Dictionary<string, int>();
            List<string> keys = new List<string>();
            foreach (TriLogEntry e in list)
            {
                string k = e.Category.Length > 0 ? e.Category : "?";
                if (!counts.ContainsKey(k)) { counts[k] = 0; keys.Add(k); }
                counts[k] = counts[k] + 1;
            }
            // Ordinal sorting puts categories that start with a level digit in level order. Within
            // ordinal order, uppercase letters sort before lowercase ones.
            keys.Sort(StringComparer.Ordinal);
            List<KeyValuePair<string, int>> r = new List<KeyValuePair<string, int>>();
            foreach (string k in keys) r.Add(new KeyValuePair<string, int>(k, counts[k]));
            return r;
        }

        /// <summary>
        /// The ampersand is replaced first, so the entities produced by the later replacements are
        /// not escaped a second time.
        /// </summary>
        private static string E(string t) { return (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }

        /// <summary>Compte-rendu HTML autonome (logo en data URI), imprimable/PDF: 3 chiffres, tendances, liste des disques.</summary>
        public static string Html(IList<TriLogEntry> list, string machine, string logoDataUri)
        {
            // w counts entries rated "bad". The report shows n - w as settled, for example 5
            // entries with 1 bad gives 5, 4 and 1.
            int n = list.Count; int k = 0; int w = 0;
            foreach (TriLogEntry e in list) { if (e.Level == "ok") k++; if (e.Level == "bad") w++; }
            StringBuilder sb = new StringBuilder();
            // Inline stylesheet, so the page needs no other file. The noprint toolbar is hidden
            // when printing, and the c-ok, c-warn, c-bad and c-info chip classes are the ones
            // chosen per row below.
            sb.Append("<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Tri des disques</title><style>\r\n:root{--ink:#14213D;--mut:#5B6B85;--soft:#8A97AD;--line:#DCE3EE;--line2:#EEF2F8;--navy:#1B4A94;--blue:#1D5BD8;--blue-s:#EAF1FD;--ok:#1E8E3E;--ok-s:#E7F5EC;--ok-d:#145C28;--warn:#B45309;--warn-s:#FEF3E2;--warn-d:#7A3E06;--bad:#C62828;--bad-s:#FDECEC;--bad-d:#8E1B1B;--gray-s:#F3F6FB;color-scheme:light}\r\n*{box-sizing:border-box}\r\nbody{margin:0;background:#D9E0EA;font:13px/1.45 Segoe UI,Noto Sans,Arial,sans-serif;color:var(--ink);padding:18px 16px}\r\n.tools{max-width:794px;margin:0 auto 12px;display:flex;gap:10px;align-items:center}\r\n.tools button{border:0;border-radius:8px;padding:9px 18px;font:600 13px Segoe UI,Arial,sans-serif;background:var(--blue);color:#fff;cursor:pointer}\r\n.tools button.g{background:#6B7280}#cpok{color:var(--ok-d);font-size:12.5px}\r\n.sheet{max-width:794px;margin:0 auto;background:#fff;border:1px solid #C5CFDD;border-radius:4px;overflow:hidden}\r\n.pad{padding:0 44px}.num{font-variant-numeric:tabular-nums}\r\n.aHead{display:flex;justify-content:space-between;align-items:center;padding:26px 44px 14px;gap:16px}\r\n.brand{display:flex;gap:12px;align-items:center}.logo{width:46px;height:46px;object-fit:contain}\r\n.brand b{font-size:15px;display:block}.brand span{font-size:11px;color:var(--mut)}\r\n.meta{text-align:right;font-size:11px;color:var(--mut)}.meta b{display:block;font-size:12.5px;color:var(--ink)}\r\n.aTitle{padding:4px 44px 0}.aTitle h3{font-size:25px;margin:0 0 2px;letter-spacing:-.2px}.aTitle p{margin:0;color:var(--mut)}\r\n.verdict{display:grid;grid-template-columns:62px 1fr;gap:16px;align-items:center;margin:18px 44px 0;border-radius:12px;padding:18px 20px;border:1.5px solid}\r\n.verdict h3{margin:0 0 2px;font-size:19px}.verdict p{margin:0}\r\n.vic{width:56px;height:56px;border-radius:50%;display:grid;place-items:center;font-size:28px;color:#fff;font-weight:700}\r\n.v-ok{background:var(--ok-s);border-color:var(--ok);color:var(--ok-d)}.v-ok .vic{background:var(--ok)}\r\n.v-fix{background:var(--blue-s);border-color:var(--blue);color:#163C7A}.v-fix .vic{background:var(--blue)}\r\n.v-warn{background:var(--warn-s);border-color:var(--warn);color:var(--warn-d)}.v-warn .vic{background:var(--warn)}\r\n.v-bad{background:var(--bad-s);border-color:var(--bad);color:var(--bad-d)}.v-bad .vic{background:var(--bad)}\r\n.v-info{background:var(--gray-s);border-color:var(--soft);color:#34415C}.v-info .vic{background:var(--soft)}\r\n.figs{display:grid;grid-template-columns:repeat(3,1fr);gap:12px;margin:12px 44px 0}\r\n.fig{border:1px solid var(--line);border-radius:10px;padding:10px 14px}.fig b{font-size:26px;font-weight:600;display:block;line-height:1.1}.fig span{font-size:11.5px;color:var(--mut)}\r\n.fig.k b{color:var(--ok)}.fig.w b{color:var(--warn)}\r\nh2.sec{font-size:10.5px;letter-spacing:1.1px;text-transform:uppercase;color:var(--mut);margin:26px 0 10px;padding-bottom:6px;border-bottom:1px solid var(--line);font-weight:700}\r\n.chip{display:inline-block;border-radius:99px;padding:2px 10px;font-size:11px;font-weight:700;white-space:nowrap}\r\n.c-ok{background:var(--ok-s);color:var(--ok)}.c-fix{background:var(--blue-s);color:var(--blue)}.c-warn{background:var(--warn-s);color:var(--warn)}.c-bad{background:var(--bad-s);color:var(--bad)}.c-info{background:var(--gray-s);color:var(--mut)}\r\n.ba{display:grid;grid-template-columns:1fr 34px 1fr}.ba.one{grid-template-columns:1fr}\r\n.ba .box{border:1px solid var(--line);border-radius:8px;padding:12px 14px}.ba .arrow{display:grid;place-items:center;color:var(--soft);font-size:18px}\r\n.ba .box h4{margin:0 0 6px;font-size:10.5px;letter-spacing:.8px;text-transform:uppercase;color:var(--mut)}\r\n.ba ul{margin:0;padding:0;list-style:none}.ba li{padding:3px 0;display:flex;justify-content:space-between;gap:10px}\r\ntable.t{width:100%;border-collapse:collapse}.t td{padding:8px 0;border-top:1px solid var(--line2);vertical-align:top}.t tr:first-child td{border-top:0}.t td:last-child{text-align:right;white-space:nowrap;padding-left:12px}.t small{display:block;color:var(--mut);font-size:11.5px}\r\n.dot{display:inline-block;width:9px;height:9px;border-radius:50%;margin-right:8px}\r\n.tl{margin:0;padding:0;list-style:none}.tl li{display:grid;grid-template-columns:62px 14px 1fr;gap:10px;padding:5px 0}.tl time{color:var(--mut);font-variant-numeric:tabular-nums}.tl i{width:10px;height:10px;border-radius:50%;margin-top:5px}\r\n.reco{background:var(--gray-s);border-radius:8px;padding:12px 16px}\r\n.sign{display:grid;grid-template-columns:1fr 1fr;gap:30px;margin-top:26px}.sign div{border-top:1px solid var(--soft);padding-top:5px;color:var(--mut);font-size:11px}\r\n.foot{display:flex;justify-content:space-between;gap:12px;border-top:1px solid var(--line);margin-top:26px;padding:10px 0 16px;color:var(--soft);font-size:10.5px}\r\n@media (max-width:640px){.pad,.aHead,.aTitle{padding-left:18px;padding-right:18px}.verdict,.figs{margin-left:18px;margin-right:18px}.ba{grid-template-columns:1fr}.ba .arrow{display:none}.aHead{flex-direction:column;align-items:flex-start}.meta{text-align:left}}\r\n@page{size:A4;margin:10mm}\r\n@media print{.noprint{display:none!important}body{background:#fff;padding:0}.sheet{border:0;border-radius:0;max-width:none}}\r\n*{-webkit-print-color-adjust:exact;print-color-adjust:exact}\r\ntr,li,.fig,.box,.reco,.verdict{break-inside:avoid}h2.sec{break-after:avoid}\r\n</style></head><body>");
            sb.Append("<div class=\"tools noprint\"><button onclick=\"window.print()\">🖨 Imprimer / Enregistrer en PDF</button></div><div class=\"sheet\"><div class=\"aHead\"><div class=\"brand\">");
            // The logo image is only written when a data URI was given.
            if (!string.IsNullOrEmpty(logoDataUri)) sb.Append("<img class=\"logo\" alt=\"\" src=\"" + logoDataUri + "\">");
            // The report date is the first entry's time in list order, or the current time for an
            // empty list.
            DateTime t0 = list.Count > 0 ? list[0].Time : DateTime.Now;
            // The date is written as day, French month name and year using the fr-CA culture, and
            // the machine name is HTML-escaped.
            sb.Append("<div><b>Calnezo-Shop</b><span>Disk Cloner · Tri des disques</span></div></div><div class=\"meta\"><b>" + E(t0.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("fr-CA"))) + "</b>Poste : " + E(machine) + "</div></div>");
            sb.Append("<div class=\"aTitle\"><h3>Tri de la journée</h3><p>" + n + " disque(s) passé(s)</p></div>");
            // The third figure gets the warning colour class only when at least one entry is rated
            // "bad".
            sb.Append("<div class=\"figs\"><div class=\"fig\"><b class=\"num\">" + n + "</b><span>disques passés</span></div>" +
                "<div class=\"fig k\"><b class=\"num\">" + (n - w) + "</b><span>réglés ou orientés</span></div>" +
                "<div class=\"fig" + (w > 0 ? " w" : "") + "\"><b class=\"num\">" + w + "</b><span>en laboratoire</span></div></div>");
            sb.Append("<div class=\"pad\"><h2 class=\"sec\">Tendances</h2><table class=\"t\">");
            List<KeyValuePair<string, int>> stats = Stats(list);
            // One Tendances row per category, in the order Stats returns.
            foreach (KeyValuePair<string, int> kv in stats) sb.Append("<tr><td>" + E(kv.Key) + "</td><td>" + kv.Value + "</td></tr>");
            sb.Append("</table><h2 class=\"sec\">Disques</h2><table class=\"t\">");
            foreach (TriLogEntry e in list)
            {
                // Any level other than "ok", "bad" or "warn", including "info", gets the neutral
                // c-info chip.
                string pill = e.Level == "ok" ? "c-ok" : (e.Level == "bad" ? "c-bad" : (e.Level == "warn" ? "c-warn" : "c-info"));
                // Each optional detail appears only when non-empty, with " · " between details. If
                // Adapter is empty but Tried is set, the small line starts with the separator.
                sb.Append("<tr><td>" + E(e.Time.ToString("HH:mm", CultureInfo.InvariantCulture)) + " · " + E(e.Device) +
                    "<small>" + E((e.Adapter.Length > 0 ? "Adaptateur : " + e.Adapter : "")) + (e.Tried.Length > 0 ? " · Essais : " + E(e.Tried) : "") + (e.Noise.Length > 0 ? " · Bruit : " + E(e.Noise) : "") + (e.Bios.Length > 0 ? " · BIOS : " + E(e.Bios) : "") + "</small></td><td><span class=\"chip " + pill + "\">" + E(e.Verdict) + "</span></td></tr>");
            }
            // The footer closes the sheet, body and document opened above.
            sb.Append("</table><div class=\"foot\"><span>Liste établie par le logiciel : chaque ligne indique le niveau de détection où le disque casse.</span><span>Disk Cloner Calnezo-Shop</span></div></div></div></body></html>");
            return sb.ToString();
        }
    }
}

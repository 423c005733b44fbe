/*
 * Runs two background analyses and shows their results in the WPF window. The hardware tab reads a
 * battery report and recent reliability history off the UI thread, then builds summary stats and
 * result rows. RecoveryScanJob opens a source and either scans its raw content or walks each
 * recognised file system, collecting candidates into a ScanResult. It then hands the ScanResult to
 * the dispatcher, where Publish copies it into Program-wide state. The reporter classes are
 * progress callbacks passed into the recovery engines: they throttle UI updates and return false
 * once the job's token is cancelled. One VolumeIndex instance is shared by all reporters so their
 * status lines show the volume currently being scanned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DiskCloner
{
    public static partial class Program
    {
        private sealed partial class HardwareTabContext
        {
            /// <summary>
            /// Awaits both hardware reads on the thread pool, then continues on the UI thread to
            /// build the rows, so controls are touched only after the awaits resume. It returns
            /// without changing any UI when the licence check fails.
            /// </summary>
            internal async void AnalyzeHardware()
            {
                if (!Program.EnsureLicensed())
                {
                    return;
                }
                // Disables the button and clears previous results before any await, so a second
                // click cannot start an overlapping analysis.
                AnalyzeBtn.IsEnabled = false;
                ResultHost.Children.Clear();
                StatRow.Children.Clear();
                StatusText.Text = "Analyse en cours…";
                SetHeroBusy(true);
                BatteryReport battery = null;
                List<ReliabilityEvent> events = null;
                // Both steps are indeterminate (-1), because the battery report gives no
                // percentage while Windows generates it; the steps window opens with the delay
                // argument 1500.
                StepsWindow steps = Program.StepsOpenDelayed("Analyse du matériel", "Lecture seule.", new string[] { "Rapport de batterie (Windows)", "Historique de fiabilité" }, "Windows génère le rapport de batterie lui-même : cette étape dure quelques secondes sans pourcentage.", 1500);
                try
                {
                    steps.Step(0, "Génération du rapport de batterie par Windows…", -1d);
                    battery = await Task.Run(() => PcCareHardware.GetBatteryReport());
                    steps.Step(1, "Lecture de l'historique de fiabilité…", -1d);
                    events = await Task.Run(() => PcCareHardware.ReadReliabilityHistory(20));
                    steps.Finish();
                }
                finally
                {
                    steps.Close();
                    SetHeroBusy(false);
                    AnalyzeBtn.IsEnabled = true;
                }
                // Counts only error events dated within the last 30 days, so an error 10 days ago
                // is counted and one 40 days ago is not, though both stay in events and are listed
                // below.
                int errors = events.Count(e => e.IsError && e.When >= DateTime.Now.AddDays(-30d));
                string batterySummary = battery.HasBattery ? "batterie à " + battery.WearPercent + " % d'usure" : "pas de batterie";
                Program._careSummary["hardware"] = batterySummary + ", " + errors + " erreur(s) système récente(s).";
                // The hardware summary becomes "warn" when a present battery has 30 % wear or
                // more, or when there are 5 or more recent errors; for example, 12 % wear with 5
                // errors still gives "warn".
                Program._careSummaryKind["hardware"] = (battery.HasBattery && battery.WearPercent >= 30) || errors >= 5 ? "warn" : "ok";
                Program.UpdateCareBadgeHardware(errors);
                StatRow.Children.Add(Program.PcCareStatRow(new Border[]
                {
                    Program.PcCareStat("Batterie", battery.HasBattery ? battery.WearPercent + " % usure" : "absente", battery.HasBattery && battery.WearPercent >= 30 ? "#D9364A" : "#1E8E3E"),
                    Program.PcCareStat("Erreurs (30 j)", errors.ToString(), errors >= 5 ? "#B26A00" : "#1E8E3E"),
                    Program.PcCareStat("Historique lu", events.Count.ToString(), "#7C3AED")
                }));
                StatusText.Text = "Analyse terminée.";
                ResultHost.Children.Add(Program.PcCareGroupLabel("Batterie — analyse approfondie", -1, "#7C3AED"));
                // A battery that reports zero full capacity takes the else branch, which shows the
                // battery error text, or the no-battery message when Error is empty.
                if (battery.HasBattery && battery.FullCapacity > 0L)
                {
                    // Wear is coloured in three bands: 30 % and above red, 15 % to 29 % amber,
                    // below 15 % green; 22 % is amber.
                    string wearColor = battery.WearPercent >= 30 ? "#D9364A" : battery.WearPercent >= 15 ? "#B26A00" : "#1E8E3E";
                    string batteryName = (battery.Manufacturer.Length > 0 ? battery.Manufacturer : "Batterie") + (battery.Chemistry.Length > 0 ? " · " + battery.Chemistry : "");
                    // Capacities are divided by 1000 and shown with one decimal as Wh, so 52000
                    // displays as 52.0. The advice text uses the same 30/15 thresholds as the
                    // colour.
                    ResultHost.Children.Add(Program.PcCareRow("🔋", wearColor, "Usure : " + battery.WearPercent + " %  (" + batteryName + ")",
                        "Capacité de conception : " + (battery.DesignCapacity / 1000d).ToString("0.0") + " Wh  ·  capacité actuelle à pleine charge : " + (battery.FullCapacity / 1000d).ToString("0.0") + " Wh."
                        + (battery.WearPercent >= 30 ? "  →  Batterie fortement usée : proposez un remplacement au client." : battery.WearPercent >= 15 ? "  →  Usure modérée, à surveiller." : "  →  Bon état."),
                        "", "", "", null, false));
                    ResultHost.Children.Add(Program.PcCareRow("⚡", "#2563EB", "Charge actuelle : " + battery.ChargePercent + " %", (battery.OnAcPower ? "Sur secteur" : "Sur batterie") + (battery.Charging ? ", en charge" : "") + ".", "", "", "", null, true));
                    // A negative CycleCount means the battery does not report cycles: the row
                    // turns grey, drops the number, and passes the final flag as true.
                    ResultHost.Children.Add(Program.PcCareRow("♻", battery.CycleCount >= 0 ? "#2563EB" : "#8B95A8", "Cycles de charge" + (battery.CycleCount >= 0 ? " : " + battery.CycleCount : ""),
                        battery.CycleCount >= 0 ? "Nombre de cycles complets de charge/décharge effectués." : "Ce modèle de batterie ne communique pas son nombre de cycles à Windows.",
                        "", "", "", null, battery.CycleCount < 0));
                }
                else
                {
                    ResultHost.Children.Add(Program.PcCareRow("🔋", "#8B95A8", "Batterie", battery.Error.Length > 0 ? battery.Error : "Aucune batterie détectée (PC de bureau).", "", "", "", null, true));
                }
                ResultHost.Children.Add(Program.PcCareGroupLabel("Mémoire vive", -1, "#7C3AED"));
                Button diagnosticBtn = Program.PcCareGhostBtn("Lancer le diagnostic");
                // The handler asks for confirmation first and launches the memory diagnostic only
                // when the user accepts, because that tool restarts the computer.
                diagnosticBtn.Click += (object sender, RoutedEventArgs args) =>
                {
                    if (!Program.ShowConfirmDialog("Diagnostic de la mémoire", "Cet outil officiel de Windows redémarre l'ordinateur pour tester la mémoire vive, puis rouvre Windows normalement.\n\nContinuer ?"))
                    {
                        return;
                    }
                    PcCareHardware.LaunchMemoryDiagnostic();
                };
                ResultHost.Children.Add(Program.PcCareRow("🧠", "#7C3AED", "Diagnostic de la mémoire Windows", "Outil officiel intégré à Windows (mdsched.exe) : redémarrage nécessaire.", "", "", "", diagnosticBtn, false));
                ResultHost.Children.Add(Program.PcCareGroupLabel("Historique de fiabilité Windows (récent)", events.Count, "#8B95A8"));
                // On an empty history only this info row appears; the loop below then adds
                // nothing.
                if (events.Count == 0)
                {
                    ResultHost.Children.Add(Program.PcCareRow("i", "#8B95A8", "Aucun évènement", "L'historique de fiabilité de Windows est vide sur ce PC.", "", "", "", null, true));
                }
                foreach (ReliabilityEvent ev in events)
                {
                    // Error events get a red cross, other events a grey "i", and the last argument
                    // is true only for non-error events; each row shows the date, source and
                    // message.
                    ResultHost.Children.Add(Program.PcCareRow(ev.IsError ? "✕" : "i", ev.IsError ? "#D9364A" : "#8B95A8", ev.When.ToString("dd/MM/yyyy HH:mm") + " — " + ev.Source, ev.Message, "", "", "", null, !ev.IsError));
                }
            }
        }
        /// <summary>
        /// Holds the inputs of one recovery scan together with the callbacks it reports through;
        /// Run does the whole scan on the calling thread and publishes the result through the
        /// dispatcher.
        /// </summary>
        private sealed class RecoveryScanJob
        {
            /// <summary>
            /// Image path passed with disk to RcOpenSource to choose what is read.
            /// </summary>
            public string img;
            public int disk;
            /// <summary>
            /// When true, Run scans raw content across the whole source instead of parsing file
            /// systems.
            /// </summary>
            public bool carving;
            /// <summary>
            /// Checked between volumes and by every reporter; the engines stop when a reporter
            /// returns false.
            /// </summary>
            public System.Threading.CancellationToken token;
            /// <summary>
            /// Called directly from the thread running Run, not through the dispatcher.
            /// </summary>
            public System.Action<string> status;
            public System.Action<double> pct;
            /// <summary>
            /// Exceptions during the scan become result.err, so Publish is still queued and the UI
            /// leaves its scanning state even when opening the source fails.
            /// </summary>
            public void Run()
            {
                // Every field is set before any work, so Publish can read vols, found_ and the
                // other fields even if RcOpenSource throws at once.
                ScanResult result = new ScanResult();
                result.job = this;
                result.src = null;
                result.vols = new List<string>();
                result.found_ = new List<DiskCloner.Recovery.FsCandidate>();
                result.err = null;
                result.examined = 0;
                result.noPart = false;
                result.abortText = null;
                result.unreadTotal = 0;
                result.warn = "";
                try
                {
                    result.src = Program.RcOpenSource(img, disk);
                    if ((carving))
                    {
                        CarvingReporter progress = new CarvingReporter();
                        progress.result = result;
                        progress.job = this;
                        status("Analyse du contenu du support…");
                        progress.lastPost = 0;
                        // Backdating lastPost by 1000 ticks makes the first progress callback pass
                        // the 120 ms throttle and post at once.
                        progress.lastPost = Environment.TickCount - 1000;
                        // Scans from offset 0 to the source length; progress.Report both feeds the
                        // UI and returns false on cancellation to stop the engine.
                        System.Collections.Generic.List<DiskCloner.Recovery.CarvedCandidate> carved = DiskCloner.Recovery.CarvingEngine.Scan(result.src, 0L, result.src.Length, new System.Func<DiskCloner.Recovery.CarvingProgress, bool>(progress.Report));
                        result.vols.Add("recherche par contenu");
                        foreach (DiskCloner.Recovery.CarvedCandidate cc in carved)
                        {
                            result.found_.Add(cc);
                        }
                        // In content mode the examined count is the source length in bytes, not a
                        // number of files.
                        result.examined = result.src.Length;
                    }
                    else
                    {
                        VolumeIndex scan = new VolumeIndex();
                        status("Recherche des volumes…");
                        System.Collections.Generic.List<DiskCloner.Recovery.VolumeCandidate> all = DiskCloner.Recovery.RecoveryPartitions.FindVolumes(result.src);
                        // Keeps only volumes the loop below can parse: NTFS, exFAT, any FAT* and
                        // any ext* name.
                        System.Collections.Generic.List<DiskCloner.Recovery.VolumeCandidate> mine = all.FindAll((v) =>
                        {
                            return (v.FileSystem == "NTFS" || v.FileSystem == "exFAT" || v.FileSystem.StartsWith("FAT") || v.FileSystem.StartsWith("ext"));
                        }
                        );
                        // Sets err only when no supported volume exists; with an empty list the
                        // loop below does nothing and the scan ends with this message.
                        if ((mine.Count == 0))
                        {
                            if ((all.Count == 0))
                            {
                                result.err = "Aucune partition trouvée sur ce support (table de partitions absente ou abîmée). Essayez « Rechercher les partitions » ci-dessous pour retrouver les anciennes partitions, ou « Rechercher par contenu » si le support a été formaté.";
                                result.noPart = true;
                            }
                            else
                            {
                                System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                                foreach (DiskCloner.Recovery.VolumeCandidate v in all)
                                {
                                    names.Add(v.FileSystem + " (" + Program.RcSize(v.Length) + ")");
                                }
                                // Lists every volume found with its size, then appends a note for
                                // Mac volumes and one for encrypted volumes only when such a
                                // volume is among them.
                                result.err = "Partition(s) trouvée(s) : " + string.Join(", ", names.ToArray()) + ". Pour l’instant, la recherche des fichiers supprimés fonctionne sur NTFS, exFAT, FAT32, FAT16 et FAT12 (les fichiers présents d’un disque Linux ext2/3/4 sont aussi listés)."
                                         + (all.Exists((v) =>
                         {
                             return (v.FileSystem == "APFS" || v.FileSystem == "HFS+");
                         }
                         ) ? "\n\nVolume Mac (APFS ou HFS+) reconnu : ce logiciel ne sait pas encore le lire. « Rechercher par contenu » retrouve tout de même les photos, vidéos et documents." : "")
                                         + (all.Exists((v) =>
                         {
                             return (v.FileSystem == "BitLocker" || v.FileSystem == "LUKS");
                         }
                         ) ? "\n\nVolume chiffré (BitLocker ou LUKS) reconnu : son contenu est illisible sans la clé, aucune récupération n’est possible sans elle." : "");
                            }
                        }
                        // Volume numbers are 1-based, count supported volumes only, and are bumped
                        // before opening, so an unreadable volume still uses up its number.
                        scan.vi = 0;
                        foreach (DiskCloner.Recovery.VolumeCandidate v in mine)
                        {
                            // Cancellation here stops before the next volume; inside a volume the
                            // reporters stop the engine instead.
                            if (token.IsCancellationRequested) break;
                            scan.vi += 1;
                            string err;
                            if (v.FileSystem == "NTFS")
                            {
                                NtfsReporter reporter = new NtfsReporter();
                                reporter.index = scan;
                                reporter.result = result;
                                reporter.job = this;
                                // A volume that fails to open is only reported through status; err
                                // stays null, so the other volumes are still scanned and their
                                // results published.
                                DiskCloner.Recovery.NtfsVolume nv = DiskCloner.Recovery.NtfsVolume.Open(result.src, v.Offset, v.Length, out err);
                                if ((nv == null))
                                {
                                    status("Volume " + scan.vi + " illisible : " + err);
                                }
                                else
                                {
                                    result.vols.Add("NTFS");
                                    // A later NTFS or ext volume overwrites this warning, so only
                                    // the last one is kept.
                                    if ((nv.Warning.Length > 0)) result.warn = nv.Warning;
                                    reporter.total = nv.RecordCount;
                                    System.Collections.Generic.List<DiskCloner.Recovery.NtfsCandidate> nf = DiskCloner.Recovery.NtfsRecovery.Analyze(nv, false, new System.Func<long, bool>(reporter.Report));
                                    // Adds the full MFT record count even when cancellation
                                    // stopped the analysis partway.
                                    result.examined += reporter.total;
                                    foreach (DiskCloner.Recovery.NtfsCandidate n in nf)
                                    {
                                        result.found_.Add(n);
                                    }
                                }
                            }
                            else if (v.FileSystem == "exFAT")
                            {
                                ExFatReporter reporter = new ExFatReporter();
                                reporter.index = scan;
                                reporter.result = result;
                                reporter.job = this;
                                DiskCloner.Recovery.ExFatVolume xv = DiskCloner.Recovery.ExFatVolume.Open(result.src, v.Offset, out err);
                                if ((xv == null))
                                {
                                    status("Volume " + scan.vi + " illisible : " + err);
                                }
                                else
                                {
                                    result.vols.Add("exFAT");
                                    reporter.dirsSeen = 0;
                                    reporter.bestX = 0;
                                    // Backdated so the first exFAT callback passes the 150 ms
                                    // throttle.
                                    reporter.uiX = Environment.TickCount - 1000;
                                    System.Collections.Generic.List<DiskCloner.Recovery.ExFatCandidate> ex = DiskCloner.Recovery.ExFatRecovery.Analyze(xv, false, new System.Func<long, long, bool>(reporter.Report));
                                    // Forces the bar to 100 % at the end, because the reporter's
                                    // estimate stays below 100; it is skipped on cancellation so
                                    // the bar shows where the scan stopped.
                                    if (!token.IsCancellationRequested) pct(100);
                                    // Counts at least one element, so a volume with no directories
                                    // still adds to examined.
                                    result.examined += System.Math.Max(1L, reporter.dirsSeen);
                                    foreach (DiskCloner.Recovery.ExFatCandidate x in ex)
                                    {
                                        result.found_.Add(x);
                                    }
                                }
                            }
                            else if (v.FileSystem.StartsWith("ext"))
                            {
                                ExtReporter reporter = new ExtReporter();
                                reporter.index = scan;
                                reporter.result = result;
                                reporter.job = this;
                                reporter.ev = DiskCloner.Recovery.ExtVolume.Open(result.src, v.Offset, v.Length, out err);
                                if ((reporter.ev == null))
                                {
                                    status("Volume " + scan.vi + " illisible : " + err);
                                }
                                else
                                {
                                    result.vols.Add(reporter.ev.Variant);
                                    reporter.dirsSeen = 0;
                                    reporter.bestE = 0;
                                    reporter.uiE = Environment.TickCount - 1000;
                                    // Unlike the other branches, this passes true as the second
                                    // Analyze argument.
                                    System.Collections.Generic.List<DiskCloner.Recovery.ExtCandidate> es = DiskCloner.Recovery.ExtRecovery.Analyze(reporter.ev, true, new System.Func<long, long, bool>(reporter.Report));
                                    if (!token.IsCancellationRequested) pct(100);
                                    result.examined += System.Math.Max(1L, reporter.dirsSeen);
                                    foreach (DiskCloner.Recovery.ExtCandidate e in es)
                                    {
                                        result.found_.Add(e);
                                    }
                                    // Replaces any earlier warning with the ext note and appends
                                    // the volume's own notes separated by spaces.
                                    result.warn = "Volume Linux " + reporter.ev.Variant + " : les fichiers PRÉSENTS sont listés. Les fichiers supprimés ne sont pas retrouvables sur ext (le système efface l’emplacement du contenu à la suppression)." + (reporter.ev.Notes.Count > 0 ? " " + string.Join(" ", reporter.ev.Notes.ToArray()) : "");
                                }
                            }
                            else
                            {
                                FatReporter reporter = new FatReporter();
                                reporter.index = scan;
                                reporter.result = result;
                                reporter.job = this;
                                reporter.fv = DiskCloner.Recovery.FatVolume.Open(result.src, v.Offset, out err);
                                if ((reporter.fv == null))
                                {
                                    status("Volume " + scan.vi + " illisible : " + err);
                                }
                                else
                                {
                                    // The volume label is built from the FAT width, so 32 gives
                                    // "FAT32".
                                    result.vols.Add("FAT" + reporter.fv.FatBits);
                                    reporter.dirsSeen = 0;
                                    reporter.bestF = 0;
                                    reporter.uiF = Environment.TickCount - 1000;
                                    System.Collections.Generic.List<DiskCloner.Recovery.FatCandidate> fo = DiskCloner.Recovery.FatRecovery.Analyze(reporter.fv, false, new System.Func<long, long, bool>(reporter.Report));
                                    if (!token.IsCancellationRequested) pct(100);
                                    result.examined += System.Math.Max(1L, reporter.dirsSeen);
                                    foreach (DiskCloner.Recovery.FatCandidate f in fo)
                                    {
                                        result.found_.Add(f);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Candidates added before the exception stay in found_, so a partial list is
                    // published together with the error message.
                    result.err = ex.Message;
                }
                try
                {
                    // Runs only when a source was opened and something was found; a failure here
                    // is swallowed so the result is still published.
                    if (result.src != null && result.found_.Count > 0)
                    {
                        DiskCloner.Recovery.RecoveryChecks.DowngradeUnreadable(result.src, result.found_);
                    }
                }
                catch
                {
                }
                // Publish writes Program state and builds UI, so it is queued on the window's
                // dispatcher instead of running on the scan thread.
                Program._window.Dispatcher.BeginInvoke((System.Action)result.Publish);
            }
            /// <summary>
            /// Filled by Run and by CarvingReporter on the scan thread, then read by Publish on the
            /// UI thread once BeginInvoke runs it.
            /// </summary>
            internal sealed class ScanResult
            {
                public RecoveryScanJob job;
                public DiskCloner.Recovery.IReadOnlySource src;
                public System.Collections.Generic.List<string> vols;
                public System.Collections.Generic.List<DiskCloner.Recovery.FsCandidate> found_;
                public string err;
                /// <summary>
                /// NTFS records, directories (at least one per volume) or bytes, depending on the
                /// branch that produced it.
                /// </summary>
                public long examined;
                public bool noPart;
                /// <summary>
                /// Set by CarvingReporter when the carving engine reports an abort.
                /// </summary>
                public string abortText;
                /// <summary>
                /// Latest cumulative unread byte count from carving progress.
                /// </summary>
                public long unreadTotal;
                public string warn;
                /// <summary>
                /// Picks one status message, checking in order: user cancellation, carving abort,
                /// carving with unread bytes, carving with nothing found, then file-system scan
                /// with nothing found. When items were found or err is set with no abort,
                /// _rcScanStatus is not assigned here.
                /// </summary>
                public void Publish()
                {
                    Program._rcWarning = warn;
                    Program._rcScanning = false;
                    Program._isBusy = false;
                    Program._rcScanSrc = src;
                    // Appends to the existing volume list instead of replacing it.
                    Program._rcVols.AddRange(vols);
                    Program._rcScanError = err;
                    Program._rcNoPartition = noPart;
                    // An aborted carving scan is flagged as cancelled just like a user stop.
                    Program._rcCancelled = (job.token.IsCancellationRequested || abortText != null);
                    if (job.token.IsCancellationRequested)
                    {
                        Program._rcScanStatus = "Analyse arrêtée à votre demande.";
                    }
                    else if (abortText != null)
                    {
                        // With 12 files found before the abort, the text says those 12 are listed
                        // but the list is incomplete; with none, it warns that the empty result
                        // proves nothing.
                        Program._rcScanStatus = "⚠ " + abortText + ((found_.Count > 0) ? ("\n\nLes " + found_.Count.ToString("N0", Program.RcCulture) + " fichier(s) trouvé(s) avant l’arrêt sont listés, mais la liste est incomplète.") : "\n\nAucun fichier n’a été trouvé : ce résultat ne prouve rien. Vérifiez le branchement du disque puis recommencez.");
                    }
                    else if ((found_.Count == 0 && err == null && job.carving && unreadTotal > 0))
                    {
                        Program._rcScanStatus = "⚠ Résultat incomplet : " + Program.RcSize(unreadTotal) + " du support n’ont pas pu être lus (secteurs illisibles). Aucun fichier reconnaissable n’a été trouvé dans la partie lisible, mais la partie illisible n’a pas pu être examinée.";
                    }
                    else if ((found_.Count == 0 && err == null && job.carving))
                    {
                        Program._rcScanStatus = "Analyse du contenu terminée : aucun fichier reconnaissable (photo, document, vidéo, archive) n’a été trouvé sur ce support.";
                    }
                    else if ((found_.Count == 0 && err == null && vols.Count > 0))
                    {
                        // This message needs at least one volume opened; with zero volumes and no
                        // error, no message is chosen.
                        Program._rcScanStatus = "Analyse terminée (" + string.Join(", ", vols.ToArray()) + ", " + examined.ToString("N0", Program.RcCulture) + " éléments examinés) : aucun fichier supprimé n’a été retrouvé.\n\n• Les fichiers encore présents sur le support ne sont pas listés ici : seuls les fichiers supprimés le sont.\n• Si le support a été formaté, ou si de nouveaux fichiers ont été copiés après la suppression, utilisez « Rechercher par contenu » ci-dessous.\n• Un formatage complet (non rapide) efface le contenu : rien n’est alors récupérable.";
                    }
                    foreach (DiskCloner.Recovery.FsCandidate candidate in found_)
                    {
                        Program._rcItems.Add(Program.RcMakeItem(candidate));
                    }
                    // The state is chosen from the total count of _rcItems, which includes items
                    // already in the list before this publish.
                    Program._rcState = (Program._rcItems.Count > 0) ? 5 : 4;
                    // The recovery page is rebuilt only while its panel is visible.
                    if (Program._recoveryPanel.Visibility == System.Windows.Visibility.Visible)
                    {
                        Program.BuildRecoveryPage();
                    }
                    if ((Program._rcItems.Count > 0))
                    {
                        Program.PlayCompletionSound();
                    }
                }
            }
            /// <summary>
            /// Progress callback for the carving engine that copies snapshots of its progress to
            /// Program fields through the dispatcher, at most once per 120 ms except for the final
            /// or aborting report.
            /// </summary>
            internal sealed class CarvingReporter
            {
                public ScanResult result;
                public RecoveryScanJob job;
                public int lastPost;
                /// <summary>
                /// An intermediate report inside the 120 ms window only answers the cancellation
                /// check. The last report (Scanned reaching Total) and any abort are always posted,
                /// so the final figures and abortText are never dropped.
                /// </summary>
                public bool Report(DiskCloner.Recovery.CarvingProgress pr)
                {
                    if (pr.Scanned < pr.Total && pr.Aborted == null && System.Environment.TickCount - lastPost < 120)
                    {
                        return !job.token.IsCancellationRequested;
                    }
                    lastPost = System.Environment.TickCount;
                    // A new 8-slot array is built for each post, so the UI receives its own copy;
                    // kinds mapped to the same index by RcKindIndex add up.
                    int[] snap = new int[8];
                    foreach (System.Collections.Generic.KeyValuePair<string, int> a in pr.ByKind)
                    {
                        snap[Program.RcKindIndex(a.Key)] += a.Value;
                    }
                    // Values are copied into locals so the queued lambda uses the figures from
                    // this call, not later ones.
                    long sc = pr.Scanned;
                    long tt = pr.Total;
                    long unread = pr.UnreadBytes;
                    result.unreadTotal = unread;
                    if ((pr.Aborted != null)) result.abortText = pr.Aborted;
                    string last = (pr.LastName == null) ? null : (pr.LastName + " · " + Program.RcSize(pr.LastSize));
                    int lk = (pr.LastKind == null) ? -1 : Program.RcKindIndex(pr.LastKind);
                    Program._window.Dispatcher.BeginInvoke((System.Action)(() =>
                    {
                        Program._rcDone = sc;
                        Program._rcTotal = tt;
                        // Percentage is -1 when the total is zero; otherwise 250 scanned of 1000
                        // gives 25.
                        Program._rcPct = (tt > 0) ? (sc * 100.0 / tt) : -1;
                        Program._rcKinds = snap;
                        Program._rcLastFound = last;
                        Program._rcLastFoundKind = lk;
                        Program._rcUnread = unread;
                        if ((Program._rcScanTick != null)) Program._rcScanTick();
                    }));
                    return !job.token.IsCancellationRequested;
                }
            }
            /// <summary>
            /// Reference holder for the current volume number, so every reporter reads the value
            /// the loop has just set.
            /// </summary>
            internal sealed class VolumeIndex
            {
                public int vi;
            }
            internal sealed class NtfsReporter
            {
                public VolumeIndex index;
                public ScanResult result;
                public RecoveryScanJob job;
                public long total;
                /// <summary>
                /// Updates progress only when the record number is a multiple of 1024 (2048
                /// updates, 2049 does not), but checks cancellation on every record.
                /// </summary>
                public bool Report(long r)
                {
                    if ((r & 1023L) == 0L)
                    {
                        if (total > 0L)
                        {
                            job.pct(r * 100d / total);
                        }
                        // The status percent uses integer division: record 3072 of 10000 shows 30
                        // %, while the bar above receives 30.72.
                        job.status("Volume " + index.vi + " (NTFS) · table des fichiers : " + (total > 0L ? r * 100L / total : 0L) + " % · " + r.ToString("N0", Program.RcCulture) + " / " + total.ToString("N0", Program.RcCulture) + " éléments");
                    }
                    return !job.token.IsCancellationRequested;
                }
            }
            internal sealed class ExFatReporter
            {
                public VolumeIndex index;
                public ScanResult result;
                public RecoveryScanJob job;
                public long dirsSeen;
                public double bestX;
                public int uiX;
                /// <summary>
                /// Keeps the latest directory count for Run's examined total, and updates the UI at
                /// most every 150 ms.
                /// </summary>
                public bool Report(long d, long pend)
                {
                    dirsSeen = d;
                    if (System.Environment.TickCount - uiX >= 150)
                    {
                        uiX = System.Environment.TickCount;
                        // Estimates progress as done / (done + pending + 1); 30 done with 69
                        // pending gives 30 %. The +1 avoids division by zero and keeps the value
                        // below 100.
                        double p = 100d * d / (d + pend + 1L);
                        // The bar only moves forward: when new pending directories lower the
                        // estimate, the previous best value stays.
                        if (p > bestX)
                        {
                            bestX = p;
                            job.pct(bestX);
                        }
                        job.status("Volume " + index.vi + " (exFAT) · " + d.ToString("N0", Program.RcCulture) + " dossiers parcourus");
                    }
                    return !job.token.IsCancellationRequested;
                }
            }
            internal sealed class ExtReporter
            {
                public VolumeIndex index;
                public ScanResult result;
                public RecoveryScanJob job;
                public DiskCloner.Recovery.ExtVolume ev;
                public long dirsSeen;
                public double bestE;
                public int uiE;
                /// <summary>
                /// Same throttle and forward-only estimate as the exFAT reporter; ev must be set
                /// before Analyze runs, because the status line reads its Variant.
                /// </summary>
                public bool Report(long d, long pend)
                {
                    dirsSeen = d;
                    if (System.Environment.TickCount - uiE >= 150)
                    {
                        uiE = System.Environment.TickCount;
                        double p = 100d * d / (d + pend + 1L);
                        if (p > bestE)
                        {
                            bestE = p;
                            job.pct(bestE);
                        }
                        job.status("Volume " + index.vi + " (" + ev.Variant + ") · " + d.ToString("N0", Program.RcCulture) + " dossiers parcourus");
                    }
                    return !job.token.IsCancellationRequested;
                }
            }
            internal sealed class FatReporter
            {
                public VolumeIndex index;
                public ScanResult result;
                public RecoveryScanJob job;
                public DiskCloner.Recovery.FatVolume fv;
                public long dirsSeen;
                public double bestF;
                public int uiF;
                /// <summary>
                /// Same throttle and forward-only estimate as the exFAT reporter; fv supplies the
                /// FAT width shown in the status line.
                /// </summary>
                public bool Report(long d, long pend)
                {
                    dirsSeen = d;
                    if (System.Environment.TickCount - uiF >= 150)
                    {
                        uiF = System.Environment.TickCount;
                        double p = 100d * d / (d + pend + 1L);
                        if (p > bestF)
                        {
                            bestF = p;
                            job.pct(bestF);
                        }
                        job.status("Volume " + index.vi + " (FAT" + fv.FatBits + ") · " + d.ToString("N0", Program.RcCulture) + " dossiers parcourus");
                    }
                    return !job.token.IsCancellationRequested;
                }
            }
        }
        private sealed partial class RecoveryResultsView
        {
            public string foundLabel;
            public System.Windows.Controls.TextBlock titleLine;
            public int smallCount;
            public System.Windows.Controls.TextBlock smallNote;
            public System.Windows.Controls.TreeView tree;
            /// <summary>
            /// Item counts keyed by tree node Tag, including an "(orphelins)" entry.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, int> counter;
            public System.Windows.Controls.ComboBox statusBox;
            public System.Windows.Controls.CheckBox hideSmall;
            public System.Windows.Controls.TextBox search;
            public System.Windows.Controls.TextBlock searchHint;
            public System.Windows.Controls.ListView listView;
            public System.Windows.Controls.TabItem previewTab;
            public System.Windows.Controls.TabItem propertiesTab;
            public System.Windows.Controls.TabItem provenanceTab;
            public System.Windows.Controls.TextBlock selText;
            public System.Windows.Controls.Button exportBtn;
            public bool toParts;
            public System.Windows.Controls.TextBlock msg;
            public System.Action refreshSel;
            public bool bulk;
            public System.Action untickSmall;
            public System.Action updateSmallNote;
            public string folder;
            public System.Action applyFilter;
            /// <summary>
            /// Builds a tree node header with the label on the left and its count docked on the
            /// right in a fixed 146-wide panel. An empty Tag marks the all-items node, whose count
            /// is the total minus orphans: 120 items with 20 orphans shows 100. Any other tag shows
            /// its counter entry, or 0 when the tag is missing.
            /// </summary>
            public void SetNodeHeader(System.Windows.Controls.TreeViewItem n, string icon, string label)
            {
                string kind = (string)n.Tag;
                int count = (kind == "") ? (Program._rcItems.Count - (counter.ContainsKey("(orphelins)") ? counter["(orphelins)"] : 0)) : (counter.ContainsKey(kind) ? counter[kind] : 0);
                System.Windows.Controls.DockPanel header = new System.Windows.Controls.DockPanel() { Width = 146 };
                System.Windows.Controls.TextBlock count_tb = new System.Windows.Controls.TextBlock();
                count_tb.Text = count.ToString("N0", Program.RcCulture);
                count_tb.Foreground = Program.BrH(RcSoft);
                count_tb.FontSize = 11.5;
                System.Windows.Controls.DockPanel.SetDock(count_tb, System.Windows.Controls.Dock.Right);
                // The count is added first and docked right, so the label, as the last child,
                // fills the remaining width and is trimmed with an ellipsis when too long.
                header.Children.Add(count_tb);
                System.Windows.Controls.TextBlock text = new System.Windows.Controls.TextBlock();
                text.Text = icon + "  " + label;
                text.Foreground = Program.BrH(RcInk);
                text.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                header.Children.Add(text);
                n.Header = header;
            }
        }
    }
}

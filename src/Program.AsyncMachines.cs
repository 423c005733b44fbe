/*
 * Runs long disk operations away from the WPF UI thread and brings their results back to it: a
 * stepped task with a timeout, a surface scan, a surface repair, and the analysis, conversion and
 * restore actions of the MBR/GPT conversion page. Each async flow is an explicit
 * IAsyncStateMachine struct. It does its setup on the first pass, queues the blocking work with
 * Task.Run and suspends with state 0 while that runs. On the pass that does not suspend, it
 * releases busy flags and controls. The scan and repair jobs report progress and their end only by
 * posting delegates through DgPost, which write the static _sf* fields and call _sfTick. State
 * shared with other code includes _isBusy, _busyDisks, _cts, _sfUserPause and sleep prevention
 * through NativeMethods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Drives one stepped task. It opens a three-step window (preparation, the named operation,
        /// result check), runs the work delegate on the thread pool under a timeout, and completes
        /// its builder with the work's string. The window is closed and _isBusy cleared only on the
        /// pass that does not suspend, so a suspension leaves both in place until the resumed pass
        /// ends.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct StepsRunMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Any value but 0 is treated as a fresh start in MoveNext; 0 means the awaiter field
            /// holds a pending task; -2 is set once the builder has been completed, with a result
            /// or an exception.
            /// </summary>
            public int state;
            public AsyncTaskMethodBuilder<string> builder;
            /// <summary>
            /// Inputs copied in before Start; title, subtitle, owner and timeoutSec are only read
            /// on the first pass.
            /// </summary>
            public string title; public string subtitle; public string opName; public Func<string> work; public int timeoutSec; public Window owner;
            public string result;
            /// <summary>
            /// Delegate over closure.Run, created once and kept in a field so it survives a
            /// suspension.
            /// </summary>
            public Func<string> workCall;
            /// <summary>
            /// Carries opName, work and the steps window w into the delegate run on the thread
            /// pool, so the background code and the resumed pass share the same window.
            /// </summary>
            public StepsJob closure;
            /// <summary>
            /// Holds the pending awaiter across a suspension; it is cleared on resume so the struct
            /// no longer references the finished task.
            /// </summary>
            private TaskAwaiter<string> awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // Reset to true on every MoveNext call; only the suspending path sets it false,
                // which keeps the finally block from closing the window while the work is still
                // running.
                bool releaseOnExit = true;
                string outcome;
                try
                {
                    // First-pass setup: the program is marked busy and the window opened before
                    // any work is queued.
                    if (state != 0)
                    {
                        workCall = null;
                        closure = new StepsJob();
                        closure.opName = opName;
                        closure.work = work;
                        _isBusy = true;
                        closure.w = StepsOpen(title, subtitle, new[] { "Préparation", closure.opName, "Contrôle du résultat" },
                        NoWindowsPercentNote, owner);
                        closure.w.Step(0, "Préparation…", -1);
                    }
                    try
                    {
                        TaskAwaiter<string> pending;
                        if (state != 0)
                        {
                            if (workCall == null)
                            {
                                workCall = new Func<string>(closure.Run);
                            }
                            // The worker runs on the thread pool and is handed to AwaitOrTimeout
                            // together with timeoutSec and the message text for the timeout case;
                            // the machine awaits that wrapper, not the worker task itself.
                            pending = AwaitOrTimeout(Task.Run<string>(workCall), timeoutSec, "délai dépassé : Windows ne répond plus")
                            .GetAwaiter();
                            // If the task has already finished, execution falls through and reads
                            // the result in this same pass without suspending.
                            if (!pending.IsCompleted)
                            {
                                state = 0;
                                awaiter = pending;
                                // Registers this struct to be resumed when the task finishes;
                                // state 0 routes the resumed call into the else branch below.
                                builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                releaseOnExit = false;
                                return;
                            }
                        }
                        else
                        {
                            // Resumed pass: take the stored awaiter, clear the field and mark the
                            // machine running again with -1.
                            pending = awaiter;
                            awaiter = default(TaskAwaiter<string>);
                            state = -1;
                        }
                        // GetResult rethrows any exception from the work or the timeout wrapper;
                        // Finish is then skipped, the finally still closes the window and clears
                        // _isBusy, and the outer catch faults the returned task.
                        result = pending.GetResult();
                        closure.w.Finish();
                        outcome = result;
                    }
                    finally
                    {
                        // Skipped only when the method returned to suspend; on the final pass,
                        // success or failure, the window closes and the busy flag drops.
                        if (releaseOnExit)
                        {
                            closure.w.Close();
                            _isBusy = false;
                        }
                    }
                }
                catch (Exception ex)
                { state = -2; builder.SetException(ex); return; }
                // Normal completion: the string returned by the work becomes the task's result.
                state = -2;
                builder.SetResult(outcome);
            }
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            { builder.SetStateMachine(stateMachine); }
        }

        /// <summary>
        /// Surface scan of one physical disk. The disk is fed to AcquisitionEngine.RunCore with a
        /// target factory that only returns DiscardTarget objects, and the readable and unreadable
        /// ranges are kept in a map file. Run reports progress and its end through DgPost;
        /// ScanOutcome gathers the results on the UI side and ScanPause decides when to pause. d
        /// and tok must be set before Run.
        /// </summary>
        private sealed class SurfaceScanJob
        {
            public DiskInfo d; public CancellationToken tok;
            public SurfaceScanJob() { }
            public void Run()
            {
                // Defaults until the source is opened: sector 512, length 0, no identity, and the
                // physical sector size from the current _sfPhys. If opening fails, fatal is set
                // and Finish never reads them.
                ScanOutcome outcome = new ScanOutcome();
                outcome.job = this;
                outcome.res = null; outcome.fatal = null; outcome.phys = _sfPhys; outcome.sector = 512; outcome.length = 0L; outcome.ident = null;
                try
                {
                    // SfDir is created first because the map store file lives in it.
                    Directory.CreateDirectory(SfDir());
                    using (DiskCloner.Recovery.PhysicalDiskSource source = new DiskCloner.Recovery.PhysicalDiskSource((int)d.Number))
                    {
                        ScanPause pause = new ScanPause();
                        pause.outcome = outcome;
                        pause.job = this;
                        outcome.sector = source.SectorSize; outcome.length = source.Length; outcome.ident = source.Identity;
                        // The physical size is at least the logical one, e.g. logical 512 with a
                        // reported physical 4096 gives 4096; a reported physical size of 0 keeps
                        // 512.
                        outcome.phys = Math.Max(source.SectorSize, source.Identity.PhysicalSectorSize);
                        // The map file name is "analyse-" plus the RescueGuard map name for this
                        // disk, with d passed as both arguments.
                        DiskCloner.Rescue.PathMapStore store = new DiskCloner.Rescue.PathMapStore(Path.Combine(SfDir(), "analyse-" + DiskCloner.Rescue.RescueGuard.MapFileName(d, d)));
                        try
                        {
                            // An existing map is parsed only for its status. "FIN" deletes the
                            // file so a finished scan starts over, and any other status leaves it
                            // in place. A map that cannot be read or parsed is deleted, ignoring
                            // delete errors.
                            string map = store.ReadMap();
                            if (map != null)
                            {
                                DiskCloner.Recovery.SourceIdentity mapIdentity;
                                string mapKey, mapStatus;
                                DiskCloner.Recovery.AcquisitionMap.Parse(map, out mapIdentity, out mapKey, out mapStatus);
                                if (mapStatus == "FIN")
                                {
                                    File.Delete(store.Location);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            try { File.Delete(store.Location); } catch (Exception) { }
                        }
                        DiskCloner.Recovery.AcquisitionOptions options = new DiskCloner.Recovery.AcquisitionOptions();
                        // 1 MiB blocks (1048576 bytes), two retries, alternating direction and the
                        // fragile-HDD setting; MapCells comes from RcCells.
                        options.FragileHdd = true; options.BlockBytes = 1048576;
                        options.Retries = 2; options.AlternateDirection = true; options.MapCells = RcCells;
                        // The thermal gate reads the temperature through outcome.ReadTemperature,
                        // which queries DiskHealth for this disk on every call.
                        pause.gate = new DiskCloner.Rescue.ThermalGate("HDD", true, new Func<double?>(outcome.ReadTemperature), null);
                        options.PauseCheck = new Func<string>(pause.Check);
                        // The run key prefixes "ANALYSE|" to the disk's destination key; the
                        // target factory ignores its flag and returns a new DiscardTarget each
                        // time.
                        outcome.res = DiskCloner.Recovery.AcquisitionEngine.RunCore(source, store, "ANALYSE|" + DiskCloner.Rescue.RescueGuard.DestinationKey(d), delegate (bool r)
                        {
                            return new DiskCloner.Surface.DiscardTarget();
                        }, options, tok, delegate (DiskCloner.Recovery.AcquisitionProgress p)
                        {
                            // The progress callback only posts: the _sfScan* fields and the
                            // _sfTick call run inside the delegate handed to DgPost, not in the
                            // callback itself.
                            DgPost(new Action(delegate
                            {
                                // Unreadable bytes count as covered: 40 GB read plus 2 GB
                                // unreadable on a 100 GB disk gives 0.42; a total of 0 gives -1.
                                _sfScanFrac = p.TotalBytes > 0 ? (double)(p.ReadBytes + p.ErrorBytes) / p.TotalBytes : -1;
                                // Text is an optional pause reason, bytes covered of total,
                                // unreadable bytes, and a speed suffix only when the rate is above
                                // zero.
                                _sfScanText = (p.PauseReason.Length > 0 ? p.PauseReason + " · " : "") + RcSize(p.ReadBytes + p.ErrorBytes) + " sur " + RcSize(p.TotalBytes) + " · illisible : " + RcSize(p.ErrorBytes) + (p.BytesPerSecond > 0 ? " · " + RcSize((long)p.BytesPerSecond) + "/s" : "");
                                if (_sfTick != null)
                                {
                                    _sfTick.Invoke();
                                }
                            }));
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, from opening the disk to the engine throwing, is kept as a
                    // message; Finish is still posted below.
                    outcome.fatal = ex.Message;
                }
                // Posted once per Run in every case, so the running and busy state is always
                // released.
                DgPost(new Action(outcome.Finish));
            }
            /// <summary>
            /// Holds the scan's results; Finish runs through DgPost at the end of Run.
            /// </summary>
            internal sealed class ScanOutcome
            {
                public SurfaceScanJob job;
                public DiskCloner.Recovery.AcquisitionResult res; public string fatal;
                public int phys; public int sector; public long length; public DiskCloner.Recovery.SourceIdentity ident;
                public ScanOutcome() { }
                /// <summary>
                /// Called by the thermal gate on each check; reads the temperature fresh through
                /// DiskHealth.
                /// </summary>
                public double? ReadTemperature()
                {
                    DiskHealthInfo health = DiskHealth.Read(job.d.Number, job.d.BusType);
                    return health.TemperatureC;
                }
                public void Finish()
                {
                    // Shared state is released before the result is examined: running flag, sleep
                    // prevention, busy disk list and busy flag.
                    _sfRunning = false;
                    NativeMethods.PreventSleep(false);
                    _busyDisks.Clear();
                    _isBusy = false;
                    // _cts is cleared only while it is still the scan's own source, so a source
                    // set by another operation is kept.
                    if (object.ReferenceEquals(_cts, _sfCts))
                    {
                        _cts = null;
                    }
                    // An exception or no result: error text, page state 2, and the existing plan
                    // is not touched.
                    if (fatal != null || res == null)
                    {
                        _sfError = "L'analyse n'a pas pu aboutir : " + (fatal ?? "résultat vide") + " Rien n'a été écrit.";
                        _sfState = 2; BuildDiagPage(); return;
                    }
                    // A cancelled or interrupted run adds its stop reason when there is one; the
                    // previous plan is left as it was.
                    if (!res.Completed)
                    {
                        _sfError = (res.Cancelled ? "Analyse arrêtée" : "Analyse interrompue") + (res.StopReason.Length > 0 ? " : " + res.StopReason : "") + " Elle reprendra à l'endroit exact.";
                        _sfState = 2;
                        BuildDiagPage(); return;
                    }
                    // Completed run: the plan is built from the map's error ranges with the
                    // scanned sector size and length. It is tagged with the disk identity that
                    // SurfaceRepairJob later checks, and the physical sector size is stored for
                    // the repair.
                    _sfPlan = DiskCloner.Surface.SurfacePlan.FromErrorRanges(res.Map.Snapshot(DiskCloner.Recovery.RangeState.Error), sector, length, "analyse");
                    _sfPlan.Identity = ident;
                    _sfPhys = phys;
                    _sfState = 2;
                    BuildDiagPage();
                }
            }
            /// <summary>
            /// Pause decision for the scan: a user pause request wins; otherwise the thermal gate's
            /// answer is returned.
            /// </summary>
            internal sealed class ScanPause
            {
                public ScanOutcome outcome;
                public SurfaceScanJob job;
                public DiskCloner.Rescue.ThermalGate gate;
                public ScanPause() { }
                public string Check()
                {
                    return !_sfUserPause ? gate.Check() : "Pause demandée.";
                }
            }
        }

        /// <summary>
        /// Surface repair of one disk according to a plan from the scan. Run refuses the disk if
        /// its identity no longer matches the plan, then takes a SMART snapshot and takes the disk
        /// offline if it was online. It runs SurfaceRepairer, puts the disk back online, waits,
        /// takes a second snapshot and posts RepairOutcome.Finish. RepairPause supplies pause
        /// decisions and keeps the temperature text current.
        /// </summary>
        private sealed class SurfaceRepairJob
        {
            /// <summary>
            /// phys is the physical sector size given to DiskSurfaceDisk; wasOnline decides whether
            /// Run switches the disk offline and back online.
            /// </summary>
            public DiskInfo d; public DiskCloner.Surface.SurfacePlan plan; public CancellationToken tok; public int phys; public bool wasOnline;
            /// <summary>
            /// Summary handed to SfFinished; Finish writes a note into it when the disk could not
            /// be put back online, so it must be set before Run.
            /// </summary>
            public DiskCloner.Surface.SurfaceSummary sum;
            public SurfaceRepairJob() { }
            /// <summary>
            /// Matches disks by Number only.
            /// </summary>
            public bool IsSameDisk(DiskInfo x)
            {
                return x.Number == d.Number;
            }
            public void Run()
            {
                bool takenOffline;
                RepairOutcome outcome = new RepairOutcome();
                outcome.job = this;
                outcome.res = null; outcome.fatal = null;
                // Set only once SetOffline has been called, so the finally puts back online only a
                // disk this run took offline.
                takenOffline = false;
                outcome.before = null; outcome.after = null; outcome.onlineNote = "";
                try
                {
                    try
                    {
                        RepairPause pause = new RepairPause();
                        pause.outcome = outcome;
                        pause.job = this;
                        using (DiskCloner.Recovery.PhysicalDiskSource source = new DiskCloner.Recovery.PhysicalDiskSource((int)d.Number))
                        {
                            string why = "identité inconnue";
                            // A plan without identity is refused with the default reason;
                            // otherwise SameAs reports why the identities differ. The check comes
                            // before any offline switch, so a refusal leaves the disk's online
                            // state unchanged.
                            if (plan.Identity == null || !plan.Identity.SameAs(source.Identity, out why))
                            {
                                throw new InvalidOperationException("Le disque n'est plus celui qui a été analysé (" + why + ") : réparation refusée, rien n'a été écrit.");
                            }
                        }
                        int beforeCode;
                        string beforeText;
                        // First SMART snapshot; the code and text outputs are not used.
                        outcome.before = DiskCloner.Surface.SurfaceWin.Snap(d, out beforeCode, out beforeText);
                        if (wasOnline) { takenOffline = true; DiskService.SetOffline(d.Number, true); }
                        pause.gate = new DiskCloner.Rescue.ThermalGate("HDD", true, new Func<double?>(outcome.ReadTemperature), null);
                        // The repair runs through a DiskSurfaceDisk built with phys, with the
                        // pause check and the cancellation token passed to SurfaceRepairer.
                        using (DiskCloner.Surface.DiskSurfaceDisk surface = new DiskCloner.Surface.DiskSurfaceDisk(d, phys))
                        {
                            outcome.res = DiskCloner.Surface.SurfaceRepairer.Run(plan, surface, new Func<string>(pause.Check), delegate (DiskCloner.Surface.SurfaceProgress p)
                            {
                                DgPost(new Action(delegate
                                {
                                    // The whole progress object is stored for the page, then
                                    // _sfTick is called if set.
                                    _sfProg = p;
                                    if (_sfTick != null)
                                    {
                                        _sfTick.Invoke();
                                    }
                                }));
                            }, tok);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors up to the end of the repair, including the identity refusal,
                        // become fatal; the finally and the second snapshot still run.
                        outcome.fatal = ex.Message;
                    }
                }
                finally
                {
                    if (takenOffline)
                    {
                        // A failed return online does not fail the run; it becomes a note telling
                        // the user to bring the disk online from Disk Management.
                        try { DiskService.SetOffline(d.Number, false); } catch (Exception ex) { outcome.onlineNote = "Le disque n'a pas pu être remis en ligne par Windows (" + ex.Message + ") : mettez-le en ligne depuis la Gestion des disques."; }
                    }
                }
                try
                {
                    // Six-second wait on this thread before the second snapshot; a snapshot
                    // failure leaves after null.
                    System.Threading.Thread.Sleep(6000);
                    int afterCode;
                    string afterText;
                    outcome.after = DiskCloner.Surface.SurfaceWin.Snap(d, out afterCode, out afterText);
                }
                catch (Exception) { outcome.after = null; }
                // Finish is posted once, whatever happened above.
                DgPost(new Action(outcome.Finish));
            }
            /// <summary>
            /// Results of the repair, read by Finish on the UI side.
            /// </summary>
            internal sealed class RepairOutcome
            {
                public SurfaceRepairJob job;
                public DiskCloner.Surface.SurfaceResult res; public string fatal; public DiskCloner.Surface.SmartSnap before; public DiskCloner.Surface.SmartSnap after; public string onlineNote;
                public RepairOutcome() { }
                public double? ReadTemperature()
                {
                    DiskHealthInfo health = DiskHealth.Read(job.d.Number, job.d.BusType);
                    return health.TemperatureC;
                }
                public void Finish()
                {
                    // The online note replaces sum.Note only when there is one.
                    if (onlineNote.Length > 0)
                    {
                        job.sum.Note = onlineNote;
                    }
                    // res, before and after may each be null here; SfFinished receives them as
                    // they are.
                    SfFinished(job.sum, res, fatal, before, after);
                }
            }
            /// <summary>
            /// Pause decision for the repair, which also refreshes the temperature text on each
            /// check.
            /// </summary>
            internal sealed class RepairPause
            {
                public RepairOutcome outcome;
                public SurfaceRepairJob job;
                public DiskCloner.Rescue.ThermalGate gate;
                public RepairPause() { }
                public string Check()
                {
                    // A user pause returns before the gate runs, so the temperature text is not
                    // refreshed while paused.
                    if (_sfUserPause)
                    {
                        return "Pause demandée.";
                    }
                    string verdict = gate.Check();
                    double? temperature = gate.LastTemp;
                    if (temperature.HasValue)
                    {
                        // Rounded to whole degrees in RcCulture, e.g. 41.6 gives "42 °C"; without
                        // a reading the previous text stays.
                        _sfTempText = gate.LastTemp.Value.ToString("0", RcCulture) + " °C";
                    }
                    return verdict;
                }
            }
        }

        // --------------------------------------------------------------- PAGE CONVERTIR (MBR <-> GPT)

        private sealed partial class ConvertPage
        {
            /// <summary>
            /// Brushes, dialog and controls of the MBR/GPT conversion page, plus delegates the page
            /// calls back through (refreshRestore, reanalyze, analyze, setHero, setHeroBusy);
            /// selected is the disk Reanalyze tries to keep.
            /// </summary>
            public Brush textPrimary;
            public Brush textSecondary;
            public Window dlg;
            public ComboBox combo; public StackPanel restoreHost; public Action refreshRestore; public Action reanalyze; public TextBlock diskLine; public Action<string, string> setHero; public Action<bool> setHeroBusy;
            public StackPanel resultHost;
            public Button closeBtn;
            public Button convertBtn;
            public DiskInfo selected;
            public ConvertPlan plan;
            public bool viaMbr2Gpt;
            public int counter;
            public Action<DiskInfo> analyze;
            public DiskInfo start; public DiskInfo preselect;
            // Plan de conversion de remplacement (rendu de la page hors Windows, tests) ; null = DiskConvertService.Plan.
            internal static Func<DiskInfo, ConvertPlan> ConvertPlanProvider;
            public ConvertPage() { }
            /// <summary>
            /// Rebuilds the restore cards from scratch: one card per unprotected disk with at least
            /// one saved table, using the first backup BackupsFor returns.
            /// </summary>
            public void RefreshRestore()
            {
                restoreHost.Children.Clear();
                // Iterates a copy of _allDisks, so changes to the list during the loop do not
                // affect it.
                foreach (DiskInfo disk in _allDisks.ToList<DiskInfo>())
                {
                    // Each card gets its own RestoreOffer, so its button restores that disk with
                    // that backup.
                    RestoreOffer offer = new RestoreOffer();
                    offer.page = this;
                    if (!disk.IsProtected)
                    {
                        List<TableBackup> backups = DiskConvertService.BackupsFor(disk);
                        if (backups.Count != 0)
                        {
                            offer.tb = backups[0];
                            offer.diskRef = disk;
                            Border card = new Border
                            {
                                Background = BrH("#FFF4E5"),
                                BorderBrush = BrH("#F0D3A5"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                                Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 14)
                            };
                            StackPanel body = new StackPanel();
                            body.Children.Add(Tb("Annuler la conversion du disque " + disk.Number + "  (" + disk.DisplayName + ", " + disk.SizeFormatted + ")", 13.5, FontWeights.SemiBold, BrH("#C77700"), new Thickness(0)));
                            // The date pattern is fixed and matches the one shown in the
                            // confirmation dialog.
                            body.Children.Add(Tb("La table d'origine de ce disque (" + offer.tb.Style + ", " + offer.tb.PartitionCount + " partitions) a été sauvegardée le " + offer.tb.When.ToString("dd/MM/yyyy à HH:mm") + ". Un clic remet le disque exactement dans cet état, avec toutes ses données, puis contrôle et répare son démarrage automatiquement.", 12.5, FontWeights.Normal, BrH("#1B2333"), new Thickness(0, 4, 0, 10)));
                            offer.restBtn = MakeFlatButton("Restaurer l'état d'origine (" + offer.tb.Style + ")", System.Windows.Media.Color.FromRgb(30, 142, 62), System.Windows.Media.Colors.White);
                            offer.restBtn.HorizontalAlignment = HorizontalAlignment.Left;
                            offer.restBtn.Click += new RoutedEventHandler(offer.OnRestoreClick);
                            body.Children.Add(offer.restBtn);
                            card.Child = body;
                            restoreHost.Children.Add(card);
                        }
                    }
                }
            }
            public void OnCloseClick(object sender, RoutedEventArgs e)
            {
                dlg.Close();
            }
            [DebuggerStepThrough]
            [AsyncStateMachine(typeof(AnalyzeMachine))]
            public void Analyze(DiskInfo d)
            {
                // Starts AnalyzeMachine on the caller's thread; the call returns at the first
                // suspension, and exceptions escaping the machine go to the
                // AsyncVoidMethodBuilder, not to the caller.
                AnalyzeMachine machine = default(AnalyzeMachine);
                machine.page = this;
                machine.d = d;
                machine.builder = AsyncVoidMethodBuilder.Create();
                machine.state = -1;
                AsyncVoidMethodBuilder builder = machine.builder;
                builder.Start<AnalyzeMachine>(ref machine);
            }
            public void OnDiskSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // The selected item is cast as is, so an empty selection passes null to analyze.
                analyze.Invoke((DiskInfo)combo.SelectedItem);
            }
            /// <summary>
            /// Reselects the previously analysed disk by Number after the list was refilled,
            /// falling back to the first item.
            /// </summary>
            public void Reanalyze()
            {
                DiskInfo match;
                // Nothing to select in an empty list.
                if (combo.Items.Count <= 0)
                {
                    return;
                }
                if (selected != null)
                {
                    match = combo.Items.Cast<DiskInfo>().FirstOrDefault(x => x.Number == selected.Number);
                }
                else
                {
                    match = null;
                }
                combo.SelectedItem = match ?? combo.Items[0];
                // Only a matched disk is analysed here. WPF raises no selection change when
                // SelectedItem is set to the item already selected, so the explicit call is
                // needed; the fallback item is left to the selection change.
                if (match != null)
                {
                    analyze.Invoke(match);
                }
            }
            [AsyncStateMachine(typeof(ConvertClickMachine))]
            [DebuggerStepThrough]
            public void OnConvertClick(object sender, RoutedEventArgs e)
            {
                // Same start pattern as Analyze; BeginConvert inside the machine decides whether
                // anything happens.
                ConvertClickMachine machine = default(ConvertClickMachine);
                machine.page = this;
                machine.builder = AsyncVoidMethodBuilder.Create();
                machine.state = -1;
                AsyncVoidMethodBuilder builder = machine.builder;
                builder.Start<ConvertClickMachine>(ref machine);
            }
            /// <summary>
            /// Both compare by Number and need preselect or start to be set.
            /// </summary>
            public bool IsPreselected(DiskInfo x)
            {
                return x.Number == preselect.Number;
            }
            public bool IsStart(DiskInfo x)
            {
                return x.Number == start.Number;
            }
            /// <summary>
            /// Data behind one restore card: the disk, the backup to put back and its button.
            /// </summary>
            internal sealed class RestoreOffer
            {
                public ConvertPage page; public TableBackup tb; public DiskInfo diskRef; public Button restBtn;
                public RestoreOffer() { }
                [DebuggerStepThrough]
                [AsyncStateMachine(typeof(RestoreClickMachine))]
                public void OnRestoreClick(object sender, RoutedEventArgs e)
                {
                    RestoreClickMachine machine = default(RestoreClickMachine);
                    machine.offer = this;
                    machine.builder = AsyncVoidMethodBuilder.Create();
                    machine.state = -1;
                    AsyncVoidMethodBuilder builder = machine.builder;
                    builder.Start<RestoreClickMachine>(ref machine);
                }
                /// <summary>
                /// Runs on the thread pool from RestoreClickMachine, with null as the third
                /// argument.
                /// </summary>
                public ConvertResult RestoreTable()
                {
                    return DiskConvertService.RestoreTable(diskRef, tb, null);
                }
                /// <summary>
                /// Restore flow for one card: license check and confirmation on the UI thread, then
                /// RestoreTable on the thread pool, then a result dialog and a refresh of the page.
                /// While the restore runs, the program is busy, sleep is prevented, and the button
                /// and disk list are disabled.
                /// </summary>
                [StructLayout(LayoutKind.Auto)]
                internal struct RestoreClickMachine : IAsyncStateMachine
                {
                    public int state;
                    public AsyncVoidMethodBuilder builder;
                    public RestoreOffer offer;
                    public ConvertResult result;
                    public Func<ConvertResult> restoreCall;
                    private TaskAwaiter<ConvertResult> awaiter;
                    void IAsyncStateMachine.MoveNext()
                    {
                        try
                        {
                            bool releaseOnExit = true;
                            if (state != 0)
                            {
                                restoreCall = null;
                                // A refused license or a declined confirmation ends the method
                                // before any state changes.
                                if (!EnsureLicensed())
                                {
                                    state = -2; builder.SetResult(); return;
                                }
                                if (!ShowConfirmDialog("Restaurer l'état d'origine", "Le disque " + offer.diskRef.Number + " (" + offer.diskRef.DisplayName + ") va retrouver sa table " + offer.tb.Style + " d'origine, sauvegardée le " + offer.tb.When.ToString("dd/MM/yyyy à HH:mm") + ".\n\nVos données ne sont pas touchées. Le démarrage est ensuite contrôlé et réparé automatiquement, et l'état d'hibernation de Windows est supprimé (Windows démarrera à froid). L'état actuel est lui aussi sauvegardé, au cas où.\n\nContinuer ?"))
                                {
                                    state = -2; builder.SetResult(); return;
                                }
                                _isBusy = true;
                                NativeMethods.PreventSleep(true);
                                // The button stays disabled afterwards; refreshRestore rebuilds
                                // the cards at the end.
                                offer.restBtn.IsEnabled = false;
                                offer.page.combo.IsEnabled = false;
                                result = null;
                            }
                            try
                            {
                                try
                                {
                                    TaskAwaiter<ConvertResult> pending;
                                    if (state != 0)
                                    {
                                        if (restoreCall == null) restoreCall = new Func<ConvertResult>(offer.RestoreTable);
                                        pending = Task.Run<ConvertResult>(restoreCall).GetAwaiter();
                                        if (!pending.IsCompleted)
                                        {
                                            state = 0;
                                            awaiter = pending;
                                            builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                            releaseOnExit = false;
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        pending = awaiter;
                                        awaiter = default(TaskAwaiter<ConvertResult>);
                                        state = -1;
                                    }
                                    // Any exception from the restore becomes a ConvertResult
                                    // carrying its message, so the dialog below always has a
                                    // result to show.
                                    result = pending.GetResult();
                                }
                                catch (Exception ex)
                                { result = new ConvertResult { Message = ex.Message }; }
                            }
                            finally
                            {
                                // Runs on the final pass only; the combo comes back enabled but
                                // the restore button does not.
                                if (releaseOnExit) { _isBusy = false; NativeMethods.PreventSleep(false); offer.page.combo.IsEnabled = true; }
                            }
                            if (result.Success)
                            {
                                PlayCompletionSound();
                                ShowResultDialog("success", "Disque restauré", result.Message);
                            }
                            else
                            {
                                ShowResultDialog("error", "Restauration incomplète", result.Message);
                            }
                            // RefreshDisksAsync is not awaited; the combo is then refilled from
                            // _allDisks as it stands at this point.
                            RefreshDisksAsync(null);
                            offer.page.combo.Items.Clear();
                            foreach (DiskInfo disk in _allDisks)
                            {
                                offer.page.combo.Items.Add(disk);
                            }
                            // Restore cards and analysis are rebuilt last so they follow the
                            // refilled list.
                            offer.page.refreshRestore();
                            offer.page.reanalyze();
                        }
                        catch (Exception ex) { state = -2; builder.SetException(ex); return; }
                        state = -2;
                        builder.SetResult();
                    }
                    [DebuggerHidden]
                    void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                    { builder.SetStateMachine(stateMachine); }
                }
            }
            /// <summary>
            /// Captures the disk for a plan built on the thread pool.
            /// </summary>
            internal sealed class PlanRequest
            {
                public ConvertPage page;
                public DiskInfo d;
                public PlanRequest() { }
                public ConvertPlan BuildPlan()
                {
                    // Uses ConvertPlanProvider when set, otherwise DiskConvertService.Plan with
                    // null as the second argument.
                    return ConvertPlanProvider != null ? ConvertPlanProvider(d) : DiskConvertService.Plan(d, null);
                }
            }
            /// <summary>
            /// State of one conversion: the target disk, the steps window and the log callback
            /// handed to the conversion service.
            /// </summary>
            internal sealed class ConvertRun
            {
                public ConvertPage page;
                public DiskInfo disk;
                public StepsWindow cvw; public Action<string> cvLog;
                public DiskInfo again;
                public ConvertRun() { }
                /// <summary>
                /// Turns known log lines from the conversion service into step changes in cvw; null
                /// and unknown lines are ignored.
                /// </summary>
                public void ReportLog(string m)
                {
                    if (m == null)
                    {
                        return;
                    }
                    // Window errors are swallowed so a log line never breaks the conversion that
                    // reported it.
                    try
                    {
                        // Prefixes are compared ordinally, so case and accents must match exactly.
                        if (m.StartsWith("mise hors ligne", StringComparison.Ordinal))
                        {
                            cvw.Step(1, "Mise hors ligne du disque " + disk.Number + "…", -1);
                        }
                        else
                        if (m.StartsWith("préparation de la partition système EFI", StringComparison.Ordinal))
                        {
                            cvw.Step(2, "Écriture de la nouvelle table de partitions…", -1);
                        }
                        else
                        if (m.StartsWith("reconstruction du démarrage", StringComparison.Ordinal))
                        {
                            // Keeps the text from the first '(' to the end, e.g. "reconstruction
                            // du démarrage (UEFI)" shows "Reconstruction du démarrage (UEFI)…";
                            // without '(' nothing is added.
                            cvw.Step(3, "Reconstruction du démarrage " + (m.IndexOf('(') >= 0 ? m.Substring(m.IndexOf('(')) : "") + "…", -1);
                        }
                        else
                        if (m.StartsWith("réduction terminée", StringComparison.Ordinal))
                        {
                            // This prefix sends the window back to step 0.
                            cvw.Step(0, "Partitions réduites, nouvelle analyse…", -1);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                public bool IsDisk(DiskInfo x)
                {
                    return x.Number == disk.Number;
                }
                public bool IsAgain(DiskInfo x)
                {
                    return x.Number == again.Number;
                }
            }
            /// <summary>
            /// Picks and runs the conversion off the UI thread.
            /// </summary>
            internal sealed class ConvertCall
            {
                public ConvertRun run;
                public ConvertPage page;
                public ConvertPlan pl; public bool sys;
                public ConvertCall() { }
                public ConvertResult Execute()
                {
                    // sys selects the running-system path, which gets only the disk and the log;
                    // otherwise Convert uses the plan pl.
                    return sys ? DiskConvertService.ConvertRunningSystemToGpt(run.disk, run.cvLog) : DiskConvertService.Convert(run.disk, pl, run.cvLog);
                }
            }
            [StructLayout(LayoutKind.Auto)]
            internal partial struct AnalyzeMachine : IAsyncStateMachine
            {
                /// <summary>
                /// Analysis flow: BeginAnalysis hands out a ticket, the plan is built on the thread
                /// pool, and ShowAnalysis receives the disk, the ticket, the plan and a summary.
                /// The ticket is taken before the suspension and passed back unchanged with the
                /// result.
                /// </summary>
                public int state;
                public AsyncVoidMethodBuilder builder;
                public ConvertPage page;
                public DiskInfo d;
                public int ticket; public ConvertPlan analyzedPlan; public string summary; public StackPanel listPanel; public int index; public StackPanel detailPanel;
                public Func<ConvertPlan> planCall;
                public PlanRequest request;
                private TaskAwaiter<ConvertPlan> awaiter;
                private object stack;
                void IAsyncStateMachine.MoveNext()
                {
                    try
                    {
                        TaskAwaiter<ConvertPlan> pending;
                        if (state != 0)
                        {
                            // When BeginAnalysis returns false, the method ends without building a
                            // plan.
                            if (!page.BeginAnalysis(d, out ticket))
                            {
                                state = -2; builder.SetResult(); return;
                            }
                            analyzedPlan = null;
                            summary = "";
                            request = new PlanRequest { page = page, d = d };
                            planCall = new Func<ConvertPlan>(request.BuildPlan);
                        }
                        try
                        {
                            if (state != 0)
                            {
                                pending = Task.Run<ConvertPlan>(planCall).GetAwaiter();
                                if (!pending.IsCompleted)
                                {
                                    state = 0;
                                    awaiter = pending;
                                    builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                pending = awaiter;
                                awaiter = default(TaskAwaiter<ConvertPlan>);
                                state = -1;
                            }
                            // A failed plan leaves analyzedPlan null and puts the exception
                            // message in summary; ShowAnalysis is called in both cases.
                            analyzedPlan = pending.GetResult();
                        }
                        catch (Exception ex)
                        { summary = ex.Message; }
                        page.ShowAnalysis(d, ticket, analyzedPlan, summary);
                    }
                    catch (Exception ex) { state = -2; builder.SetException(ex); return; }
                    state = -2;
                    builder.SetResult();
                }
                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                { builder.SetStateMachine(stateMachine); }
            }
            /// <summary>
            /// Conversion flow: BeginConvert sets up a ConvertRun or returns null to stop, and
            /// PrepareCall builds the call that runs on the thread pool. On the final pass,
            /// EndConvert runs, then ShowConvertResult with the outcome.
            /// </summary>
            [StructLayout(LayoutKind.Auto)]
            internal struct ConvertClickMachine : IAsyncStateMachine
            {
                public int state;
                public AsyncVoidMethodBuilder builder;
                public ConvertPage page;
                public ConvertRun run;
                public ConvertCall call;
                public ConvertResult result;
                private TaskAwaiter<ConvertResult> awaiter;
                void IAsyncStateMachine.MoveNext()
                {
                    try
                    {
                        bool releaseOnExit = true;
                        if (state != 0)
                        {
                            run = page.BeginConvert();
                            if (run == null)
                            {
                                state = -2; builder.SetResult(); return;
                            }
                            result = null;
                        }
                        try
                        {
                            try
                            {
                                TaskAwaiter<ConvertResult> pending;
                                if (state != 0)
                                {
                                    // PrepareCall runs on the UI thread before the work is queued.
                                    call = page.PrepareCall(run);
                                    pending = Task.Run<ConvertResult>(new Func<ConvertResult>(call.Execute)).GetAwaiter();
                                    if (!pending.IsCompleted)
                                    {
                                        state = 0;
                                        awaiter = pending;
                                        builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                        releaseOnExit = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    pending = awaiter;
                                    awaiter = default(TaskAwaiter<ConvertResult>);
                                    state = -1;
                                }
                                result = pending.GetResult();
                                // The steps window is marked finished only on success; an
                                // exception skips this and becomes a ConvertResult with its
                                // message.
                                run.cvw.Finish();
                            }
                            catch (Exception ex)
                            { result = new ConvertResult { Message = ex.Message }; }
                        }
                        finally
                        {
                            // EndConvert runs on the final pass even after a failure, and always
                            // before ShowConvertResult.
                            if (releaseOnExit) page.EndConvert(run);
                        }
                        page.ShowConvertResult(run, result);
                    }
                    catch (Exception ex) { state = -2; builder.SetException(ex); return; }
                    state = -2;
                    builder.SetResult();
                }
                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                { builder.SetStateMachine(stateMachine); }
            }
        }
    }
}

/*
 * Drives the recovery page's export progress overlay, the compact status "pill" shown while work
 * runs, and the background partition scan and partition exploration. Worker threads never touch
 * controls: they post snapshots through _window.Dispatcher.BeginInvoke, and the UI thread copies
 * them into shared static fields and then calls a tick delegate (_rcExpTick or _rcScanTick) to
 * redraw. For an export, RcExportProgressSink must run first because it resets the shared export
 * fields and sets the destination text; BuildRcExportOverlay installs _rcExpTick; RcExportFinished
 * clears it. RcStartPartitionScan fills _rcParts and leaves the opened source in _rcScanSrc, which
 * RcExplorePartition needs before it can read a chosen partition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        #region Recovery page · in progress overlay + nav indicator

        /// <summary>
        /// Returns the scrim element; every control the progress needs is captured by the
        /// _rcExpTick closure, so later ticks update the same controls in place instead of
        /// rebuilding the overlay.
        /// </summary>
        private static FrameworkElement BuildRcExportOverlay()
        {
            Border scrim = new Border { Background = BrH("#6114213D") };
            Border card = new Border {
                Background = Brushes.White, BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(30, 26, 30, 22), MaxWidth = 640,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24)
            };
            scrim.Child = card;
            StackPanel st = new StackPanel { MinWidth = 520 };
            card.Child = st;
            st.Children.Add(new TextBlock { Text = "Récupération en cours", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            // _rcExpDestText is set by RcExportProgressSink, so the sink must be created before
            // this overlay is built for the destination to be current.
            st.Children.Add(new TextBlock { Text = "Copie vers " + _rcExpDestText + " · la source n’est jamais modifiée", FontSize = 12.5, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14) });

            DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            TextBlock pct = new TextBlock { FontSize = 44, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1D5BD8"), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Bottom };
            DockPanel.SetDock(pct, Dock.Left);
            head.Children.Add(pct);
            TextBlock amount = new TextBlock { FontSize = 13.5, Foreground = BrH(RcMut), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 7), TextWrapping = TextWrapping.Wrap };
            head.Children.Add(amount);
            st.Children.Add(head);

            // Progress is expressed as the ratio of two star columns, with the fill in column 0
            // and the background spanning both: at 37 % the columns become 37* and 63*, so the
            // fill covers 37 % of the width.
            Grid track = new Grid { Height = 14 };
            ColumnDefinition cDone = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            ColumnDefinition cRest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            track.ColumnDefinitions.Add(cDone);
            track.ColumnDefinitions.Add(cRest);
            Border bg = new Border { Background = BrH("#EEF1F6"), BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7) };
            Grid.SetColumnSpan(bg, 2);
            track.Children.Add(bg);
            Border fill = new Border { Background = BrH("#1D5BD8"), CornerRadius = new CornerRadius(7) };
            track.Children.Add(fill);
            st.Children.Add(track);

            // The -10 right margin cancels the 10 right margin each tile gives itself, so the last
            // tile lines up with the card's right edge.
            UniformGrid tiles = new UniformGrid { Columns = 3, Margin = new Thickness(0, 16, -10, 12) };
            TextBlock tFiles = RcExpTile(tiles, "Fichiers");
            TextBlock tSpeed = RcExpTile(tiles, "Vitesse");
            TextBlock tEta = RcExpTile(tiles, "Temps restant");
            st.Children.Add(tiles);
            TextBlock cur = new TextBlock { FontSize = 12.5, Foreground = BrH(RcMut), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 14) };
            st.Children.Add(cur);

            DockPanel actions = new DockPanel { LastChildFill = true };
            Button stop = RcButton("Arrêter", false);
            stop.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(stop, Dock.Right);
            actions.Children.Add(stop);
            Button hide = RcButton("Réduire", false);
            DockPanel.SetDock(hide, Dock.Right);
            actions.Children.Add(hide);
            TextBlock note = new TextBlock {
                Text = "Vous pouvez réduire : la copie continue et une pastille animée reste visible en bas de la fenêtre. En cas d’arrêt, les fichiers déjà copiés sont conservés.",
                FontSize = 11.5, Foreground = BrH(RcSoft), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0)
            };
            actions.Children.Add(note);
            st.Children.Add(actions);

            // Stop only raises _rcExpCancel; the sink returns false on the next progress callback,
            // and the button is disabled so the request is made once.
            stop.Click += delegate {
                _rcExpCancel = true;
                stop.IsEnabled = false;
                note.Text = "Arrêt en cours : le fichier en cours de copie est terminé proprement ou retiré, les fichiers déjà copiés sont conservés…";
            };
            // With _rcExpMinimized set, RcOverlayShown returns false for the export state, so the
            // rebuilt page shows without the overlay while the copy goes on.
            hide.Click += delegate { _rcExpMinimized = true; BuildRecoveryPage(); };

            // Runs on the UI thread, both from the sink's dispatched post and directly below;
            // _rcExpProg is read once into a local so all values shown come from the same
            // snapshot.
            _rcExpTick = delegate {
                DiskCloner.Recovery.RecoveryExporter.ExportProgress p = _rcExpProg;
                // A missing snapshot or a non-positive total shows the preparing text and also
                // keeps the division below from running with a zero total.
                if (p == null || p.BytesTotal <= 0) {
                    pct.Text = "0 %";
                    amount.Text = "Préparation de la copie…";
                    return;
                }
                // The fraction is clamped to 0..1 and floored for display: 3,000 of 8,000 bytes
                // gives 0.375 and shows "37 %", so 100 % appears only when everything is copied.
                double frac = Math.Max(0d, Math.Min(1d, (double)p.BytesDone / p.BytesTotal));
                pct.Text = Math.Floor(frac * 100d).ToString("0") + " %";
                amount.Text = RcSize(p.BytesDone) + " sur " + RcSize(p.BytesTotal) + " copiés";
                cDone.Width = new GridLength(frac * 100, GridUnitType.Star);
                cRest.Width = new GridLength(100 - frac * 100, GridUnitType.Star);
                // The fill is collapsed while the fraction is exactly zero and made visible as
                // soon as any byte is counted.
                fill.Visibility = frac > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Shows one less than FileIndex as the files finished, never below zero.
                tFiles.Text = Math.Max(0, p.FileIndex - 1).ToString("N0", RcCulture) + " sur " + p.FileCount.ToString("N0", RcCulture);
                double bps = p.BytesPerSecond;
                tSpeed.Text = bps > 0 ? RcSize((long)bps) + "/s" : "…";
                // Remaining time is remaining bytes over speed: 2,000,000,000 bytes left at
                // 50,000,000 B/s passes 40 seconds to RcDuration; "terminé" once done reaches
                // total, "…" while speed is unknown.
                tEta.Text = bps > 0 && p.BytesDone < p.BytesTotal
                    ? RcDuration((p.BytesTotal - p.BytesDone) / bps)
                    : (p.BytesDone >= p.BytesTotal ? "terminé" : "…");
                // The inlines are rebuilt on every tick so the prefix stays plain and only the
                // current file name is bold.
                cur.Inlines.Clear();
                cur.Inlines.Add(new System.Windows.Documents.Run("En cours : "));
                cur.Inlines.Add(new System.Windows.Documents.Run(p.CurrentName) { FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            };
            // Fills the controls immediately; right after the sink reset, _rcExpProg is null, so
            // this shows "0 %" and the preparing text.
            _rcExpTick();
            return scrim;
        }

        /// <summary>
        /// Adds one bordered label/value tile to the grid and returns the value TextBlock, which
        /// starts as "…" and is updated by the overlay's tick.
        /// </summary>
        private static TextBlock RcExpTile(UniformGrid host, string label)
        {
            StackPanel st = new StackPanel();
            st.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = BrH(RcMut) });
            TextBlock value = new TextBlock { Text = "…", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) };
            st.Children.Add(value);
            Border tile = new Border {
                BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 10, 0), Child = st
            };
            host.Children.Add(tile);
            return value;
        }

        /// <summary>
        /// Resets the shared export state, registers an activity entry fed by a CloneProgressState,
        /// and returns the callback the exporter calls with each progress report. The callback
        /// updates the activity state directly on the calling thread, posts the snapshot to the UI,
        /// and answers false once Stop was pressed.
        /// </summary>
        private static Func<DiskCloner.Recovery.RecoveryExporter.ExportProgress, bool> RcExportProgressSink(long totalSelBytes, string destText)
        {
            _rcExpProg = null;
            _rcExpCancel = false;
            _rcExpMinimized = false;
            _rcExpDestText = destText;
            CloneProgressState st = new CloneProgressState { Phase = "copy", PlannedBytes = totalSelBytes };
            // A failure in ActBegin is swallowed so the export can still run; _rcAct then stays
            // null and RcExportFinished skips the activity update.
            try {
                _rcAct = ActBegin("Récupération", _rcDisk, st, totalSelBytes, false);
                // A custom label is set only when no disk is selected: the image file name if
                // there is one, otherwise a generic title; with a disk it stays null.
                _rcAct.Label = _rcDisk == null
                                   ? (_rcImgSource != null ? "Image " + Path.GetFileName(_rcImgSource) : "Récupération")
                                   : null;
            } catch {
                _rcAct = null;
            }
            return delegate(DiskCloner.Recovery.RecoveryExporter.ExportProgress p) {
                st.BytesCopied = p.BytesDone;
                // Bytes per second are converted to MiB per second: 52,428,800 B/s becomes 50.
                st.SpeedMBs = p.BytesPerSecond / 1048576.0;
                // Posts are asynchronous; once RcExportFinished has cleared _rcExpTick, late posts
                // still store the snapshot but no longer redraw the overlay.
                _window.Dispatcher.BeginInvoke(new Action(delegate {
                    _rcExpProg = p;
                    if (_rcExpTick != null) _rcExpTick();
                }));
                return !_rcExpCancel;
            };
        }

        /// <summary>
        /// Clears the tick first so queued progress posts stop redrawing, closes the activity
        /// entry, and shows a toast only when the recovery panel is not on screen; its "Voir"
        /// action clears the minimized flag and selects the recovery nav button.
        /// </summary>
        private static void RcExportFinished(bool cancelled, int done, int errors, string detail)
        {
            _rcExpTick = null;
            if (_rcAct != null) {
                // Outcome mapping: cancelled wins; no file copied with at least one error is
                // Failed; anything else is Done, so 5 copied with 3 errors is Done, though the
                // toast is then a warning.
                ActFinish(_rcAct, cancelled ? ActState.Cancelled : (done == 0 && errors > 0 ? ActState.Failed : ActState.Done), detail);
                _rcAct = null;
            }
            try {
                if (_recoveryPanel.Visibility != Visibility.Visible)
                    ShowToast(errors > 0 || cancelled ? "warning" : "success",
                        cancelled ? "Récupération arrêtée" : "Récupération terminée", detail, "Voir",
                        delegate { _rcExpMinimized = false; if (_navRecovery != null) _navRecovery.IsChecked = true; });
            } catch { }
        }

        /// <summary>
        /// The overlay is shown only while the recovery panel is visible and one of three cases
        /// holds: state 5 with an export running and not minimized, state 4 while scanning, or
        /// state 3 while the disk acquisition runs.
        /// </summary>
        private static bool RcOverlayShown()
        {
            if (_recoveryPanel == null || _recoveryPanel.Visibility != Visibility.Visible)
                return false;
            if (_rcState == 5 && _rcExporting && !_rcExpMinimized) return true;
            if (_rcState == 4 && _rcScanning) return true;
            return _rcState == 3 && _rcRunning;
        }

        /// <summary>
        /// Returns false when nothing is active; otherwise fills the pill text, checking export
        /// first, then scan, then acquisition. frac stays -1 when no measurable progress exists, so
        /// the caller can show an indeterminate pill.
        /// </summary>
        private static bool RcPillState(out string text, out double frac)
        {
            text = ""; frac = -1;
            if (_rcExporting) {
                DiskCloner.Recovery.RecoveryExporter.ExportProgress p = _rcExpProg;
                if (p == null || p.BytesTotal <= 0) { text = "Récupération des fichiers…"; return true; }
                frac = Math.Max(0d, Math.Min(1d, (double)p.BytesDone / p.BytesTotal));
                double bps = p.BytesPerSecond;
                text = "Récupération " + Math.Floor(frac * 100d).ToString("0") + " %" +
                       (bps > 0 && p.BytesDone < p.BytesTotal ? " · reste " + RcDuration((p.BytesTotal - p.BytesDone) / bps) : "");
                return true;
            }
            if (_rcScanning) {
                // The label follows what the scan is doing: reading a partition while exploring,
                // otherwise chosen by _rcCase 3, 4 or any other value.
                string who = _rcExploring ? "Lecture de la partition" : (_rcCase == 3 ? "Recherche des partitions" : (_rcCase == 4 ? "Recherche par contenu" : "Recherche des fichiers"));
                if (_rcPct >= 0) {
                    frac = Math.Min(1, _rcPct / 100d);
                    TimeSpan el = DateTime.UtcNow - _rcT0;
                    double e = el.TotalSeconds;
                    // A remaining time is shown only after 3 seconds and some progress, using the
                    // average rate so far: 10 GB read in 100 s of a 60 GB total gives 0.1 GB/s and
                    // 500 s left.
                    text = who + " " + Math.Floor(_rcPct).ToString("0") + " %" +
                           (e >= 3 && _rcDone > 0 && _rcTotal > _rcDone ? " · reste " + RcDuration((_rcTotal - _rcDone) / (_rcDone / e)) : "");
                } else text = who + "…";
                return true;
            }
            if (_rcRunning) {
                DiskCloner.Recovery.AcquisitionProgress pr = _rcLast;
                if (pr != null && pr.TotalBytes > 0) {
                    // Bytes that failed to read count as processed, so the fraction still reaches
                    // 100 % on a disk with unreadable areas.
                    frac = Math.Max(0d, Math.Min(1d, (double)(pr.ReadBytes + pr.ErrorBytes) / pr.TotalBytes));
                    text = "Sauvetage du disque " + Math.Floor(frac * 100d).ToString("0") + " %";
                } else text = "Sauvetage du disque…";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing when no work is active. Otherwise it clears the minimized flag; if the
        /// recovery nav button is not checked it gets checked, and if the panel is already visible
        /// the page is rebuilt directly so the overlay returns.
        /// </summary>
        private static void RcOpenFromPill()
        {
            string t; double f;
            if (!RcPillState(out t, out f)) return;
            _rcExpMinimized = false;
            if (_navRecovery != null && _navRecovery.IsChecked != true) _navRecovery.IsChecked = true;
            else if (_recoveryPanel != null && _recoveryPanel.Visibility == Visibility.Visible) BuildRecoveryPage();
        }

        /// <summary>
        /// NTFS and exFAT each have their own color; every other file system name, FAT included,
        /// gets the third.
        /// </summary>
        private static string RcFsColor(string fs)
        {
            if (fs == "NTFS") return "#1D5BD8";
            if (fs == "exFAT") return "#0E7490";
            return "#B45309";
        }

        #endregion

        #region Recovery page · read-only partition discovery and exploration

        /// <summary>
        /// An image path takes priority over the disk number. If a ".carte.txt" file sits next to
        /// the image, it is parsed as an acquisition map and the raw image is wrapped in a
        /// MappedImageSource; on any failure the raw source is disposed and the exception rethrown
        /// to the caller's catch.
        /// </summary>
        private static DiskCloner.Recovery.IReadOnlySource RcOpenSource(string img, int disk)
        {
            if (img != null) {
                DiskCloner.Recovery.IReadOnlySource raw = new DiskCloner.Recovery.ImageFileSource(img, 512);
                try {
                    string rct = System.IO.File.Exists(img + ".carte.txt") ? System.IO.File.ReadAllText(img + ".carte.txt") : null;
                    if (rct == null) return raw;
                    DiskCloner.Recovery.SourceIdentity id; string hn, uu;
                    DiskCloner.Recovery.AcquisitionMap map = DiskCloner.Recovery.AcquisitionMap.Parse(rct, out id, out hn, out uu);
                    return new DiskCloner.Recovery.MappedImageSource(raw, map);
                } catch { raw.Dispose(); throw; }
            }
            return new DiskCloner.Recovery.PhysicalDiskSource(disk);
        }

        /// <summary>
        /// Refuses to start while any scan, acquisition or export runs, closes the previous source,
        /// resets every result field, then scans on the thread pool. When no image is set, _rcDisk
        /// must be non-null because the display name is read from it.
        /// </summary>
        private static void RcStartPartitionScan()
        {
            if (_rcScanning || _rcRunning || _rcExporting) return;
            RcCloseSource();
            _rcResult = null; _rcCancelled = false; _rcNoPartition = false; _rcPhase = null; _rcVols.Clear(); _rcItems.Clear(); _rcParts.Clear(); _rcPartSel = 0;
            _rcScanError = null; _rcExportMsg = null; _rcExploring = false; _rcScanStatus = "Ouverture de la source…";
            _rcCurTable = "";
            string img = _rcImgSource; int disk = _rcDisk != null ? (int)_rcDisk.Number : -1;
            _rcScanName = img != null ? Path.GetFileName(img) : "Disque " + disk + " · " + _rcDisk.DisplayName;
            _rcPartDisk = _rcScanName;
            // _rcKinds has eight slots, of which the scan fills the first four: NTFS, exFAT, FAT
            // and backup counts.
            _rcPct = -1; _rcDone = 0; _rcTotal = 0; _rcUnread = 0; _rcKinds = new int[8]; _rcLastFound = null; _rcLastFoundKind = -1; _rcT0 = DateTime.UtcNow;
            _rcScanning = true; _isBusy = true; _rcState = 4; _rcScanCts = new System.Threading.CancellationTokenSource();
            // The token is captured locally, so the worker keeps checking this scan's token even
            // if _rcScanCts is later replaced.
            System.Threading.CancellationToken tok = _rcScanCts.Token;
            BuildRecoveryPage();
            System.Threading.Tasks.Task.Run(delegate {
                DiskCloner.Recovery.IReadOnlySource src = null;
                List<DiskCloner.Recovery.PartitionCandidate> parts = new List<DiskCloner.Recovery.PartitionCandidate>();
                string err = null;
                string abortTxt = null;
                try {
                    src = RcOpenSource(img, disk);
                    // The found volumes are summarized as "filesystem size" entries joined by " ·
                    // " and posted with the capacity as "text|size" in _rcCurTable; _rcTotal gets
                    // the capacity.
                    List<DiskCloner.Recovery.VolumeCandidate> tvols = DiskCloner.Recovery.RecoveryPartitions.FindVolumes(src);
                    string curTxt;
                    if (tvols.Count == 0) curTxt = "Aucune partition (espace non alloué)";
                    else {
                        List<string> lab = new List<string>();
                        foreach (DiskCloner.Recovery.VolumeCandidate vc in tvols) lab.Add(vc.FileSystem + " " + RcSize(vc.Length));
                        curTxt = string.Join(" · ", lab.ToArray());
                    }
                    long cap = src.Length;
                    _window.Dispatcher.BeginInvoke(new Action(delegate { _rcCurTable = curTxt + "|" + RcSize(cap); _rcTotal = cap; if (_rcScanTick != null) _rcScanTick(); }));
                    // Starting one second in the past makes the first callback post to the UI at
                    // once.
                    int lastPost = Environment.TickCount - 1000;
                    parts = DiskCloner.Recovery.PartitionDiscovery.Scan(src, delegate(DiskCloner.Recovery.PartitionScanProgress pr) {
                        // UI posts are throttled to one every 120 ms, except the final report or
                        // an abort, which always post; skipped reports still return the
                        // cancellation answer. The int subtraction stays correct across TickCount
                        // wraparound.
                        if (pr.Scanned < pr.Total && pr.Aborted == null && Environment.TickCount - lastPost < 120) return !tok.IsCancellationRequested;
                        lastPost = Environment.TickCount;
                        // A fresh array and local copies are made per post, so the dispatched
                        // delegate uses the values of this moment rather than the ones seen when
                        // it finally runs.
                        int[] snap = new int[8];
                        snap[0] = pr.Ntfs; snap[1] = pr.ExFat; snap[2] = pr.Fat; snap[3] = pr.Backups;
                        long sc = pr.Scanned, tt = pr.Total; string last = pr.Last; string phase = pr.Phase; long ur = pr.UnreadBytes;
                        if (pr.Aborted != null) abortTxt = pr.Aborted;
                        // Kind of the last found item: 0 for NTFS, 1 for exFAT, 2 for anything
                        // else, -1 when none.
                        int lk = last == null ? -1 : (last.StartsWith("NTFS") ? 0 : (last.StartsWith("exFAT") ? 1 : 2));
                        _window.Dispatcher.BeginInvoke(new Action(delegate {
                            // Percent is scanned over total: 250 of 1,000 gives 25; an unknown
                            // total leaves it at -1.
                            _rcDone = sc; _rcTotal = tt; _rcPct = tt > 0 ? sc * 100d / tt : -1;
                            _rcKinds = snap; _rcLastFound = last; _rcLastFoundKind = lk;
                            _rcPhase = phase; _rcUnread = ur;
                            if (_rcScanTick != null) _rcScanTick();
                        }));
                        return !tok.IsCancellationRequested;
                    });
                } catch (Exception x) { err = x.Message; }
                // Completion always posts, even after an error; the source is kept in _rcScanSrc
                // for RcExplorePartition and is null if opening failed. An abort also counts as
                // cancelled.
                _window.Dispatcher.BeginInvoke(new Action(delegate {
                    _rcScanning = false; _isBusy = false; _rcScanSrc = src; _rcScanError = err; _rcPhase = null;
                    _rcCancelled = tok.IsCancellationRequested || abortTxt != null;
                    _rcParts.AddRange(parts);
                    // Status precedence: user stop, abort with nothing found, unread bytes with
                    // nothing found, then a clean empty result; when partitions were found the
                    // status is left as it was.
                    if (tok.IsCancellationRequested) _rcScanStatus = "Recherche arrêtée à votre demande.";
                    else if (abortTxt != null && _rcParts.Count == 0) _rcScanStatus = "⚠ " + abortTxt + "\n\n" +
                                   "Aucune partition n’a été trouvée avant l’arrêt : ce résultat ne prouve rien. " +
                                   "Vérifiez le branchement du disque (et qu’il est « en ligne » dans la gestion des disques de Windows) puis recommencez.";
                    else if (_rcParts.Count == 0 && err == null && _rcUnread > 0) _rcScanStatus = "⚠ Résultat incomplet : " + RcSize(_rcUnread) + " du support n’ont pas pu être lus (disque débranché, secteurs illisibles ou disque hors ligne). " +
                                   "L’absence de partition retrouvée ne prouve rien.\n\n" +
                                   "• Vérifiez le branchement, mettez le disque « en ligne » dans la gestion des disques de Windows, ou créez d’abord une image de sauvetage (situation 1) puis analysez l’image.";
                    else if (_rcParts.Count == 0 && err == null) _rcScanStatus =
                                    "Analyse terminée : aucun secteur de démarrage reconnaissable (NTFS, exFAT, FAT) n’a été trouvé sur ce support.\n\n" +
                                    "• Si le support a été formaté ou très abîmé, utilisez « Rechercher par contenu » ci-dessous.\n" +
                                    "• Si le disque est chiffré (BitLocker) ou utilise un autre système de fichiers (Linux, Mac), ses partitions ne sont pas reconnues ici.";
                    // Preselects the first candidate that is both Confirmed and explorable,
                    // falling back to index 0, and moves to the results state.
                    if (_rcParts.Count > 0) {
                        _rcPartSel = 0;
                        for (int pi = 0; pi < _rcParts.Count; pi++) if (_rcParts[pi].Confidence == DiskCloner.Recovery.PartitionConfidence.Confirmed && _rcParts[pi].Explorable) { _rcPartSel = pi; break; }
                        _rcState = 6;
                    } else _rcState = 4;
                    // The page is rebuilt only if visible; otherwise the new state is shown when
                    // the panel is next built.
                    if (_recoveryPanel.Visibility == Visibility.Visible) BuildRecoveryPage();
                    if (_rcState == 6) PlayCompletionSound();
                }));
            });
        }

        /// <summary>
        /// Reuses the source left by the partition scan rather than reopening it, and picks a
        /// reader by file system name: "NTFS", "exFAT", and anything else is read as FAT.
        /// </summary>
        private static void RcExplorePartition(DiskCloner.Recovery.PartitionCandidate pc)
        {
            if (_rcScanning || _rcRunning || _rcExporting || _rcScanSrc == null) return;
            DiskCloner.Recovery.IReadOnlySource src = _rcScanSrc;
            _rcItems.Clear(); _rcVols.Clear(); _rcScanError = null; _rcExportMsg = null;
            _rcExploring = true; _rcPct = -1; _rcHideSmall = false; _rcSmallApplied = false;
            _rcScanStatus = "Ouverture du volume…";
            _rcScanName = _rcPartDisk + " · " + pc.FileSystem + " " + RcSize(pc.Length) + " (début à " + RcSize(pc.Offset) + ")";
            _rcScanning = true; _isBusy = true; _rcState = 4; _rcScanCts = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken tok = _rcScanCts.Token;
            BuildRecoveryPage();
            // Both helpers are safe to call from the worker because they only post to the UI
            // thread.
            Action<string> setStatus = delegate(string t) { _window.Dispatcher.BeginInvoke(new Action(delegate { _rcScanStatus = t; if (_rcScanTick != null) _rcScanTick(); })); };
            Action<double> setPct = delegate(double v) { _window.Dispatcher.BeginInvoke(new Action(delegate { _rcPct = v; if (_rcScanTick != null) _rcScanTick(); })); };
            System.Threading.Tasks.Task.Run(delegate {
                List<DiskCloner.Recovery.FsCandidate> found_ = new List<DiskCloner.Recovery.FsCandidate>();
                string err = null;
                string warn = "";
                try {
                    if (pc.FileSystem == "NTFS") {
                        string msg;
                        DiskCloner.Recovery.NtfsVolume vol = DiskCloner.Recovery.NtfsVolume.Open(src, pc.Offset, pc.Length, out msg);
                        if (vol == null) err = "Volume NTFS illisible : " + msg;
                        else {
                            if (vol.Warning.Length > 0) warn = vol.Warning;
                            long total = vol.RecordCount;
                            List<DiskCloner.Recovery.NtfsCandidate> csv = DiskCloner.Recovery.NtfsRecovery.Analyze(vol, true, delegate(long r) {
                                // r & 1023 is zero every 1,024 records: at r = 2,048 of 100,000
                                // the bar shows 2.048 %.
                                if ((r & 1023) == 0) {
                                    if (total > 0) setPct(r * 100d / total);
                                    setStatus("Lecture de la table des fichiers : " + r.ToString("N0", RcCulture) + " / " + total.ToString("N0", RcCulture) + " éléments");
                                }
                                return !tok.IsCancellationRequested;
                            });
                            foreach (DiskCloner.Recovery.NtfsCandidate c in csv) found_.Add(c);
                        }
                    } else if (pc.FileSystem == "exFAT") {
                        string msg;
                        DiskCloner.Recovery.ExFatVolume vx = DiskCloner.Recovery.ExFatVolume.Open(src, pc.Offset, out msg);
                        if (vx == null) err = "Volume exFAT illisible : " + msg;
                        else {
                            // Throttled to one UI update per 150 ms. The fraction is done over
                            // done + pending + 1, where the +1 avoids dividing by zero: 30 done
                            // and 69 pending give 30 %. bestX keeps the bar from moving back when
                            // newly found folders raise the pending count.
                            double bestX = 0; int uiX = Environment.TickCount - 1000;
                            Func<long, long, bool> onX = delegate(long done, long pend) {
                                if (Environment.TickCount - uiX >= 150) { uiX = Environment.TickCount; double f = 100d * done / (done + pend + 1); if (f > bestX) { bestX = f; setPct(bestX); } setStatus("Lecture des dossiers : " + done.ToString("N0", RcCulture) + " parcourus"); }
                                return !tok.IsCancellationRequested;
                            };
                            foreach (DiskCloner.Recovery.ExFatCandidate c in DiskCloner.Recovery.ExFatRecovery.Analyze(vx, true, onX)) found_.Add(c);
                            // The bar is set to 100 only when the walk was not stopped.
                            if (!tok.IsCancellationRequested) setPct(100);
                        }
                    } else {
                        string msg;
                        DiskCloner.Recovery.FatVolume fv = DiskCloner.Recovery.FatVolume.Open(src, pc.Offset, out msg);
                        if (fv == null) err = "Volume FAT illisible : " + msg;
                        else {
                            // Same throttling and monotonic percentage as the exFAT branch, kept
                            // in separate variables.
                            double bestF = 0; int uiF = Environment.TickCount - 1000;
                            Func<long, long, bool> onF = delegate(long done, long pend) {
                                if (Environment.TickCount - uiF >= 150) { uiF = Environment.TickCount; double f = 100d * done / (done + pend + 1); if (f > bestF) { bestF = f; setPct(bestF); } setStatus("Lecture des dossiers : " + done.ToString("N0", RcCulture) + " parcourus"); }
                                return !tok.IsCancellationRequested;
                            };
                            foreach (DiskCloner.Recovery.FatCandidate c in DiskCloner.Recovery.FatRecovery.Analyze(fv, true, onF)) found_.Add(c);
                            if (!tok.IsCancellationRequested) setPct(100);
                        }
                    }
                } catch (Exception x) { err = x.Message; }
                // Candidates whose data is unreadable are downgraded; any failure there is ignored
                // so the results are still shown.
                try {
                    if (found_.Count > 0) DiskCloner.Recovery.RecoveryChecks.DowngradeUnreadable(src, found_);
                } catch { }
                // Back on the UI thread: each candidate becomes a list item through RcMakeItem,
                // and the state is 5 when any item exists, otherwise 4 with an explanatory status.
                _window.Dispatcher.BeginInvoke(new Action(delegate {
                    _rcWarning = warn;
                    _rcScanning = false; _isBusy = false; _rcExploring = false;
                    _rcScanError = err; _rcVols.Add(pc.FileSystem);
                    _rcCancelled = tok.IsCancellationRequested;
                    if (tok.IsCancellationRequested) _rcScanStatus = "Lecture arrêtée à votre demande.";
                    else if (found_.Count == 0 && err == null) _rcScanStatus = "Ce volume est lisible mais ne contient aucun fichier.";
                    foreach (DiskCloner.Recovery.FsCandidate c in found_) _rcItems.Add(RcMakeItem(c));
                    _rcState = _rcItems.Count > 0 ? 5 : 4;
                    if (_recoveryPanel.Visibility == Visibility.Visible) BuildRecoveryPage();
                    if (_rcItems.Count > 0) PlayCompletionSound();
                }));
            });
        }

        #endregion
    }
}

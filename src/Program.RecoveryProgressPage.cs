/*
 * Runs a disk rescue session from the WPF window and draws its live progress page. RcStart checks
 * the destination folder through RecoveryDestinationGuard. It then runs AcquisitionEngine on a
 * background task that reads a PhysicalDiskSource. Each progress report and the final result are
 * posted back to the UI thread with Dispatcher.BeginInvoke. BuildRcProgress builds the page
 * controls and stores an update delegate in _rcOnProgress, which those posted reports call. The
 * session statics (_rcRunning, _rcLast, _rcResult, _rcError) carry state across page rebuilds, and
 * the remaining helpers build styled elements and format byte counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace DiskCloner
{
    public static partial class Program
    {
        // v2.0.33 : style d'interface (bleu profond, dégradés
        // subtils, cartes blanches, ombres douces, zones tracées). Squelette
        // identique (rail/barre/en-tête/boutons/états) : seules les couleurs changent.
        private const string RcInk = "#14213D";
        /// <summary>
        /// Hex colour strings passed to BrH: this one is used for secondary text such as labels,
        /// stat captions and step tags.
        /// </summary>
        private const string RcMut = "#5B6B85";
        /// <summary>
        /// Lighter text colour, used only by RcSection headings here.
        /// </summary>
        private const string RcSoft = "#8A97AD";
        /// <summary>
        /// Border colour for cards, notes, the progress bar and unselected situation tiles.
        /// </summary>
        private const string RcLine = "#DCE3EE";
        /// <summary>
        /// Thin separator colour drawn between the four step rows.
        /// </summary>
        private const string RcLine2 = "#EAEFF6";
        // v2.0.34 : session de sauvetage.
        private static Window _window;
        /// <summary>
        /// Only its Visibility is read here: the end-of-session callback rebuilds the page only
        /// while this panel is shown.
        /// </summary>
        private static Grid _recoveryPanel;
        /// <summary>
        /// Source disk of the session; its Number is cast to int for the guard and for
        /// PhysicalDiskSource, and it is set to null when the user switches to scanning the image.
        /// </summary>
        private static DiskInfo _rcDisk;
        private static string _rcImagePath;
        /// <summary>
        /// Created fresh by each RcStart; the pause button cancels it, which makes the engine stop
        /// and return.
        /// </summary>
        private static System.Threading.CancellationTokenSource _rcCts;
        /// <summary>
        /// Blocks a second RcStart while a run is active; it is cleared only in the completion
        /// callback on the UI thread.
        /// </summary>
        private static bool _rcRunning;
        /// <summary>
        /// Most recent progress snapshot, kept so a rebuilt page can redraw at once instead of
        /// showing dashes.
        /// </summary>
        private static DiskCloner.Recovery.AcquisitionProgress _rcLast;
        private static DiskCloner.Recovery.AcquisitionResult _rcResult;
        private static string _rcError;
        private static string _rcImgSource;
        /// <summary>
        /// Points at the update delegate of the most recently built progress page, so reports
        /// always reach the controls currently on screen.
        /// </summary>
        private static Action<DiskCloner.Recovery.AcquisitionProgress> _rcOnProgress;
        /// <summary>
        /// Number of cells in the disk map; it is also sent to the engine as MapCells and used for
        /// Summarize, so 384 cells in 64 columns make 6 rows.
        /// </summary>
        private const int RcCells = 384;


        // v2.0.34 : sauvetage + helpers d'affichage. UI pure : AUCUNE récupération dans
        // le GUI, tout passe par DiskCloner.Recovery.AcquisitionEngine en thread de fond.
        private static void RcStart()
        {
            // Preconditions: no run already active, plus a disk and an image path chosen;
            // otherwise the call does nothing.
            if (_rcRunning || _rcDisk == null || _rcImagePath == null) return;

            // Le dossier de destination passe par la barrière unique
            // avant toute écriture.
            DiskCloner.Recovery.GuardResult grArm;
            // The guard receives the disk number and the image's folder and returns null when it
            // refuses; the refusal reason goes to _rcError, _rcState becomes 2 and nothing is
            // written.
            var dest = DiskCloner.Recovery.RecoveryDestinationGuard.Verify(
                (int)_rcDisk.Number, null,
                Path.GetDirectoryName(_rcImagePath),
                new DiskCloner.Recovery.WindowsDiskResolver(), out grArm);
            if (dest == null) { _rcError = grArm.Reason; _rcState = 2; BuildRecoveryPage(); return; }

            // Disk number and file name are copied into locals so the background task does not
            // read statics that page buttons can reset mid-run, such as _rcImagePath.
            int diskNumber = (int)_rcDisk.Number;
            string name = Path.GetFileName(_rcImagePath);
            // Disque fragile : options par défaut ; sinon réglages pour une source stable.
            var opt = _rcFragile
                ? new DiskCloner.Recovery.AcquisitionOptions()
                : DiskCloner.Recovery.AcquisitionOptions.ForStableSource();
            // Asking the engine for RcCells cells makes p.Cells line up one-to-one with the map
            // grid built in BuildRcProgress.
            opt.MapCells = RcCells;
            _rcCts = new System.Threading.CancellationTokenSource();
            var token = _rcCts.Token;
            _rcRunning = true;
            _rcResult = null;
            _rcError = null;
            _rcLast = null;
            // State is set before BuildRecoveryPage so the rebuilt page shows the running title
            // and the pause button.
            _rcState = 3;
            _isBusy = true;
            BuildRecoveryPage();
            System.Threading.Tasks.Task.Run(delegate
            {
                DiskCloner.Recovery.AcquisitionResult r = null;
                string err = null;
                try
                {
                    // The using block disposes the disk source whether Run returns normally or
                    // throws.
                    using (var src = new DiskCloner.Recovery.PhysicalDiskSource(diskNumber))
                    {
                        // The progress callback runs on the worker thread, so it only posts work
                        // to the dispatcher; BeginInvoke does not wait, so the engine is never
                        // held up by drawing.
                        r = DiskCloner.Recovery.AcquisitionEngine.Run(src, dest, name, opt, token,
                            delegate(DiskCloner.Recovery.AcquisitionProgress p)
                            {
                                _window.Dispatcher.BeginInvoke(new Action(delegate
                                {
                                    _rcLast = p;
                                    // Null when no progress page has been built yet; the snapshot
                                    // is still kept in _rcLast for later.
                                    if (_rcOnProgress != null) _rcOnProgress(p);
                                }));
                            });
                    }
                }
                catch (Exception ex) { err = ex.Message; }

                // Posted after Run returns; an exception leaves r null and only its message is
                // kept in err. Posts from one thread at the same priority run in order, so this
                // runs after the progress posts already queued.
                _window.Dispatcher.BeginInvoke(new Action(delegate
                {
                    _rcRunning = false;
                    _isBusy = false;
                    _rcResult = r;
                    _rcError = err;
                    // Rebuilding only while the panel is visible avoids building a hidden page;
                    // the stored result is still shown the next time the page is built.
                    if (_recoveryPanel.Visibility == Visibility.Visible) BuildRecoveryPage();
                    // The sound plays only for a completed run, not for a pause, a stop or an
                    // exception.
                    if (r != null && r.Completed) PlayCompletionSound();
                }));
            });
        }

        /// <summary>
        /// Builds the progress view into body and the buttons into foot. Every control that changes
        /// during a run is captured by the update closure, so a later page rebuild makes fresh
        /// controls and re-registers that closure.
        /// </summary>
        private static void BuildRcProgress(StackPanel body, DockPanel foot)
        {
            // The title depends on the state: running, a completed result, or anything else
            // (paused, stopped, failed or not yet started) reads as interrupted.
            string title = _rcRunning ? "Sauvetage en cours"
                         : (_rcResult != null && _rcResult.Completed) ? "Sauvetage terminé"
                         : "Sauvetage interrompu";
            body.Children.Add(RcTitle(title + " · Disque " + (_rcDisk != null ? (_rcDisk.Number + " · " + _rcDisk.DisplayName) : ""),
                _rcImagePath ?? ""));

            if (_rcError != null) body.Children.Add(RcNote("Le sauvetage n’a pas pu se poursuivre : " + _rcError, false));
            // The engine's stop reason is shown only for an unfinished result that has a non-empty
            // reason.
            if (_rcResult != null && !_rcResult.Completed && _rcResult.StopReason.Length > 0)
                body.Children.Add(RcNote(_rcResult.StopReason, false));

            // Avancement
            var bigPct = new TextBlock { Text = "0 %", FontSize = 44, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1D5BD8"),
                                         Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Bottom };
            // Docked left so the large percentage keeps its width and bigDetail fills and wraps in
            // the remaining space.
            DockPanel.SetDock(bigPct, Dock.Left);
            var barRow = new DockPanel { Margin = new Thickness(0, 2, 0, 10) };
            barRow.Children.Add(bigPct);
            var bigDetail = new TextBlock { FontSize = 13.5, Foreground = BrH(RcMut), VerticalAlignment = VerticalAlignment.Bottom,
                                            Margin = new Thickness(0, 0, 0, 7), TextWrapping = TextWrapping.Wrap };
            barRow.Children.Add(bigDetail);
            body.Children.Add(barRow);

            // The bar uses two star columns whose weights follow the fraction done; barFill sits
            // in column 0 and barBg spans both columns as the track.
            var bar = new Grid { Height = 14, Margin = new Thickness(0, 0, 0, 16) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var barBg = new Border { Background = BrH("#EEF1F6"), BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1),
                                     CornerRadius = new CornerRadius(7) };
            Grid.SetColumnSpan(barBg, 2);
            bar.Children.Add(barBg);
            // No column is set, so the fill lands in column 0; it starts collapsed because the bar
            // starts at zero.
            var barFill = new Border { Background = BrH("#1D5BD8"), CornerRadius = new CornerRadius(7), Visibility = Visibility.Collapsed };
            bar.Children.Add(barFill);
            body.Children.Add(bar);

            // Five equal stat tiles; RcStat returns each value TextBlock so update can write into
            // it.
            var stats = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5, Margin = new Thickness(0, 0, 0, 14) };
            var tTime = RcStat(stats, "Temps écoulé");
            var tRate = RcStat(stats, "Débit (cette session)");
            var tRead = RcStat(stats, "Sauvé");
            var tErr = RcStat(stats, "Illisible");
            var tLeft = RcStat(stats, "Reste à lire");
            body.Children.Add(stats);

            // Étapes
            var steps = new StackPanel();
            body.Children.Add(RcCard(steps, new Thickness(0)));
            // One label per engine pass; update maps passes A, B, C and any pass starting with D
            // to these rows in order.
            string[] stepLabels = {
                "Copie rapide (zones difficiles sautées)",
                "Remplissage des zones sautées",
                "Isolement secteur par secteur",
                "Nouvelles tentatives (limitées)"
            };
            var passDots = new List<Border>();
            var passTags = new List<TextBlock>();
            for (int i = 0; i < 4; i++)
            {
                var row = new Grid { Margin = new Thickness(14, 9, 14, 9) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var dot = new Border { Width = 11, Height = 11, CornerRadius = new CornerRadius(6),
                                       Background = BrH("#CBD5E1"), VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(dot);
                var lbl = new TextBlock { Text = (i + 1) + " · " + stepLabels[i], FontWeight = FontWeights.SemiBold,
                                          Foreground = BrH(RcInk) };
                Grid.SetColumn(lbl, 1);
                row.Children.Add(lbl);
                var tag = new TextBlock { Text = "En attente", Foreground = BrH(RcMut), FontSize = 12 };
                Grid.SetColumn(tag, 2);
                row.Children.Add(tag);
                steps.Children.Add(row);
                // A separator goes after the first three rows only, so there is no line under the
                // last step.
                if (i < 3) steps.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                passDots.Add(dot); passTags.Add(tag);
            }

            // Carte du disque
            var mapStack = new StackPanel();
            var mapCard = RcCard(mapStack, new Thickness(0));
            mapCard.Margin = new Thickness(0, 14, 0, 0);
            body.Children.Add(mapCard);
            mapStack.Children.Add(RcSection("Carte du disque"));
            // With 64 columns, the 384 cells wrap into 6 rows, and cell i covers the i-th slice of
            // the map summary.
            var map = new System.Windows.Controls.Primitives.UniformGrid { Columns = 64, Margin = new Thickness(14, 0, 14, 10) };
            var cells = new Border[RcCells];
            for (int i = 0; i < RcCells; i++)
            {
                cells[i] = new Border { Height = 9, Margin = new Thickness(1), CornerRadius = new CornerRadius(1.5),
                                        Background = BrH("#E3E9F2") };
                map.Children.Add(cells[i]);
            }
            mapStack.Children.Add(map);
            var legend = new WrapPanel { Margin = new Thickness(14, 0, 14, 12) };
            legend.Children.Add(RcLegend("#4C83E6", "Sauvé"));
            legend.Children.Add(RcLegend("#E9A23B", "Différé"));
            legend.Children.Add(RcLegend("#C8283F", "Illisible — zone non lue"));
            legend.Children.Add(RcLegend("#E3E9F2", "Pas encore lu"));
            legend.Children.Add(new TextBlock { Text = "Le temps restant est une estimation : il peut augmenter si le disque "
                                             + "ralentit sur des zones difficiles.",
                Foreground = BrH(RcMut), FontSize = 12, Margin = new Thickness(16, 0, 0, 0) });
            mapStack.Children.Add(legend);

            // These brushes are made once and shared by every cell on each update, instead of
            // calling BrH 384 times per report.
            Brush bRead = BrH("#4C83E6"), bDef = BrH("#E9A23B"), bErr = BrH("#C8283F"), bNone = BrH("#E3E9F2");
            Action<DiskCloner.Recovery.AcquisitionProgress> update = delegate(DiskCloner.Recovery.AcquisitionProgress p)
            {
                // A null snapshot is ignored, so calling update with a missing _rcLast-derived
                // value is harmless.
                if (p == null) return;
                tTime.Text = p.Elapsed.ToString("hh\\:mm\\:ss");
                tRate.Text = RcSize((long)p.BytesPerSecond) + "/s";
                tRead.Text = RcSize(p.ReadBytes);
                tErr.Text = RcSize(p.ErrorBytes);
                // Remaining bytes can come out negative; RcSize clamps that to 0.
                tLeft.Text = RcSize(p.TotalBytes - p.ReadBytes - p.ErrorBytes);
                if (p.TotalBytes > 0)
                {
                    // Pass FIN forces 100 %; otherwise the fraction is (read + error) / total,
                    // clamped to 0..1. For example, 200 Go read plus 50 Go unreadable out of 500
                    // Go gives 0.5, shown as "50 %".
                    double frac = p.Pass == "FIN" ? 1.0 : Math.Max(0.0, Math.Min(1.0, (double)(p.ReadBytes + p.ErrorBytes) / p.TotalBytes));
                    bigPct.Text = Math.Floor(frac * 100).ToString("0") + " %";
                    // The tiny 0.0001 added to both weights keeps each star column positive; at
                    // frac = 1 the second column gets 0.0001 star and takes almost no width.
                    bar.ColumnDefinitions[0].Width = new GridLength(frac * 100 + 0.0001, GridUnitType.Star);
                    bar.ColumnDefinitions[1].Width = new GridLength((1 - frac) * 100 + 0.0001, GridUnitType.Star);
                    // The fill is hidden at zero so its rounded corners do not show as a sliver at
                    // the start of the track.
                    barFill.Visibility = frac > 0 ? Visibility.Visible : Visibility.Collapsed;
                    // The estimate is remaining bytes divided by bytes per second. For example,
                    // 100 Go left at 50 Mo/s is 2048 seconds. It is shown only while running, at a
                    // non-zero rate, with bytes still left.
                    long restant = Math.Max(0, p.TotalBytes - p.ReadBytes - p.ErrorBytes);
                    bigDetail.Text = RcSize(p.ReadBytes + p.ErrorBytes) + " sur " + RcSize(p.TotalBytes) + " traités"
                        + (p.BytesPerSecond > 0 ? " · " + RcSize((long)p.BytesPerSecond) + "/s" : "")
                        + ((_rcRunning && p.BytesPerSecond > 0 && restant > 0) ? " · reste environ " + RcDuration(restant / p.BytesPerSecond) + " (estimation prudente)" : "");
                }

                // Index of the current pass: A gives 0, B 1, C 2, any name starting with D gives
                // 3, and any other name (such as FIN) gives 4, which marks all four steps as done.
                int cur = p.Pass == "A" ? 0 : p.Pass == "B" ? 1 : p.Pass == "C" ? 2 : (p.Pass.StartsWith("D") ? 3 : 4);
                for (int i = 0; i < 4; i++)
                {
                    // A step is done when it comes before the current one, or when the pass is
                    // FIN. The current step is highlighted only while running, so a paused session
                    // shows it as waiting.
                    bool done = i < cur || p.Pass == "FIN";
                    bool isCur = (i == cur) && _rcRunning;
                    passDots[i].Background = BrH(done ? "#1E8E3E" : (isCur ? AccentHex : "#CBD5E1"));
                    passTags[i].Text = done ? "Terminé" : (isCur ? "En cours" : "En attente");
                }
                if (p.Cells != null)
                {
                    // Bounded by both lengths, so a shorter or longer Cells array never overruns
                    // either side.
                    for (int i = 0; i < RcCells && i < p.Cells.Length; i++)
                    {
                        // Each cell value is cast to RangeState; any state other than Deferred,
                        // Error or Read is painted as not yet read.
                        var s = (DiskCloner.Recovery.RangeState)p.Cells[i];
                        cells[i].Background = s == DiskCloner.Recovery.RangeState.Deferred ? bDef
                            : s == DiskCloner.Recovery.RangeState.Error ? bErr
                            : s == DiskCloner.Recovery.RangeState.Read ? bRead : bNone;
                    }
                }
            };
            _rcOnProgress = update;
            // Replays the last snapshot so a page rebuilt mid-run shows current figures at once.
            if (_rcLast != null) update(_rcLast);
            // Reprise d'un sauvetage terminé (rechargé depuis l'image) : on affiche tout de suite.
            if (_rcResult != null && _rcResult.Map != null)
            {
                // Builds a snapshot from the stored result; it runs after the replay above and
                // overrides it. Its total is the map size and its cells come from
                // Map.Summarize(RcCells), while time and rate are borrowed from _rcLast when there
                // is one.
                update(new DiskCloner.Recovery.AcquisitionProgress
                {
                    Pass = _rcResult.Completed ? "FIN" : (_rcLast != null ? _rcLast.Pass : "A"),
                    ReadBytes = _rcResult.ReadBytes, ErrorBytes = _rcResult.ErrorBytes, TotalBytes = _rcResult.Map.Size,
                    Elapsed = _rcLast != null ? _rcLast.Elapsed : TimeSpan.Zero,
                    BytesPerSecond = _rcLast != null ? _rcLast.BytesPerSecond : 0,
                    Cells = _rcResult.Map.Summarize(RcCells)
                });
                if (_rcResult.Completed)
                {
                    // Inserted at index 1, just under the title. It uses the info style when
                    // nothing was unreadable and the error style otherwise, with the unreadable
                    // size in the text.
                    body.Children.Insert(1, RcNote(_rcResult.ErrorBytes == 0
                        ? "Tout le disque a été sauvé dans l’image. Le disque d’origine peut être débranché."
                        : "Image créée. " + RcSize(_rcResult.ErrorBytes) + " sont restés illisibles : ces zones sont notées dans la carte et ne "
                          + "seront jamais présentées comme des données.", _rcResult.ErrorBytes == 0));
                }
            }

            // Pied : pause / suite
            if (_rcRunning)
            {
                // Pause cancels the token and disables itself. The page changes only when the
                // engine returns and the completion callback rebuilds it.
                var pause = RcButton("Mettre en pause", false);
                pause.Click += delegate { if (_rcCts != null) _rcCts.Cancel(); pause.IsEnabled = false; pause.Content = "Enregistrement de la carte…"; };
                DockPanel.SetDock(pause, Dock.Right);
                foot.Children.Add(pause);
            }
            else
            {
                // Resume is offered for any result that did not complete, including no result
                // after an exception, and it calls RcStart again with the same disk and image
                // path.
                if (_rcResult == null || !_rcResult.Completed)
                {
                    var go = RcButton("Reprendre", true);
                    go.IsEnabled = (_rcDisk != null && _rcImagePath != null);
                    go.Click += delegate { RcStart(); };
                    DockPanel.SetDock(go, Dock.Right);
                    foot.Children.Add(go);
                }
                if (_rcResult != null && _rcResult.Completed && _rcImagePath != null)
                {
                    var scanBtn = RcButton("Rechercher les fichiers supprimés dans l’image", true);
                    scanBtn.Margin = new Thickness(10, 0, 0, 0);
                    // Switches to scanning the finished image: it becomes the scan source, the
                    // disk is dropped, _rcCase is set to 2 and RcStartScan takes over.
                    scanBtn.Click += delegate { _rcImgSource = _rcImagePath; _rcDisk = null; _rcCase = 2; RcStartScan(); };
                    DockPanel.SetDock(scanBtn, Dock.Right);
                    foot.Children.Add(scanBtn);
                }
                var again = RcButton("Nouveau sauvetage", false);
                again.Margin = new Thickness(0, 0, 10, 0);
                // Goes back to _rcState 1 and clears the session result, snapshot, error and image
                // path, but keeps _rcDisk.
                again.Click += delegate { _rcState = 1; _rcResult = null; _rcLast = null; _rcError = null; _rcImagePath = null; BuildRecoveryPage(); };
                DockPanel.SetDock(again, Dock.Right);
                foot.Children.Add(again);
                if (_rcImagePath != null)
                {
                    var folder = RcButton("Ouvrir le dossier", false);
                    folder.Margin = new Thickness(0, 0, 10, 0);
                    // Opens Explorer with the image selected, quoting the path for spaces; any
                    // failure to start the process is ignored.
                    folder.Click += delegate { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _rcImagePath + "\""); } catch (Exception) { } };
                    DockPanel.SetDock(folder, Dock.Right);
                    foot.Children.Add(folder);
                }
            }
        }

        /// <summary>
        /// Heading block: sub is skipped when empty, so callers pass an empty string rather than
        /// null.
        /// </summary>
        private static FrameworkElement RcTitle(string title, string sub)
        {
            var s = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            s.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            if (sub.Length > 0) s.Children.Add(new TextBlock { Text = sub, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
            return s;
        }
        /// <summary>
        /// White rounded card with the standard border; the padding is chosen by the caller.
        /// </summary>
        private static Border RcCard(UIElement child, Thickness pad)
        {
            return new Border { Background = Brushes.White, BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(10), Padding = pad, Child = child };
        }
        /// <summary>
        /// Section heading, upper-cased with the invariant culture.
        /// </summary>
        private static TextBlock RcSection(string t)
        {
            return new TextBlock { Text = t.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = BrH(RcSoft),
                                   Margin = new Thickness(14, 12, 14, 6) };
        }
        /// <summary>
        /// Small rounded label with caller-chosen text and background colours.
        /// </summary>
        private static Border RcPill(string t, string fg, string bg)
        {
            return new Border { Background = BrH(bg), CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2, 9, 2),
                                Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
                                Child = new TextBlock { Text = t, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = BrH(fg) } };
        }
        /// <summary>
        /// Lock badge marking the source as read-only, docked left for use in a DockPanel.
        /// </summary>
        private static FrameworkElement RcReadOnlyBadge()
        {
            var b = new Border { Background = BrH(AccentLightHex), BorderBrush = BrH("#C9DAF8"), BorderThickness = new Thickness(1),
                                 CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 5, 10, 5),
                                 VerticalAlignment = VerticalAlignment.Center };
            b.Child = new TextBlock { Text = "🔒  Source en lecture seule", FontWeight = FontWeights.SemiBold,
                                      Foreground = BrH(AccentHex), FontSize = 12.5 };
            DockPanel.SetDock(b, Dock.Left);
            return b;
        }
        /// <summary>
        /// Numbered situation tile: selected adds accent background and border, and enabled = false
        /// only lowers opacity to 0.55.
        /// </summary>
        private static FrameworkElement RcSituation(string n, string color, string title, string desc, bool enabled, bool selected)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(8), Background = BrH(color),
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    Child = new TextBlock { Text = n, Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            g.Children.Add(icon);
            var tx = new StackPanel();
            Grid.SetColumn(tx, 1);
            tx.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            tx.Children.Add(new TextBlock { Text = desc, FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
            g.Children.Add(tx);
            return new Border
            {
                Child = g, Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8),
                CornerRadius = new CornerRadius(9),
                Background = selected ? BrH(AccentLightHex) : Brushes.White,
                BorderBrush = BrH(selected ? AccentHex : RcLine), BorderThickness = new Thickness(1),
                Opacity = enabled ? 1.0 : 0.55
            };
        }
        /// <summary>
        /// Note box: info = true gives the blue info style with an info sign, false gives the red
        /// style with a stop sign.
        /// </summary>
        private static FrameworkElement RcNote(string text, bool info)
        {
            return new Border
            {
                Background = BrH(info ? AccentLightHex : "#FDECEF"),
                BorderBrush = BrH(info ? "#C9DAF8" : "#F5C2CC"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(13, 10, 13, 10),
                Margin = new Thickness(0, 4, 0, 10),
                Child = new TextBlock
                {
                    Text = (info ? "ℹ  " : "⛔  ") + text, TextWrapping = TextWrapping.Wrap,
                    Foreground = BrH(info ? "#163C7A" : "#8E1B2E"), FontSize = 12.5
                }
            };
        }
        /// <summary>
        /// Key/value row with a fixed 110-pixel key column and a wrapping bold value.
        /// </summary>
        private static FrameworkElement RcKv(string k, string v)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(new TextBlock { Text = k, Foreground = BrH(RcMut) });
            var vt = new TextBlock { Text = v, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(vt, 1);
            g.Children.Add(vt);
            return g;
        }
        /// <summary>
        /// Applies PrimaryButton or GhostButton from the window resources; FindResource throws when
        /// the key is missing, and then the default button style stays.
        /// </summary>
        private static Button RcButton(string text, bool primary)
        {
            var b = new Button { Content = text, Padding = new Thickness(18, 9, 18, 9), MinWidth = 120 };
            try { b.Style = (Style)_window.FindResource(primary ? "PrimaryButton" : "GhostButton"); } catch (ResourceReferenceKeyNotFoundException) { }
            return b;
        }
        /// <summary>
        /// Adds a captioned stat card to host and returns its value TextBlock, which starts as a
        /// dash until update writes to it.
        /// </summary>
        private static TextBlock RcStat(System.Windows.Controls.Primitives.UniformGrid host, string label)
        {
            var s = new StackPanel();
            s.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = BrH(RcMut) });
            var v = new TextBlock { Text = "—", FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) };
            s.Children.Add(v);
            var c = RcCard(s, new Thickness(13, 10, 13, 10));
            c.Margin = new Thickness(0, 0, 10, 0);
            host.Children.Add(c);
            return v;
        }
        /// <summary>
        /// Colour square plus caption for the map legend.
        /// </summary>
        private static FrameworkElement RcLegend(string color, string text)
        {
            var s = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0) };
            s.Children.Add(new Border { Width = 11, Height = 11, CornerRadius = new CornerRadius(2), Background = BrH(color),
                                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            s.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = BrH(RcMut) });
            return s;
        }
        /// <summary>
        /// Divides by 1024 up to To and formats with fr-CA, so the decimal separator is a comma.
        /// For example, 1536 gives "1,5 Ko" and 500 gives "500 o"; negative input is shown as "0
        /// o".
        /// </summary>
        private static string RcSize(long b)
        {
            if (b < 0) b = 0;
            string[] u = { "o", "Ko", "Mo", "Go", "To" };
            double v = b; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.0", System.Globalization.CultureInfo.GetCultureInfo("fr-CA")) + " " + u[i];
        }
    }
}

/*
 * Drives the user-facing side of a rescue clone (a copy of a damaged disk onto another disk).
 * RsFinished runs when the copy engine stops: it clears the busy and rescue flags, fills the
 * report from the engine's range map (or marks the run as never started), writes an HTML report,
 * then rebuilds the page or shows a toast. BuildRsRunning draws the live progress screen and
 * stores an update closure in _rsOnProgress, and BuildRsDone renders the stored report with its
 * follow-up actions. Static fields such as _rsState, _rsRep, _rsLast, _rsNote and _rsCts carry
 * state between these screens. The file also holds clone resilience text helpers and a
 * sound-picker row for the settings page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DiskCloner.Recovery;
using DiskCloner.Rescue;

namespace DiskCloner
{
public static partial class Program
{
    // ─────────────────────────────────────────────────────────────────
    // Clone de sauvetage : fin de copie, écran de progression, résultat
    // ─────────────────────────────────────────────────────────────────

    static void RsFinished(RescueReportData rep, AcquisitionResult res, string fatal, DiskInfo src, bool engineRan) {
        // The flags are reset before any report work so that an exception in the try block below
        // still leaves the application unblocked and sleep re-enabled.
        _rsRunning = false;
        _rsStep = 4;
        _rsState = 3;
        NativeMethods.PreventSleep(false);
        _busyDisks.Clear();
        _isBusy = false;
        // The shared token is cleared only if it is still the rescue's own, so a token that
        // belongs to another operation is left alone.
        if (ReferenceEquals(_cts, _rsCts)) _cts = null;
        try {
            rep.Ended = DateTime.Now;
            if (res != null && res.Map != null) {
                rep.TotalBytes = res.Map.Size;
                rep.ReadBytes = res.Map.Bytes(RangeState.Read);
                rep.ErrorBytes = res.Map.Bytes(RangeState.Error);
                // Deferred ranges are counted as not tried because no pass has finished them yet.
                // For example, 10 GB not tried plus 2 GB deferred reports 12 GB.
                rep.NotTriedBytes = res.Map.Bytes(RangeState.NotTried) + res.Map.Bytes(RangeState.Deferred);
                rep.Completed = res.Completed;
                rep.Cancelled = res.Cancelled;
                rep.StopReason = res.StopReason ?? "";
            } else {
                // With no map, the whole source size is the total and nothing counts as read. The
                // fatal text, or a default message, becomes the stop reason.
                rep.TotalBytes = (long)src.Size;
                rep.NeverStarted = true;
                rep.StopReason = fatal ?? "La copie n'a pas pu démarrer.";
                rep.PassNote = "aucune";
            }
            // When a map exists, the fatal text is appended to the engine's stop reason after a
            // space, or stands alone if that reason is empty. The no-map branch has already used
            // the fatal text.
            if (fatal != null && res != null)
                rep.StopReason = (rep.StopReason.Length > 0 ? rep.StopReason + " " : "") + fatal;
            // The report is stored before the file write, so the done screen still has it if
            // writing the HTML fails.
            _rsRep = rep;
            if (fatal != null) _rsError = fatal;
            try {
                Directory.CreateDirectory(DgReportDir());
                // The name combines the disk number and the start time to the minute. Two runs on
                // the same disk that start in the same minute share a name, and the later write
                // replaces the earlier file.
                _rsReportPath = System.IO.Path.Combine(DgReportDir(),
                    "Sauvetage-Disque" + src.Number + "-" + rep.Started.ToString("yyyy-MM-dd-HHmm") + ".html");
                // UTF8Encoding(true) writes a byte order mark.
                File.WriteAllText(_rsReportPath, rep.ToHtml(DgLogoUri()), new UTF8Encoding(true));
            } catch (Exception ioEx) when (ioEx is IOException || ioEx is UnauthorizedAccessException
                                          || ioEx is ArgumentException || ioEx is NotSupportedException) {
                // An empty path is what BuildRsDone checks to hide the "Ouvrir le rapport" button.
                _rsReportPath = "";
            }
        } catch (Exception ex) {
            // Any other failure is shown as _rsError. If it happened before the report was stored,
            // the partial report is kept anyway and NeverStarted records whether an engine result
            // existed.
            _rsError = "Le résultat n'a pas pu être entièrement préparé : " + ex.Message;
            if (_rsRep == null) {
                _rsRep = rep;
                rep.NeverStarted = res == null;
            }
        }
        RefreshDisksAsync(null);
        // If the rescue page (mode 1) is already visible, it is rebuilt to show the result and no
        // toast appears. Otherwise the toast's "Voir" action switches to that page.
        if (_diagPanel.Visibility == Visibility.Visible && _dgMode == 1) {
            BuildDiagPage();
            return;
        }
        ShowToast(rep.Perfect ? "success" : "warning", "Clone de sauvetage terminé", rep.Title, "Voir", () => {
            _dgMode = 1;
            _navDiag.IsChecked = true;
            BuildDiagPage();
        });
    }

    /// <summary>
    /// Reads _rsSrc and _rsDst, so both must be set. The screen is built once; later updates arrive
    /// only through the closure stored in _rsOnProgress.
    /// </summary>
    static void BuildRsRunning(StackPanel body, DockPanel foot) {
        body.Children.Add(RcTitle("Clone de sauvetage en cours",
            $"Disque {_rsSrc.Number} → Disque {_rsDst.Number} · la source n’est jamais modifiée"));
        var steps = new StepsRow(RsStepNames);
        body.Children.Add(steps.Root);

        var head = new DockPanel { Margin = new Thickness(0, 2, 0, 10) };
        var bigPct = new TextBlock {
            Text = "0 %", FontSize = 44, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1D5BD8"),
            Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Bottom
        };
        DockPanel.SetDock(bigPct, Dock.Left);
        head.Children.Add(bigPct);
        var bigDetail = new TextBlock {
            FontSize = 13.5, Foreground = BrH(RcMut), VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 7), TextWrapping = TextWrapping.Wrap
        };
        head.Children.Add(bigDetail);
        body.Children.Add(head);

        // Barre de progression : deux colonnes en étoile
        var bar = new Grid { Height = 14, Margin = new Thickness(0, 0, 0, 16) };
        // The bar's fill follows the ratio of these two star weights. The 0.0001 keeps both
        // weights positive at 0 % and at 100 %.
        var cDone = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
        var cRest = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
        bar.ColumnDefinitions.Add(cDone);
        bar.ColumnDefinitions.Add(cRest);
        var track = new Border {
            Background = BrH("#EEF1F6"), BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7)
        };
        Grid.SetColumnSpan(track, 2);
        bar.Children.Add(track);
        // This fill sits in column 0 by default, so its width follows cDone, while the track spans
        // both columns.
        bar.Children.Add(new Border { Background = BrH("#1D5BD8"), CornerRadius = new CornerRadius(7) });
        body.Children.Add(bar);

        // Each RcStat call returns the value TextBlock that the progress closure rewrites.
        var stats = new UniformGrid { Columns = 5, Margin = new Thickness(0, 0, 0, 14) };
        TextBlock tTime = RcStat(stats, "Temps actif");
        TextBlock tRead = RcStat(stats, "Copié");
        TextBlock tErr = RcStat(stats, "Illisible");
        TextBlock tLeft = RcStat(stats, "Reste à tenter");
        TextBlock tTemp = RcStat(stats, "Température");
        body.Children.Add(stats);

        // Carte du disque
        var mapPanel = new StackPanel();
        Border mapCard = RcCard(mapPanel, new Thickness(0));
        body.Children.Add(mapCard);
        mapPanel.Children.Add(RcSection("Carte du disque"));
        var mapGrid = new UniformGrid { Columns = 64, Margin = new Thickness(14, 0, 14, 10) };
        // The cell Borders are kept in an array so each update can recolour them by index. The
        // 64-column grid wraps them into rows.
        var cells = new Border[RcCells];
        for (int i = 0; i < RcCells; i++) {
            cells[i] = new Border {
                Height = 9, Margin = new Thickness(1), CornerRadius = new CornerRadius(1.5), Background = BrH("#E3E9F2")
            };
            mapGrid.Children.Add(cells[i]);
        }
        mapPanel.Children.Add(mapGrid);
        var legend = new WrapPanel { Margin = new Thickness(14, 0, 14, 12) };
        legend.Children.Add(RcLegend("#4C83E6", "Copié"));
        legend.Children.Add(RcLegend("#E9A23B", "Différé"));
        legend.Children.Add(RcLegend("#C8283F", "Illisible : zone non lue"));
        legend.Children.Add(RcLegend("#E3E9F2", "Pas encore tenté"));
        mapPanel.Children.Add(legend);

        var banner = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        var bannerBox = new Border {
            Background = BrH("#FEF3E2"), BorderBrush = BrH("#F6D9AE"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9), Padding = new Thickness(13, 10, 13, 10), Margin = new Thickness(0, 12, 0, 0),
            Child = banner, Visibility = Visibility.Collapsed
        };
        body.Children.Add(bannerBox);
        body.Children.Add(RcNote("La carte des zones est enregistrée en continu : si le courant ou le câble lâche, la copie reprend à l’octet près. Le temps restant est une estimation prudente ; il augmente si le disque ralentit sur des zones difficiles.", true));

        Brush bRead = BrH("#4C83E6");
        Brush bDef = BrH("#E9A23B");
        Brush bErr = BrH("#C8283F");
        Brush bNone = BrH("#E3E9F2");

        // The closure captures this build's controls. Storing it in _rsOnProgress replaces the
        // previous closure, so controls from an earlier build stop receiving updates.
        Action<AcquisitionProgress> onProgress = p => {
            steps.Set(_rsStep);
            // A null progress means no report has arrived yet. The banner is always shown in this
            // case, with the note or a preparation message.
            if (p == null) {
                bannerBox.Visibility = _rsNote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                banner.Text = "ℹ  " + (_rsNote.Length > 0 ? _rsNote : "Préparation du disque de destination…");
                bannerBox.Visibility = Visibility.Visible;
                return;
            }
            // Unreadable bytes count as processed, and the ratio is clamped to 0..1. For example,
            // 40 GB read plus 10 GB unreadable on 200 GB gives 0.25, shown as "25 %". The value is
            // floored, so 99.6 % displays 99 %.
            double done = p.TotalBytes > 0
                ? Math.Max(0d, Math.Min(1d, (double)(p.ReadBytes + p.ErrorBytes) / p.TotalBytes))
                : 0d;
            bigPct.Text = Math.Floor(done * 100d).ToString("0") + " %";
            // With done = 0.25, the weights become 25.0001 and 75.0001.
            cDone.Width = new GridLength(done * 100d + 0.0001, GridUnitType.Star);
            cRest.Width = new GridLength((1d - done) * 100d + 0.0001, GridUnitType.Star);
            long left = Math.Max(0L, p.TotalBytes - p.ReadBytes - p.ErrorBytes);
            // The remaining-time estimate appears only on passes A and B with a positive speed and
            // bytes left. For example, 150 GB left at 100 MB/s gives about 1500 s. Other passes
            // show "durée variable" instead, and passes A or B without a speed show nothing.
            bool firstPasses = p.Pass == "A" || p.Pass == "B";
            bigDetail.Text = RcSize(p.ReadBytes + p.ErrorBytes) + " sur " + RcSize(p.TotalBytes) + " traités"
                + (p.BytesPerSecond > 0d ? " · " + RcSize((long)p.BytesPerSecond) + "/s" : "")
                + (firstPasses && p.BytesPerSecond > 0d && left > 0
                    ? " · reste environ " + RcDuration(left / p.BytesPerSecond) + " (estimation prudente)"
                    : !firstPasses ? " · zones difficiles : durée variable" : "");
            // Hours come from TotalHours, so 26 hours shows as "26" rather than wrapping at 24.
            // The colons are escaped for the TimeSpan custom format.
            tTime.Text = ((int)p.Elapsed.TotalHours).ToString("00") + p.Elapsed.ToString("\\:mm\\:ss");
            tRead.Text = RcSize(p.ReadBytes);
            tErr.Text = RcSize(p.ErrorBytes);
            tLeft.Text = RcSize(left);
            tTemp.Text = _rsTempText;
            // A pause reason takes priority over the informational note. If neither is present,
            // the banner is hidden.
            if (p.PauseReason.Length > 0) {
                banner.Text = "⏸  " + p.PauseReason;
                bannerBox.Visibility = Visibility.Visible;
            } else if (_rsNote.Length > 0) {
                banner.Text = "ℹ  " + _rsNote;
                bannerBox.Visibility = Visibility.Visible;
            } else {
                bannerBox.Visibility = Visibility.Collapsed;
            }
            if (p.Cells != null) {
                // The loop stops at the shorter of the two lengths, so cells beyond p.Cells keep
                // their previous colour. Unrecognised states are drawn in the not-tried colour.
                for (int i = 0; i < RcCells && i < p.Cells.Length; i++) {
                    Brush brush;
                    switch ((RangeState)p.Cells[i]) {
                        case RangeState.Deferred: brush = bDef; break;
                        case RangeState.Error: brush = bErr; break;
                        case RangeState.Read: brush = bRead; break;
                        default: brush = bNone; break;
                    }
                    cells[i].Background = brush;
                }
            }
        };
        _rsOnProgress = onProgress;
        // Replaying the last known progress means a rebuilt page, such as after a pause toggle,
        // shows the current state instead of 0 %.
        onProgress(_rsLast);

        Button stop = RcButton("Arrêter", false);
        // Stop only requests cancellation. The button is disabled and relabelled while the map is
        // saved, and the final screen arrives later through RsFinished.
        stop.Click += (s, e) => {
            if (_rsCts != null) _rsCts.Cancel();
            stop.IsEnabled = false;
            stop.Content = "Enregistrement de la carte…";
        };
        DgFootButton(foot, stop, true);

        Button pause = RcButton(_rsUserPause ? "Reprendre la copie" : "Pause", false);
        // Toggling rebuilds the whole page, so the button label and the replayed progress reflect
        // the new _rsUserPause value.
        pause.Click += (s, e) => {
            _rsUserPause = !_rsUserPause;
            BuildDiagPage();
        };
        DgFootButton(foot, pause, true);

        Button minimize = RcButton("Réduire", false);
        // "Réduire" only switches navigation to the home page. Nothing here stops or pauses the
        // copy.
        minimize.Click += (s, e) => {
            if (_navHome != null) _navHome.IsChecked = true;
        };
        DgFootButton(foot, minimize, true);
    }

    /// <summary>
    /// Shows the stored report. With no report, it falls back to the choice screen and sets
    /// _rsState to 1.
    /// </summary>
    static void BuildRsDone(StackPanel body, DockPanel foot) {
        RescueReportData report = _rsRep;
        if (report == null) {
            _rsState = 1;
            BuildRsChoose(body, foot);
            return;
        }
        body.Children.Add(RcTitle(
            report.Completed ? "Clone de sauvetage terminé" : report.Cancelled ? "Clone de sauvetage arrêté" : "Clone de sauvetage interrompu",
            $"Disque {report.Source.Number} → Disque {report.Target.Number} · {RescueReportData.Dur(report.Ended - report.Started)}"));

        var verdict = new StackPanel();
        // Perfect runs are drawn in green, completed runs with losses in amber, and incomplete
        // runs in red. The same three-way test picks the text, background and border colours.
        string fg = report.Perfect ? "#145C28" : report.Completed ? "#7A3E06" : "#8E1B1B";
        string bg = report.Perfect ? "#E7F5EC" : report.Completed ? "#FEF3E2" : "#FDECEC";
        string border = report.Perfect ? "#1E8E3E" : report.Completed ? "#B45309" : "#C62828";
        verdict.Children.Add(new TextBlock {
            Text = report.Title, FontWeight = FontWeights.Bold, FontSize = 17, Foreground = BrH(fg), TextWrapping = TextWrapping.Wrap
        });
        verdict.Children.Add(new TextBlock {
            Text = report.Detail, Foreground = BrH(fg), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
        });
        body.Children.Add(new Border {
            Background = BrH(bg), BorderBrush = BrH(border), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 12),
            Child = verdict
        });

        var facts = new StackPanel();
        facts.Children.Add(RcKv("Copié", RescueReportData.Sz(report.ReadBytes) + " sur " + RescueReportData.Sz(report.TotalBytes)));
        facts.Children.Add(RcKv("Illisible", RescueReportData.Sz(report.ErrorBytes) + " (" + report.Zones.Count + " zone(s))"));
        if (report.NotTriedBytes > 0)
            facts.Children.Add(RcKv("Pas encore tenté", RescueReportData.Sz(report.NotTriedBytes)));
        // Shows the maximum temperature when one was recorded. Otherwise it notes that the disk
        // gave no temperature, or adds nothing.
        facts.Children.Add(RcKv("Pauses chaleur", report.HeatPauses
            + (report.MaxTemp.HasValue ? " · maximum " + report.MaxTemp.Value.ToString("0") + " °C"
               : report.NoTemperature ? " · température non annoncée par le disque" : "")));
        if (report.IdentityNote.Length > 0)
            facts.Children.Add(RcKv("Signature", report.IdentityNote));
        body.Children.Add(RcCard(facts, new Thickness(16, 14, 16, 8)));

        if (report.Zones.Count > 0) {
            var zonesPanel = new StackPanel();
            Border zonesCard = RcCard(zonesPanel, new Thickness(0));
            zonesCard.Margin = new Thickness(0, 12, 0, 0);
            zonesPanel.Children.Add(RcSection("Zones illisibles"));
            // Only the first 30 zones are listed. For example, 45 zones give 30 rows plus "15
            // zone(s) de plus".
            int shown = 0;
            foreach (RescueZone zone in report.Zones) {
                // The pre-increment makes the 31st zone trigger the break.
                if (++shown > 30) break;
                zonesPanel.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                var row = new DockPanel { Margin = new Thickness(14, 7, 14, 7) };
                var size = new TextBlock {
                    Text = RescueReportData.Sz(zone.Length), Foreground = BrH(RcInk), FontWeight = FontWeights.SemiBold
                };
                DockPanel.SetDock(size, Dock.Right);
                row.Children.Add(size);
                row.Children.Add(new TextBlock {
                    Text = "À " + RescueReportData.Sz(zone.Offset) + " · " + zone.Where, Foreground = BrH(RcMut),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                zonesPanel.Children.Add(row);
            }
            if (report.Zones.Count > 30) {
                zonesPanel.Children.Add(new TextBlock {
                    Text = (report.Zones.Count - 30) + " zone(s) de plus : voir le rapport.", Foreground = BrH(RcMut),
                    Margin = new Thickness(14, 6, 14, 10)
                });
            }
            body.Children.Add(zonesCard);
        }

        if (report.Completed)
            body.Children.Add(RcNote("Travaillez désormais sur la copie, jamais sur le disque abîmé : réparation du système de fichiers de la copie, ou Récupération de données sur la copie. Les fichiers placés dans les zones illisibles sont partiels ou perdus.", true));
        else
            body.Children.Add(RcNote("La copie n’est pas terminée : ne réparez rien tant qu’elle n’est pas finie. La carte est enregistrée, « Reprendre » continue à l’endroit exact.", false));

        Button finish = RcButton("Terminer", false);
        // "Terminer" clears the result, the last progress, the error and the target, and sets
        // state 1, so the rebuilt page shows the choice screen. The source disk is kept.
        finish.Click += (s, e) => {
            _rsState = 1;
            _rsRep = null;
            _rsLast = null;
            _rsError = "";
            _rsDst = null;
            BuildDiagPage();
        };
        DgFootButton(foot, finish, true);

        if (_rsReportPath.Length > 0) {
            Button open = RcButton("Ouvrir le rapport", report.Completed);
            open.Click += (s, e) => {
                try {
                    // UseShellExecute hands the HTML file to the shell's default handler. Launch
                    // failures are shown as an error toast instead of propagating.
                    Process.Start(new ProcessStartInfo(_rsReportPath) { UseShellExecute = true });
                } catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is IOException) {
                    ShowToast("error", "Rapport non ouvert", ex.Message, null, null);
                }
            };
            DgFootButton(foot, open, true);
        }

        // A retry is offered only after a completed run that still has unreadable bytes. It is
        // disabled while another operation keeps _isBusy set.
        if (report.Completed && report.ErrorBytes > 0) {
            Button retry = RcButton("Tenter une passe de plus", false);
            retry.IsEnabled = !_isBusy;
            retry.Click += (s, e) => RsStart(false, true);
            DgFootButton(foot, retry, true);
        }

        // Resume is offered only for interrupted runs that reached the engine. A run that never
        // started has no map to continue from.
        if (!report.Completed && !report.NeverStarted) {
            Button resume = RcButton("Reprendre", true);
            resume.IsEnabled = !_isBusy;
            resume.Click += (s, e) => RsStart(true, false);
            DgFootButton(foot, resume, true);
        }
    }

    // ─────────────────────────────────────────────────────────────────
    // Clonage : notes de reprise et de stabilité de la connexion
    // ─────────────────────────────────────────────────────────────────

    static string ResilienceNote(CloneResult r) {
        // Each note begins with a blank line so the result can be appended directly to an existing
        // message. A null result, or one with nothing to report, yields "".
        if (r == null) return "";
        string note = "";
        // A used resume and an unused resume with a reason are mutually exclusive, so at most one
        // of these two lines appears.
        if (r.Resumed)
            note += "\n\n↻ Copie reprise : " + r.ResumeNote + " La vérification porte sur les zones copiées après la reprise.";
        else if (r.ResumeNote.Length > 0)
            note += "\n\n↻ Reprise non utilisée : " + r.ResumeNote;
        // Reconnection and block-shrink counts each add their own paragraph whenever they are
        // above zero.
        if (r.ReconnectEvents > 0)
            note += "\n\n⚠ Le disque de destination a disparu puis a été retrouvé " + r.ReconnectEvents + " fois pendant la copie : elle a repris sans perte. Un câble, un boîtier ou un port USB instable est probable : préférez un autre port (à l'arrière du PC) ou un autre câble.";
        if (r.WriteShrinkEvents > 0)
            note += "\n\nℹ Écritures difficiles : la taille des blocs a dû être réduite " + r.WriteShrinkEvents + " fois (copie un peu plus lente). Même remarque : un autre câble ou port USB peut améliorer la vitesse.";
        return note;
    }

    static string ResumeHint(DiskInfo src, DiskInfo dst) {
        // Any exception while looking for a resume point is swallowed and yields "", so the hint
        // never disrupts the caller's message.
        try {
            ResumeInfo info = CloneEngine.FindResume(src, dst);
            if (info != null)
                return "\n\n↻ Un point de reprise a été conservé (" + info.Percent + " % copiés) : relancez le même clonage avec les mêmes disques et choisissez « Reprendre » pour continuer là où la copie s'est arrêtée.";
        } catch { }
        return "";
    }

    // ─────────────────────────────────────────────────────────────────
    // Réglages : ligne de choix d'un son
    // ─────────────────────────────────────────────────────────────────

    static Border BuildSoundRow(string title, string detail, string colorHex, List<SoundOption> sounds, string currentId,
                                MediaPlayer preview, out Func<string> getSelected) {
        // Builds a settings card with a tinted dot, a title, a sound combo and a preview button.
        // getSelected reads the combo each time it is called, not once at build time.
        var card = new Border {
            BorderBrush = BrH("#E1E7F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11),
            Padding = new Thickness(16, 13, 16, 13), Margin = new Thickness(0, 0, 0, 10)
        };
        var content = new StackPanel();
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        Brush dotBrush = BrH(colorHex);
        // The dot's brush is set to 15 % opacity, so the colour appears as a light tint.
        dotBrush.Opacity = 0.15;
        var dot = new Border {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = dotBrush, Margin = new Thickness(0, 0, 10, 0)
        };
        header.Children.Add(dot);
        var texts = new StackPanel();
        texts.Children.Add(new TextBlock {
            Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1B2333")
        });
        texts.Children.Add(Tb(detail, 11.5, FontWeights.Normal, BrH("#5B6478"), new Thickness(0, 2, 0, 0)));
        header.Children.Add(texts);
        content.Children.Add(header);

        var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var combo = new ComboBox {
            Style = (Style)_window.FindResource("LightCombo"), Height = 36, DisplayMemberPath = "Name",
            Margin = new Thickness(0, 0, 8, 0)
        };
        foreach (SoundOption sound in sounds) combo.Items.Add(sound);
        // An unknown currentId falls back to the first sound. An empty sounds list makes sounds[0]
        // throw ArgumentOutOfRangeException.
        SoundOption current = sounds.FirstOrDefault(s => s.Id == currentId) ?? sounds[0];
        combo.SelectedItem = current;
        Grid.SetColumn(combo, 0);
        row.Children.Add(combo);
        Button listen = MakeFlatButton("▶ Écouter", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
        listen.Padding = new Thickness(14, 8, 14, 8);
        Grid.SetColumn(listen, 1);
        row.Children.Add(listen);
        content.Children.Add(row);

        // The same preview player is stopped and closed before opening the new file, so only one
        // preview plays at a time. A missing path or any playback exception leaves nothing playing
        // and no message.
        listen.Click += (s, e) => {
            var selected = combo.SelectedItem as SoundOption;
            if (selected == null) return;
            try {
                string path = SoundLibrary.ResolvePlayablePath(selected);
                if (path == null) return;
                preview.Stop();
                preview.Close();
                preview.Open(new Uri(path));
                preview.Play();
            } catch { }
        };

        card.Child = content;
        ComboBox comboRef = combo;
        // The selection is always set at build time, and the combo only holds SoundOption items,
        // so the cast finds an Id unless the selection is cleared elsewhere.
        getSelected = () => ((SoundOption)comboRef.SelectedItem).Id;
        return card;
    }
}

}

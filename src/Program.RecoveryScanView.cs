/*
 * Builds the recovery progress page and, once the scan ends, its result page, choosing the layout
 * from `_rcCase`: 4 is a content search, 3 a partition search (unless `_rcExploring`), and other
 * values a deleted-file scan. While scanning, it creates the controls once and stores in
 * `_rcScanTick` a closure that copies the shared scan fields (`_rcPct`, `_rcDone`, `_rcTotal`,
 * `_rcKinds`, `_rcLastFound` and others) into those controls each time it is called. When the scan
 * has stopped, it shows the final status and footer buttons that start another kind of scan or go
 * back, and each of these calls `BuildRecoveryPage` or a scan starter to rebuild the view.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Microsoft.Win32;
using DiskCloner.Recovery;

namespace DiskCloner
{
    public static partial class Program
    {
        // ================= BALAYAGE EN COURS (cas 1, 2 ET 3) =================
        static void BuildRcScanning(StackPanel body, DockPanel foot)
        {
            // Tiles, with per-family counters and a "last found" card, appear only for content
            // searches and partition searches. Exploring a recovered partition (`_rcExploring`)
            // uses the plain layout, like the deleted-file scan.
            bool content = _rcCase == 4;
            bool parts = _rcCase == 3 && !_rcExploring;
            bool tiled = content || parts;
            // The title text depends on three things: whether the scan is still running, the case,
            // and, for case 3, whether partitions were already found or one is being explored.
            string state = _rcScanning
                ? (content ? "Recherche par contenu"
                    : parts ? "Recherche des partitions perdues"
                    : _rcExploring ? "Lecture de la partition"
                    : "Recherche des fichiers supprimés")
                : (content ? "Aucun fichier reconnu"
                    : _rcCase == 3 ? (_rcExploring || _rcParts.Count > 0 ? "Aucun fichier trouvé" : "Aucune partition retrouvée")
                    : "Aucun fichier supprimé trouvé");
            body.Children.Add(RcTitle(state, _rcScanName));
            if (_rcScanError != null) body.Children.Add(RcNote(_rcScanError, false));

            if (_rcScanning)
            {
                TextBlock curBlock = null, capBlock = null;
                // Partition search only: two small cards show the current partition table and the
                // capacity. The tick fills them from `_rcCurTable`.
                if (parts)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
                    curBlock = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) };
                    capBlock = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) };
                    var curPanel = new StackPanel();
                    curPanel.Children.Add(new TextBlock { Text = "Table de partitions actuelle", FontSize = 11.5, Foreground = BrH(RcMut) });
                    curPanel.Children.Add(curBlock);
                    var capPanel = new StackPanel();
                    capPanel.Children.Add(new TextBlock { Text = "Capacité", FontSize = 11.5, Foreground = BrH(RcMut) });
                    capPanel.Children.Add(capBlock);
                    var cardA = RcCard(curPanel, new Thickness(14, 9, 14, 9));
                    cardA.Margin = new Thickness(0, 0, 12, 0);
                    row.Children.Add(cardA);
                    row.Children.Add(RcCard(capPanel, new Thickness(14, 9, 14, 9)));
                    body.Children.Add(row);
                }

                // Pourcentage gros + detail, puis la barre sous les deux
                var pctRow = new DockPanel { Margin = new Thickness(0, 10, 0, 10), LastChildFill = true };
                var pctText = new TextBlock
                {
                    FontSize = 44, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1D5BD8"),
                    VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 14, 0)
                };
                DockPanel.SetDock(pctText, Dock.Left);
                pctRow.Children.Add(pctText);
                var detail = new TextBlock
                {
                    FontSize = 13.5, Foreground = BrH(RcMut), VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 7), TextWrapping = TextWrapping.Wrap
                };
                pctRow.Children.Add(detail);
                body.Children.Add(pctRow);

                // The progress bar is a two-column grid. The track spans both columns, and the
                // fill sits in column 0, whose star width the tick sets to the percentage.
                var bar = new Grid { Height = 14 };
                var cDone = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
                var cRest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
                bar.ColumnDefinitions.Add(cDone);
                bar.ColumnDefinitions.Add(cRest);
                var barT = new Border { Background = BrH("#EEF1F6"), BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7) };
                Grid.SetColumnSpan(barT, 2);
                bar.Children.Add(barT);
                var fill = new Border { Background = BrH("#1D5BD8"), CornerRadius = new CornerRadius(7) };
                bar.Children.Add(fill);
                body.Children.Add(bar);

                // Une tuile par famille
                var grid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 18, -10, 0) };
                var tileBorders = new Border[8];
                var tileCounts = new TextBlock[8];
                var card = new Border
                {
                    Background = Brushes.White, BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 6, 0, 0)
                };
                var lastText = new TextBlock { FontSize = 12.5, Foreground = BrH(RcMut), TextTrimming = TextTrimming.CharacterEllipsis };
                card.Child = lastText;
                // There are 8 file families for content searches and 4 partition families
                // otherwise. The arrays are sized for 8, and only the first `n` slots are filled
                // and read.
                int n = content ? 8 : 4;
                var badge = content ? RcKindBadge : RcPartBadge;
                var label = content ? RcKindLabel : RcPartLabel;
                var color = content ? RcKindColor : RcPartColor;
                if (tiled)
                {
                    for (int t = 0; t < n; t++)
                    {
                        var t2 = new DockPanel();
                        var flag = new Border
                        {
                            Width = 34, Height = 34, CornerRadius = new CornerRadius(8), Background = BrH(color[t]),
                            Margin = new Thickness(0, 0, 10, 0),
                            Child = new TextBlock
                            {
                                Text = badge[t], FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                            }
                        };
                        DockPanel.SetDock(flag, Dock.Left);
                        t2.Children.Add(flag);
                        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                        tileCounts[t] = new TextBlock { Text = "0", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) };
                        stack.Children.Add(tileCounts[t]);
                        stack.Children.Add(new TextBlock { Text = label[t], FontSize = 12, Foreground = BrH(RcMut) });
                        t2.Children.Add(stack);
                        tileBorders[t] = new Border
                        {
                            Background = Brushes.White, BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                            Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 10, 10), Child = t2
                        };
                        grid.Children.Add(tileBorders[t]);
                    }
                    body.Children.Add(grid);
                    body.Children.Add(card);
                }

                Brush lineBr = BrH(RcLine), blueBr = BrH("#1D5BD8");
                // Called once right below and then kept in `_rcScanTick`, so it can refresh these
                // controls without rebuilding the page. It reads only the shared `_rc*` fields and
                // the controls captured here.
                _rcScanTick = () =>
                {
                    // Written as a negation so that both a negative value and NaN mean
                    // "indeterminate". In that case the percentage and the bar are hidden.
                    bool ind = !(_rcPct >= 0);
                    pctText.Text = ind ? "" : Math.Floor(_rcPct).ToString("0") + " %";
                    pctText.Visibility = ind ? Visibility.Collapsed : Visibility.Visible;
                    bar.Visibility = ind ? Visibility.Collapsed : Visibility.Visible;
                    // Clamped to 100 so the remaining column never gets a negative width. For
                    // example, 37.6 gives columns of 37.6* and 62.4*, and the label shows "37 %".
                    double d = ind ? 0 : Math.Min(100, _rcPct);
                    cDone.Width = new GridLength(d, GridUnitType.Star);
                    cRest.Width = new GridLength(100 - d, GridUnitType.Star);
                    fill.Visibility = d > 0 ? Visibility.Visible : Visibility.Collapsed;

                    if (curBlock != null)
                    {
                        // `_rcCurTable` holds "table|capacity". If there is no separator, or it is
                        // in first position, placeholders are shown instead.
                        int sp = _rcCurTable.IndexOf('|');
                        curBlock.Text = sp > 0 ? _rcCurTable.Substring(0, sp) : "Lecture en cours…";
                        capBlock.Text = sp > 0 ? _rcCurTable.Substring(sp + 1) : "…";
                    }

                    // When a byte total is known in tiled mode, the detail shows bytes read,
                    // throughput and time left. For example, 2 GB done in 10 s gives 200 MB/s, and
                    // 8 GB remaining gives about 40 s.
                    if (tiled && _rcTotal > 0)
                    {
                        string d2 = RcSize(_rcDone) + " sur " + RcSize(_rcTotal) + " analysés";
                        double el = (DateTime.UtcNow - _rcT0).TotalSeconds;
                        // Speed is shown only after 3 seconds and some progress, which avoids
                        // dividing by zero or showing a wild first estimate.
                        if (el >= 3 && _rcDone > 0)
                        {
                            double spd = _rcDone / el;
                            d2 += " · " + RcSize((long)spd) + "/s";
                            if (_rcDone < _rcTotal) d2 += " · reste environ " + RcDuration((_rcTotal - _rcDone) / spd);
                        }
                        if (_rcUnread > 0) d2 += " · ⚠ " + RcSize(_rcUnread) + " illisibles";
                        // In partition mode, a phase text replaces the whole byte and speed
                        // detail.
                        if (parts && _rcPhase != null) d2 = _rcPhase;
                        detail.Text = d2;
                    }
                    else
                    {
                        // Without a byte total, the ETA is extrapolated from the percentage. For
                        // example, 30 s elapsed at 20 % gives 30 × 80 / 20 = 120 s remaining.
                        string eta = "";
                        double el = (DateTime.UtcNow - _rcT0).TotalSeconds;
                        // Requires at least 3 % and 3 s, so the estimate is not built on a tiny
                        // early sample, and it is dropped at 100 %.
                        if (_rcPct >= 3 && _rcPct < 100 && el >= 3)
                            eta = " · reste environ " + RcDuration(el * (100 - _rcPct) / _rcPct) + " (estimation)";
                        detail.Text = _rcScanStatus + eta;
                    }

                    if (tiled)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            tileCounts[i].Text = _rcKinds[i].ToString("N0", RcCulture);
                            // The family of the most recent find gets a blue border 2 pixels wide.
                            // Its padding shrinks by 1 so that border plus padding stays at 13 and
                            // the tile content does not move.
                            bool lf = i == _rcLastFoundKind;
                            tileBorders[i].BorderBrush = lf ? blueBr : lineBr;
                            tileBorders[i].BorderThickness = new Thickness(lf ? 2 : 1);
                            tileBorders[i].Padding = lf ? new Thickness(11, 9, 11, 9) : new Thickness(12, 10, 12, 10);
                        }
                        lastText.Inlines.Clear();
                        if (_rcLastFound == null)
                        {
                            lastText.Inlines.Add(new Run(parts ? "Aucune partition reconnue pour l’instant." : "Aucun fichier reconnu pour l’instant."));
                            // Leaves the tick early, since no name is available yet. This is the
                            // last step, so nothing else is skipped.
                            return;
                        }
                        lastText.Inlines.Add(new Run("Dernier trouvé : "));
                        // The text before the first " · " is shown in bold, and the rest,
                        // separator included, in normal weight.
                        int sep = _rcLastFound.IndexOf(" · ", StringComparison.Ordinal);
                        lastText.Inlines.Add(new Run(sep > 0 ? _rcLastFound.Substring(0, sep) : _rcLastFound) { FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
                        if (sep > 0) lastText.Inlines.Add(new Run(_rcLastFound.Substring(sep)));
                    }
                };
                // Runs once immediately so the page does not show empty values before the first
                // scheduled refresh.
                _rcScanTick();
                var stop = RcButton("Arrêter", false);
                // Stopping only requests cancellation through the token source. The button is
                // disabled so the request is not repeated, and the page is rebuilt elsewhere when
                // the scan actually ends.
                stop.Click += (s, ev) =>
                {
                    if (_rcScanCts != null) _rcScanCts.Cancel();
                    stop.IsEnabled = false;
                };
                DockPanel.SetDock(stop, Dock.Right);
                foot.Children.Add(stop);
            }
            else
            {
                // When there is an error, the status line is left out because the error note above
                // already explains the outcome.
                if (_rcScanError == null)
                    body.Children.Add(new TextBlock { Text = _rcScanStatus, Foreground = BrH(RcInk), Margin = new Thickness(0, 6, 0, 12), TextWrapping = TextWrapping.Wrap, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left });

                if (_rcCase != 4)
                {
                    // Offered after a successful scan, or when no partition was found. The
                    // button's second flag is false only in case 2 with no partition, where the
                    // partition search next to it gets true.
                    if (_rcScanError == null || _rcNoPartition)
                    {
                        var byContent = RcButton("Rechercher par contenu", _rcCase != 2 || !_rcNoPartition);
                        byContent.Margin = new Thickness(10, 0, 0, 0);
                        // Switching to case 4 before starting means the rebuilt page uses the
                        // content-search layout.
                        byContent.Click += (s, ev) => { _rcCase = 4; RcStartScan(); };
                        DockPanel.SetDock(byContent, Dock.Right);
                        foot.Children.Add(byContent);
                    }
                }
                if (_rcCase == 2 && _rcNoPartition)
                {
                    var scan = RcButton("Rechercher les partitions", true);
                    scan.Margin = new Thickness(10, 0, 0, 0);
                    scan.Click += (s, ev) => { _rcCase = 3; RcStartPartitionScan(); };
                    DockPanel.SetDock(scan, Dock.Right);
                    foot.Children.Add(scan);
                }

                var back = RcButton("Retour", false);
                // After a partition search that found partitions, going back returns to state 6.
                // Otherwise the source is closed and the page returns to state 1. Both paths
                // rebuild the page.
                back.Click += (s, ev) => { if (_rcCase == 3 && _rcParts.Count > 0) _rcState = 6; else { RcCloseSource(); _rcState = 1; } BuildRecoveryPage(); };
                DockPanel.SetDock(back, Dock.Right);
                foot.Children.Add(back);
            }
        }
    }
}

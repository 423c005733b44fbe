/*
 * Builds parts of the WPF interface: switching to the partitions page, turning a partition list
 * into labelled bar segments, and a set of card, tile, label, row and button factories used by the
 * PC care tabs. BuildPcCareTab sends a tab key to the matching builder. The factories return new,
 * detached elements that the caller adds to a host panel. Page visibility and the busy flag live
 * in static fields shared across the partial class. BuildStartupRow wires a toggle button to
 * PcCareStartup, and a per-row flag captured by the click handler decides which call the next
 * click makes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // Protège contre deux lignes tentant d'écrire sur le même
        // disque physique en même temps.
        private static bool DiskInUse(MultiCtx c, uint number, MultiRow except)
        {
            // The asking row is excluded by reference, so it never counts against itself. Only
            // rows flagged Busy count. An empty Rows list returns false.
            foreach (var o in c.Rows)
                if (!ReferenceEquals(o, except) && o.Busy && o.Disk.Number == number)
                    return true;
            return false;
        }

        private static void ShowParts()
        {
            // Every other page panel is collapsed first, so only the partitions panel remains
            // visible when its layout is rendered.
            _homePanel.Visibility = Visibility.Collapsed;
            _diskTablePanel.Visibility = Visibility.Collapsed;
            _clonePanel.Visibility = Visibility.Collapsed;
            _erasePanel.Visibility = Visibility.Collapsed;
            _imagePanel.Visibility = Visibility.Collapsed;
            _pcCarePanel.Visibility = Visibility.Collapsed;
            _partsPanel.Visibility = Visibility.Visible;
            RenderPartsLayout();
        }

        internal static void RefreshPartitionsPage()
        {
            // A re-render is skipped when the panel has not been created yet, is not on screen, or
            // while _isBusy is set. Callers can therefore invoke this at any time.
            if (_partsPanel == null || _partsPanel.Visibility != Visibility.Visible || _isBusy) return;
            RenderPartsLayout();
        }

        private static List<BarSeg> SegsFromParts(List<PartitionInfo> parts, MaximizePlan plan)
        {
            List<BarSeg> segs = new List<BarSeg>();
            // Sorting by Offset puts segments in on-disk order, whatever order the input list has.
            foreach (PartitionInfo p in parts.OrderBy(x => x.Offset))
            {
                // Bytes holds the raw size used for the segment's share of the bar. Sub holds the
                // already formatted size text.
                BarSeg seg = new BarSeg() { Bytes = p.Size, Sub = p.SizeFormatted };
                // Unallocated space is tested first, so free space is never classified as Windows,
                // recovery or data.
                if (p.IsUnallocated)
                {
                    // Les petits espaces libres (< 32 Mo) ne sont pas affichés.
                    if (p.Size < 32UL * 1024 * 1024) continue;
                    seg.Kind = "free";
                    seg.Title = "Non alloué";
                }
                else if (plan != null && plan.Windows != null && (long)p.Offset == plan.Windows.StartBytes)
                {
                    // The Windows partition is recognised only by its start offset matching
                    // plan.Windows.StartBytes exactly. With no plan, or no Windows entry in it,
                    // this branch is skipped.
                    seg.Kind = "win";
                    // Colons are trimmed from the drive letter and one is added back, so "C:" and
                    // "C" both give "Windows (C:)".
                    seg.Title = string.IsNullOrEmpty(p.DriveLetter) ? "Windows" : "Windows (" + p.DriveLetter.Trim(':') + ":)";
                }
                else if ((p.TypeLabel ?? "").IndexOf("écup", StringComparison.OrdinalIgnoreCase) >= 0 || (p.TypeLabel ?? "").IndexOf("ecup", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Recovery partitions are detected when TypeLabel contains "écup" or "ecup",
                    // ignoring case. A null TypeLabel is treated as an empty string.
                    seg.Kind = "rec";
                    seg.Title = "Récupération";
                }
                else if (p.Size < 1024UL * 1024 * 1024)
                {
                    // Any remaining partition under 1 GiB (1,073,741,824 bytes) is treated as
                    // system, for example a 100 MiB boot partition. Its title is the type label,
                    // or "Système" when the label is empty.
                    seg.Kind = "sys";
                    seg.Title = string.IsNullOrEmpty(p.TypeLabel) ? "Système" : p.TypeLabel;
                }
                else
                {
                    // Everything else is 1 GiB or larger and shown as data, titled with its drive
                    // letter when it has one.
                    seg.Kind = "data";
                    seg.Title = string.IsNullOrEmpty(p.DriveLetter) ? "Données" : "Données (" + p.DriveLetter.Trim(':') + ":)";
                }
                segs.Add(seg);
            }
            return segs;
        }

        /// <summary>
        /// Colours are passed as hex strings and turned into brushes by BrH. The bottom margin
        /// spaces stacked cards apart.
        /// </summary>
        private static Border ParCard(UIElement child, string bg, string border)
        {
            return new Border()
            {
                Background = BrH(bg),
                BorderBrush = BrH(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 14),
                Child = child
            };
        }

        private static void BuildPcCareTab(StackPanel host, string key, Brush textPrimary, Brush textSecondary, Brush muted)
        {
            // Keys are compared exactly. An unknown key returns without adding anything to host.
            if (key == "dashboard") { BuildPcCareDashboard(host, textPrimary, textSecondary); return; }
            if (key == "cleanup") { BuildPcCareCleanupTab(host, textPrimary, textSecondary); return; }
            if (key == "startup") { BuildPcCareStartupTab(host, textPrimary, textSecondary); return; }
            if (key == "security") { BuildPcCareSecurityTab(host, textPrimary, textSecondary); return; }
            if (key == "programs") { BuildPcCareProgramsTab(host, textPrimary, textSecondary); return; }
            if (key == "hardware") { BuildPcCareHardwareTab(host, textPrimary, textSecondary); }
        }

        private static Brush LightTint(string colorHex, double opacity)
        {
            // ConvertFromString throws on an invalid colour string. Opacity is set on the brush
            // instead of the colour's alpha, so one hex value gives a faint tint, such as 0.13
            // behind header icons.
            Color color = (Color)ColorConverter.ConvertFromString(colorHex);
            return new SolidColorBrush(color) { Opacity = opacity };
        }

        private static Border PcCareHeader(string icon, string colorHex, string title, string subtitle, Button actionBtn)
        {
            Border card = new Border()
            {
                Background = Brushes.White,
                BorderBrush = BrH("#E1E7F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 0, 0, 14)
            };
            // Three columns: icon and button take their natural width, and the star column takes
            // the rest, so the subtitle wraps instead of pushing the button off the card.
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            Border iconBox = new Border()
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(14),
                Background = LightTint(colorHex, 0.13),
                Margin = new Thickness(0, 0, 16, 0)
            };
            iconBox.Child = new TextBlock() { Text = icon, FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(iconBox, 0);
            g.Children.Add(iconBox);

            StackPanel texts = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            Grid.SetColumn(texts, 1);
            texts.Children.Add(new TextBlock() { Text = title, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = BrH("#1B2333") });
            texts.Children.Add(new TextBlock() { Text = subtitle, FontSize = 12, Foreground = BrH("#5B6478"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
            g.Children.Add(texts);

            // The button is optional. When given, its grid column and vertical alignment are set
            // on the caller's instance.
            if (actionBtn != null)
            {
                Grid.SetColumn(actionBtn, 2);
                actionBtn.VerticalAlignment = VerticalAlignment.Center;
                g.Children.Add(actionBtn);
            }
            card.Child = g;
            return card;
        }

        private static Border PcCareStat(string label, string value, string colorHex)
        {
            Border tile = new Border()
            {
                Background = BrH("#F7F9FC"),
                BorderBrush = BrH("#E1E7F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 8, 0)
            };
            StackPanel s = new StackPanel();
            s.Children.Add(new TextBlock() { Text = label.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = BrH("#8B95A8") });
            s.Children.Add(new TextBlock() { Text = value, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = BrH(colorHex), Margin = new Thickness(0, 2, 0, 0) });
            tile.Child = s;
            return tile;
        }

        private static UniformGrid PcCareStatRow(params Border[] tiles)
        {
            // Columns equals the tile count, so each tile gets an equal share of the row. Three
            // tiles each take one third.
            UniformGrid row = new UniformGrid() { Rows = 1, Columns = tiles.Length, Margin = new Thickness(0, 0, 0, 16) };
            foreach (Border t in tiles) row.Children.Add(t);
            return row;
        }

        private static TextBlock PcCareGroupLabel(string text, int count, string colorHex)
        {
            // A negative count leaves out the suffix. For example ("Startup", 4) gives "STARTUP  ·
            // 4", while ("Startup", -1) gives "STARTUP".
            return new TextBlock()
            {
                Text = text.ToUpperInvariant() + (count >= 0 ? "  ·  " + count : ""),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = BrH(colorHex),
                Margin = new Thickness(2, 14, 0, 8)
            };
        }

        /// <summary>
        /// muted switches to a paler background and border, a grey title and a weaker icon tint
        /// (0.08 instead of 0.14).
        /// </summary>
        private static Border PcCareRow(string icon, string colorHex, string title, string subtitle, string pillText, string pillFg, string pillBg, Button actionBtn = null, bool muted = false)
        {
            Border card = new Border()
            {
                Background = muted ? BrH("#FAFBFD") : Brushes.White,
                BorderBrush = muted ? BrH("#ECEEF2") : BrH("#E1E7F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            Border iconBox = new Border()
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(11),
                Background = LightTint(colorHex, muted ? 0.08 : 0.14),
                Margin = new Thickness(0, 0, 13, 0)
            };
            iconBox.Child = new TextBlock() { Text = icon, FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(iconBox, 0);
            g.Children.Add(iconBox);

            StackPanel texts = new StackPanel() { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texts, 1);
            StackPanel titleLine = new StackPanel() { Orientation = Orientation.Horizontal };
            titleLine.Children.Add(new TextBlock() { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = muted ? BrH("#6B7690") : BrH("#1B2333"), TextWrapping = TextWrapping.Wrap });
            // pillText and subtitle are read through Length, so they must be non-null. An empty
            // string leaves out the pill or the subtitle line.
            if (pillText.Length > 0) titleLine.Children.Add(Pill(pillText, pillFg, pillBg));
            texts.Children.Add(titleLine);
            if (subtitle.Length > 0)
                texts.Children.Add(new TextBlock() { Text = subtitle, FontSize = 11.5, Foreground = BrH("#8B95A8"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
            g.Children.Add(texts);

            if (actionBtn != null)
            {
                Grid.SetColumn(actionBtn, 2);
                actionBtn.VerticalAlignment = VerticalAlignment.Center;
                g.Children.Add(actionBtn);
            }
            card.Child = g;
            return card;
        }

        private static Button PcCareGhostBtn(string text)
        {
            // The ghost style has a light grey background with dark text. Its padding and font
            // size match PcCareSolidBtn, so the two styles line up in a row.
            Button btn = MakeFlatButton(text, Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            btn.Padding = new Thickness(15, 7, 15, 7);
            btn.FontSize = 12;
            return btn;
        }

        private static Button PcCareSolidBtn(string text, string colorHex)
        {
            // The given hex colour becomes the button background, with white text.
            Color color = (Color)ColorConverter.ConvertFromString(colorHex);
            Button btn = MakeFlatButton(text, color, Colors.White);
            btn.Padding = new Thickness(15, 7, 15, 7);
            btn.FontSize = 12;
            return btn;
        }

        private static string CleanupIcon(string id)
        {
            if (id == "recycle-bin") return "🗑\uFE0F";
            if (id.StartsWith("cache-")) return "🌐";
            if (id.StartsWith("logs-")) return "📄";
            if (id == "wu-cache") return "🔄";
            if (id == "thumbcache") return "🖼";
            return "🗂";
        }

        private static Border BuildStartupRow(StartupItem it)
        {
            Button actBtn = PcCareGhostBtn("Désactiver");
            // The flag is captured by the click handler, so each row keeps its own state. It
            // always starts as enabled, and the button reads "Désactiver" whatever the item's real
            // state.
            bool disabled = false;
            // Microsoft entries get a grey icon, a "Microsoft" pill and the muted style. Publisher
            // is read through Length and must be non-null.
            Border row = PcCareRow(
                it.IsFolderItem ? "📁" : "⚙\uFE0F",
                it.IsMicrosoft ? "#8B95A8" : "#2563EB",
                it.Name,
                (it.Publisher.Length > 0 ? it.Publisher : "Éditeur inconnu") + (it.IsFolderItem ? " · dossier Démarrage" : ""),
                it.IsMicrosoft ? "Microsoft" : "",
                "#1565C0",
                "#E8F1FD",
                actBtn,
                it.IsMicrosoft);
            actBtn.Click += (s, e) =>
            {
                // Without a valid licence the click does nothing. This check runs before any
                // dialog or system change.
                if (!EnsureLicensed()) return;
                if (!disabled)
                {
                    // Only disabling asks for confirmation. Re-enabling runs straight away.
                    if (!ShowConfirmDialog("Désactiver au démarrage", "« " + it.Name + " » ne se lancera plus tout seul à l'ouverture de Windows. Le programme reste installé et peut être relancé manuellement, ou réactivé ici même.\n\nContinuer ?")) return;
                    string err = PcCareStartup.Disable(it);
                    // An empty error string means success. On failure the flag and label stay
                    // unchanged, so the next click retries the same action.
                    if (err.Length > 0) { ShowResultDialog("error", "Action impossible", err); return; }
                    disabled = true;
                    actBtn.Content = "Réactiver";
                    return;
                }
                // Reached only when the flag says the item was disabled from this row. On success
                // the flag is reset and the label returns to "Désactiver".
                string err2 = PcCareStartup.Enable(it);
                if (err2.Length > 0) { ShowResultDialog("error", "Action impossible", err2); return; }
                disabled = false;
                actBtn.Content = "Désactiver";
            };
            return row;
        }
    }
}

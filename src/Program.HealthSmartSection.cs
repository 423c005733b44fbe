/*
 * Builds the WPF pieces of a disk health view: a borderless modal busy dialog, finding rows,
 * colour sets per health level, metric cells, and a collapsible S.M.A.R.T. section. That section
 * shows either a 2×2 NVMe metrics grid or an attribute table, and it returns an action that opens
 * it. Text helpers format a bad-sector note for the clone report and hour counts. Disk diagnostics
 * run through HealthTask. HealthTask keeps the shared dictionaries _healthCache and _healthRunning
 * under _healthLock, so callers asking about the same disk share one task and reuse a finished
 * result for 10 minutes. WarmHealth starts that task early so the result is ready when the view
 * opens. Every builder looks up brushes through _window, so the main window must exist and hold
 * those resource keys first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DiskCloner
{
    public static partial class Program
    {
        // Fenêtre modale affichée pendant une opération longue : bandeau animé,
        // titre, détail et barre de progression indéterminée.
        private static Window BuildBusyDialog(string title, string detail)
        {
            // The dialog is owned by the main window and centred over it. It has no title bar and
            // no resize, and its width is fixed at 420 while its height follows the content.
            var dlg = new Window
            {
                Owner = _window,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                Background = Brushes.White
            };
            var stack = new StackPanel { Margin = new Thickness(26, 22, 26, 24) };
            Action<bool> setHeroBusy;
            // MakeHero can return null. In that case the dialog shows only the two texts and the
            // bar, and setHeroBusy is never called, because it is used only inside this branch.
            Border hero = MakeHero("health", out setHeroBusy);
            if (hero != null)
            {
                SetHeroHeight(hero, WorkAreaHeroHeight());
                // The negative margins equal the stack's own left, top and right margins (26, 22,
                // 26), so the banner spans the full dialog width and touches its top edge. The
                // bottom 16 separates it from the title. A zero corner radius suits a banner that
                // sits flush with the window edges.
                hero.Margin = new Thickness(-26, -22, -26, 16);
                hero.CornerRadius = new CornerRadius(0);
                stack.Children.Add(hero);
                // The banner animation starts on Loaded, once the dialog is in the visual tree,
                // not when it is built.
                dlg.Loaded += (s, e) => setHeroBusy(true);
            }
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14.5,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)_window.FindResource("TextPrimary")
            });
            stack.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12,
                Foreground = (Brush)_window.FindResource("TextSecondary"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 16)
            });
            // The bar is indeterminate because the dialog receives no progress value. It only
            // signals that work is running.
            stack.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Height = 6,
                Foreground = (Brush)_window.FindResource("AccentBlue")
            });
            dlg.Content = stack;
            // The native handle only exists from SourceInitialized onward; before that
            // WindowInteropHelper returns a zero handle, so the corner call has to wait for this
            // event.
            dlg.SourceInitialized += (s, e) =>
            {
                IntPtr h = new WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(h);
            };
            // The dialog is returned without being shown. The caller decides when to show it and
            // is responsible for closing it.
            return dlg;
        }

        // Ligne d'un constat de santé : pastille de couleur, titre, détail et pénalité.
        private static UIElement BuildFindingRow(HealthFinding f, bool positive)
        {
            Color accent;
            // When positive is true, one fixed accent is used and f.Severity is ignored. Otherwise
            // the severity picks the accent, and any value other than the three named ones takes
            // the default.
            if (positive)
            {
                accent = (Color)ColorConverter.ConvertFromString("#1E8E3E");
            }
            else
            {
                switch (f.Severity)
                {
                    case FindingSeverity.Critical:
                        accent = (Color)ColorConverter.ConvertFromString("#B0182E");
                        break;
                    case FindingSeverity.Major:
                        accent = (Color)ColorConverter.ConvertFromString("#DC5A1E");
                        break;
                    case FindingSeverity.Minor:
                        accent = (Color)ColorConverter.ConvertFromString("#C77700");
                        break;
                    default:
                        accent = (Color)ColorConverter.ConvertFromString("#4F6D9A");
                        break;
                }
            }

            // The row has three columns: a fixed 18 for the dot, a star column that gives the
            // texts all remaining width so they wrap, and an auto column sized to the penalty
            // text.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // With a 9×9 size and a 4.5 corner radius (half the size), the dot is a circle. Top
            // alignment plus a 4 top margin keep it level with the first title line when the text
            // wraps.
            var dot = new Border
            {
                Width = 9,
                Height = 9,
                CornerRadius = new CornerRadius(4.5),
                Background = new SolidColorBrush(accent),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The dot has no Grid.SetColumn call, so it stays in column 0 by default.
            row.Children.Add(dot);

            var texts = new StackPanel();
            texts.Children.Add(new TextBlock
            {
                Text = f.Title,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#24272D")),
                TextWrapping = TextWrapping.Wrap
            });
            // Detail must not be null. An empty string adds no second line, so a row can hold only
            // its title.
            if (f.Detail.Length > 0)
            {
                texts.Children.Add(new TextBlock
                {
                    Text = f.Detail,
                    FontSize = 10.5,
                    Foreground = (Brush)_window.FindResource("TextSecondary"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }
            Grid.SetColumn(texts, 1);
            row.Children.Add(texts);

            // A penalty of zero or less shows nothing. For example, Penalty 15 renders "−15 pts"
            // (with a minus sign character) in the same accent as the dot.
            if (f.Penalty > 0)
            {
                var penalty = new TextBlock
                {
                    Text = "−" + f.Penalty + " pts",
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(accent),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(10, 1, 0, 0)
                };
                Grid.SetColumn(penalty, 2);
                row.Children.Add(penalty);
            }
            return row;
        }

        /// <summary>
        /// Maps a health level to an accent colour, a light background colour and an icon glyph.
        /// Every branch sets all three out values, and any level not named falls to the default
        /// set.
        /// </summary>
        private static void HealthColors(HealthLevel level, out Color accent, out Color light, out string glyph)
        {
            switch (level)
            {
                case HealthLevel.Good:
                    accent = (Color)ColorConverter.ConvertFromString("#1E8E3E");
                    light = (Color)ColorConverter.ConvertFromString("#E4F5EA");
                    glyph = "\uE930";
                    return;
                case HealthLevel.Warning:
                    accent = (Color)ColorConverter.ConvertFromString("#C77700");
                    light = (Color)ColorConverter.ConvertFromString("#FFF4E5");
                    glyph = "\uE7BA";
                    return;
                case HealthLevel.Critical:
                    accent = (Color)ColorConverter.ConvertFromString("#D9364A");
                    light = (Color)ColorConverter.ConvertFromString("#FBEAEC");
                    glyph = "\uE783";
                    return;
                default:
                    accent = (Color)ColorConverter.ConvertFromString("#6B7280");
                    light = (Color)ColorConverter.ConvertFromString("#F1F3F6");
                    glyph = "\uE9CE";
                    return;
            }
        }

        /// <summary>
        /// Adds one label/value cell at the given row and column. The caller must have defined
        /// enough rows and columns beforehand. Long values are trimmed with an ellipsis, and the
        /// full value is kept as a tooltip.
        /// </summary>
        private static void AddHealthMetric(Grid grid, int row, int col, string label, string value, Color accent)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 9) };
            cell.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)_window.FindResource("TextMuted")
            });
            cell.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(accent),
                Margin = new Thickness(0, 1, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = value
            });
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }

        // Section S.M.A.R.T. repliable : en-tête cliquable, puis tableau des
        // attributs (ou résumé du journal NVMe). Renvoie l'action qui déplie la section.
        private static Action AddSmartSection(StackPanel body, SmartRawInfo raw, Brush textPrimary, Brush textSecondary)
        {
            // A null raw adds nothing and returns null, so callers must check the returned action
            // before invoking it.
            if (raw == null)
            {
                return null;
            }
            // An unsupported drive gets only a note box, and only when a note exists. It still
            // returns null, because there is no section to expand.
            if (!raw.Supported)
            {
                if (!string.IsNullOrEmpty(raw.Note))
                {
                    var noteBox = new Border
                    {
                        Background = (Brush)_window.FindResource("TableHeaderBg"),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(14),
                        Margin = new Thickness(0, 0, 0, 16)
                    };
                    noteBox.Child = new TextBlock
                    {
                        Text = "S.M.A.R.T. détaillé : " + raw.Note,
                        FontSize = 11.5,
                        Foreground = textSecondary,
                        TextWrapping = TextWrapping.Wrap
                    };
                    body.Children.Add(noteBox);
                }
                return null;
            }

            // Only attributes that have a threshold and are failing now are counted; WasFailed
            // entries are not. The count drives both the summary wording and the header colour.
            int failed = 0;
            foreach (SmartAttribute attr in raw.Attributes)
            {
                if (attr.HasThreshold && attr.Failed)
                    failed++;
            }
            // NVMe gets a fixed label. Otherwise, 30 attributes with 2 failing give "30 attributs
            // · 2 en échec", and with none failing the text says "aucun échec".
            string summary = raw.IsNvme
                ? "journal NVMe"
                : raw.Attributes.Count + " attributs  ·  " + (failed == 0 ? "aucun échec" : failed + " en échec");

            // The whole header border is the click target, so its hand cursor covers the title,
            // the summary and the chevron.
            var smartHeader = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6E9EF")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 13, 16, 13),
                Margin = new Thickness(0, 2, 0, 16),
                Cursor = Cursors.Hand
            };
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.Children.Add(new TextBlock
            {
                Text = "Informations S.M.A.R.T.",
                FontSize = 14,
                FontWeight = FontWeights.ExtraBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#132042")),
                VerticalAlignment = VerticalAlignment.Center
            });
            var summaryText = new TextBlock
            {
                Text = summary,
                FontSize = 11.5,
                Foreground = failed == 0 ? textSecondary : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9364A")),
                FontWeight = failed == 0 ? FontWeights.Normal : FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(summaryText, 1);
            headerGrid.Children.Add(summaryText);

            // The chevron rotates through this shared transform around its own centre (origin 0.5,
            // 0.5). An angle of 180 flips it to show the open state.
            var chevronRotate = new RotateTransform(0);
            var chevron = new Path
            {
                Data = Geometry.Parse("M0,0 L5,5 L10,0"),
                Stroke = (Brush)_window.FindResource("TextSecondary"),
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 12,
                Height = 7,
                Stretch = Stretch.Fill,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = chevronRotate
            };
            Grid.SetColumn(chevron, 2);
            headerGrid.Children.Add(chevron);
            smartHeader.Child = headerGrid;

            // The content starts collapsed, so the section opens closed until clicked or expanded.
            var smartContent = new StackPanel { Visibility = Visibility.Collapsed };
            // The new state is computed from the current visibility, so header clicks and expand
            // work on the same state, and the chevron angle always follows it.
            Action toggleSmart = () =>
            {
                bool open = smartContent.Visibility != Visibility.Visible;
                smartContent.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                chevronRotate.Angle = open ? 180 : 0;
            };
            smartHeader.MouseLeftButtonUp += (s, e) => toggleSmart();
            // expand only opens the section. Calling it when the section is already open does
            // nothing, whereas toggleSmart would close it.
            Action expand = () =>
            {
                if (smartContent.Visibility != Visibility.Visible)
                    toggleSmart();
            };
            // The header is added before the content so the content appears below it. The content
            // panel is filled after being added, which WPF renders normally.
            body.Children.Add(smartHeader);
            body.Children.Add(smartContent);

            // An NVMe drive whose Nvme block is null does not take this branch and falls through
            // to the attribute table.
            if (raw.IsNvme && raw.Nvme != null)
            {
                SmartNvmeInfo nvme = raw.Nvme;
                var metrics = new Grid();
                metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                metrics.RowDefinitions.Add(new RowDefinition());
                metrics.RowDefinitions.Add(new RowDefinition());
                Color normal = (Color)ColorConverter.ConvertFromString("#24272D");
                Color alert = (Color)ColorConverter.ConvertFromString("#D9364A");
                // The metrics fill a 2×2 grid. A non-zero critical warning is shown as two-digit
                // hex, so a value of 4 reads "Code 0x04" and uses the alert colour.
                AddHealthMetric(metrics, 0, 0, "AVERTISSEMENT CRITIQUE (NVMe)",
                    nvme.CriticalWarning == 0 ? "Aucun" : "Code 0x" + nvme.CriticalWarning.ToString("X2"),
                    nvme.CriticalWarning == 0 ? normal : alert);
                // The alert applies when the spare is at or below its threshold. For example, 10 %
                // with a threshold of 10 % is already an alert.
                AddHealthMetric(metrics, 0, 1, "RÉSERVE DISPONIBLE",
                    nvme.AvailableSparePercent + " % (seuil " + nvme.AvailableSpareThresholdPercent + " %)",
                    nvme.AvailableSparePercent <= nvme.AvailableSpareThresholdPercent ? alert : normal);
                // The "0" format rounds each total to whole gigabytes, so 1234.6 shows as "1235
                // Go".
                AddHealthMetric(metrics, 1, 0, "DONNÉES ÉCRITES / LUES (total)",
                    nvme.DataUnitsWrittenGB.ToString("0") + " Go / " + nvme.DataUnitsReadGB.ToString("0") + " Go", normal);
                // Only media errors above zero trigger the alert colour. Unsafe shutdowns are
                // shown but never change the colour.
                AddHealthMetric(metrics, 1, 1, "ARRÊTS NON SÉCURISÉS / ERREURS MÉDIA",
                    nvme.UnsafeShutdowns + " / " + nvme.MediaErrors, nvme.MediaErrors > 0UL ? alert : normal);
                smartContent.Children.Add(metrics);
                // The NVMe path returns here, so it builds neither the attribute table nor the
                // footnote.
                return expand;
            }

            var table = new Border
            {
                BorderBrush = (Brush)_window.FindResource("BorderLight"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 16)
            };
            var tableStack = new StackPanel();

            // addRow is used only for the header row. Data rows build their own grid because their
            // condition column may hold a badge. Both grids must keep the same six widths (38,
            // star, 52, 52, 52, 80), or the columns will not line up.
            Action<string, string, string, string, string, string, bool> addRow = (id, name, value, worst, threshold, condition, header) =>
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                // The value order must match the column order: id, name, value, worst, threshold,
                // condition.
                string[] values = { id, name, value, worst, threshold, condition };
                for (int col = 0; col < values.Length; col++)
                {
                    var cell = new TextBlock
                    {
                        Text = values[col],
                        FontSize = 11,
                        FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = header ? textSecondary : textPrimary,
                        TextAlignment = col == 1 ? TextAlignment.Left : TextAlignment.Center,
                        Margin = new Thickness(8, 7, 4, 7)
                    };
                    Grid.SetColumn(cell, col);
                    grid.Children.Add(cell);
                }
                var rowBorder = new Border
                {
                    BorderBrush = (Brush)_window.FindResource("BorderLight"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = grid
                };
                if (header)
                    rowBorder.Background = (Brush)_window.FindResource("TableHeaderBg");
                tableStack.Children.Add(rowBorder);
            };
            addRow("N°", "Attribut", "Valeur", "Pire", "Seuil", "Condition", true);

            // The table has one row per attribute, in list order, including attributes without a
            // threshold.
            foreach (SmartAttribute attr in raw.Attributes)
            {
                string condition = "—";
                Brush conditionBrush = textSecondary;
                Color pillColor = Colors.Transparent;
                bool pill = false;
                // Without a threshold, the condition stays a plain dash. With one, the badge text
                // follows this order: ÉCHEC if Failed, otherwise "Ancien échec" if WasFailed,
                // otherwise OK.
                if (attr.HasThreshold)
                {
                    pill = true;
                    if (attr.Failed)
                    {
                        condition = "ÉCHEC";
                        conditionBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8A2A3B"));
                        pillColor = (Color)ColorConverter.ConvertFromString("#FBEAEC");
                    }
                    else if (attr.WasFailed)
                    {
                        condition = "Ancien échec";
                        conditionBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#946200"));
                        pillColor = (Color)ColorConverter.ConvertFromString("#FFF4E5");
                    }
                    else
                    {
                        condition = "OK";
                        conditionBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B6D11"));
                        pillColor = (Color)ColorConverter.ConvertFromString("#EAF3DE");
                    }
                }

                var rowGrid = new Grid();
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                var cellPadding = new Thickness(8, 7, 4, 7);

                // addCell is declared inside the loop, so each row's cells go into that
                // iteration's rowGrid. Text that is too long is trimmed with an ellipsis and gets
                // no tooltip.
                Action<string, int, TextAlignment, Brush, FontWeight> addCell = (text, col, align, brush, weight) =>
                {
                    var cell = new TextBlock
                    {
                        Text = text,
                        FontSize = 11,
                        TextAlignment = align,
                        Foreground = brush,
                        FontWeight = weight,
                        Margin = cellPadding,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    Grid.SetColumn(cell, col);
                    rowGrid.Children.Add(cell);
                };
                addCell(attr.Id.ToString(), 0, TextAlignment.Center, textPrimary, FontWeights.Normal);
                // Pre-failure attributes get a semi-bold name, so they stand out from the others.
                addCell(attr.Name, 1, TextAlignment.Left, textPrimary, attr.PreFailure ? FontWeights.SemiBold : FontWeights.Normal);
                addCell(attr.Current.ToString(), 2, TextAlignment.Center, textPrimary, FontWeights.Normal);
                addCell(attr.Worst.ToString(), 3, TextAlignment.Center, textSecondary, FontWeights.Normal);
                // The threshold value is shown only when HasThreshold is set, which matches the
                // dash used in the condition column.
                addCell(attr.HasThreshold ? attr.Threshold.ToString() : "—", 4, TextAlignment.Center, textSecondary, FontWeights.Normal);
                if (pill)
                {
                    // The badge uses the same cell margin as the text cells and is centred in
                    // column 5, so it lines up with the "Condition" header.
                    var badge = new Border
                    {
                        Background = new SolidColorBrush(pillColor),
                        CornerRadius = new CornerRadius(20),
                        Padding = new Thickness(10, 3, 10, 3),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = cellPadding
                    };
                    badge.Child = new TextBlock
                    {
                        Text = condition,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = conditionBrush
                    };
                    Grid.SetColumn(badge, 5);
                    rowGrid.Children.Add(badge);
                }
                else
                {
                    addCell(condition, 5, TextAlignment.Center, conditionBrush, FontWeights.SemiBold);
                }

                var rowBorder = new Border
                {
                    BorderBrush = (Brush)_window.FindResource("BorderLight"),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                rowBorder.Child = rowGrid;
                tableStack.Children.Add(rowBorder);
            }
            table.Child = tableStack;
            smartContent.Children.Add(table);

            // The raw note, when present, is appended to the fixed footnote after two spaces
            // instead of being shown in its own box.
            string footnote = "Valeurs normalisées 1-253 (plus haut = mieux), sauf indication contraire du constructeur.";
            if (!string.IsNullOrEmpty(raw.Note))
            {
                footnote = footnote + "  " + raw.Note;
            }
            smartContent.Children.Add(new TextBlock
            {
                Text = footnote,
                FontSize = 10.5,
                Foreground = textSecondary,
                FontStyle = FontStyles.Italic,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });
            // The attribute-table path also returns expand, so a caller can open the section from
            // code, for example when attributes have failed.
            return expand;
        }

        /// <summary>
        /// Delegates to HealthAnalyzer, so the level shown here is always the one the analyzer's
        /// own scoring gives.
        /// </summary>
        private static HealthLevel LevelFromScore(int score)
        {
            return HealthAnalyzer.LevelFromScore(score);
        }

        // Note ajoutée au rapport de clonage quand des secteurs source n'ont pas pu être lus.
        private static string FormatBadSectorNote(List<BadRegion> regions, long totalBytes)
        {
            // A null or empty list returns an empty string, so a caller can append the result to
            // the report without checking it first.
            if (regions == null || regions.Count == 0)
            {
                return "";
            }
            // badBytes is the plain sum of the region lengths. For example, two regions of 4096
            // bytes give 8192.
            long badBytes = 0;
            foreach (BadRegion region in regions)
            {
                badBytes += region.Length;
            }
            // With one region, its offset is shown. With several, only the count is given, for
            // example "2 zones distinctes".
            string where = regions.Count == 1
                ? "à la position " + PartitionInfo.FormatBytes((ulong)regions[0].Offset)
                : regions.Count + " zones distinctes";
            // The note starts with two line breaks so it appears as a separate paragraph after the
            // report text it is appended to.
            return "\n\n⚠ Secteurs défectueux détectés sur le disque source : " + PartitionInfo.FormatBytes((ulong)badBytes)
                + " n'ont pas pu être lus (" + where + "), et ont été remplacés par des zéros. Le reste du disque a été copié normalement. Ces zones précises peuvent correspondre à des fichiers corrompus ou manquants une fois le disque en service — c'est le signe d'un disque source en fin de vie.";
        }

        /// <summary>
        /// Under 24 hours only hours are shown, for example 23 gives "23 h". Otherwise whole days
        /// are added by integer division, so 50 gives "50 h (≈ 2 j)".
        /// </summary>
        private static string FormatHours(ulong hours)
        {
            if (hours < 24UL)
            {
                return hours + " h";
            }
            ulong days = hours / 24UL;
            return hours + " h (≈ " + days + " j)";
        }

        // Diagnostic de santé d'un disque : résultat en cache pendant 10 minutes,
        // et un seul diagnostic en cours à la fois par disque.
        private static Task<DiskDiagnostics> HealthTask(DiskInfo d)
        {
            // The key comes from PartKey(d). All reads and writes of both dictionaries happen
            // under _healthLock, including inside the continuation.
            string key = PartKey(d);
            lock (_healthLock)
            {
                KeyValuePair<DateTime, DiskDiagnostics> cached;
                // An entry younger than 10 minutes is returned as an already completed task. An
                // older entry is not removed; the code falls through, runs the diagnostic again,
                // and overwrites the entry on success.
                if (_healthCache.TryGetValue(key, out cached) && (DateTime.UtcNow - cached.Key).TotalMinutes < 10)
                {
                    return Task.FromResult(cached.Value);
                }
                Task<DiskDiagnostics> running;
                // A second caller for the same key during a run gets the same task instead of
                // starting a parallel diagnostic.
                if (_healthRunning.TryGetValue(key, out running))
                {
                    return running;
                }
                // DiskDiagnostics.Run(d, 24) runs on the thread pool. The task is registered under
                // the key while the lock is still held, so no other caller can start a duplicate
                // in between.
                running = Task.Run(() => DiskDiagnostics.Run(d, 24));
                _healthRunning[key] = running;
                // The continuation always clears the running entry. Only a successful result is
                // cached, stamped with its completion time, so the 10 minutes count from when the
                // run finished. After a fault or cancellation, the next call retries, and callers
                // awaiting the returned task see the fault.
                running.ContinueWith(done =>
                {
                    lock (_healthLock)
                    {
                        _healthRunning.Remove(key);
                        if (!done.IsFaulted && !done.IsCanceled)
                        {
                            _healthCache[key] = new KeyValuePair<DateTime, DiskDiagnostics>(DateTime.UtcNow, done.Result);
                        }
                    }
                });
                return running;
            }
        }

        // Lance le diagnostic en arrière-plan pour que le résultat soit prêt à l'affichage.
        private static void WarmHealth(DiskInfo d)
        {
            // Nothing is warmed when there is no disk or while _isBusy is set. The next HealthTask
            // call then starts the diagnostic itself.
            if (d == null || _isBusy)
            {
                return;
            }
            try
            {
                // The returned task is not awaited; its result reaches the cache through the
                // continuation. The empty catch only covers exceptions thrown synchronously here,
                // not faults inside the task.
                HealthTask(d);
            }
            catch
            {
            }
        }
    }
}

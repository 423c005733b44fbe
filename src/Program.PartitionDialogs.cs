/*
 * Builds the modal WPF dialogs behind the partition tools: a disk-health warning, a picker and
 * size dialog for shrinking, and confirmation dialogs for formatting and deleting a partition.
 * Each dialog is a borderless window owned by the main window and assembled in code, with a
 * 52-pixel draggable header row above an auto-height body, and it asks for rounded corners once
 * its native handle exists. Shrinking runs from the picker to OnShrinkPartitionClick, which reads
 * size limits on a worker thread, then to the size dialog, whose typed text travels back through
 * Window.Tag to ShrinkPartitionTo. Format and delete first confirm, then may fetch a certification
 * for boot partitions, read disk health off the UI thread and show warnings, and finally hand a
 * command name and its arguments to LaunchBackendJob. Shared state read here includes _window,
 * _allDisks, _isBusy and _cmbSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DiskCloner
{
    public static partial class Program
    {
        // ==================== DISK HEALTH PRE-CHECK (SMART + PhysicalDiskInfo) ====================

        static Window BuildHealthWarningDialog(List<DiskHealthPair> bad)
        {
            // Builds the health warning dialog but does not show it, so the caller chooses when to
            // call ShowDialog: true means the user pressed the proceed button and false means
            // cancel. Both text brushes come from the main window's resources, so the dialog
            // follows the application theme.
            Brush textPrimary   = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");

            // The header takes the colour of the worst entry. A single Critical pair makes the
            // whole header use Critical colours; otherwise Warning colours are used, whatever the
            // other levels in the list are.
            bool anyCritical = bad.Any(p => p.Health.Level == HealthLevel.Critical);
            Color headerBg, bodyBg;
            string headerIcon;
            // HealthColors fills its out parameters with an accent colour, a background colour and
            // an icon glyph. headerBg is also used for the proceed button below, so the button
            // matches the header.
            HealthColors(anyCritical ? HealthLevel.Critical : HealthLevel.Warning,
                         out headerBg, out bodyBg, out headerIcon);

            Window dlg = new Window();
            dlg.Owner = _window;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // With WindowStyle.None there is no system title bar, so the custom header row handles
            // dragging and the two buttons are the way to close the dialog.
            dlg.WindowStyle = WindowStyle.None;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Width = 500;
            // Only the width is fixed; SizeToContent.Height lets the window grow with the number
            // of disk cards and warning lines.
            dlg.SizeToContent = SizeToContent.Height;
            dlg.Background = System.Windows.Media.Brushes.White;
            dlg.Icon = IconData.GetBitmap();

            Grid outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid header = new Grid { Background = new SolidColorBrush(headerBg) };
            header.Children.Add(new TextBlock
            {
                Text = "Disque en mauvaise santé détecté",
                Foreground = System.Windows.Media.Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 0, 0, 0)
            });
            // DragMove must be called while the left button is down, which is true inside this
            // handler; checking ClickCount == 1 makes double clicks on the header do nothing.
            header.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };
            Grid.SetRow(header, 0);
            outer.Children.Add(header);

            StackPanel body = new StackPanel { Margin = new Thickness(24) };

            // Adds one rounded card per entry in bad. An empty list still gives a valid dialog
            // with only the closing message and the buttons, but the callers in this file show it
            // only when the list has entries.
            foreach (DiskHealthPair pair in bad)
            {
                Color rowFg, rowBg;
                string rowIcon;
                // Each card takes its own colours from that disk's level: rowFg for the badge, the
                // title and the bullet lines, and rowBg for the card background.
                HealthColors(pair.Health.Level, out rowFg, out rowBg, out rowIcon);

                Border card = new Border
                {
                    Background = new SolidColorBrush(rowBg),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 14)
                };
                StackPanel inner = new StackPanel();

                StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                Border iconBadge = new Border
                {
                    Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                    Background = new SolidColorBrush(rowFg), Margin = new Thickness(0, 0, 12, 0)
                };
                // The badge glyph is drawn with the Segoe MDL2 Assets font, so rowIcon has to be a
                // character from that icon font to render as an icon.
                iconBadge.Child = new TextBlock
                {
                    Text = rowIcon,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 15, Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                titleRow.Children.Add(iconBadge);
                StackPanel titleText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                titleText.Children.Add(new TextBlock
                {
                    Text = pair.RoleLabel + " — Santé : " + pair.Health.LevelLabel,
                    FontSize = 14, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(rowFg)
                });
                // MaxWidth 320 makes long disk names wrap beside the 34-pixel badge instead of
                // pushing the card wider than the 500-pixel dialog.
                titleText.Children.Add(new TextBlock
                {
                    Text = "Disque " + pair.Disk.Number + " — " + pair.Disk.DisplayName + " (" + pair.Disk.SizeFormatted + ")",
                    FontSize = 12, Foreground = textPrimary,
                    Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 320
                });
                titleRow.Children.Add(titleText);
                inner.Children.Add(titleRow);

                // Each warning string becomes one bullet line under the title; a health result
                // with no warnings gives a card with only its title row.
                foreach (string w in pair.Health.Warnings)
                {
                    inner.Children.Add(new TextBlock
                    {
                        Text = "• " + w, FontSize = 12, Foreground = new SolidColorBrush(rowFg),
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3)
                    });
                }

                card.Child = inner;
                body.Children.Add(card);
            }

            body.Children.Add(new TextBlock
            {
                Text = "Vous pouvez choisir de continuer quand même, mais le risque d'échec ou de perte de données est plus élevé avec un disque dans cet état.",
                FontSize = 12.5, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18)
            });

            StackPanel buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Button cancelBtn = MakeFlatButton("Annuler",
                (Color)ColorConverter.ConvertFromString("#EEF0F3"),
                (Color)ColorConverter.ConvertFromString("#24272D"));
            cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            // Setting DialogResult on a window opened with ShowDialog closes it, and ShowDialog
            // then returns that value to the caller.
            cancelBtn.Click += delegate { dlg.DialogResult = false; };
            buttonRow.Children.Add(cancelBtn);

            Button proceedBtn = MakeFlatButton("Continuer quand même", headerBg, System.Windows.Media.Colors.White);
            proceedBtn.Click += delegate { dlg.DialogResult = true; };
            buttonRow.Children.Add(proceedBtn);

            body.Children.Add(buttonRow);
            Grid.SetRow(body, 1);
            outer.Children.Add(body);

            dlg.Content = outer;
            // SourceInitialized is the first event raised after the Win32 handle exists, so this
            // is the earliest point where the handle can go to native code. The call is a "Try",
            // and its result is not checked, so the dialog still works with square corners.
            dlg.SourceInitialized += delegate
            {
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(h);
            };
            return dlg;
        }

        // ==================== SHRINK A PARTITION (Windows-native) ====================

        static void ShowShrinkPartitionPicker()
        {
            // Entry point of the shrink flow: it leaves without showing anything when the license
            // check fails or another operation has set _isBusy.
            if (!EnsureLicensed()) { return; }
            if (_isBusy) return;
            // Keeps only disks whose PartitionStyle is non-zero, which matches the message below
            // about disks without a partition table. An empty result shows a warning instead of
            // the picker.
            List<DiskInfo> candidates = _allDisks.Where(d => d.PartitionStyle != 0).ToList();
            if (candidates.Count == 0)
            {
                ShowResultDialog("warning", "Aucun disque disponible", "Aucun disque avec une table de partitions n'est détecté.");
                return;
            }

            Brush textPrimary   = (Brush)_window.FindResource("TextPrimary");

            Window dlg = new Window();
            dlg.Owner = _window;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.WindowStyle = WindowStyle.None;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Width = 460; dlg.SizeToContent = SizeToContent.Height;
            dlg.Background = System.Windows.Media.Brushes.White;
            dlg.Icon = IconData.GetBitmap();

            Grid outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid header = new Grid { Background = (Brush)_window.FindResource("RibbonGradient") };
            header.Children.Add(new TextBlock
            {
                Text = "Réduire une partition", Foreground = System.Windows.Media.Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0)
            });
            header.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };
            Grid.SetRow(header, 0);
            outer.Children.Add(header);

            StackPanel body = new StackPanel { Margin = new Thickness(24) };

            body.Children.Add(new TextBlock { Text = "DISQUE", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = (Brush)_window.FindResource("TextMuted"), Margin = new Thickness(0, 0, 0, 8) });
            // The disk list is the filtered candidates and shows HeaderLabel. Selecting index 0 is
            // valid because the empty case has already returned.
            ComboBox diskCombo = new ComboBox { Style = (Style)_window.FindResource("LightCombo"), Height = 38, ItemsSource = candidates, DisplayMemberPath = "HeaderLabel", Margin = new Thickness(0, 0, 0, 16) };
            diskCombo.SelectedIndex = 0;
            body.Children.Add(diskCombo);

            body.Children.Add(new TextBlock { Text = "PARTITION", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = (Brush)_window.FindResource("TextMuted"), Margin = new Thickness(0, 0, 0, 8) });
            ComboBox partCombo = new ComboBox { Style = (Style)_window.FindResource("LightCombo"), Height = 38, DisplayMemberPath = "ChoiceLabel", Margin = new Thickness(0, 0, 0, 18) };
            body.Children.Add(partCombo);

            // token counts how many times the partition list has been rebuilt; the refresh
            // delegate and the OK handler share it as a captured local.
            int token = 0;
            // Rebuilds the partition list for the selected disk. It clears ItemsSource first so
            // the previous disk's partitions and selection disappear, then lists only allocated
            // partitions and selects the first one if there is any. If no disk is selected, the
            // list stays empty.
            Action refreshParts = delegate
            {
                partCombo.ItemsSource = null;
                token++;
                DiskInfo d = diskCombo.SelectedItem as DiskInfo;
                if (d == null) return;
                partCombo.ItemsSource = d.Partitions.Where(p => !p.IsUnallocated).ToList();
                if (partCombo.Items.Count > 0) partCombo.SelectedIndex = 0;
            };
            diskCombo.SelectionChanged += delegate { refreshParts(); };
            // The explicit first call fills the list for the preselected disk, because
            // SelectionChanged was hooked after SelectedIndex was set and did not fire for it.
            refreshParts();

            StackPanel btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Button cancelBtn   = MakeFlatButton("Annuler",
                (Color)ColorConverter.ConvertFromString("#EEF0F3"),
                (Color)ColorConverter.ConvertFromString("#24272D"));
            cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            cancelBtn.Click += delegate { dlg.DialogResult = false; };
            btnRow.Children.Add(cancelBtn);
            Button okBtn = MakeFlatButton("Continuer", AccentColor, System.Windows.Media.Colors.White);
            // The OK button closes the picker with DialogResult false and starts the shrink flow
            // itself, so the picker's ShowDialog result is never used. The flow starts only when
            // both a disk and a partition are selected.
            okBtn.Click += delegate
            {
                int tok = token;
                DiskInfo d = diskCombo.SelectedItem as DiskInfo;
                PartitionInfo p = partCombo.SelectedItem as PartitionInfo;
                dlg.DialogResult = false;
                // OnShrinkPartitionClick is async void, so it runs only up to its first await
                // before this handler returns; its size dialog opens later, after the picker has
                // closed.
                if (d != null && p != null && tok == token)
                    OnShrinkPartitionClick(d, p);
            };
            btnRow.Children.Add(okBtn);
            body.Children.Add(btnRow);

            Grid.SetRow(body, 1);
            outer.Children.Add(body);
            dlg.Content = outer;
            dlg.SourceInitialized += delegate
            {
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(h);
            };
            // Blocks in a nested message loop until one of the buttons closes the window; the
            // return value is ignored because OK has already started the work.
            dlg.ShowDialog();
        }

        static async void OnShrinkPartitionClick(DiskInfo disk, PartitionInfo p)
        {
            if (!EnsureLicensed()) { return; }
            // Leaves silently when p is unallocated or is not among this disk's allocated
            // partitions, so only a partition that the disk lists can be shrunk.
            if (p.IsUnallocated || disk.Partitions.Where(x => !x.IsUnallocated).ToList().IndexOf(p) < 0) return;

            // The size query runs on the thread pool so the window stays responsive. The await
            // resumes on the UI thread, where the dialogs below must be created. A null result
            // means the sizes could not be read.
            PartitionSizeInfo info = await Task.Run(() => GetPartitionSizeInfoForDisplay(disk, p));
            if (info == null)
            {
                ShowResultDialog("error", "Erreur",
                    "Impossible de lire les informations de taille de cette partition. Vérifiez qu'elle est montée et que Windows l'indexe correctement.");
                return;
            }

            Window dlg = BuildShrinkPartitionDialog(disk, p, info);
            // Only an explicit true from the Réduire button continues. The dialog's Tag holds the
            // raw text of the size box, which ShrinkPartitionTo receives as a string.
            if (dlg.ShowDialog() != true) return;
            ShrinkPartitionTo(disk, p, info, dlg.Tag as string);
        }

        static Window BuildShrinkPartitionDialog(DiskInfo disk, PartitionInfo p, PartitionSizeInfo info)
        {
            Brush textPrimary   = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");
            // Converts the minimum from bytes to binary gigabytes (1024³) and rounds up to two
            // decimals, so the value shown and proposed is never below Windows' limit after it is
            // formatted with "0.00". Example: 53,687,091,200 bytes is exactly 50 → 50.00, and
            // 50.001 becomes 50.01.
            double minGb        = Math.Ceiling(info.Min / 1024.0 / 1024.0 / 1024.0 * 100.0) / 100.0;
            // The current size is left unrounded; it is the upper bound for every value the dialog
            // applies.
            double curGb        = info.Current / 1024.0 / 1024.0 / 1024.0;

            Window dlg = new Window();
            dlg.Owner = _window;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.WindowStyle = WindowStyle.None;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Width = 480; dlg.SizeToContent = SizeToContent.Height;
            dlg.Background = System.Windows.Media.Brushes.White;
            dlg.Icon = IconData.GetBitmap();

            Grid outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid header = new Grid { Background = (Brush)_window.FindResource("RibbonGradient") };
            header.Children.Add(new TextBlock
            {
                Text = "Réduire une partition", Foreground = System.Windows.Media.Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0)
            });
            header.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };
            Grid.SetRow(header, 0);
            outer.Children.Add(header);

            StackPanel body = new StackPanel { Margin = new Thickness(24) };

            body.Children.Add(new TextBlock
            {
                Text = "Disque " + disk.Number + "  ·  Partition " + p.PartitionNumber + (string.IsNullOrEmpty(p.DriveLetter) ? "" : " (" + p.DriveLetter + ":)"),
                FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = textPrimary,
                Margin = new Thickness(0, 0, 0, 4)
            });
            body.Children.Add(new TextBlock
            {
                Text = "Taille actuelle : " + p.SizeFormatted,
                FontSize = 12.5, Foreground = textSecondary, Margin = new Thickness(0, 0, 0, 2)
            });
            body.Children.Add(new TextBlock
            {
                Text = "Taille minimale possible (selon Windows) : " + minGb.ToString("0.00") + " Go",
                FontSize = 12.5, Foreground = textSecondary, Margin = new Thickness(0, 0, 0, 18)
            });

            Color accent    = AccentColor;
            Color freedBg   = (Color)ColorConverter.ConvertFromString("#DDE1E7");

            // Dragging makes sense only when the current size is above the minimum. When it is
            // not, there is nothing to free and the handle is disabled further down.
            bool      canDrag = curGb > minGb;

            // The bar is a 424×52 canvas. Its grey background stands for the space that would be
            // freed, and keptRect grows from the left edge in the accent colour for the space that
            // is kept.
            Border barBorder = new Border { Width = 424, Height = 52, CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(freedBg), ClipToBounds = true, Margin = new Thickness(0, 0, 0, 10) };
            Canvas barCanvas = new Canvas { Width = 424, Height = 52 };
            Rectangle keptRect = new Rectangle { Fill = new SolidColorBrush(accent), Height = 52, Width = 0 };
            Canvas.SetLeft(keptRect, 0); Canvas.SetTop(keptRect, 0);
            barCanvas.Children.Add(keptRect);

            // The Thumb's look is built with FrameworkElementFactory: a white rounded border with
            // an accent outline holding two centred 2×18 grey grip lines.
            ControlTemplate tpl = new ControlTemplate(typeof(Thumb));
            FrameworkElementFactory bf = new FrameworkElementFactory(typeof(Border));
            bf.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.White);
            bf.SetValue(Border.BorderBrushProperty, new SolidColorBrush(accent));
            bf.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            bf.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            FrameworkElementFactory sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            sp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            sp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            for (int d = 0; d < 2; d++)
            {
                FrameworkElementFactory dot = new FrameworkElementFactory(typeof(Rectangle));
                dot.SetValue(FrameworkElement.WidthProperty, 2.0);
                dot.SetValue(FrameworkElement.HeightProperty, 18.0);
                dot.SetValue(Shape.FillProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9AA1AC")));
                dot.SetValue(FrameworkElement.MarginProperty, new Thickness(1.5, 0, 1.5, 0));
                sp.AppendChild(dot);
            }
            bf.AppendChild(sp);
            tpl.VisualTree = bf;

            // The handle is 18 pixels wide, so its left edge can travel from 0 to 406 (424 − 18).
            // The same 406 is the scale for both the drag and applyValue.
            Thumb handle = new Thumb { Width = 18, Height = 52, Template = tpl, Cursor = Cursors.SizeWE };
            Canvas.SetTop(handle, 0);
            barCanvas.Children.Add(handle);

            barBorder.Child = barCanvas;
            body.Children.Add(barBorder);

            Grid labelsGrid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            labelsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            labelsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock keptLabel  = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(accent) };
            Grid.SetColumn(keptLabel, 0); labelsGrid.Children.Add(keptLabel);
            TextBlock freedLabel = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = textSecondary, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Grid.SetColumn(freedLabel, 1); labelsGrid.Children.Add(freedLabel);
            body.Children.Add(labelsGrid);

            body.Children.Add(new TextBlock { Text = "NOUVELLE TAILLE (GO)", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = (Brush)_window.FindResource("TextMuted"), Margin = new Thickness(0, 0, 0, 8) });
            TextBox sizeBox = new TextBox { Style = (Style)_window.FindResource("FieldBox"), Height = 38, Text = minGb.ToString("0.00") };
            body.Children.Add(sizeBox);

            TextBlock errText = new TextBlock { FontSize = 12, Foreground = (Brush)_window.FindResource("DangerRed"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            body.Children.Add(errText);

            // updatingFromBar is a re-entry flag shared by applyValue and the TextChanged handler.
            // It stops the text written by applyValue from starting TextChanged again, and it
            // stops text the user is typing from being rewritten, so typing "12" is not turned
            // into "12.00" while the user is still editing.
            bool updatingFromBar = false;
            Action<double> applyValue = null;
            // Clamps gb to the range minGb to curGb, then draws the bar and labels from it.
            // Example with curGb 100 and gb 60: ratio = 0.4, kept = 406 − 0.4 × 406 = 243.6, so
            // keptRect is 243.6 pixels wide and the handle sits just to its right.
            applyValue = delegate(double gb)
            {
                if (gb < minGb) gb = minGb;
                if (gb > curGb) gb = curGb;
                // The curGb <= 0 guard avoids dividing by zero; ratio is also clamped to the range
                // 0 to 1.
                double ratio = (curGb <= 0) ? 0 : Math.Max(0, Math.Min(1, 1.0 - (gb / curGb)));
                double barWidth = 424.0 - 18.0;
                double kept = barWidth - ratio * barWidth;
                keptRect.Width = kept;
                Canvas.SetLeft(handle, kept);

                // Because gb has already been clamped, the freed amount is between 0 and curGb −
                // minGb.
                double freed = curGb - gb;
                keptLabel.Text  = "Conservé : " + gb.ToString("0.00") + " Go";
                freedLabel.Text = "Libéré : " + freed.ToString("0.00") + " Go";

                // The box is rewritten only when the change comes from the bar. When the user
                // types, the box keeps the text as entered even if it is out of range, while the
                // bar and labels show the clamped value.
                if (!updatingFromBar)
                {
                    updatingFromBar = true;
                    sizeBox.Text = gb.ToString("0.00");
                    updatingFromBar = false;
                }
            };

            // Moves the handle by the drag offset, keeps it between 0 and 406, and converts its
            // position to a proportional size. Example with curGb 100: left 203 gives 50 GB.
            handle.DragDelta += delegate(object s, DragDeltaEventArgs e)
            {
                if (!canDrag) return;
                double left = Canvas.GetLeft(handle) + e.HorizontalChange;
                if (left < 0) left = 0;
                if (left > 424 - 18) left = 424 - 18;
                Canvas.SetLeft(handle, left);
                keptRect.Width = left;
                double gb = curGb * (left / (424 - 18));
                // applyValue clamps again to minGb and moves the handle back. With minGb 30, a
                // drag to left 50 (about 12.3 GB) snaps the handle back to 121.8, so the bar
                // cannot go below the minimum.
                applyValue(gb);
            };

            sizeBox.TextChanged += delegate
            {
                if (updatingFromBar) return;
                double gb;
                // Accepts either a comma or a dot as the decimal separator by replacing the comma
                // and parsing with the invariant culture. Text that does not parse leaves the bar
                // and labels as they were.
                if (double.TryParse(sizeBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out gb))
                {
                    // Setting the flag makes applyValue skip writing back to the box, so parsing
                    // is followed only by redrawing the bar and labels.
                    updatingFromBar = true;
                    applyValue(gb);
                    updatingFromBar = false;
                }
            };

            // The dialog opens proposing the minimum size, which shows the largest amount that can
            // be freed.
            applyValue(minGb);
            // Disabling the handle is in addition to the canDrag check inside DragDelta.
            if (!canDrag) handle.IsEnabled = false;

            body.Children.Add(new TextBlock
            {
                Text = "L'espace libéré apparaîtra comme « non alloué » à la fin du disque, prêt pour un disque de destination plus petit. Cette opération est effectuée par Windows lui-même (comme dans le Gestionnaire de disques) ; elle ne modifie pas les fichiers de la partition.",
                FontSize = 11.5, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 18)
            });

            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Button cancelBtn = MakeFlatButton("Annuler",
                (Color)ColorConverter.ConvertFromString("#EEF0F3"),
                (Color)ColorConverter.ConvertFromString("#24272D"));
            cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            cancelBtn.Click += delegate { dlg.DialogResult = false; };
            row.Children.Add(cancelBtn);
            Button okBtn = MakeFlatButton("Réduire", AccentColor, System.Windows.Media.Colors.White);
            // Tag takes the box text as it stands, not the clamped number shown on the bar; the
            // caller reads it after ShowDialog returns true.
            okBtn.Click += delegate { dlg.Tag = sizeBox.Text; dlg.DialogResult = true; };
            row.Children.Add(okBtn);
            body.Children.Add(row);

            Grid.SetRow(body, 1);
            outer.Children.Add(body);
            dlg.Content = outer;
            dlg.SourceInitialized += delegate
            {
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(h);
            };
            return dlg;
        }

        static string SystemDiskWarningPrefix(DiskInfo disk)
        {
            // Returns a warning paragraph that ends in a blank line when the disk is protected,
            // and an empty string otherwise, so callers can put it in front of their own text
            // without checking.
            return disk.IsProtected
                ? "⚠️ ATTENTION : ce disque est celui sur lequel Windows est installé. Cette action PEUT EMPÊCHER VOTRE ORDINATEUR DE DÉMARRER.\n\n"
                : "";
        }

        // ==================== FORMAT A PARTITION (Windows-native) ====================

        static async void OnFormatPartitionClick(DiskInfo disk, PartitionInfo p)
        {
            // Same entry checks as shrinking: license first, then the partition must be allocated
            // and listed on this disk.
            if (!EnsureLicensed()) { return; }
            if (p.IsUnallocated || disk.Partitions.Where(x => !x.IsUnallocated).ToList().IndexOf(p) < 0) return;

            Brush textPrimary   = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");

            Window dlg = new Window();
            dlg.Owner = _window;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.WindowStyle = WindowStyle.None;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Width = 480; dlg.SizeToContent = SizeToContent.Height;
            dlg.Background = System.Windows.Media.Brushes.White;
            dlg.Icon = IconData.GetBitmap();

            Grid outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid header = new Grid { Background = (Brush)_window.FindResource("RibbonGradient") };
            header.Children.Add(new TextBlock
            {
                Text = "Partition " + p.PartitionNumber + " · Disque " + p.DiskNumber, Foreground = System.Windows.Media.Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0)
            });
            header.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };
            Grid.SetRow(header, 0);
            outer.Children.Add(header);

            StackPanel body = new StackPanel { Margin = new Thickness(24) };

            body.Children.Add(new TextBlock { Text = "SYSTÈME DE FICHIERS", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = (Brush)_window.FindResource("TextMuted"), Margin = new Thickness(0, 0, 0, 8) });
            // The file system list offers exactly NTFS, exFAT and FAT32, with NTFS selected.
            ComboBox fsCombo = new ComboBox { Style = (Style)_window.FindResource("LightCombo"), Height = 38, Margin = new Thickness(0, 0, 0, 16) };
            fsCombo.Items.Add("NTFS");
            fsCombo.Items.Add("exFAT");
            fsCombo.Items.Add("FAT32");
            fsCombo.SelectedIndex = 0;
            body.Children.Add(fsCombo);

            body.Children.Add(new TextBlock { Text = "ÉTIQUETTE (VOLUME)", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = (Brush)_window.FindResource("TextMuted"), Margin = new Thickness(0, 0, 0, 8) });
            TextBox labelBox = new TextBox { Style = (Style)_window.FindResource("FieldBox"), Height = 38, Margin = new Thickness(0, 0, 0, 18) };
            body.Children.Add(labelBox);

            // The system-disk warning is added in front of the erase warning only for a protected
            // disk.
            body.Children.Add(new TextBlock
            {
                Text = SystemDiskWarningPrefix(disk) + "Cette partition sera entièrement effacée (comme si l'on relançait Windows depuis un disque d'installation). Cette action est irréversible.",
                FontSize = 12, Foreground = (Brush)_window.FindResource("WarningAmber"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18)
            });

            StackPanel btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Button cancelBtn   = MakeFlatButton("Annuler",
                (Color)ColorConverter.ConvertFromString("#EEF0F3"),
                (Color)ColorConverter.ConvertFromString("#24272D"));
            cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            cancelBtn.Click += delegate { dlg.DialogResult = false; };
            btnRow.Children.Add(cancelBtn);
            Button okBtn = MakeFlatButton("Formater", AccentColor, System.Windows.Media.Colors.White);
            okBtn.Click += delegate
            {
                // A trimmed label longer than 32 characters shows a warning and leaves the dialog
                // open, because DialogResult is not set. The same trimmed text is what gets sent
                // to the backend.
                if (labelBox.Text.Trim().Length > 32)
                {
                    ShowResultDialog("warning", "Étiquette trop longue", "L'étiquette (volume) ne peut pas dépasser 32 caractères.");
                    return;
                }
                dlg.DialogResult = true;
            };
            btnRow.Children.Add(okBtn);
            body.Children.Add(btnRow);

            Grid.SetRow(body, 1);
            outer.Children.Add(body);
            dlg.Content = outer;
            dlg.SourceInitialized += delegate
            {
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(h);
            };

            // Nothing is checked or fetched until the user confirms this dialog; cancelling ends
            // the method.
            bool? choice = dlg.ShowDialog();
            if (choice != true) return;

            // Falls back to NTFS if the selected item is not a string.
            string fs = fsCombo.SelectedItem as string ?? "NTFS";
            string label = labelBox.Text.Trim();

            // A certification is fetched only for partitions whose role is Boot; for every other
            // partition cert stays null and both certification checks below are skipped.
            CertificationResult cert = null;
            if (p.Role == PartitionRole.Boot)
                cert = await CertificationService.FetchCertificationAsync(disk, false);

            // Reads the disk's health on the thread pool. Only levels other than Good and Unknown
            // are reported, so a disk whose health cannot be read raises no warning. The list
            // holds at most this one disk.
            List<DiskHealthPair> healthBad = await Task.Run(() =>
            {
                List<DiskHealthPair> bad = new List<DiskHealthPair>();
                DiskHealthInfo th = DiskHealth.Read(disk.Number, disk.BusType);
                if (th.Level != HealthLevel.Good && th.Level != HealthLevel.Unknown)
                    bad.Add(new DiskHealthPair { Disk = disk, RoleLabel = disk.IsProtected ? "Disque de démarrage" : "Disque", Health = th });
                return bad;
            });
            // Showing the health warning is optional, but declining it aborts the format.
            if (healthBad.Count > 0)
            {
                Window healthDlg = BuildHealthWarningDialog(healthBad);
                if (healthDlg.ShowDialog() != true) return;
            }
            // A null decision means there is no clear verdict, so the user is asked to choose.
            // Accepting sets UserOverride, which lets the operation pass the Block/Warn check that
            // follows.
            if (cert != null && cert.Decision == null)
            {
                Window conflictDlg = BuildCertificationConflictDialog(cert, "formater cette partition");
                bool? choice2 = conflictDlg.ShowDialog();
                if (choice2 != true) return;
                cert.UserOverride = true;
            }
            // A Block or Warn decision stops the operation and shows the certification message,
            // unless UserOverride is already set. Any other decision continues.
            if (cert != null && !cert.UserOverride && (cert.Decision == CertificationDecision.Block || cert.Decision == CertificationDecision.Warn))
            {
                ShowResultDialog("warning", "Formatage interrompu", cert.Message);
                return;
            }

            // Builds the summary shown with the job: disk, partition and size, the target file
            // system, and the label only when it is not empty.
            string header2 = "Disque " + disk.Number + " (" + disk.DisplayName + ")\nPartition " + p.PartitionNumber + " — " + p.SizeFormatted + SomeRoomLabel(p) + "\nFormater en " + fs + (label.Length > 0 ? " — Étiquette : " + label : "") + "\n\n";
            string prefix = SystemDiskWarningPrefix(disk);
            // Hands over the display title, the summary ending in a question, the backend command
            // "format-partition" and its arguments: disk number, partition number, file system and
            // label.
            LaunchBackendJob("FORMAT (Partition)", header2 + (prefix.Length > 0 ? prefix : "") + "Cette partition sera entièrement effacée. Cette action est irréversible. Continuer ?", "format-partition", disk.Number, p.PartitionNumber, fs, label);
        }

        // ==================== DELETE A PARTITION (Windows-native) ====================

        static async void OnDeletePartitionClick(DiskInfo disk, PartitionInfo p)
        {
            if (!EnsureLicensed()) { return; }
            // The index is computed only to check that p belongs to this disk's allocated
            // partitions; a negative index or an unallocated partition ends the method.
            int idx = disk.Partitions.Where(x => !x.IsUnallocated).ToList().IndexOf(p);
            if (p.IsUnallocated || idx < 0) return;

            Brush textPrimary   = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");

            Window dlg = new Window();
            dlg.Owner = _window;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.WindowStyle = WindowStyle.None;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Width = 460; dlg.SizeToContent = SizeToContent.Height;
            dlg.Background = System.Windows.Media.Brushes.White;
            dlg.Icon = IconData.GetBitmap();

            Grid outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid header = new Grid { Background = (Brush)_window.FindResource("RibbonGradient") };
            header.Children.Add(new TextBlock
            {
                Text = "Partition " + p.PartitionNumber + " · Disque " + disk.Number, Foreground = System.Windows.Media.Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0)
            });
            header.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };
            Grid.SetRow(header, 0);
            outer.Children.Add(header);

            StackPanel body = new StackPanel { Margin = new Thickness(24) };
            body.Children.Add(new TextBlock
            {
                Text = "Cette action est irréversible.",
                FontSize = 12, Foreground = (Brush)_window.FindResource("WarningAmber"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18)
            });
            StackPanel btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Button cancelBtn   = MakeFlatButton("Annuler",
                (Color)ColorConverter.ConvertFromString("#EEF0F3"),
                (Color)ColorConverter.ConvertFromString("#24272D"));
            cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            cancelBtn.Click += delegate { dlg.DialogResult = false; };
            btnRow.Children.Add(cancelBtn);
            // The delete button takes its colour from the DangerRed resource, which must be a
            // SolidColorBrush for this cast to work.
            Button okBtn = MakeFlatButton("Supprimer", ((SolidColorBrush)_window.FindResource("DangerRed")).Color, System.Windows.Media.Colors.White);
            okBtn.Click += delegate { dlg.DialogResult = true; };
            btnRow.Children.Add(okBtn);
            body.Children.Add(btnRow);

            Grid.SetRow(body, 1);
            outer.Children.Add(body);
            dlg.Content = outer;
            dlg.SourceInitialized += delegate
            {
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(h);
            };

            // As with formatting, certification and health are checked only after the user
            // confirms this first dialog.
            bool? choice = dlg.ShowDialog();
            if (choice != true) return;

            CertificationResult cert = null;
            if (p.Role == PartitionRole.Boot)
                cert = await CertificationService.FetchCertificationAsync(disk, false);

            // Same health read as for formatting: it runs off the UI thread, and only levels other
            // than Good and Unknown produce a warning.
            List<DiskHealthPair> healthBad = await Task.Run(() =>
            {
                List<DiskHealthPair> bad = new List<DiskHealthPair>();
                DiskHealthInfo th = DiskHealth.Read(disk.Number, disk.BusType);
                if (th.Level != HealthLevel.Good && th.Level != HealthLevel.Unknown)
                    bad.Add(new DiskHealthPair { Disk = disk, RoleLabel = disk.IsProtected ? "Disque de démarrage" : "Disque", Health = th });
                return bad;
            });
            if (healthBad.Count > 0)
            {
                Window healthDlg = BuildHealthWarningDialog(healthBad);
                if (healthDlg.ShowDialog() != true) return;
            }
            // A null decision asks the user, and accepting sets the override. A Block or Warn
            // decision without an override stops the deletion below.
            if (cert != null && cert.Decision == null)
            {
                Window conflictDlg = BuildCertificationConflictDialog(cert, "supprimer cette partition");
                bool? choice2 = conflictDlg.ShowDialog();
                if (choice2 != true) return;
                cert.UserOverride = true;
            }
            if (cert != null && !cert.UserOverride && (cert.Decision == CertificationDecision.Block || cert.Decision == CertificationDecision.Warn))
            {
                ShowResultDialog("warning", "Suppression interrompue", cert.Message);
                return;
            }

            string prefix = SystemDiskWarningPrefix(disk);
            // Starts the backend job "delete-partition" with only the disk and partition numbers,
            // after a summary that includes the system-disk warning when it applies.
            LaunchBackendJob("SUPPRIMER (Partition)", "Disque " + disk.Number + " (" + disk.DisplayName + ")\nPartition " + p.PartitionNumber + " — " + p.SizeFormatted + "\n\n" + (prefix.Length > 0 ? prefix : "") + "La partition et ses données seront supprimées définitivement. Cette action est irréversible. Continuer ?",
                "delete-partition", disk.Number, p.PartitionNumber);
        }

        static FrameworkElement WithColumn(FrameworkElement el, int col)
        {
            // Sets the Grid column and returns the same element, so it can be used inline where a
            // child is added.
            Grid.SetColumn(el, col);
            return el;
        }

        static Brush GetTypeColor(PartitionInfo p)
        {
            // The checks run in order and the first match wins: unallocated, then the TypeLabel
            // substrings EFI, réservée and récupération (case-insensitive), then the file systems
            // NTFS and FAT32, and finally a default blue. A partition whose TypeLabel contains EFI
            // gets the EFI colour whatever its file system is. Each call returns a new brush.
            if (p.IsUnallocated)
                return new SolidColorBrush(Color.FromRgb(217, 220, 225));
            if (p.TypeLabel.IndexOf("EFI", StringComparison.OrdinalIgnoreCase) >= 0)
                return new SolidColorBrush(Color.FromRgb(169, 204, 227));
            if (p.TypeLabel.IndexOf("réservée", StringComparison.OrdinalIgnoreCase) >= 0)
                return new SolidColorBrush(Color.FromRgb(111, 168, 220));
            if (p.TypeLabel.IndexOf("récupération", StringComparison.OrdinalIgnoreCase) >= 0)
                return new SolidColorBrush(Color.FromRgb(63, 167, 150));
            if (string.Equals(p.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
                return new SolidColorBrush(Color.FromRgb(46, 92, 138));
            if (string.Equals(p.FileSystem, "FAT32", StringComparison.OrdinalIgnoreCase))
                return new SolidColorBrush(Color.FromRgb(127, 179, 232));
            return new SolidColorBrush(Color.FromRgb(74, 144, 217));
        }

        static void RefreshSourceCombo()
        {
            // Remembers the selected disk by its Number rather than by reference, so the selection
            // can move to a different DiskInfo object that has the same number.
            uint? prevSource = _cmbSource.SelectedItem != null ? (uint?)((DiskInfo)_cmbSource.SelectedItem).Number : null;
            // Setting ItemsSource again makes the combo show the current _allDisks list.
            _cmbSource.ItemsSource = _allDisks;
            if (_allDisks.Count > 0)
            {
                // When nothing was selected before, or that disk is no longer in the list, the
                // match is null and the first disk is selected instead. An empty list leaves the
                // combo with no selection.
                DiskInfo prevSourceDisk = _allDisks.FirstOrDefault(delegate(DiskInfo d) { return prevSource.HasValue && d.Number == prevSource.Value; });
                _cmbSource.SelectedItem = prevSourceDisk != null ? prevSourceDisk : _allDisks[0];
            }
            // The target list is refreshed after the source selection is settled, so it is built
            // against the final source disk.
            UpdateTargetCombo();
        }
    }
}

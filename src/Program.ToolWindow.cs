/*
 * Builds the modal tool windows shown over the main window. A shared frameless shell has a
 * draggable header, a scrolling body and a right-aligned footer, and each specific dialog fills
 * that shell. PickFromList turns parallel label lists into checkbox or radio cards and returns the
 * chosen indices. ShowConvertDialog lays out the disk-conversion dialog, hands its controls to a
 * ConvertPage whose handlers react to selection and clicks, then picks a starting disk.
 * AddConvertCard and BuildBsodCard produce styled status and stop-code cards. Everything reads the
 * shared _window for ownership and resources; the conversion dialog also reads _allDisks and
 * _isBusy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Returns the window unshown, with its body and footer panels passed back through out
        /// parameters; the caller fills both and then calls ShowDialog. It needs _window to be set
        /// and to hold the "RibbonGradient" resource, because FindResource throws when a key is
        /// missing.
        /// </summary>
        private static Window MakeToolWindow(string title, double width, double height, out StackPanel body, out StackPanel footer)
        {
            Window dlg = new Window();
            dlg.Owner = _window;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // With no system title bar there is no caption close button or native drag, so the
            // header handler below provides dragging and footer buttons must close the window.
            dlg.WindowStyle = WindowStyle.None;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Width = width;
            // Clamps the height to the screen work area minus 40, with a floor of 420. For a
            // requested height of 720 on a 900-high work area, max(420, 860) = 860 and min(720,
            // 860) = 720. On a 600-high area the result is 560. On a 400-high area the floor wins
            // at 420, even though that is taller than the area.
            dlg.Height = Math.Min(height, Math.Max(420, SystemParameters.WorkArea.Height - 40));
            dlg.Background = Brushes.White;
            dlg.Icon = IconData.GetBitmap();
            dlg.Title = title + " — Disk Cloner E-S";
            dlg.Tag = "noscroll";

            Grid root = new Grid();
            // Fixed 50 header, star body and auto footer, so the footer keeps its natural height
            // and the body scrolls within whatever height is left.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid hdr = new Grid();
            hdr.Background = (Brush)_window.FindResource("RibbonGradient");
            hdr.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 0, 0) });
            hdr.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // Restricted to single clicks so a double click does not start a second drag;
                // DragMove is valid here because the left button is down during this event.
                if (e.ClickCount == 1) dlg.DragMove();
            };
            Grid.SetRow(hdr, 0);
            root.Children.Add(hdr);

            body = new StackPanel { Margin = new Thickness(26, 20, 26, 12) };
            // Horizontal scrolling is disabled so the body is held to the viewport width, which
            // lets wrapping text blocks wrap instead of growing sideways.
            ScrollViewer sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = body
            };
            Grid.SetRow(sv, 1);
            root.Children.Add(sv);

            footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Border footBar = new Border
            {
                Padding = new Thickness(26, 12, 26, 16),
                Background = Brushes.White,
                BorderBrush = BrH("#ECEEF2"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = footer
            };
            Grid.SetRow(footBar, 2);
            root.Children.Add(footBar);

            dlg.Content = root;
            // SourceInitialized fires once the native window exists, so the handle passed here is
            // a real one rather than zero.
            dlg.SourceInitialized += delegate { NativeMethods.TryRoundCorners(new WindowInteropHelper(dlg).Handle); };
            return dlg;
        }

        /// <summary>
        /// Returns the zero-based indices of checked entries in label order, or null when the
        /// window closes without a confirmed choice. subs is optional and matched by index. multi
        /// selects checkboxes for several picks or radio buttons for one.
        /// </summary>
        private static List<int> PickFromList(string title, string intro, List<string> labels, List<string> subs, bool multi, string okText)
        {
            StackPanel body, footer;
            Window dlg = MakeToolWindow(title, 640, 560, out body, out footer);
            body.Children.Add(Tb(intro, 12.5, FontWeights.Normal, (Brush)_window.FindResource("TextSecondary"), new Thickness(0, 0, 0, 12)));
            List<ToggleButton_> boxes = new List<ToggleButton_>();
            for (int i = 0; i < labels.Count; i++)
            {
                Border card = new Border
                {
                    BorderBrush = BrH("#E1E7F0"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                StackPanel inner = new StackPanel();
                ToggleButton_ box;
                if (multi)
                {
                    CheckBox c = new CheckBox { Style = (Style)_window.FindResource("LightCheck") };
                    box = new ToggleButton_(c);
                }
                else
                {
                    // A shared group name makes the radio buttons exclusive, so single mode yields
                    // at most one index.
                    RadioButton r = new RadioButton { GroupName = "pick" };
                    box = new ToggleButton_(r);
                }
                StackPanel line = new StackPanel { Orientation = Orientation.Horizontal };
                line.Children.Add(box.Control);
                line.Children.Add(new TextBlock { Text = labels[i], FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 500 });
                inner.Children.Add(line);
                // A subtitle is added only when subs has an entry at this index and that entry is
                // non-empty; it is indented 30 so it sits under the label text rather than under
                // the box.
                if (subs != null && i < subs.Count && subs[i].Length > 0)
                    inner.Children.Add(Tb(subs[i], 11.5, FontWeights.Normal, (Brush)_window.FindResource("TextSecondary"), new Thickness(30, 3, 0, 0)));
                card.Child = inner;
                body.Children.Add(card);
                boxes.Add(box);
            }
            // Stays null unless the OK handler assigns it; the handler captures this local, so its
            // assignment is visible after ShowDialog returns.
            List<int> result = null;
            Button cancel = MakeFlatButton("Annuler", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            cancel.Margin = new Thickness(0, 0, 10, 0);
            cancel.Click += delegate { dlg.Close(); };
            Button ok = MakeFlatButton(okText, AccentColor, Colors.White);
            ok.Click += delegate
            {
                List<int> chosen = new List<int>();
                for (int i = 0; i < boxes.Count; i++) if (boxes[i].Checked) chosen.Add(i);
                // With nothing checked, OK does nothing and the dialog stays open, so a non-null
                // result always has at least one index.
                if (chosen.Count == 0) return;
                result = chosen;
                dlg.Close();
            };
            footer.Children.Add(cancel);
            footer.Children.Add(ok);
            dlg.ShowDialog();
            return result;
        }

        /// <summary>
        /// Returns without showing anything when EnsureLicensed fails or another operation is busy;
        /// with an empty disk list it shows a warning instead.
        /// </summary>
        private static void ShowConvertDialog(DiskInfo preselect)
        {
            if (!EnsureLicensed()) return;
            if (_isBusy) return;
            if (_allDisks.Count == 0)
            {
                ShowResultDialog("warning", "Aucun disque disponible", "Aucun disque n'est détecté.");
                return;
            }
            Brush textPrimary = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");

            StackPanel body, footer;
            Window dlg = MakeToolWindow("Convertir un disque MBR ⇄ GPT", 700, 720, out body, out footer);

            body.Children.Add(Tb("Change le style de partition d'un disque (MBR ↔ GPT) sans effacer vos données ni recopier les partitions : seules les tables de partitions sont réécrites, après une sauvegarde, avec annulation automatique en cas d'erreur.",
                12.5, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 14)));

            ComboBox combo = null;
            // An empty container placed above the disk selector and handed to ConvertPage, which
            // fills it through refreshRestore.
            StackPanel restoreHost = new StackPanel();
            body.Children.Add(restoreHost);

            body.Children.Add(Tb("DISQUE À CONVERTIR", 11, FontWeights.Bold, (Brush)_window.FindResource("TextMuted"), new Thickness(0, 0, 0, 6)));
            combo = new ComboBox
            {
                Style = (Style)_window.FindResource("LightCombo"),
                Height = 38,
                Margin = new Thickness(0, 0, 0, 14)
            };
            foreach (DiskInfo d in _allDisks) combo.Items.Add(d);
            // The items are the DiskInfo objects themselves, so SelectedItem is a DiskInfo while
            // each item displays its HeaderLabel property.
            combo.DisplayMemberPath = "HeaderLabel";
            body.Children.Add(combo);

            TextBlock diskLine = Tb("", 12, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 10));
            body.Children.Add(diskLine);

            TextBlock heroTitle;
            TextBlock heroDetail;
            Action<string, string> setHero;
            Action<bool> setHeroBusy;
            // BuildConvertHero returns the panel and, through out parameters, its text blocks and
            // two setters; the setters go to the page so handlers can update the hero area.
            body.Children.Add(BuildConvertHero(out heroTitle, out heroDetail, out setHero, out setHeroBusy));

            StackPanel resultHost = new StackPanel();
            body.Children.Add(resultHost);

            Border info = new Border
            {
                Background = BrH("#E9F7EF"),
                BorderBrush = BrH("#BFE3CB"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 6, 0, 8)
            };
            StackPanel infoInner = new StackPanel();
            infoInner.Children.Add(Tb("Ce qui est garanti", 13, FontWeights.SemiBold, BrH("#1E8E3E"), new Thickness(0, 0, 0, 4)));
            infoInner.Children.Add(Tb("✓  Aucune partition n'est effacée, déplacée ni recopiée : vos fichiers ne sont pas touchés.\n" +
                "✓  Les tables actuelles sont sauvegardées dans Documents\\DiskClonerES avant toute écriture.\n" +
                "✓  Le résultat est relu et vérifié ; en cas de problème, la table d'origine est restaurée automatiquement.\n" +
                "✓  Sur un disque Windows, le démarrage est reconstruit pour le nouveau mode.",
                12, FontWeights.Normal, textPrimary, new Thickness(0)));
            info.Child = infoInner;
            body.Children.Add(info);

            Button closeBtn = MakeFlatButton("Fermer", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            closeBtn.Margin = new Thickness(0, 0, 10, 0);
            Button convertBtn = MakeFlatButton("Convertir", AccentColor, Colors.White);
            // Starts disabled; this method never enables it, and the button is passed to
            // ConvertPage along with its click handler.
            convertBtn.IsEnabled = false;
            footer.Children.Add(closeBtn);
            footer.Children.Add(convertBtn);

            // Collects every control and setter the handlers need, because the handlers are
            // instance methods on this object rather than closures over these locals.
            ConvertPage page = new ConvertPage
            {
                textPrimary = textPrimary, textSecondary = textSecondary, dlg = dlg, combo = combo, restoreHost = restoreHost,
                diskLine = diskLine, setHero = setHero, setHeroBusy = setHeroBusy, resultHost = resultHost,
                closeBtn = closeBtn, convertBtn = convertBtn, preselect = preselect
            };
            // The delegate fields are bound to the page's own methods before any event is wired
            // and before the first call at refreshRestore, so none is null when invoked.
            page.refreshRestore = page.RefreshRestore;
            page.reanalyze = page.Reanalyze;
            page.analyze = page.Analyze;
            // Wiring SelectionChanged before SelectedItem is assigned below means the initial
            // selection raises the handler, so the starting disk goes through the same path as a
            // user's pick.
            combo.SelectionChanged += page.OnDiskSelectionChanged;
            closeBtn.Click += page.OnCloseClick;
            convertBtn.Click += page.OnConvertClick;
            page.refreshRestore();

            // A preselected disk is used when page.IsPreselected matches one. Otherwise the
            // highest-numbered unprotected disk is chosen, and if every disk is protected the
            // first is used. For disks 0 (protected), 1 and 2 the start is disk 2. The earlier
            // empty-list check ensures _allDisks[0] is in range.
            DiskInfo start = preselect != null ? _allDisks.FirstOrDefault(page.IsPreselected) : null;
            if (start == null)
            {
                start = _allDisks.Where(x => !x.IsProtected).OrderByDescending(x => x.Number).FirstOrDefault() ?? _allDisks[0];
            }
            page.start = start;
            // If IsStart matches no item, FirstOrDefault yields null, SelectedItem becomes null,
            // and no disk is selected.
            combo.SelectedItem = combo.Items.Cast<DiskInfo>().FirstOrDefault(page.IsStart);

            dlg.ShowDialog();
        }

        /// <summary>
        /// kind chooses colour, background and glyph: "success", "error" and "warning" each have
        /// their own style, and any other value, null included, falls back to the accent
        /// information style. Cards are appended to host, so repeated calls stack them in call
        /// order.
        /// </summary>
        private static void AddConvertCard(StackPanel host, string kind, string title, string text)
        {
            string color = kind == "success" ? "#1E8E3E" : kind == "error" ? "#D9364A" : kind == "warning" ? "#C77700" : AccentHex;
            string bg = kind == "success" ? "#E9F7EF" : kind == "error" ? "#FBEAEC" : kind == "warning" ? "#FFF4E5" : "#E8F1FD";
            string mark = kind == "success" ? "✓" : kind == "error" ? "✕" : kind == "warning" ? "⚠" : "ⓘ";
            Border card = new Border
            {
                Background = BrH(bg),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 11, 16, 11),
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid row = new Grid();
            // A fixed 30-wide column holds the glyph and a star column gives the title and text
            // the remaining width.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock
            {
                Text = mark,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = BrH(color),
                VerticalAlignment = VerticalAlignment.Top
            });
            StackPanel sp = new StackPanel();
            sp.Children.Add(Tb(title, 13.5, FontWeights.SemiBold, BrH(color), new Thickness(0)));
            sp.Children.Add(Tb(text, 12.5, FontWeights.Normal, BrH("#1B2333"), new Thickness(0, 3, 0, 0)));
            Grid.SetColumn(sp, 1);
            row.Children.Add(sp);
            card.Child = row;
            host.Children.Add(card);
        }

        /// <summary>
        /// Stacks three parts: a category header in the category colour, a band for hardware
        /// likelihood, and a key-value grid of code, description, causes and steps. dump is
        /// optional; the date pill and driver hint appear only when it is given.
        /// </summary>
        private static Border BuildBsodCard(BsodInfo b, DumpInfo dump)
        {
            Brush textPrimary = BrH("#1B2333");
            Brush muted = BrH("#5B6478");
            Border card = new Border
            {
                Background = BrH("#F7F9FC"),
                BorderBrush = BrH("#E1E7F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The put delegate captures this counter. Each call adds an auto-height row, puts the
            // key in column 0 and the child in column 1, then advances the counter, so rows appear
            // in call order.
            int row = 0;
            Action<string, UIElement> put = delegate(string key, UIElement child)
            {
                RowDefinition rd = new RowDefinition { Height = GridLength.Auto };
                g.RowDefinitions.Add(rd);
                Label lk = new Label
                {
                    Padding = new Thickness(0, 6, 8, 6),
                    VerticalAlignment = VerticalAlignment.Top,
                    Foreground = muted,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12,
                    Content = key
                };
                Grid.SetRow(lk, row);
                Grid.SetColumn(lk, 0);
                g.Children.Add(lk);
                Grid.SetRow(child, row);
                Grid.SetColumn(child, 1);
                g.Children.Add(child);
                row++;
            };

            StackPanel codeRow = new StackPanel { Orientation = Orientation.Horizontal };
            codeRow.Children.Add(new TextBlock
            {
                Text = b.CodeText,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = BrH(AccentHex),
                FontFamily = new FontFamily("Consolas")
            });
            // The date is shown as day/month/year with a 24-hour time.
            if (dump != null) codeRow.Children.Add(Pill("vu le " + dump.When.ToString("dd/MM/yyyy HH:mm"), "#5B6478", "#E9EDF4"));
            put("Code", codeRow);

            StackPanel descRow = new StackPanel();
            descRow.Children.Add(new TextBlock { Text = b.Name, FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = textPrimary, TextWrapping = TextWrapping.Wrap });
            descRow.Children.Add(Tb(b.Meaning, 12.5, FontWeights.Normal, textPrimary, new Thickness(0, 3, 0, 0)));
            put("Description", descRow);
            // Bulleted by joining with a newline and bullet, so Causes ["A", "B"] becomes "• A\n•
            // B"; an empty list leaves a lone bullet.
            put("Cause", Tb("• " + string.Join("\n• ", b.Causes.ToArray()), 12.5, FontWeights.Normal, textPrimary, new Thickness(0)));
            put("Solution", Tb("• " + string.Join("\n• ", b.Steps.ToArray()), 12.5, FontWeights.Normal, textPrimary, new Thickness(0)));
            // The hint row appears only when a dump exists and lists at least one driver.
            if (dump != null && dump.Drivers.Count > 0)
                put("Indice", Tb("Pilotes tiers présents en mémoire au moment de la panne : " + string.Join(", ", dump.Drivers.ToArray()) + ". (Simple indice : le pilote en cause est souvent l'un d'eux.)",
                    12, FontWeights.Normal, muted, new Thickness(0)));

            // The grid takes the spacing that was padding, and the card padding is zeroed so the
            // header and band reach the card edges; clipping keeps children inside the card
            // bounds.
            g.Margin = new Thickness(18, 14, 18, 4);
            card.Padding = new Thickness(0);
            card.ClipToBounds = true;

            BsodCategory cat = b.Cat;
            // cat.Color must be a string WPF's ColorConverter can parse, such as "#RRGGBB"; the
            // cast assumes it yields a Color.
            Color c0 = (Color)ColorConverter.ConvertFromString(cat.Color);
            StackPanel outer = new StackPanel();

            // The top corner radius of 11 is one less than the card's 12, so the header's corners
            // sit inside the card's 1-wide border.
            Border catHead = new Border { Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(11, 11, 0, 0) };
            // The gradient runs horizontally from the category colour to a lighter copy with each
            // channel raised by 60 and capped at 255; (200, 40, 40) fades to (255, 100, 100).
            catHead.Background = new LinearGradientBrush(c0,
                Color.FromArgb(255, (byte)Math.Min(255, c0.R + 60), (byte)Math.Min(255, c0.G + 60), (byte)Math.Min(255, c0.B + 60)), 0);
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border iconBg = new Border
            {
                Width = 50,
                Height = 50,
                CornerRadius = new CornerRadius(25),
                Background = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                Margin = new Thickness(0, 0, 14, 0)
            };
            iconBg.Child = new TextBlock { Text = cat.Icon, FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = 26, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White };
            PopIn(iconBg, 0.05);
            iconBg.MouseEnter += delegate { Wobble(iconBg); };
            head.Children.Add(iconBg);
            StackPanel htxt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            htxt.Children.Add(new TextBlock { Text = cat.Name, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            htxt.Children.Add(new TextBlock { Text = b.CodeText + "  ·  " + b.Name, FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)), FontFamily = new FontFamily("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(htxt, 1);
            head.Children.Add(htxt);
            catHead.Child = head;
            outer.Children.Add(catHead);

            // Hw selects the band. At 2 or more it is red, with a strong hardware warning and a
            // pulsing mark. At 1 it is amber and hardware is named as a possible cause. Any lower
            // value is green with a check and a software-cause text. The ⚠ mark appears for any Hw
            // of 1 or more.
            string hwBg = b.Hw >= 2 ? "#FDECEA" : b.Hw == 1 ? "#FFF6E0" : "#E9F7EF";
            string hwColor = b.Hw >= 2 ? "#C62828" : b.Hw == 1 ? "#B26A00" : "#1E8E3E";
            string hwMark = b.Hw >= 1 ? "⚠" : "✔";
            string hwDetail = b.Hw >= 2 ? "Ce type d'écran bleu vient très souvent du matériel (mémoire, disque, processeur, alimentation). Testez le matériel avant de réinstaller Windows : sans pièce saine, aucune réparation logicielle ne sera définitive." :
                (b.Hw == 1 ? "Le matériel peut être en cause si l'écran bleu revient après la mise à jour des pilotes et la réparation du système." : "Cause plutôt logicielle : la réparation automatique peut généralement la corriger.");
            Border hw = new Border { Background = BrH(hwBg), Padding = new Thickness(16, 8, 16, 8) };
            StackPanel hwRow = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock mark = new TextBlock { Text = hwMark, FontFamily = new FontFamily("Segoe UI Symbol"), Foreground = BrH(hwColor), FontSize = 18, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            hwRow.Children.Add(mark);
            // A horizontal StackPanel gives its children unbounded width, so this fixed width is
            // what lets the detail text wrap.
            StackPanel hwTxt = new StackPanel { Width = 610 };
            hwTxt.Children.Add(new TextBlock { Text = b.HwText, FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = BrH(hwColor) });
            hwTxt.Children.Add(new TextBlock { Text = hwDetail, FontSize = 12, Foreground = BrH("#1B2333"), TextWrapping = TextWrapping.Wrap });
            hwRow.Children.Add(hwTxt);
            hw.Child = hwRow;
            // Only the highest hardware level animates its mark.
            if (b.Hw >= 2) PulseAnim(mark, 1.25, 0.8, 0);
            outer.Children.Add(hw);

            // The grid is added last, so the order is header, hardware band, then details.
            outer.Children.Add(g);
            card.Child = outer;
            EntranceAnim(card, 0);
            return card;
        }
    }
}

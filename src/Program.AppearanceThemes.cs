/*
 * Builds the final screen of the surface-repair flow and manages the application's colour themes.
 * BuildSfResult reads the summary held in _sfSum and renders a verdict banner, before/after SMART
 * rows, advice and footer buttons; its "Terminer" button clears the shared _sf* state and returns
 * to the diagnostics page. ApplyTheme records the chosen theme, recolours window resource brushes
 * (cloning frozen ones), tags the home cards with the accent, then calls BuildThemeIcons to redraw
 * nav and card icons through MakeThemeIcon. ShowAppearanceDialog shows one preview card per entry
 * of Themes; clicking a card saves its id, applies it and refreshes the selection borders.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Management;
using System.Windows.Shapes;
using System.Diagnostics;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Draws the result step into body and foot. If there is no summary or no verdict, it sets
        /// _sfState to 1 and draws the choose step instead.
        /// </summary>
        private static void BuildSfResult(StackPanel body, DockPanel foot)
        {
            var sm = _sfSum;
            if (sm == null || sm.Verdict == null) { _sfState = 1; BuildSfChoose(body); return; }
            var v = sm.Verdict; var rs = sm.Result;
            // The subtitle duration is the Ended − Started span, formatted by
            // RescueReportData.Dur.
            body.Children.Add(RcTitle("Réparation terminée", "Disque " + sm.Disk.Number + " · " + DiskCloner.Rescue.RescueReportData.Dur(sm.Ended - sm.Started)));

            string vfg, vbg, vbr;
            // Level picks the text, background and border colours of the banner. Any other value,
            // including null, falls to the default neutral palette with RcSoft as the border.
            switch (v.Level)
            {
                case "ok": vfg = "#145C28"; vbg = "#E7F5EC"; vbr = "#1E8E3E"; break;
                case "bad": vfg = "#8E1B1B"; vbg = "#FDECEC"; vbr = "#C62828"; break;
                case "warn": vfg = "#7A3E06"; vbg = "#FEF3E2"; vbr = "#B45309"; break;
                default: vfg = "#34415C"; vbg = "#EEF1F6"; vbr = RcSoft; break;
            }

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = v.Title, FontWeight = FontWeights.Bold, FontSize = 17, Foreground = BrH(vfg), TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(new TextBlock { Text = v.Detail, Foreground = BrH(vfg), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            body.Children.Add(new Border {
                Background = BrH(vbg),
                BorderBrush = BrH(vbr),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 12),
                Child = stack
            });

            // Note is read through Length, so it is expected to be non-null. An empty note adds no
            // panel.
            if (sm.Note.Length > 0)
            {
                body.Children.Add(RcNote(sm.Note, info: true));
            }

            var card = new StackPanel();
            body.Children.Add(RcCard(card, new Thickness(0)));
            card.Children.Add(RcSection("Avant / après (relevé SMART)"));
            // sm2 is true only when both SMART readings exist and are flagged Available. Each row
            // below also needs its own Have flag, or a Score, on both sides before it shows
            // numbers.
            bool sm2 = sm.Before != null && sm.After != null && sm.Before.Available && sm.After.Available;

            // ln adds a 1-pixel separator line, then a label/value row. The value is docked right
            // and added before the label, because a DockPanel's last child fills the remaining
            // space. The label therefore takes the left side.
            Action<string, string> ln = (k, val) => {
                card.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                var dp = new DockPanel { Margin = new Thickness(16, 7, 16, 7) };
                var tv = new TextBlock { Text = val, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) };
                DockPanel.SetDock(tv, Dock.Right);
                dp.Children.Add(tv);
                dp.Children.Add(new TextBlock { Text = k, Foreground = BrH(RcMut) });
                card.Children.Add(dp);
            };

            // The numbers in these labels are the standard SMART attribute IDs: 197 is pending
            // sectors and 5 is reallocated sectors. For example, 8 pending before and 0 after
            // shows "8 → 0".
            ln("Secteurs en attente (197)", (sm2 && sm.Before.HavePending && sm.After.HavePending) ? (sm.Before.Pending + " → " + sm.After.Pending) : "relevé indisponible");
            ln("Secteurs réalloués (5)", (sm2 && sm.Before.HaveRealloc && sm.After.HaveRealloc) ? (sm.Before.Realloc + " → " + sm.After.Realloc) : "relevé indisponible");
            ln("Santé estimée", (sm2 && sm.Before.Score.HasValue && sm.After.Score.HasValue) ? (sm.Before.Score.Value + " % → " + sm.After.Score.Value + " %") : "non disponible");
            // Both byte counts from the surface result go through SurfaceJudge.Mo. The row shows
            // what was rewritten and re-read against what still resists.
            ln("Réécrits et relus / résistent", DiskCloner.Surface.SurfaceJudge.Mo(rs.RewrittenBytes) + " / " + DiskCloner.Surface.SurfaceJudge.Mo(rs.ResistingBytes));
            ln("Usage conseillé", v.Usage);

            // The advice card is added only when the verdict lists at least one tip. Its 12-pixel
            // top margin separates it from the SMART card.
            if (v.Advice.Count > 0)
            {
                var advList = new StackPanel();
                var cardAdv = RcCard(advList, new Thickness(0));
                cardAdv.Margin = new Thickness(0, 12, 0, 0);
                body.Children.Add(cardAdv);
                advList.Children.Add(RcSection("Conseils"));
                foreach (var it in v.Advice)
                {
                    advList.Children.Add(new TextBlock { Text = "•  " + it, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 2, 16, 8) });
                }
            }

            // "Terminer" sets _sfState to 1 and clears the disk, plan, summary and error before
            // BuildDiagPage. This makes the next visit start at the choose step instead of showing
            // this result again.
            var done = RcButton("Terminer", primary: false);
            done.Click += (s, e) => { _sfState = 1; _sfDisk = null; _sfPlan = null; _sfSum = null; _sfError = ""; BuildDiagPage(); };
            DgFootButton(foot, done, dotGap: true);

            // An empty _sfReportPath means no report was written, so the open button is left out.
            if (_sfReportPath.Length > 0)
            {
                var open = RcButton("Ouvrir le rapport", primary: true);
                open.Click += (s, e) =>
                {
                    try
                    {
                        // UseShellExecute makes the shell open the report with the application
                        // associated with its file type.
                        Process.Start(new ProcessStartInfo(_sfReportPath) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        // Only Win32, InvalidOperation and IO exceptions become an error toast.
                        // Any other exception is rethrown.
                        if (!(ex is System.ComponentModel.Win32Exception) && !(ex is InvalidOperationException) && !(ex is System.IO.IOException)) throw;
                        ShowToast("error", "Rapport non ouvert", ex.Message);
                    }
                };
                DgFootButton(foot, open, dotGap: true);
            }
        }
        
        /// <summary>
        /// The accent is parsed from AccentHex on every read, so it follows the value ApplyTheme
        /// last set.
        /// </summary>
        internal static Color AccentColor => (Color)ColorConverter.ConvertFromString(AccentHex);

        // Thème appliqué (ApplyTheme) : repère de la carte sélectionnée et couleurs des icônes.
        internal static AppTheme CurrentTheme;
        
        /// <summary>
        /// The Id match ignores case. An unknown or null id returns Themes[0], so Themes must hold
        /// at least one theme.
        /// </summary>
        internal static AppTheme FindTheme(string id)
        {
            foreach (var t in Themes)
            {
                if (string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) return t;
            }
            return Themes[0];
        }
        
        private static Color Hx(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        
        /// <summary>
        /// A frozen brush cannot be modified, so a recoloured clone replaces it in the window
        /// resources. Only references that look the resource up again see the clone. An unfrozen
        /// brush is recoloured in place, which updates every element already using it. A missing
        /// key or a non-solid brush is ignored.
        /// </summary>
        private static void SetBrushColor(string key, string hex)
        {
            var b = _window.Resources[key] as SolidColorBrush;
            if (b == null) return;
            if (b.IsFrozen) { var copy = b.Clone(); copy.Color = Hx(hex); _window.Resources[key] = copy; }
            else b.Color = Hx(hex);
        }
        
        /// <summary>
        /// Only the first two gradient stops are recoloured. A brush with fewer than two stops, or
        /// a missing key, is left untouched. Frozen brushes are cloned the same way as in
        /// SetBrushColor.
        /// </summary>
        private static void SetGradient(string key, string a, string b)
        {
            var b2 = _window.Resources[key] as LinearGradientBrush;
            if (b2 == null || b2.GradientStops.Count < 2) return;
            if (b2.IsFrozen) { var copy = b2.Clone(); copy.GradientStops[0].Color = Hx(a); copy.GradientStops[1].Color = Hx(b); _window.Resources[key] = copy; }
            else { b2.GradientStops[0].Color = Hx(a); b2.GradientStops[1].Color = Hx(b); }
        }
        
        internal static void ApplyTheme(AppTheme t)
        {
            // A null theme, or no window yet, leaves everything unchanged, including CurrentTheme.
            if (t == null || _window == null) return;
            // CurrentTheme and the accent hex fields are set first, so code that reads them later
            // (such as the dialog's selection borders) sees the new theme.
            CurrentTheme = t;
            AccentHex = t.Accent;
            AccentLightHex = t.AccentLight;
            SetBrushColor("SidebarBg", t.Sidebar);
            SetBrushColor("NavText", t.NavText);
            SetBrushColor("NavHover", t.NavHover);
            SetBrushColor("NavActiveBg", t.NavActiveBg);
            SetBrushColor("NavActiveText", t.NavActiveText);
            SetBrushColor("NavSection", t.NavSection);
            SetBrushColor("NavDivider", t.NavDivider);
            SetBrushColor("NavBar", t.NavBar);
            SetBrushColor("AccentBlue", t.Accent);
            SetBrushColor("AccentBlueLight", t.AccentLight);
            SetBrushColor("PrimaryFace", t.PrimaryFace);
            SetBrushColor("PrimaryBase", t.PrimaryBase);
            SetGradient("RibbonGradient", t.RibbonA, t.RibbonB);
            SetGradient("AccentGradient", t.GradA, t.GradB);
            // The window background gets a fresh brush rather than going through a resource key.
            _window.Background = new SolidColorBrush(Hx(t.Window));

            // Each card button found by name gets the accent hex in its Tag; names that are not
            // found are skipped.
            string[] cardNames = { "cardClone", "cardImage", "cardRestoreImage", "cardRecovery", "cardDiag", "cardShrinkPartition", "cardCapturePartition", "cardConvert", "cardPartitions" };
            foreach (var name in cardNames)
            {
                var b = _window.FindName(name) as Button;
                if (b != null) b.Tag = t.Accent;
            }
            // Failures while rebuilding icons are swallowed, so the theme label below is still
            // updated.
            try { BuildThemeIcons(t); } catch { }
            var cur = _window.FindName("lblThemeCurrent") as TextBlock;
            if (cur != null) cur.Text = "Thème : " + t.Name + " — " + t.Sub;
        }
        
        /// <summary>
        /// Maps palette indexes to colours in the given order. For example, idx 0, 6, 2 returns
        /// pal[0], pal[6] and pal[2], so the palette needs at least seven entries for "parts" and
        /// for the default kind.
        /// </summary>
        private static Color[] PalColors(string[] pal, params int[] idx)
        {
            var r = new Color[idx.Length];
            for (int i = 0; i < idx.Length; i++) r[i] = Hx(pal[idx[i]]);
            return r;
        }
        
        /// <summary>
        /// Kinds not listed here, such as "home", use the default indexes 6, 1, 2, 3.
        /// </summary>
        private static Color[] IconCols(string kind, string[] pal)
        {
            switch (kind)
            {
                case "clone": return PalColors(pal, 0, 1);
                case "image": return PalColors(pal, 0, 1, 2, 3);
                case "parts": return PalColors(pal, 0, 6, 2);
                case "erase": return PalColors(pal, 4, 5);
                case "health": return PalColors(pal, 2, 0);
                case "care": return PalColors(pal, 5, 2);
                default: return PalColors(pal, 6, 1, 2, 3);
            }
        }
        
        private static FrameworkElement MakeThemeIcon(AppTheme t, string kind, double size, bool onNav)
        {
            // Animation is on when no settings are loaded, or when AnimatedIcons is set.
            bool anim = _settings == null || _settings.AnimatedIcons;
            var pal = onNav ? t.NavPal : t.CardPal;
            // Chip icons apply only to the navigation bar. The kind picks ChipColors 0–4 for home,
            // clone, image, parts and erase, and 5 for anything else.
            if (t.ChipIcons && onNav)
            {
                int ci = kind == "home" ? 0 : kind == "clone" ? 1 : kind == "image" ? 2 : kind == "parts" ? 3 : kind == "erase" ? 4 : 5;
                var color = Hx(t.ChipColors[ci]);
                // The chip's glyph uses white at alphas 255, 204, 242 and 166 over the chip
                // colour.
                var cols = new Color[] { Colors.White, Color.FromArgb(204, 255, 255, 255), Color.FromArgb(242, 255, 255, 255), Color.FromArgb(166, 255, 255, 255) };
                // The chip is 8 pixels larger than size and its glyph 2 pixels smaller. For the
                // nav size of 25, that gives a 33-pixel chip and a 23-pixel glyph.
                var chip = new Border {
                    Width = size + 8, Height = size + 8, CornerRadius = new CornerRadius(9),
                    Background = new SolidColorBrush(color),
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = "themeicon"
                };
                chip.Child = ThemeIcons.Make(kind, cols, size - 2, anim, color);
                return chip;
            }
            var fe = ThemeIcons.Make(kind, IconCols(kind, pal), size, anim, Colors.White);
            fe.VerticalAlignment = VerticalAlignment.Center;
            fe.Tag = "themeicon";
            return fe;
        }
        
        /// <summary>
        /// Depth-first search for the first Path, descending through panel children, ContentControl
        /// content and a Border's child. Any other element type ends the search on that branch with
        /// null.
        /// </summary>
        private static Path FirstPath(DependencyObject o)
        {
            if (o is Path) return (Path)o;
            if (o is Panel p)
            {
                foreach (UIElement c in p.Children)
                {
                    var f = FirstPath(c); if (f != null) return f;
                }
            }
            if (o is ContentControl cc && cc.Content is DependencyObject d) return FirstPath(d);
            if (o is Border b && b.Child != null) return FirstPath(b.Child);
            return null;
        }
        
        /// <summary>
        /// Assumes the nav button's content is a StackPanel whose first child is the icon, and
        /// swaps that child for a fresh one. Chips keep their own margin; plain icons get a zero
        /// margin.
        /// </summary>
        private static void SetNavIcon(ToggleButton nav, string kind, AppTheme t)
        {
            if (nav == null) return;
            var content = nav.Content as StackPanel;
            if (content == null || content.Children.Count == 0) return;
            content.Children.RemoveAt(0);
            var icon = MakeThemeIcon(t, kind, 25.0, true);
            if (!(icon is Border)) icon.Margin = new Thickness(0, 0, 0, 0);
            content.Children.Insert(0, icon);
        }
        
        /// <summary>
        /// The card's first content child must be a Border chip. Only its Child is replaced, so the
        /// chip's own background and shape stay.
        /// </summary>
        private static void SetCardIcon(string cardName, string kind, double size, AppTheme t)
        {
            var card = _window.FindName(cardName) as Button;
            if (card == null) return;
            var content = card.Content as StackPanel;
            if (content == null || content.Children.Count == 0) return;
            var chip = content.Children[0] as Border;
            if (chip == null) return;
            chip.Child = MakeThemeIcon(t, kind, size, false);
        }
        
        private static void BuildThemeIcons(AppTheme t)
        {
            SetNavIcon(_navHome, "home", t);
            SetNavIcon(_navClone, "clone", t);
            SetNavIcon(_navImage, "image", t);
            SetNavIcon(_navErase, "erase", t);
            SetNavIcon(_navParts, "parts", t);
            // Care buttons are not rebuilt. Only the Stroke of the first Path in each is
            // recoloured from NavPal at careIdx; for example, the cleanup button gets NavPal[6].
            var careBtns = new ToggleButton[] { _navCareDashboard, _navCareCleanup, _navCareStartup, _navCareSecurity, _navCarePrograms, _navCareHardware };
            int[] careIdx = { 0, 6, 5, 2, 3, 4 };
            for (int i = 0; i < careBtns.Length; i++)
            {
                if (careBtns[i] != null)
                {
                    var p = FirstPath((DependencyObject)careBtns[i].Content);
                    if (p != null) p.Stroke = new SolidColorBrush(Hx(t.NavPal[careIdx[i]]));
                }
            }
            SetCardIcon("cardClone", "clone", 30.0, t);
            SetCardIcon("cardImage", "image", 30.0, t);
            SetCardIcon("cardRestoreImage", "image", 30.0, t);
            SetCardIcon("cardErase", "erase", 30.0, t);
            SetCardIcon("cardPartitions", "parts", 28.0, t);
        }
        
        /// <summary>
        /// Opens a modal window listing every theme as a clickable preview card, plus the
        /// animated-icons option.
        /// </summary>
        private static void ShowAppearanceDialog()
        {
            var primary = (Brush)_window.FindResource("TextPrimary");
            var muted = (Brush)_window.FindResource("TextSecondary");
            var dlg = MakeToolWindow("Apparence", 800, 640, out var content, out var foot);
            content.Children.Add(Tb("Choisissez le thème de l'application. Le changement est immédiat, sans redémarrer, et mémorisé sur ce poste.", 12.5, FontWeights.Normal, muted, new Thickness(0, 0, 0, 14)));
            
            var grid = new WrapPanel();
            var cards = new List<KeyValuePair<AppTheme, Border>>();
            // Cards are compared by Id. The current theme's card gets a 2-pixel accent border and
            // the others a 1-pixel grey one.
            Action refreshSel = () =>
            {
                foreach (var kv in cards)
                {
                    bool sel = CurrentTheme != null && kv.Key.Id == CurrentTheme.Id;
                    kv.Value.BorderBrush = BrH(sel ? AccentHex : "#E1E7F0");
                    kv.Value.BorderThickness = new Thickness(sel ? 2 : 1);
                }
            };
            foreach (var t in Themes)
            {
                // Each card's handlers capture their own theme through tt.
                var tt = t;
                var card = new Border { Width = 232, CornerRadius = new CornerRadius(14), Padding = new Thickness(9), Margin = new Thickness(0, 0, 12, 12), Background = Brushes.White, Cursor = Cursors.Hand };
                var cs = new StackPanel();
                cs.Children.Add(ThemePreview(tt));
                var row = new Grid { Margin = new Thickness(2, 8, 2, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var names = new StackPanel();
                names.Children.Add(new TextBlock { Text = tt.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = primary });
                names.Children.Add(new TextBlock { Text = tt.Sub, FontSize = 11.5, Foreground = muted });
                row.Children.Add(names);
                // Only the "signature" theme gets the "Défaut" pill, placed in the row's
                // auto-sized second column.
                if (tt.Id == "signature")
                {
                    var def = Pill("Défaut", "#0F4C9E", "#E3EEFD");
                    def.Margin = new Thickness(0);
                    Grid.SetColumn(def, 1);
                    row.Children.Add(def);
                }
                cs.Children.Add(row);
                card.Child = cs;
                card.MouseLeftButtonUp += (s, e) =>
                {
                    // The id is saved before the theme is applied. refreshSel then runs with the
                    // new CurrentTheme and AccentHex.
                    _settings.Theme = tt.Id; _settings.Save(); ApplyTheme(tt); refreshSel();
                };
                cards.Add(new KeyValuePair<AppTheme, Border>(tt, card));
                grid.Children.Add(card);
            }
            content.Children.Add(grid);
            refreshSel();
            
            var anim = new CheckBox { Style = (Style)_window.FindResource("LightCheck"), Content = "Icônes animées (désactivez si le poste est lent)", IsChecked = _settings.AnimatedIcons, Margin = new Thickness(0, 4, 0, 0) };
            // Toggling saves the choice and rebuilds the icons with the current theme; any failure
            // there is ignored.
            anim.Click += (s, e) => { _settings.AnimatedIcons = anim.IsChecked.GetValueOrDefault(); _settings.Save(); try { BuildThemeIcons(CurrentTheme); } catch { } };
            content.Children.Add(anim);
            
            var close = MakeFlatButton("Fermer", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            close.Click += (s, e) => dlg.Close();
            foot.Children.Add(close);
            // ShowDialog blocks until the window is closed.
            dlg.ShowDialog();
        }
        
        /// <summary>
        /// Draws a 112-pixel miniature of the window with the theme's colours. It has a 15-pixel
        /// ribbon row above a 50-pixel sidebar and a 2×2 grid of mini cards.
        /// </summary>
        private static FrameworkElement ThemePreview(AppTheme t)
        {
            var border = new Border { Height = 112, CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(Hx(t.Window)), BorderBrush = BrH("#D5DCE8"), BorderThickness = new Thickness(1), ClipToBounds = true };
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(15) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            
            var ribbon = new Border { Background = new LinearGradientBrush(Hx(t.RibbonA), Hx(t.RibbonB), 45) };
            grid.Children.Add(ribbon);
            
            var content = new Grid();
            Grid.SetRow(content, 1);
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            var sidebar = new StackPanel { Background = new SolidColorBrush(Hx(t.Sidebar)) };
            sidebar.Children.Add(new Border { Height = 10, Margin = new Thickness(6, 7, 6, 4), CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Hx(t.NavActiveBg)), BorderBrush = BrH(t.NavDivider), BorderThickness = new Thickness(0.5) });
            for (int i = 0; i < 4; i++)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(7, 3, 0, 0) };
                // The index i == 3 ? 4 : i picks palette entries 0, 1, 2 and 4, skipping 3.
                sp.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(2.5), Background = new SolidColorBrush(Hx(t.NavPal[i == 3 ? 4 : i])) });
                // Each fake nav label is NavText at alpha 112, so it reads as dimmed text.
                sp.Children.Add(new Border { Width = 22, Height = 3.5, CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 0, 0), Background = new SolidColorBrush(Color.FromArgb(112, Hx(t.NavText).R, Hx(t.NavText).G, Hx(t.NavText).B)), VerticalAlignment = VerticalAlignment.Center });
                sidebar.Children.Add(sp);
            }
            content.Children.Add(sidebar);
            
            var cardArea = new UniformGrid { Columns = 2, Margin = new Thickness(7) };
            for (int i = 0; i < 4; i++)
            {
                var mini = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 4, 4), BorderBrush = BrH("#E1E7F0"), BorderThickness = new Thickness(0.5) };
                mini.Child = new Border { Width = 11, Height = 11, CornerRadius = new CornerRadius(3.5), Background = new SolidColorBrush(Hx(t.CardPal[i == 3 ? 4 : i])), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(5) };
                cardArea.Children.Add(mini);
            }
            Grid.SetColumn(cardArea, 1);
            content.Children.Add(cardArea);
            
            grid.Children.Add(content);
            border.Child = grid;
            return border;
        }
        
        /// <summary>
        /// Parses the hex and returns a new brush on each call, so callers never share an instance.
        /// </summary>
        private static Brush BrH(string hex)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            return new SolidColorBrush(color);
        }
        
        private static TextBlock Tb(string text, double size, FontWeight weight, Brush fg, Thickness margin)
        {
            return new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = fg, TextWrapping = TextWrapping.Wrap, Margin = margin };
        }
        
        /// <summary>
        /// The pill carries an 8-pixel left margin; callers that place it in a grid column reset it
        /// to zero.
        /// </summary>
        private static Border Pill(string text, string fg, string bg)
        {
            var border = new Border { Background = BrH(bg), CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2, 9, 2), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            border.Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = BrH(fg) };
            return border;
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    // Adaptation écran pilotée par la fenêtre elle-même : chaque fenêtre agrandit son contenu d'un
    // FACTEUR CONTINU (pas par paliers) calculé sur la zone de travail de son propre écran, et tient
    // dans cette zone. Une sentinelle évite de traiter deux fois la même fenêtre.
    public static class ScreenFit
    {
        private const string Marker = "screenfit-done";
        public const double MinFit = 0.72;       // plancher pour ne pas écraser la mise en page (sous, ça scrolle)

        // Position/taille restaurées quand on quitte "Ajuster à l'écran".
        private static readonly System.Collections.Generic.Dictionary<Window, Rect> FitRestore =
            new System.Collections.Generic.Dictionary<Window, Rect>();

        // Override test uniquement : si non nul, GetWorkArea() et PrimaryWorkArea()
        // renvoient cette zone de travail au lieu de la zone réelle. Sert à
        // forcer un écran réduit sans toucher au matériel. Ne pas utiliser en production.
        public static Rect? OverrideWorkArea;

        public static Rect PrimaryWorkArea()
        {
            if (OverrideWorkArea.HasValue) return OverrideWorkArea.Value;
            return SystemParameters.WorkArea;   // zone utile de l'écran principal (sans la barre des tâches)
        }

        // Zone à utiliser pour DIMENSIONNER une fenêtre : celle du moniteur qui la contient (fenêtre déjà
        // affichée) ; sinon, avant l'affichage (pas de Handle), repli sur la zone utile de l'écran principal.
        public static Rect GetWorkArea(Window w)
        {
            if (OverrideWorkArea.HasValue) return OverrideWorkArea.Value; // test : zone virtuelle
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    IntPtr mon = MonitorFromWindow(hwnd, 2);            // MONITOR_DEFAULTTONEAREST
                    var mi = new MONITORINFO();
                    mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                    if (mon != IntPtr.Zero && GetMonitorInfo(mon, ref mi))
                    {
                        double sx = 1.0, sy = 1.0;                          // physique -> logique
                        System.Windows.Interop.HwndSource hs =
                            System.Windows.PresentationSource.FromVisual(w) as System.Windows.Interop.HwndSource;
                        if (hs != null && hs.CompositionTarget != null)
                        {
                            var tr = hs.CompositionTarget.TransformFromDevice; // pixels physiques -> unités WPF
                            sx = tr.M11; sy = tr.M22;
                        }
                        RECT wa = mi.rcWork;
                        ReserveAutoHideTaskbar(mi.rcMonitor, ref wa, sy > 0 ? 1.0 / sy : 1.0);
                        return new Rect(wa.left * sx, wa.top * sy,
                                        (wa.right - wa.left) * sx, (wa.bottom - wa.top) * sy);
                    }
                }
            }
            catch { }
            return SystemParameters.WorkArea;
        }

        // Une barre des tâches en masquage automatique ne réduit pas la work area : si elle est sur
        // ce moniteur, on lui réserve son épaisseur (au moins 48, au plus 200 unités mises à l'échelle)
        // sur le bord où elle se trouve.
        private static void ReserveAutoHideTaskbar(RECT monitor, ref RECT work, double scale)
        {
            try
            {
                var state = new APPBARDATA();
                state.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                const uint ABS_AUTOHIDE = 0x00000001;
                if ((((UIntPtr)SHAppBarMessage(4 /* GETSTATE */, ref state)).ToUInt32() & ABS_AUTOHIDE) == 0)
                    return;

                var data = new APPBARDATA();
                data.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                if (SHAppBarMessage(5 /* GETTASKBARPOS */, ref data) == UIntPtr.Zero)
                    return;

                RECT bar = data.rc;
                if (bar.right <= monitor.left || bar.left >= monitor.right ||
                    bar.bottom <= monitor.top || bar.top >= monitor.bottom)
                    return;

                int margin = (int)Math.Round(48 * scale);
                int thickness = data.uEdge == 0 || data.uEdge == 2
                    ? bar.right - bar.left
                    : bar.bottom - bar.top;
                if (thickness < margin) thickness = margin;
                if (thickness > 200 * scale) thickness = (int)(200 * scale);

                switch (data.uEdge)
                {
                    case 0: // gauche
                        if (work.left <= monitor.left) work.left = monitor.left + thickness;
                        break;
                    case 1: // haut
                        if (work.top <= monitor.top) work.top = monitor.top + thickness;
                        break;
                    case 2: // droite
                        if (work.right >= monitor.right) work.right = monitor.right - thickness;
                        break;
                    default: // 3 = bas
                        if (work.bottom >= monitor.bottom) work.bottom = monitor.bottom - thickness;
                        break;
                }
            }
            catch { }
        }

        public static bool IsFitMaximized(Window w)
        {
            return FitRestore.ContainsKey(w);
        }

        public static void FitMaximize(Window w)
        {
            // On CAPTURE l'emplacement normal d'abord, avant de quitter l'état maximisé,
            // pour que FitUnmaximize puisse le restaurer.
            Rect restore = w.WindowState == WindowState.Normal
                ? new Rect(w.Left, w.Top,
                           double.IsNaN(w.Width) ? w.ActualWidth : w.Width,
                           double.IsNaN(w.Height) ? w.ActualHeight : w.Height)
                : w.RestoreBounds;

            if (w.WindowState != WindowState.Normal) w.WindowState = WindowState.Normal;
            Rect wa = GetWorkArea(w);
            if (!FitRestore.ContainsKey(w)) FitRestore[w] = restore;

            if (w.MinWidth > wa.Width) w.MinWidth = wa.Width;
            if (w.MinHeight > wa.Height) w.MinHeight = wa.Height;

            // Toute la zone utile
            w.Left = wa.Left;
            w.Top = wa.Top;
            w.Width = wa.Width;
            w.Height = wa.Height;
        }

        public static void FitUnmaximize(Window w)
        {
            Rect prev;
            if (!FitRestore.TryGetValue(w, out prev)) return;   // pas notre ajustement : ne rien toucher
            FitRestore.Remove(w);
            if (prev.IsEmpty || prev.Width < 100 || prev.Height < 100) return;
            w.Width = prev.Width;
            w.Height = prev.Height;
            w.Left = prev.Left;
            w.Top = prev.Top;
            KeepOnScreen(w, GetWorkArea(w));                    // ramène dans la zone utile
        }

        // Remplace la maximisation de l'OS par une fenêtre normale couvrant la zone utile locale,
        // et la recadre quand la zone utile change.
        public static void ManageMaximize(Window w, Action<bool> onChange)
        {
            Action check = () =>
            {
                if (w.WindowState != WindowState.Maximized) return;
                FitMaximize(w);
                if (onChange != null) onChange(true);
            };
            w.StateChanged += delegate { w.Dispatcher.BeginInvoke(check, System.Windows.Threading.DispatcherPriority.Background, new object[0]); };
            w.ContentRendered += delegate { check(); };
            SystemParameters.StaticPropertyChanged += delegate (object s, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "WorkArea" && IsFitMaximized(w))
                {
                    w.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Rect a = GetWorkArea(w);
                        w.Left = a.Left; w.Top = a.Top; w.Width = a.Width; w.Height = a.Height;
                    }), System.Windows.Threading.DispatcherPriority.Background, new object[0]);
                }
            };
        }

        // Marque la fenêtre comme traitée (pose la sentinelle).
        public static void MarkDone(Window w)
        {
            if (!w.Resources.Contains(Marker)) w.Resources.Add(Marker, true);
        }

        public static void Install()
        {
            EventManager.RegisterClassHandler(typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnLoaded));
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            Window w = sender as Window;
            if (w == null || w.Resources.Contains(Marker)) return;   // déjà géré manuellement (ou appelé avant)
            MarkDone(w);
            try { Adapt(w); } catch { }
        }

        public static void Adapt(Window w)
        {
            UIElement inner = w.Content as UIElement;
            if (inner == null) return;

            Rect wa = GetWorkArea(w);
            double scale = ScaleFor(wa);

            // `Tag=noscroll` : pas de ScrollViewer autour du contenu.
            bool fixedSize = (w.Tag as string) == "noscroll";
            w.MaxHeight = wa.Height * 0.94;
            w.MaxWidth = wa.Width * 0.96;
            if (fixedSize && scale <= 1.001)
            {
                w.Dispatcher.BeginInvoke(new Action(() => KeepOnScreen(w, wa)),
                    System.Windows.Threading.DispatcherPriority.Background, new object[0]);
                return;
            }

            w.Content = null;
            UIElement elem = inner;
            ScaleTransform st = null;
            if (scale > 1.001 || !fixedSize)
            {
                st = new ScaleTransform(scale, scale);
                Grid wrapper = new Grid { LayoutTransform = st };
                wrapper.Children.Add(inner);
                elem = wrapper;

                // Agrandir la fenêtre du même facteur que son contenu.
                if (scale > 1.001)
                {
                    if (!double.IsNaN(w.Width) && w.Width > 0) w.Width = w.Width * scale;
                    if (!double.IsNaN(w.Height) && w.Height > 0
                        && w.SizeToContent == SizeToContent.Manual) w.Height = w.Height * scale;
                }
            }

            ScrollViewer scroller = null;
            if (fixedSize)
            {
                w.Content = elem;
            }
            else
            {
                scroller = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = elem
                };
                w.Content = scroller;
            }

            // Mesurer en mode Manual, puis restaurer le mode SizeToContent d'origine.
            SizeToContent oldMode = w.SizeToContent;
            if (oldMode != SizeToContent.Manual)
            {
                w.SizeToContent = SizeToContent.Manual;
                w.UpdateLayout();          // mesure avec la taille actuelle
                w.SizeToContent = oldMode;
                w.UpdateLayout();
            }

            // Si le contenu déborde encore, réduire le facteur pour qu'il tienne.
            if (scroller != null && st != null)
                FitToViewport(w, scroller, st, scale);

            // Recadrage final dans la zone utile, après la mise en page.
            w.Dispatcher.BeginInvoke(new Action(() => KeepOnScreen(w, wa)),
                System.Windows.Threading.DispatcherPriority.Background, new object[0]);
        }

        // Réduit le facteur (jusqu'au plancher baseScale * MinFit) tant que le contenu déborde
        // de la zone visible ; au-delà, on accepte le défilement.
        public static void FitToViewport(Window w, ScrollViewer sv, ScaleTransform st, double baseScale)
        {
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    w.UpdateLayout();
                    if (sv.ExtentHeight <= 0 || sv.ScrollableHeight <= 1) return; // tout tient déjà

                    double factor = sv.ViewportHeight / sv.ExtentHeight;
                    double newScale = Math.Max(baseScale * MinFit, st.ScaleX * factor * 0.985);
                    if (newScale >= st.ScaleX - 0.004) return;               // plus de gain : accepter le défilement

                    st.ScaleX = newScale;
                    st.ScaleY = newScale;
                }
                w.UpdateLayout();
            }
            catch { }
        }

        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO mi);

        [DllImport("shell32.dll")]
        private static extern UIntPtr SHAppBarMessage(uint msg, ref APPBARDATA data);

        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        private struct RECT
        {
            public int left, top, right, bottom;
        }

        public static double ScaleFor(Rect workArea)
        {
            // Facteur CONTINU : on agrandit autant que la zone de travail le permet (jamais de réduction),
            // plafonné à 2.0 pour les très grands écrans, et arrondi au pas de 5 %.
            double f = Math.Min(workArea.Width / 1920.0, workArea.Height / 1050.0); // base 1920×1050
            if (f < 1.0) f = 1.0;
            if (f > 2.0) f = 2.0;
            return Math.Round(f * 20) / 20.0;                 // pas de 5 %
        }

        // Ramène la fenêtre dans la zone utile (marge de 4).
        public static void KeepOnScreen(Window w, Rect wa)
        {
            try
            {
                double left = w.Left, top = w.Top;
                if (double.IsNaN(left) || double.IsNaN(top)) return;
                double width = w.ActualWidth, height = w.ActualHeight;
                if (top + height > wa.Bottom) top = wa.Bottom - height - 4;
                if (top < wa.Top) top = wa.Top + 4;
                if (left + width > wa.Right) left = wa.Right - width - 4;
                if (left < wa.Left) left = wa.Left + 4;
                w.Left = left;
                w.Top = top;
            }
            catch { }
        }
    }

    // Champ de clé masqué (●) avec un bouton œil pour afficher / masquer le texte.
    internal sealed partial class SecretKeyBox : Grid
    {
        private readonly PasswordBox _pb;
        private readonly TextBox _tb;
        private readonly System.Windows.Shapes.Path _eyeSlash;
        private bool _shown;
        private bool _sync; // évite la boucle de notification entre les deux contrôles

        public event System.EventHandler TextChanged;

        public SecretKeyBox(double fontSize, Thickness padding, Brush foreground, Brush border, Thickness borderThickness)
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _pb = new PasswordBox
            {
                FontSize = fontSize, Padding = padding, BorderThickness = borderThickness,
                BorderBrush = border, Background = Brushes.Transparent, Foreground = foreground,
                PasswordChar = '●', VerticalContentAlignment = VerticalAlignment.Center
            };
            _tb = new TextBox
            {
                FontSize = fontSize, Padding = padding, BorderThickness = borderThickness,
                BorderBrush = border, Background = Brushes.Transparent, Foreground = foreground,
                VerticalContentAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed
            };
            Children.Add(_pb);
            Children.Add(_tb);

            var btn = new Button
            {
                Width = 36, Height = 32, Margin = new Thickness(0, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand, Focusable = false,
                ToolTip = "Afficher / masquer",
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0)
            };
            var btnTemplate = new ControlTemplate(typeof(Button));
            var border0 = new FrameworkElementFactory(typeof(Border));
            border0.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border0.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border0.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            btnTemplate.VisualTree = border0;
            btn.Template = btnTemplate;
            var iconBrush = new SolidColorBrush(Color.FromRgb(0x6B, 0x7A, 0x93));
            var icon = new Grid { Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            icon.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M2,12 C2,12 5.6,5 12,5 C18.4,5 22,12 22,12 C22,12 18.4,19 12,19 C5.6,19 2,12 2,12 Z M12,9 A3,3 0 1 1 11.99,9 Z"),
                Stroke = iconBrush, StrokeThickness = 1.7, Stretch = System.Windows.Media.Stretch.Uniform
            });
            _eyeSlash = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M4,4 L20,20"),
                Stroke = iconBrush, StrokeThickness = 1.7, Stretch = System.Windows.Media.Stretch.Uniform,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            icon.Children.Add(_eyeSlash);
            btn.Content = icon;
            btn.MouseEnter += (s, e) => { icon.Opacity = 0.75; };
            btn.MouseLeave += (s, e) => { icon.Opacity = 1.0; };
            Grid.SetColumn(btn, 1);
            Children.Add(btn);

            _pb.PasswordChanged += (s, e) =>
            {
                if (_sync) return;
                _sync = true; _tb.Text = _pb.Password; _sync = false;
                Raise();
            };
            _tb.TextChanged += (s, e) =>
            {
                if (_sync) return;
                _sync = true; _pb.Password = _tb.Text; _sync = false;
                Raise();
            };
            btn.Click += (s, e) =>
            {
                _shown = !_shown;
                _tb.Visibility = _shown ? Visibility.Visible : Visibility.Collapsed;
                _pb.Visibility = _shown ? Visibility.Collapsed : Visibility.Visible;
                _eyeSlash.Visibility = _shown ? Visibility.Collapsed : Visibility.Visible;
                // Remettre le focus sur le champ visible.
                FocusBox();
                if (_shown) _tb.CaretIndex = _tb.Text.Length;
            };
        }

        public string Text
        {
            get { return _pb.Password; }
            set { _sync = true; _pb.Password = value ?? ""; _tb.Text = value ?? ""; _sync = false; Raise(); }
        }

        public void FocusBox() { if (_shown) _tb.Focus(); else _pb.Focus(); }
        public void FocusAndSelect() { FocusBox(); if (_shown) _tb.SelectAll(); else _pb.SelectAll(); }

        private void Raise() { if (TextChanged != null) TextChanged(this, System.EventArgs.Empty); }
    }
}

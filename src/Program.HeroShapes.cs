/*
 * Provides two things: last-resort recovery of the busy UI after an unexpected exception, and the
 * hero banner's sizing, busy toggling and drawing helpers. RecoverFromUnexpectedError reports the
 * exception and restores the cursor and window. If an operation was running, it also cancels it,
 * resets the busy flags, re-enables and revalidates every tab, hides the progress panels and
 * rescans disks. It then queues an error dialog on the window's dispatcher. HeroBusy walks the
 * shared _heroes list, pruning dead entries. The shape helpers build small decorative disk, file,
 * PC, arrow, packet, dot and checkmark elements on a Canvas, with opacity and position animations.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Shapes;

namespace DiskCloner
{
    public static partial class Program
    {
        // ============================================================
        //  Busy-state UI helpers (scrim + progress)
        // ============================================================

        // Last-resort handler: puts the UI back into a usable state after an unexpected
        // exception and tells the user what happened.
        static void RecoverFromUnexpectedError(Exception ex)
        {
            // Reporting has its own try, so a failing crash reporter cannot stop the UI restore
            // below.
            try { StartupCrash.Report(ex); } catch { }
            try
            {
                // wasBusy is captured before _isBusy is reset below, so the dialog text can still
                // tell whether an operation was interrupted.
                bool wasBusy = _isBusy;
                Mouse.OverrideCursor = null;
                if (_window != null) _window.IsEnabled = true;

                if (wasBusy)
                {
                    // Cancelling signals any still-running work; each restore step has its own try
                    // so one failure does not skip the ones after it.
                    try { if (_cts != null) _cts.Cancel(); } catch { }
                    _isBusy = false;
                    _deviceLost = false;
                    _busyDisks.Clear();
                    try { ActFailAllRunning("Interrompu par une erreur inattendue"); } catch { }
                    NativeMethods.PreventSleep(false);
                    // Clone Multiple: its run loop abandoned mid-await — restore Ready subtitles
                    // so a later batch can't carry a stale "Writing WIM…".
                    try { if (_multiRecover != null) _multiRecover(); } catch { }

                    // Explicit tab-side restore.
                    try { SetCloneUiEnabled(true); } catch { }
                    try { SetEraseUiEnabled(true); } catch { }
                    try { SetDeployUiEnabled(true); } catch { }
                    try { SetCaptureUiEnabled(true); } catch { }
                    // Dialog progress bars must hide explicitly.
                    try { _cloneProgressPanel.Visibility = Visibility.Collapsed; } catch { }
                    // Every tab's progress panel is collapsed, not only the one that was running,
                    // because the code does not track which tab was busy.
                    try { _eraseProgressPanel.Visibility = Visibility.Collapsed; } catch { }
                    try { _deployProgressPanel.Visibility = Visibility.Collapsed; } catch { }
                    try { _captureProgressPanel.Visibility = Visibility.Collapsed; } catch { }
                    // Validation runs after the Set...UiEnabled calls above, so its result is what
                    // the tab ends up showing.
                    try { UpdateCloneValidation(); } catch { }
                    try { UpdateEraseValidation(); } catch { }
                    try { UpdateDeployValidation(); } catch { }
                    try { UpdateCaptureValidation(); } catch { }

                    // Offline disks may still be mid-transition; a clean rescan picks them up.
                    RefreshDisksAsync(null);
                }

                // A null exception gives an empty detail instead of a null dereference when the
                // message is built.
                string msg = ex == null ? "" : ex.Message;
                // BeginInvoke queues the dialog asynchronously, so it is shown after the current
                // handler has unwound rather than inside it.
                _window.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // The title and the explanatory paragraph depend on wasBusy; when not
                        // busy, only "Erreur inattendue" and "Détail : " plus the message are
                        // shown.
                        ShowResultDialog("error",
                            wasBusy ? "Opération interrompue" : "Erreur inattendue",
                            (wasBusy ? "Une erreur inattendue a interrompu l'opération en cours. " +
                                "L'application est revenue à son état normal ; les disques concernés restent " +
                                "hors ligne par sécurité (clic droit sur le disque pour les remettre en ligne).\n\n" : "") +
                            "Détail : " + msg);
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Walks _heroes from the end so RemoveAt on a dead entry does not shift entries still to
        /// be visited.
        /// </summary>
        static void HeroBusy(bool on)
        {
            // Hero instances are per-cloner-tab — only the visible tab's copy starts animating;
            // turning off applies to all of them.
            for (int i = _heroes.Count - 1; i >= 0; i--)
            {
                // Target cast with "as" yields null for a collected reference or a non-HeroHandle,
                // and such entries are pruned from the list.
                HeroHandle h = _heroes[i].Target as HeroHandle;
                if (h == null) { _heroes.RemoveAt(i); continue; }
                // A throw from one hero is swallowed so the remaining heroes still get updated.
                try { if (!on || h.Root.IsVisible) h.Set(on); } catch { }
            }
            try { SetBusyStatusPill(on); } catch { }
        }

        // ---------------- responsive hero height ----------------
        // Hero height from an available height in logical pixels: the main window steps at
        // 900/780/650, the work area at 950/800/640; 0 hides the hero.
        static double WorkAreaHeroHeight()
        {
            // Uses the screen work area with the work-area thresholds; e.g. a height of 1040 gives
            // 92, 700 gives 52, and 600 gives 0.
            return HeroHeightFor(SystemParameters.WorkArea.Height, false);
        }

        /// <summary>
        /// Thresholds are tested from largest down and the first match wins; e.g. a main window of
        /// 800: 800 &gt;= 900 fails, 800 &gt;= 780 holds, so 72.
        /// </summary>
        static double HeroHeightFor(double h, bool mainWindow)
        {
            if (mainWindow)
                return h >= 900 ? 88 : h >= 780 ? 72 : h >= 650 ? 52 : 0;
            return h >= 950 ? 92 : h >= 800 ? 76 : h >= 640 ? 52 : 0;
        }

        static void SetHeroHeight(Border shell, double h)
        {
            // Only a shell whose child is a Viewbox is touched; any other shell is left unchanged.
            Viewbox vb = shell.Child as Viewbox;
            if (vb == null) return;
            // A zero height is stored as 1 while the shell collapses, so the Viewbox never gets a
            // zero height and a later positive value simply replaces it.
            vb.Height = h > 0 ? h : 1;
            // a zero height collapses the shell
            shell.Visibility = h > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------------- tiny UI/animation helpers ----------------
        static Color WA(byte a) { return Color.FromArgb(a, 255, 255, 255); }
        /// <summary>
        /// Every part scales with s; e.g. s = 40 gives corner radius 8.8, an outer ring of 24.8, a
        /// hub of 8.8, and a 20 x 2.4 bar raised 4 above the bottom.
        /// </summary>
        static Border DiskTile(Canvas cv, double x, double y, double s, string col)
        {
            // Not hit-testable, so the decoration never takes mouse input from the controls
            // beneath it.
            Border b = new Border
            {
                Width = s, Height = s, CornerRadius = new CornerRadius(s * .22),
                Background = BrH(col), IsHitTestVisible = false,
            };
            Grid disk = new Grid();
            disk.Children.Add(new Ellipse { Width = s * .62, Height = s * .62,
                                            Fill = new SolidColorBrush(WA(115)) });
            disk.Children.Add(new Ellipse { Width = s * .22, Height = s * .22,
                                            Fill = new SolidColorBrush(WA(240)) });
            disk.Children.Add(new Border { Width = s * .5, Height = s * .06,
                CornerRadius = new CornerRadius(s * .03),
                Background = new SolidColorBrush(WA(205)),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, s * .1) });
            b.Child = disk;
            At(cv, b, x, y);
            return b;
        }
        /// <summary>
        /// Drawn on a fixed 56 x 64 canvas that the Viewbox scales to w x h; with the default
        /// Uniform stretch, a w:h ratio other than 56:64 leaves empty margins.
        /// </summary>
        static Viewbox FileIcon(Canvas cv, double x, double y, double w, double h, string col)
        {
            Canvas ic = new Canvas { Width = 56, Height = 64 };
            ic.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M6,2 L36,2 L50,16 L50,58 A4,4 0 0 1 46,62 L6,62 A4,4 0 0 1 2,58 L2,6 A4,4 0 0 1 6,2 Z"),
                Fill = BrH(col)
            });
            // This triangle fills the notch the body path cuts between (36,2) and (50,16), giving
            // the folded corner.
            ic.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M36,2 L36,16 L50,16 Z"),
                Fill = new SolidColorBrush(WA(115))
            });
            // Two text-like bars, the second shorter (22 vs 30), both starting at x = 12.
            System.Windows.Shapes.Rectangle l1 = new System.Windows.Shapes.Rectangle { Width = 30, Height = 4, RadiusX = 2, RadiusY = 2,
                                Fill = new SolidColorBrush(WA(220)) };
            At(ic, l1, 12, 30);
            System.Windows.Shapes.Rectangle l2 = new System.Windows.Shapes.Rectangle { Width = 22, Height = 4, RadiusX = 2, RadiusY = 2,
                                Fill = new SolidColorBrush(WA(220)) };
            At(ic, l2, 12, 40);
            Viewbox vb = new Viewbox { Width = w, Height = h, Child = ic, IsHitTestVisible = false };
            At(cv, vb, x, y);
            return vb;
        }
        /// <summary>
        /// On the 64 x 64 canvas, the screen is 56 x 38 at (4,6), the inner panel is inset by 6,
        /// and the 20-wide stand at x = 22 is centred (22 + 10 = 32).
        /// </summary>
        static Viewbox PcIcon(Canvas cv, double x, double y, double s, string col)
        {
            Canvas ic = new Canvas { Width = 64, Height = 64 };
            System.Windows.Shapes.Rectangle scr = new System.Windows.Shapes.Rectangle { Width = 56, Height = 38,
                                RadiusX = 8, RadiusY = 8, Fill = BrH(col) };
            At(ic, scr, 4, 6);
            System.Windows.Shapes.Rectangle inr = new System.Windows.Shapes.Rectangle { Width = 44, Height = 26,
                                RadiusX = 4, RadiusY = 4, Fill = new SolidColorBrush(WA(90)) };
            At(ic, inr, 10, 12);
            System.Windows.Shapes.Rectangle st = new System.Windows.Shapes.Rectangle { Width = 20, Height = 5,
                                RadiusX = 2.5, RadiusY = 2.5, Fill = BrH(col) };
            At(ic, st, 22, 50);
            Viewbox vb = new Viewbox { Width = s, Height = s, Child = ic, IsHitTestVisible = false };
            At(cv, vb, x, y);
            return vb;
        }
        // dashed flow line that scrolls continuously in its direction
        static Line FlowLine(Canvas cv, double x1, double x2, double y, string col)
        {
            // Dash values are multiples of the stroke thickness; at thickness 4 this gives 2 px
            // dashes with 8 px gaps.
            Line l = new Line
            {
                X1 = x1, Y1 = y, X2 = x2, Y2 = y,
                Stroke = BrH(col), StrokeThickness = 4,
                StrokeDashArray = new DoubleCollection(new double[] { 0.5, 2 }),
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false,
            };
            cv.Children.Add(l);
            Flow(l, 0.8);
            return l;
        }
        static void Head(Canvas cv, double x, double y, string col)
        {
            // Right-pointing triangle: the base is 18 tall at x and the tip is 14 to the right at
            // (x + 14, y).
            cv.Children.Add(new Polygon
            {
                Points = new PointCollection(new Point[] {
                    new Point(x, y - 9), new Point(x + 14, y), new Point(x, y + 9) }),
                Fill = BrH(col), IsHitTestVisible = false,
            });
        }
        // small packet sliding along a flow line, fading in/out
        static void Pkt(Canvas cv, string col, double x1, double x2, double y, double delay)
        {
            Border d = new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(4),
                Background = BrH(col), Opacity = 0, IsHitTestVisible = false,
            };
            // Top at y - 6 with height 12 centres the packet vertically on the line at y.
            At(cv, d, x1, y - 6);
            // Over each 2.2 s cycle, opacity rises during the first 18% (about 0.4 s), holds until
            // 82%, and falls back to 0 by the end.
            DoubleAnimationUsingKeyFrames fade = new DoubleAnimationUsingKeyFrames
            {
                Duration = Sec(2.2), RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(delay)
            };
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.18)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.82)));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            // The slide shares the fade's duration and delay, so the packet is invisible at both
            // ends of every pass; SineEase slows it near x1 and x2.
            Run(d, Canvas.LeftProperty, new DoubleAnimation(x1, x2, Sec(2.2))
            {
                RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
            Run(d, UIElement.OpacityProperty, fade);
        }
        // pulsing dot on the hero canvas
        static Ellipse Dot(Canvas cv, string col, double x, double y, double d, double delay)
        {
            Ellipse e = new Ellipse { Width = d, Height = d, Fill = BrH(col), IsHitTestVisible = false };
            At(cv, e, x, y);
            // The third argument is 0.9 + 0.3 × delay, e.g. 1.5 for delay 2, so dots given
            // different delays also differ in that value.
            PulseAnim(e, 1.6, 0.9 + delay * 0.3, delay);
            return e;
        }
        // gentle breathing opacity pulse for hero surface detail
        static void Appear(UIElement e, double delay)
        {
            // Opacity starts at 0 so the element stays hidden during the BeginTime delay;
            // AutoReverse then makes each cycle 2.4 s, fading in and out.
            e.Opacity = 0;
            Run(e, UIElement.OpacityProperty, new DoubleAnimation(0, 1, Sec(1.2)) {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(delay), EasingFunction = new SineEase() });
        }
        // white checkmark, scaled, breathing in and out
        static System.Windows.Shapes.Path Check(Canvas cv, double x, double y, double scale, double delay)
        {
            // The thickness is divided by scale because the LayoutTransform scales the stroke too;
            // e.g. scale 0.5 sets 10, which renders as 5 px on a 13 x 9.5 mark.
            System.Windows.Shapes.Path ck = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M0,10 L9,19 L26,0"),
                Stroke = Brushes.White, StrokeThickness = 5.0 / scale,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false,
                LayoutTransform = new ScaleTransform(scale, scale),
            };
            At(cv, ck, x, y);
            Appear(ck, delay);
            return ck;
        }
    }
}

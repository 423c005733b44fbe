/*
 * Builds the animated WPF header used by the disk-style converter, adds idle and hover motion to
 * the home-screen launcher cards, and classifies a piece of French UI text into a scene keyword.
 * BuildConvertHero draws everything on a fixed 640x226 canvas and returns three kinds of output:
 * the root element, label references, and two closures. setStyles relabels and recolours the two
 * disks. setBusy starts or stops the animations gathered in the shared _defer list while the scene
 * was built. The small helpers (Ln, At, RR, El, Travel, Spin, Flow) style, place and animate
 * shapes on a Canvas through the same Run helper.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Automation.Peers;
using System.Windows.Media.TextFormatting;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Shell;
using Microsoft.Win32;
using System.Management;

namespace DiskCloner {
    // --- ANIMATED CONVERTER (self-drawing SVG-style, pure WPF) ---

        public static partial class Program {
        // Returns the root element; caller sets the styles and toggles the busy state.
        static FrameworkElement BuildConvertHero(out TextBlock fromLabel, out TextBlock toLabel,
            out Action<string, string> setStyles, out Action<bool> setBusy) {
            // A fresh list is placed in the shared _defer field before any Run call below, and it
            // is taken back at the end of the method; setBusy later replays whatever tuples it
            // holds by then.
            _defer = new List<Tuple<IAnimatable, DependencyProperty, AnimationTimeline>>();
            Canvas cv = new Canvas { Width = 640, Height = 226 };
            Border root = new Border {
                CornerRadius = new CornerRadius(16), Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 14),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, ClipToBounds = true,
                Background = new LinearGradientBrush(Color.FromRgb(0xEE, 0xF4, 0xFF), Color.FromRgb(0xF6, 0xEE, 0xFF), 45),
                BorderBrush = BrH("#DCE6F8"), BorderThickness = new Thickness(1) };
            // Center the 640x226 stage inside any available space (never clips on small/long windows)
            Viewbox vb = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = cv, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // The Viewbox is DownOnly, so the stage shrinks uniformly in narrow hosts but is never
            // enlarged past its native 640x226.
            root.Child = vb;
            // floating confetti dots
            string[] dotCol = { "#FDE68A", "#A7F3D0", "#BFDBFE", "#FBCFE8" };
            // Six decorative dots: diameters 14, 18 … 34, left positions 120, 200 … 520, and tops
            // cycling through rows 150, 172 and 194; each one floats with a slightly longer period
            // and start delay than the previous dot.
            for (int i = 0; i < 6; i++) {
                Ellipse dot = new Ellipse { Width = 14 + i * 4, Height = 14 + i * 4, Fill = BrH(dotCol[i % 4]), Opacity = 0.55, IsHitTestVisible = false };
                Canvas.SetLeft(dot, 120 + i * 80); Canvas.SetTop(dot, 150 + (i % 3) * 22); cv.Children.Add(dot);
                FloatAnim(dot, -18 - i * 3, 2.2 + i * 0.35, i * 0.3);
            }
            // two glossy disks
            Func<double, Border> mkDisk = delegate(double x) {
                // Both disks start grey; setStyles replaces this Background with the colour
                // returned by StyleColor for the chosen style.
                Border disk = new Border { Width = 128, Height = 128, CornerRadius = new CornerRadius(26), Background = BrH("#9CA3AF"), Cursor = Cursors.Hand };
                disk.Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.18, BlurRadius = 14, ShadowDepth = 4 };
                Grid dg = new Grid();
                dg.Children.Add(new Ellipse { Width = 88, Height = 88, Fill = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)) });
                dg.Children.Add(new Ellipse { Width = 28, Height = 28, Fill = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)) });
                dg.Children.Add(new Border { Width = 70, Height = 8, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 12) });
                disk.Child = dg; Canvas.SetLeft(disk, x); Canvas.SetTop(disk, 38); return disk;
            };
            // The disks sit at x=34 and x=478, so they span 34–162 and 478–606; the rail and arrow
            // drawn below fill the gap between them.
            Border diskL = mkDisk(34), diskR = mkDisk(478);
            cv.Children.Add(diskL); cv.Children.Add(diskR);
            // GPT shield on the right disk (shown when the target style is GPT)
            Shape shield = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 0,5 L 15,0 L 30,5 L 30,22 C 30,32 15,40 15,40 C 15,40 0,32 0,22 Z M 8,20 L 14,26 L 23,14"),
                Fill = BrH("#065F46"), Stroke = Brushes.White, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
            // The shield overlaps the top-right corner of the right disk (disk at 478..606, shield
            // at 566); setStyles controls its visibility.
            Canvas.SetLeft(shield, 566); Canvas.SetTop(shield, 26); cv.Children.Add(shield);
            // style labels
            Func<double, TextBlock> mkLbl = delegate(double x) {
                // A label 200 wide placed at x-36 is centred under its 128-wide disk: for x=34 the
                // label centre is -2+100=98 and the disk centre is 34+64=98.
                TextBlock t = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, Foreground = BrH("#1B2333"), Width = 200, TextAlignment = System.Windows.TextAlignment.Center };
                Canvas.SetLeft(t, x - 36); Canvas.SetTop(t, 172); cv.Children.Add(t); return t;
            };
            Func<double, TextBlock> mkSub = delegate(double x) {
                TextBlock t = new TextBlock { FontSize = 12, Foreground = BrH("#5B6478"), Width = 200, TextAlignment = System.Windows.TextAlignment.Center };
                Canvas.SetLeft(t, x - 36); Canvas.SetTop(t, 198); cv.Children.Add(t); return t;
            };
            // The top labels (size 20) sit at y=172 and the sub-labels (size 12) at y=198, both
            // under the disks, which end at 38+128=166.
            TextBlock lFrom = mkLbl(34), lTo = mkLbl(478), sFrom = mkSub(34), sTo = mkSub(478);
            FloatAnim(diskL, -8, 1.6, 0); FloatAnim(diskR, -8, 1.6, 0.6);
            // the flow rail (always visible, arrows travel forever)
            Line rail = new Line { X1 = 184, Y1 = 102, X2 = 462, Y2 = 102, Stroke = BrH("#3B82F6"), StrokeThickness = 5,
                StrokeDashArray = new DoubleCollection(new double[] { 2, 2 }), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Opacity = 0.85 };
            cv.Children.Add(rail);
            // With StrokeThickness 5 and dash array {2,2}, one dash period is 4 thickness units;
            // an offset of -8 is exactly two periods, so each 0.8 s loop restarts without a
            // visible jump.
            Run(rail, Shape.StrokeDashOffsetProperty, new DoubleAnimation(0, -8, Sec(0.8)) { RepeatBehavior = RepeatBehavior.Forever });
            Polygon rHead = new Polygon { Points = new PointCollection(new Point[] { new Point(462, 88), new Point(486, 102), new Point(462, 116) }), Fill = BrH("#3B82F6") };
            cv.Children.Add(rHead);
            string[] bitCol = { "#EF4444", "#8B5CF6", "#F59E0B", "#10B981" };
            // Four coloured bits run along the rail; the start delays of 0, 0.6, 1.2 and 1.8 s
            // divide the 2.4 s trip evenly, so the bits stay equally spaced.
            for (int i = 0; i < 4; i++) {
                Border bit = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(7), Background = BrH(bitCol[i]),
                    IsHitTestVisible = false, Opacity = 0, Visibility = (AnimOk ? Visibility.Visible : Visibility.Collapsed) };
                Canvas.SetLeft(bit, 184); Canvas.SetTop(bit, 91); cv.Children.Add(bit);
                // Left moves from the rail start (184) to just before the arrow tip (440), with a
                // sine ease at both ends.
                DoubleAnimation mv = new DoubleAnimation(184, 440, Sec(2.4)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * 0.6), EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                // The opacity keyframes fade in over the first 15% of the trip (0.36 s), hold at 1
                // until 85%, then fade out, so a bit is invisible when it jumps back to the start.
                DoubleAnimationUsingKeyFrames ab = new DoubleAnimationUsingKeyFrames { Duration = Sec(2.4), RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * 0.6) };
                ab.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                ab.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.15)));
                ab.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.85)));
                ab.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                Run(bit, Canvas.LeftProperty, mv);
                Run(bit, UIElement.OpacityProperty, ab);
            }
            // pulsing dots between the disks
            string[] dt = { "#FBBF24", "#34D399", "#60A5FA", "#F472B6" };
            // Fixed canvas positions of the four pulsing dots, given as {left, top} and paired by
            // index with the colours in dt.
            double[][] dp = { new double[]{300,44}, new double[]{380,150}, new double[]{250,148}, new double[]{340,60} };
            for (int i = 0; i < 4; i++) {
                Ellipse dd = new Ellipse { Width = 10, Height = 10, Fill = BrH(dt[i]), IsHitTestVisible = false };
                Canvas.SetLeft(dd, dp[i][0]); Canvas.SetTop(dd, dp[i][1]); cv.Children.Add(dd);
                PulseAnim(dd, 1.9, 0.9 + i * 0.15, i * 0.25);
            }
            // pulsing badge on top
            Border bdg = new Border { CornerRadius = new CornerRadius(15), Background = BrH("#2563EB"), Padding = new Thickness(16, 5, 16, 5), IsHitTestVisible = false };
            bdg.Child = new TextBlock { Text = "Aucune donnée perdue ✓", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
            Canvas.SetLeft(bdg, 232); Canvas.SetTop(bdg, 10); cv.Children.Add(bdg);
            // The badge starts at x=232 and pulses to scale 1.05.
            PulseAnim(bdg, 1.05, 1.4, 0);
            fromLabel = lFrom; toLabel = lTo;
            // wire closures
            TextBlock l1 = lFrom, l2 = lTo, s1 = sFrom, s2 = sTo;
            Shape sh = shield; Border dl = diskL, dr = diskR;
            setStyles = delegate(string from, string to) {
                l1.Text = from; l2.Text = to; s1.Text = StyleSub(from); s2.Text = StyleSub(to);
                dl.Background = BrH(StyleColor(from)); dr.Background = BrH(StyleColor(to));
                // The shield shows only when the target string is exactly "GPT"; the comparison is
                // case-sensitive.
                sh.Visibility = (to == "GPT" ? Visibility.Visible : Visibility.Collapsed);
            };
            // Sets an initial MBR→GPT state, so the labels and colours are filled even if the
            // caller never calls setStyles.
            setStyles("MBR", "GPT");
            // The field is cleared so that the collected list is reachable only through this
            // setBusy closure.
            List<Tuple<IAnimatable, DependencyProperty, AnimationTimeline>> jobs = _defer; _defer = null;
            bool running = false; Border rightDisk = dr;
            setBusy = delegate(bool on) {
                // Repeated calls with the same state return early, and so does a build that
                // collected no jobs; this means the pop-in and the confetti run only on an off→on
                // change.
                if (on == running || jobs.Count == 0) return;
                running = on;
                foreach (Tuple<IAnimatable, DependencyProperty, AnimationTimeline> jb in jobs) {
                    // Each timeline is capped at 30 frames per second before it starts; passing
                    // null to BeginAnimation removes the animation so the property falls back to
                    // its base value.
                    if (on) { Timeline.SetDesiredFrameRate(jb.Item3, 30); jb.Item1.BeginAnimation(jb.Item2, jb.Item3); }
                    else jb.Item1.BeginAnimation(jb.Item2, null);
                }
                if (on) {
                    PopIn(rightDisk.Child as FrameworkElement, 0);
                    ConfettiBurst(cv, 320, 100);
                }
            };
            return root;
        }
        /// <summary>
        /// Depth-first search of the logical tree for the first Border whose top-left corner radius
        /// is at least 19 and whose Width is between 38 and 44. A Border with an unset (NaN) Width
        /// fails both comparisons and is skipped, and null is returned when nothing matches.
        /// </summary>
        static Border FindBadge(object node) {
            Border b = node as Border;
            if (b != null && b.CornerRadius.TopLeft >= 19 && b.Width >= 38 && b.Width <= 44) return b;
            DependencyObject d = node as DependencyObject;
            if (d == null) return null;
            foreach (object c in LogicalTreeHelper.GetChildren(d)) { Border r = FindBadge(c); if (r != null) return r; }
            return null;
        }
        // Wire every launcher card with a small unique motion + hover pop
        static void AnimateHomeCards(Window w) {
            // When AnimOk is false, no card gets motion or hover handlers.
            if (!AnimOk) return;
            // Each entry pairs the x:Name of a button with a motion kind; a kind that none of the
            // branches below handle, such as "none", leaves the icon still but keeps the badge
            // breathing and the hover effect.
            string[][] map = {
                new string[]{"cardClone","flow"}, new string[]{"cardImage","flow"}, new string[]{"cardRestoreImage","drop"},
                new string[]{"cardErase","shake"}, new string[]{"cardRecovery","spin"}, new string[]{"cardDiag","beat"},
                new string[]{"cardDisks","none"}, new string[]{"cardShrinkPartition","squeeze"}, new string[]{"cardCapturePartition","flow"},
                new string[]{"cardSysprep","spin"}, new string[]{"cardCheckHealth","beat"}, new string[]{"cardConvert","swap"},
                new string[]{"cardBsod","beat"}, new string[]{"cardPcCare","spin"}, new string[]{"cardClearLocks","shake"}
            };
            // The stagger is applied only to cards that are found with a badge: skipped cards do
            // not advance seed, so the third wired card starts at 0.5 s.
            double seed = 0;
            foreach (string[] pair in map) {
                Button b = w.FindName(pair[0]) as Button;
                if (b == null) continue;
                Border bg = FindBadge(b.Content); if (bg == null) continue;
                FrameworkElement ic = bg.Child as FrameworkElement;
                ScaleTransform hs = new ScaleTransform(1, 1);
                bg.RenderTransformOrigin = new Point(.5, .5); bg.RenderTransform = hs;
                // Both scale axes breathe from 1 to 1.07 and back on the same 2.4 s schedule, so
                // the badge keeps its shape.
                Run(hs, ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 1.07, Sec(2.4)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(seed), EasingFunction = new SineEase() });
                Run(hs, ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 1.07, Sec(2.4)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(seed), EasingFunction = new SineEase() });
                seed += 0.25;
                if (ic != null && pair[1] != "none") {
                    ic.RenderTransformOrigin = new Point(.5, .5);
                    // The scale, rotation and translation transforms are grouped so that each
                    // motion kind can animate its own part without replacing the others.
                    TransformGroup tg = new TransformGroup();
                    ScaleTransform isx = new ScaleTransform(1, 1); RotateTransform rot = new RotateTransform(0); TranslateTransform tr = new TranslateTransform();
                    tg.Children.Add(isx); tg.Children.Add(rot); tg.Children.Add(tr);
                    ic.RenderTransform = tg;
                    // rep builds a yoyo animation: from f to t over s seconds, then reversed,
                    // repeating forever.
                    Func<double, double, double, DoubleAnimation> rep = delegate(double f, double t, double s) { return new DoubleAnimation(f, t, Sec(s)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() }; };
                    string kind = pair[1];
                    // Example: "shake" swings between -7° and +7° every 0.35 s each way, while
                    // "spin" turns a full 360° once every 8 s without reversing.
                    if (kind == "flow") Run(tr, TranslateTransform.XProperty, rep(-2.2, 2.2, 1.1));
                    else if (kind == "drop") Run(tr, TranslateTransform.YProperty, rep(-2.5, 2, .9));
                    else if (kind == "shake") Run(rot, RotateTransform.AngleProperty, rep(-7, 7, .35));
                    else if (kind == "squeeze") Run(isx, ScaleTransform.ScaleXProperty, rep(1, .72, 1.2));
                    else if (kind == "spin") Run(rot, RotateTransform.AngleProperty, new DoubleAnimation(0, 360, Sec(8)) { RepeatBehavior = RepeatBehavior.Forever });
                    else if (kind == "beat") { Run(isx, ScaleTransform.ScaleXProperty, rep(1, 1.22, .55)); Run(isx, ScaleTransform.ScaleYProperty, rep(1, 1.22, .55)); }
                    else if (kind == "swap") Run(rot, RotateTransform.AngleProperty, rep(-12, 12, 1.4));
                }
                ScaleTransform bsc = hs;
                // The animation is given only a To value, so hovering grows the badge from
                // whatever scale it has at that moment to 1.20 in 0.18 s.
                b.MouseEnter += delegate { Run(bsc, ScaleTransform.ScaleXProperty, new DoubleAnimation(1.20, Sec(.18))); Run(bsc, ScaleTransform.ScaleYProperty, new DoubleAnimation(1.20, Sec(.18))); };
                // On leave the breathing animation restarts without BeginTime, so it begins at
                // once from 1 rather than keeping its original stagger.
                b.MouseLeave += delegate { Run(bsc, ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 1.07, Sec(2.4)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() }); Run(bsc, ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 1.07, Sec(2.4)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() }); };
            }
        }
        /// <summary>
        /// Turns any shape into a round-capped outline: it sets stroke colour, thickness and
        /// opacity, makes the fill transparent, turns off hit testing, and returns the same shape
        /// so the call can be chained.
        /// </summary>
        static Shape Ln(Shape s, Color c, double th, double op) {
            s.Stroke = new SolidColorBrush(c); s.StrokeThickness = th; s.Fill = Brushes.Transparent; s.Opacity = op;
            s.StrokeStartLineCap = PenLineCap.Round; s.StrokeEndLineCap = PenLineCap.Round; s.StrokeLineJoin = PenLineJoin.Round;
            s.IsHitTestVisible = false; return s;
        }
        /// <summary>
        /// Positions an element at (x, y) on the canvas and adds it to the canvas's children.
        /// </summary>
        static void At(Canvas cv, UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); cv.Children.Add(e); }
        /// <summary>
        /// Creates a rounded rectangle using the same corner radius on both axes.
        /// </summary>
        static Rectangle RR(double w, double h, double r) { return new Rectangle { Width = w, Height = h, RadiusX = r, RadiusY = r }; }
        /// <summary>
        /// Creates a circle of diameter d.
        /// </summary>
        static Ellipse El(double d) { return new Ellipse { Width = d, Height = d }; }

        // small animation helpers
        static void Travel(Canvas cv, Color c, double x1, double x2, double y, double delay) {
            // The 5-px dot is placed at y-2.5 so that its centre lies on the line at y; it then
            // slides from x1 to x2 every 2 s, fading in over the first 20% of each trip and out
            // over the last 20%.
            Ellipse dot = El(5); dot.Fill = new SolidColorBrush(c); dot.IsHitTestVisible = false;
            At(cv, dot, x1, y - 2.5);
            DoubleAnimation mv = new DoubleAnimation(x1, x2, Sec(2.0)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(delay), EasingFunction = new SineEase() };
            DoubleAnimationUsingKeyFrames ab = new DoubleAnimationUsingKeyFrames { Duration = Sec(2.0), RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(delay) };
            ab.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0))); ab.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(.2))); ab.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(.8))); ab.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            Run(dot, Canvas.LeftProperty, mv); Run(dot, UIElement.OpacityProperty, ab);
        }
        /// <summary>
        /// Rotates the shape about its own centre, one full turn every secs seconds, forever; any
        /// RenderTransform already on the shape is replaced.
        /// </summary>
        static void Spin(Shape s, double secs) {
            s.RenderTransformOrigin = new Point(.5, .5);
            RotateTransform r = new RotateTransform(0); s.RenderTransform = r;
            Run(r, RotateTransform.AngleProperty, new DoubleAnimation(0, 360, Sec(secs)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        /// <summary>
        /// Moves the dash pattern by 6 units every secs seconds, forever, so a dashed stroke
        /// appears to travel.
        /// </summary>
        static void Flow(Shape s, double secs) {
            Run(s, Shape.StrokeDashOffsetProperty, new DoubleAnimation(0, -6, Sec(secs)) { RepeatBehavior = RepeatBehavior.Forever });
        }

        /// <summary>
        /// Checks are made in a fixed order, so the first match wins. For example, "Convertir
        /// l'image" gives "convert", not "image", and "Copie de l'image" gives "image" because
        /// "image" is tested before "copie". Null or unmatched text gives an empty string.
        /// </summary>
        static string SceneKind(string text) {
            string append = (text ?? "").ToLowerInvariant();
            if (append.Contains("écrans bleus") || append.Contains("bsod")) return "bsod";
            if (append.Contains("convertir")) return "convert";
            if (append.Contains("sysprep") || append.Contains("déploiement multiple") || append.Contains("réponses automatiques")) return "sysprep";
            if (append.Contains("santé")) return "health";
            if (append.Contains("réduire")) return "shrink";
            if (append.Contains("effac")) return "erase";
            if (append.Contains("image") || append.Contains("déployer") || append.Contains("capturer")) return "image";
            if (append.Contains("copie") || append.Contains("clon")) return "clone";
            return "";
        }
    }
}

/*
 * Builds small decorative WPF scenes on a fixed 400x112 canvas, one per scene kind string, plus
 * two lookups keyed by the same kind strings. BuildScene draws each scene from shared drawing
 * helpers and local shapes, and hands each looping animation to Run together with its target and
 * property. Many elements start at Opacity 0 and only become visible through an animation or an
 * Appear call. An unknown kind gives null rather than an empty canvas. IsPcCareKind and
 * CategoryColor only compare strings and read PcCareTabs; they do not touch the scene.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DiskCloner
{
    public static partial class Program
    {
        // Illustration animée des cartes : scène vectorielle en boucle de 400x112.
        private static Canvas BuildScene(string kind)
        {
            // Setting IsHitTestVisible to false on the canvas also turns off hit testing for all
            // of its children, so the scene never takes mouse input. All coordinates below are
            // absolute positions in this 400x112 space. Canvas does not clip by default, so shapes
            // placed partly outside it (such as the halo at -10) still draw.
            var scene = new Canvas { Width = 400, Height = 112, IsHitTestVisible = false };
            // The string comparison is exact and case-sensitive. Any kind not listed, including
            // null, falls to default and returns null, so callers must handle a null scene.
            switch (kind)
            {
                case "clone":      // duplication disque → disque
                    // The two tiles sit at x 22 and x 318, each 60 wide, and the line spans 98 to
                    // 296 in the gap between them. The shared vertical value 56 equals 26 + 60 /
                    // 2, so moving the tiles means moving the line, head and packets too.
                    DiskTile(scene, 22, 26, 60, "#F59E0B"); DiskTile(scene, 318, 26, 60, "#10B981");
                    FlowLine(scene, 98, 296, 56, "#3B82F6"); Head(scene, 298, 56, "#3B82F6");
                    // The four packets differ only in colour and in their last argument, which
                    // steps by 0.55 (0, 0.55, 1.10, 1.65) so that they travel the same 100 to 280
                    // run out of phase.
                    Pkt(scene, "#EF4444", 100, 280, 56, 0);    Pkt(scene, "#8B5CF6", 100, 280, 56, 0.55);
                    Pkt(scene, "#F59E0B", 100, 280, 56, 1.10); Pkt(scene, "#EC4899", 100, 280, 56, 1.65);
                    Dot(scene, "#FBBF24", 200, 14, 8, 0); Dot(scene, "#60A5FA", 150, 92, 7, 1.0);
                    break;
                case "erase":      // effacement sécurisé d'un disque
                {
                    DiskTile(scene, 162, 18, 76, "#64748B");
                    // The bar starts at Opacity 0. The constant 1-to-1 opacity animation on the
                    // next lines is what makes it visible, so removing that animation leaves the
                    // bar hidden.
                    var bar = new Rectangle { Width = 64, Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = BrH("#EF4444"), Opacity = 0, IsHitTestVisible = false };
                    At(scene, bar, 168, 28);
                    // Top moves from 28 to 84 in 1.3 s and AutoReverse brings it back, so one full
                    // sweep down and up takes 2.6 s. The initial top of 28 given to At matches the
                    // animation start.
                    Run(bar, Canvas.TopProperty, new DoubleAnimation(28, 84, Sec(1.3)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
                    Run(bar, UIElement.OpacityProperty, new DoubleAnimation(1, 1, Sec(1.0)) { RepeatBehavior = RepeatBehavior.Forever });
                    // passes and xs are read by the same index, so the loop count of 4 must match
                    // both array lengths.
                    var passes = new[] { "#FB7185", "#F59E0B", "#FB7185", "#8B5CF6" };
                    var xs = new[] { 178, 196, 214, 228 };
                    for (int i = 0; i < 4; i++)
                    {
                        var chip = new Ellipse { Width = 6, Height = 6, Fill = BrH(passes[i]), Opacity = 0, IsHitTestVisible = false };
                        At(scene, chip, xs[i], 84);
                        // Each chip rises from 84 to 14 in 1.8 s. BeginTime i * 0.45 gives 0,
                        // 0.45, 0.9 and 1.35 s, and 4 × 0.45 = 1.8, so the chips are evenly spaced
                        // over one period. BeginTime delays only the first start; after that each
                        // chip repeats back to back.
                        Run(chip, Canvas.TopProperty, new DoubleAnimation(84, 14, Sec(1.8)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * 0.45) });
                        // The fade uses the same Duration and BeginTime as the rise so the two
                        // stay in step. The chip reaches full opacity at 20 % (0.36 s) and fades
                        // back to 0 by the top. Until its BeginTime the chip keeps its initial
                        // Opacity 0.
                        var lop = new DoubleAnimationUsingKeyFrames { Duration = Sec(1.8), RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * 0.45) };
                        lop.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                        lop.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.2)));
                        lop.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                        Run(chip, UIElement.OpacityProperty, lop);
                    }
                    break;
                }
                case "capture":    // capture image disque → fichier
                    DiskTile(scene, 26, 26, 60, "#3B82F6");
                    FlowLine(scene, 102, 290, 56, "#8B5CF6");
                    Pkt(scene, "#3B82F6", 104, 276, 56, 0); Pkt(scene, "#EC4899", 104, 276, 56, 0.7);
                    Pkt(scene, "#F59E0B", 104, 276, 56, 1.4);
                    // The element returned by FileIcon is passed directly to PulseAnim, so the
                    // pulse applies to the whole icon.
                    PulseAnim(FileIcon(scene, 306, 22, 52, 62, "#8B5CF6"), 1.08, 1.2, 0);
                    break;
                case "disks":      // ressources disques physiques
                    DiskTile(scene, 70, 30, 56, "#3B82F6"); DiskTile(scene, 172, 30, 56, "#10B981"); DiskTile(scene, 274, 30, 56, "#F59E0B");
                    // The scan bar is 5 wide and 92 tall starting at top 10, so it covers y 10 to
                    // 102. Its Left sweeps from 40 to 350 and back, which takes 3.2 s per round
                    // trip. The constant 0.85 opacity animation lifts it from its initial Opacity
                    // 0.
                    var scan = new Rectangle { Width = 5, Height = 92, RadiusX = 2.5, RadiusY = 2.5, Fill = BrH("#8B5CF6"), Opacity = 0, IsHitTestVisible = false };
                    At(scene, scan, 40, 10);
                    Run(scan, Canvas.LeftProperty, new DoubleAnimation(40, 350, Sec(1.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
                    Run(scan, UIElement.OpacityProperty, new DoubleAnimation(0.85, 0.85, Sec(1.0)) { RepeatBehavior = RepeatBehavior.Forever });
                    Dot(scene, "#FBBF24", 130, 12, 7, 0); Dot(scene, "#60A5FA", 240, 96, 7, 1.0); Dot(scene, "#EC4899", 340, 14, 6, 0.6);
                    break;
                case "restore":    // restauration fichier → disque
                    FloatAnim(FileIcon(scene, 30, 22, 52, 62, "#8B5CF6"), -5, 1.4, 0);
                    FlowLine(scene, 102, 290, 56, "#10B981");
                    Pkt(scene, "#8B5CF6", 104, 276, 56, 0); Pkt(scene, "#EC4899", 104, 276, 56, 0.7);
                    Pkt(scene, "#F59E0B", 104, 276, 56, 1.4);
                    DiskTile(scene, 306, 26, 60, "#10B981"); Check(scene, 322, 44, 1, 0.3);
                    break;
                case "shrink":     // réduction de partition
                {
                    // The track spans x 40 to 360. The green inner bar (236 + 118) and the orange
                    // full bar (46 + 308) both end at x 354.
                    var outer = new Rectangle { Width = 320, Height = 34, RadiusX = 17, RadiusY = 17, Stroke = BrH("#F5D9A8"), StrokeThickness = 2, Fill = (Brush)Brushes.White, IsHitTestVisible = false };
                    At(scene, outer, 40, 42);
                    var inner = new Rectangle { Width = 118, Height = 22, RadiusX = 11, RadiusY = 11, Fill = BrH("#10B981"), IsHitTestVisible = false };
                    At(scene, inner, 236, 48); Appear(inner, 0);
                    // The full bar is added after the inner one, so at scale 1 it covers the
                    // green. The origin (0, 0.5) pins its left edge while it scales.
                    var full = new Rectangle { Width = 308, Height = 22, RadiusX = 11, RadiusY = 11, Fill = BrH("#F59E0B"), RenderTransformOrigin = new Point(0, 0.5), IsHitTestVisible = false };
                    var sc2 = new ScaleTransform(1, 1); full.RenderTransform = sc2; At(scene, full, 46, 48);
                    // At ScaleX 0.62 the orange bar is 308 × 0.62 ≈ 191 wide and ends near x 237.
                    // That uncovers the green bar from 236 on, then AutoReverse covers it again.
                    Run(sc2, ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.62, Sec(1.2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
                    // The path is a 60-wide horizontal line with an arrowhead at each end. Round
                    // caps and joins keep the 3-thick strokes smooth where they meet.
                    var arrow = new Path { Data = Geometry.Parse("M0,8 L9,0 M0,8 L9,16 M0,8 L60,8 M60,8 L51,0 M60,8 L51,16"), Stroke = BrH("#3B82F6"), StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
                    At(scene, arrow, 170, 12); PulseAnim(arrow, 1.12, 0.8, 0);
                    break;
                }
                case "cleanup":    // nettoyage PC
                {
                    // Piste de fond
                    var belt = RR(360, 36, 18);
                    belt.Stroke = BrH("#DCE6F8"); belt.StrokeThickness = 2;
                    belt.Fill = (Brush)Brushes.White; belt.IsHitTestVisible = false;
                    // The belt spans x 20 to 380. The two bars below sit inside it at x 27, 346
                    // wide, 24 tall.
                    At(scene, belt, 20, 38);

                    // Barre d'occupation qui se réduit, suivie d'un point lumineux
                    var glow = RR(346, 24, 12);
                    glow.Fill = BrH("#10B981"); glow.IsHitTestVisible = false;
                    At(scene, glow, 27, 44);
                    // The beam is added after the glow at the same place and size, so shrinking it
                    // toward its left edge uncovers the green underneath.
                    var beam = RR(346, 24, 12);
                    beam.Fill = BrH("#F59E0B"); beam.RenderTransformOrigin = new Point(0, 0.5);
                    var beamSc = new ScaleTransform(1, 1); beam.RenderTransform = beamSc;
                    beam.IsHitTestVisible = false;
                    At(scene, beam, 27, 44);
                    // At ScaleX 0.32 the beam is 346 × 0.32 ≈ 111 wide, so its right end reaches
                    // about x 138. The first 0.5 s is held still by BeginTime.
                    Run(beamSc, ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.32, Sec(1.7))
                    { BeginTime = TimeSpan.FromSeconds(0.5), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                      EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
                    var glitter = El(11);
                    glitter.Fill = Brushes.White; glitter.IsHitTestVisible = false;
                    At(scene, glitter, 358, 39);
                    // This animation uses the same duration, BeginTime, AutoReverse and easing as
                    // the beam, and 138 matches the beam's shrunken right end. The glitter
                    // therefore rides the edge of the bar, and changing one animation's timing
                    // without the other separates them.
                    Run(glitter, Canvas.LeftProperty, new DoubleAnimation(358, 138, Sec(1.7))
                    { BeginTime = TimeSpan.FromSeconds(0.5), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                      EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
                    // The glitter also pulses on top of its horizontal movement.
                    PulseAnim(glitter, 1.5, 0.5, 0);

                    // Miettes qui apparaissent, puis libellé d'espace libéré
                    for (int i = 0; i < 3; i++)
                    {
                        // The argument 4 + i gives sizes 4, 5 and 6. The crumbs are placed at
                        // (200, 30), (226, 24) and (252, 18) and appear at 0.9, 1.15 and 1.4 s.
                        // They start at Opacity 0 until Appear acts on them.
                        var cr = El(4 + i);
                        cr.Fill = BrH("#FBBF24"); cr.Opacity = 0;
                        At(scene, cr, 200 + i * 26, 30 - i * 6);
                        Appear(cr, 0.9 + i * 0.25);
                    }
                    // The label is literal user-visible French text and stays invisible until
                    // Appear fires at 1.3 s, after the first crumbs.
                    var freed = new TextBlock { Text = "espace libéré", FontSize = 13, FontWeight = FontWeights.Bold,
                                                Foreground = BrH("#1E8E3E"), Opacity = 0, IsHitTestVisible = false };
                    At(scene, freed, 130, 4);
                    Appear(freed, 1.3);
                    break;
                }
                case "sysprep":    // généralisation (sysprep)
                    PcIcon(scene, 50, 18, 80, "#3B82F6");
                    // Dash lengths are multiples of StrokeThickness, so { 2, 1.4 } at thickness 4
                    // draws 8 px dashes with 5.6 px gaps, which makes the rotation visible as it
                    // spins.
                    var arc = new Ellipse { Width = 26, Height = 26, Stroke = (Brush)Brushes.White, StrokeThickness = 4,
                        StrokeDashArray = new DoubleCollection { 2, 1.4 }, StrokeDashCap = PenLineCap.Round, IsHitTestVisible = false };
                    At(scene, arc, 77, 39); Spin(arc, 2.6);
                    FlowLine(scene, 146, 236, 56, "#8B5CF6");
                    Pkt(scene, "#EC4899", 148, 226, 56, 0); Pkt(scene, "#F59E0B", 148, 226, 56, 1.1);
                    // The two target PCs appear 0.4 s apart, after the packets start crossing the
                    // 146 to 236 line.
                    Appear(PcIcon(scene, 250, 8, 52, "#10B981"), 0);
                    Appear(PcIcon(scene, 312, 44, 52, "#10B981"), 0.4);
                    break;
                case "health":     // rapport de santé disque (SMART)
                {
                    DiskTile(scene, 80, 18, 76, "#94A3B8");
                    // The pale ring is drawn first as a full track, and the green ring of the same
                    // size and position is laid over it.
                    var gray = new Ellipse { Width = 68, Height = 68, Stroke = BrH("#A7F3D0"), StrokeThickness = 8, IsHitTestVisible = false };
                    At(scene, gray, 270, 22);
                    // Dash units are multiples of the thickness 8. The stroke path is about π × 60
                    // ≈ 188 px, or about 23.6 units. At offset 30 the pattern starts inside the
                    // 30-unit gap and hides the ring. At 3.8 about 22.9 units of dash remain,
                    // which draws nearly the whole ring. RotateTransform(-90) about the centre
                    // turns the stroke's start a quarter turn counter-clockwise.
                    var arcOn = new Ellipse { Width = 68, Height = 68, Stroke = BrH("#10B981"), StrokeThickness = 8,
                        StrokeDashArray = new DoubleCollection { 26.7, 30 }, StrokeDashOffset = 30, StrokeDashCap = PenLineCap.Round,
                        RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(-90), IsHitTestVisible = false };
                    At(scene, arcOn, 270, 22);
                    Run(arcOn, Shape.StrokeDashOffsetProperty, new DoubleAnimation(30, 3.8, Sec(2.6)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                    // Pouls monitoring en trace de fond + tracé qui se dessine
                    var bg = new[] { new Point(170, 56), new Point(190, 56), new Point(198, 40), new Point(208, 74),
                                     new Point(216, 48), new Point(222, 56), new Point(256, 56) };
                    scene.Children.Add(new Polyline { Points = new PointCollection(bg), Stroke = BrH("#A7F3D0"), StrokeThickness = 3,
                        StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false });
                    // With thickness 3.6, dash { 3, 12 } is 10.8 px of line and 43.2 px of gap, a
                    // period of 15 units.
                    var trace = new Polyline { Points = new PointCollection(bg), Stroke = BrH("#10B981"), StrokeThickness = 3.6,
                        StrokeDashArray = new DoubleCollection { 3, 12 }, StrokeLineJoin = PenLineJoin.Round,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false };
                    scene.Children.Add(trace);
                    // Moving the offset from 0 to -15 shifts the pattern by exactly one 15-unit
                    // period, so each 0.9 s repeat joins the next without a jump.
                    Run(trace, Shape.StrokeDashOffsetProperty, new DoubleAnimation(0, -15, Sec(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
                    break;
                }
                case "bsod":       // analyse bleu de mort
                    PcIcon(scene, 60, 16, 80, "#2563EB");
                    // The text is placed over the first PC icon at (84, 38), so it must move with
                    // that icon.
                    var sad = new TextBlock { Text = ":(", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = (Brush)Brushes.White, IsHitTestVisible = false };
                    At(scene, sad, 84, 38);
                    var loader = new Ellipse { Width = 40, Height = 40, Stroke = BrH("#3B82F6"), StrokeThickness = 4,
                        StrokeDashArray = new DoubleCollection { 3, 1.8 }, StrokeDashCap = PenLineCap.Round, IsHitTestVisible = false };
                    At(scene, loader, 170, 36); Spin(loader, 2.2);
                    // The second PC appears at 0.3 s and its check at 0.5 s, so the check shows
                    // after its screen.
                    Appear(PcIcon(scene, 260, 16, 80, "#10B981"), 0.3);
                    Check(scene, 285, 38, 1, 0.5);
                    break;
                case "startup":    // éléments de démarrage
                    PcIcon(scene, 40, 20, 64, "#3B82F6");
                    var bolt = new Path { Data = Geometry.Parse("M0,20 L6,20 L14,0 L20,20 L26,20 L18,26 L20,34 L13,28 L6,34 L8,26 Z"),
                        Fill = BrH("#F59E0B"), RenderTransformOrigin = new Point(0.5, 0.5), IsHitTestVisible = false };
                    At(scene, bolt, 160, 6);
                    // The TranslateTransform replaces any RenderTransform on the bolt. The bolt
                    // rises 10 px and sinks back every 2.2 s.
                    var bt = new TranslateTransform(); bolt.RenderTransform = bt;
                    Run(bt, TranslateTransform.YProperty, new DoubleAnimation(0, -10, Sec(1.1)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
                    // At thickness 4 the 40 px ring has a stroke path of about 113 px, or about
                    // 28.3 units. At the final offset of 6, about 18.7 units of the 24.7 dash
                    // remain, which fills roughly two thirds of the dial.
                    var dial = new Ellipse { Width = 40, Height = 40, Stroke = BrH("#10B981"), StrokeThickness = 4,
                        StrokeDashArray = new DoubleCollection { 24.7, 30 }, StrokeDashOffset = 30, StrokeDashCap = PenLineCap.Round,
                        RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(-90), IsHitTestVisible = false };
                    At(scene, dial, 240, 12);
                    Run(dial, Shape.StrokeDashOffsetProperty, new DoubleAnimation(30, 6, Sec(2.0)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                    break;
                case "security":   // bouclier + check
                {
                    var shield = new Path { Data = Geometry.Parse("M30,2 L54,10 L54,30 C54,44 42,52 30,58 C18,52 6,44 6,30 L6,10 Z"), Fill = BrH("#1E8E3E"), IsHitTestVisible = false };
                    At(scene, shield, 40, 4);
                    // The check is placed at (63, 24) over the shield's middle (the shield path
                    // spans 6 to 54 wide from x 40).
                    var check = new Path { Data = Geometry.Parse("M0,10 L9,19 L26,0"), Stroke = (Brush)Brushes.White, StrokeThickness = 5,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
                    At(scene, check, 63, 24); PulseAnim(check, 1.12, 1.5, 0);
                    var halo = new Ellipse { Width = 96, Height = 96, Stroke = BrH("#A7F3D0"), StrokeThickness = 2, IsHitTestVisible = false };
                    // The halo starts at y -10, above the canvas top, and is drawn anyway because
                    // the canvas does not clip.
                    At(scene, halo, 18, -10); PulseAnim(halo, 1.08, 2.2, 0);
                    Dot(scene, "#60A5FA", 200, 20, 8, 0); Dot(scene, "#F59E0B", 250, 60, 6, 0.6); Dot(scene, "#EC4899", 300, 24, 7, 1.1);
                    break;
                }
                case "programs":   // programmes
                    for (int i = 0; i < 3; i++)
                    {
                        // The icons step to x 24, 84, 144 and y 24, 20, 16. Only the middle one (i
                        // == 1) gets the other colour and the pulse.
                        var doc = FileIcon(scene, 24 + i * 60, 24 - i * 4, 46, 54, i == 1 ? "#D9364A" : "#94A3B8");
                        if (i == 1) PulseAnim(doc, 1.06, 1.3, 0);
                    }
                    // The single path draws the lid line, handle and body outline as strokes with
                    // no fill.
                    var trash = new Path { Data = Geometry.Parse("M0,8 L28,8 M8,8 L8,3 A2,2 0 0 1 10,1 L18,1 A2,2 0 0 1 20,3 L20,8 M4,8 L6,34 A2,2 0 0 0 8,36 L20,36 A2,2 0 0 0 22,34 L24,8"),
                        Stroke = BrH("#D9364A"), StrokeThickness = 2.4, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
                    At(scene, trash, 250, 20); PulseAnim(trash, 1.08, 1.0, 0);
                    break;
                case "hardware":   // informations matérielles
                {
                    // The stick, notch and chip block are stacked by drawing order. The notch at x
                    // 74 sits on the stick's right edge (24 + 50).
                    var ramStick = RR(50, 28, 6); ramStick.Stroke = BrH("#7C3AED"); ramStick.StrokeThickness = 2.4; ramStick.Fill = (Brush)Brushes.White;
                    At(scene, ramStick, 24, 42);
                    var notch = RR(6, 14, 2); notch.Fill = BrH("#7C3AED"); At(scene, notch, 74, 49);
                    var chips = RR(40, 18, 3); chips.Fill = BrH("#DDD6FE"); At(scene, chips, 29, 47);
                    for (int i = 0; i < 3; i++)
                    {
                        // Each ring's 10 px size grows to 90 px as the scale goes from 1 to 9, and
                        // its opacity fades from 0.8 to 0 over the same 2.2 s. ScaleX and ScaleY
                        // use identical animations so the ring stays round.
                        var pulse = new Ellipse { Width = 10, Height = 10, Stroke = BrH("#7C3AED"), StrokeThickness = 2, IsHitTestVisible = false, RenderTransformOrigin = new Point(0.5, 0.5) };
                        var psc = new ScaleTransform(1, 1); pulse.RenderTransform = psc;
                        At(scene, pulse, 44, 51);
                        // BeginTime i * 0.7 gives 0, 0.7 and 1.4 s, so three rings are staggered
                        // within each 2.2 s cycle.
                        Run(psc, ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 9, Sec(2.2)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * 0.7), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                        Run(psc, ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 9, Sec(2.2)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * 0.7), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                        Run(pulse, UIElement.OpacityProperty, new DoubleAnimation(0.8, 0, Sec(2.2)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * 0.7) });
                    }
                    // The three label texts are literal French shown to the user, read by index in
                    // the loop below, so the count 3 must match.
                    var lines = new[] { "Conception", "Capacité actuelle", "Usure" };
                    for (int i = 0; i < 3; i++)
                    {
                        // Rows stack at y 12, 34 and 56 and start hidden. Hit testing is already
                        // off through the parent canvas.
                        var row = new StackPanel { Orientation = Orientation.Horizontal, Opacity = 0 };
                        row.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = BrH("#7C3AED"), Margin = new Thickness(0,0,6,0), VerticalAlignment = VerticalAlignment.Center });
                        row.Children.Add(new TextBlock { Text = lines[i], FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BrH("#5B4B8A") });
                        At(scene, row, 118, 12 + i * 22);
                        // Over 3.3 s each row fades in by 10 % (0.33 s), holds until 75 % (about
                        // 2.48 s), fades out by 86 % (about 2.84 s) and stays hidden to the end.
                        // BeginTime steps of 0.75 s cascade the rows.
                        var lop = new DoubleAnimationUsingKeyFrames { Duration = Sec(3.3), RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * 0.75) };
                        lop.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                        lop.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.10)));
                        lop.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.75)));
                        lop.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0.86)));
                        Run(row, UIElement.OpacityProperty, lop);
                    }
                    break;
                }
                default:
                    return null;
            }
            return scene;
        }

        /// <summary>
        /// The match is exact and case-sensitive against five literal kinds, each of which also has
        /// its own case in BuildScene. Null or any other string gives false.
        /// </summary>
        private static bool IsPcCareKind(string kind)
        {
            return kind == "cleanup" || kind == "startup" || kind == "security" || kind == "programs" || kind == "hardware";
        }

        /// <summary>
        /// This is a linear scan of PcCareTabs. The first tab whose Key equals kind wins, so with
        /// duplicate keys the later ones are ignored. If no tab matches, the fixed hex string at
        /// the end is returned instead of null.
        /// </summary>
        private static string CategoryColor(string kind)
        {
            foreach (var tab in PcCareTabs)
            {
                if (tab.Key == kind) return tab.ColorHex;
            }
            return "#1565C0";
        }
    }
}

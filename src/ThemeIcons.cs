/*
 * Builds small 48-unit vector icons for WPF, picked by a kind string, and wraps each one in a
 * Viewbox of the requested size. The helpers B, P, R and E create frozen brushes, stroked paths,
 * rectangles and ellipses and place them on a Canvas by absolute coordinates. Make then assembles
 * one drawing per kind, and any kind it does not know falls through to a four-tile default. When
 * animate is true, looping WPF animations are started on opacity, transforms or dash offsets. When
 * it is false, each icon is set to a fixed pose instead.
 */
using System;

namespace DiskCloner
{
    internal static class ThemeIcons
    {
        /// <summary>
        /// Freezing makes the brush read-only. The many shapes that each get their own brush here
        /// then carry no change tracking.
        /// </summary>
        static System.Windows.Media.Brush B(System.Windows.Media.Color c)
        {
            System.Windows.Media.SolidColorBrush br = new System.Windows.Media.SolidColorBrush(c);
            br.Freeze();
            return br;
        }

        /// <summary>
        /// Parses WPF path mini-language data into a stroke-only shape with rounded joins and caps.
        /// The shape is not positioned, so path coordinates are taken directly in the 48-unit
        /// canvas space.
        /// </summary>
        static System.Windows.Shapes.Path P(string data, System.Windows.Media.Color stroke, double thick)
        {
            return new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(data),
                Stroke = B(stroke), StrokeThickness = thick,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Fill = System.Windows.Media.Brushes.Transparent
            };
        }

        /// <summary>
        /// A null stroke or fill leaves that property unset, so a shape drawn with only a fill has
        /// no outline, and the reverse. The radius r rounds both corners axes equally.
        /// </summary>
        static System.Windows.Shapes.Rectangle R(double x, double y, double w, double h,
            double r, System.Windows.Media.Color? stroke, double thick, System.Windows.Media.Color? fill)
        {
            System.Windows.Shapes.Rectangle rc = new System.Windows.Shapes.Rectangle
            {
                Width = w,
                Height = h,
                RadiusX = r,
                RadiusY = r
            };
            if (stroke.HasValue)
            {
                rc.Stroke = B(stroke.Value);
                rc.StrokeThickness = thick;
            }
            if (fill.HasValue)
                rc.Fill = B(fill.Value);
            System.Windows.Controls.Canvas.SetLeft(rc, x);
            System.Windows.Controls.Canvas.SetTop(rc, y);
            return rc;
        }

        /// <summary>
        /// Takes a center and radius and converts them to the top-left placement that Canvas needs.
        /// For example, E(11, 31, 2.8) gets left 8.2, top 28.2 and size 5.6.
        /// </summary>
        static System.Windows.Shapes.Ellipse E(double cx, double cy, double r,
            System.Windows.Media.Color? stroke, double thick, System.Windows.Media.Color? fill)
        {
            System.Windows.Shapes.Ellipse e = new System.Windows.Shapes.Ellipse
            {
                Width = r * 2,
                Height = r * 2
            };
            if (stroke.HasValue)
            {
                e.Stroke = B(stroke.Value);
                e.StrokeThickness = thick;
            }
            if (fill.HasValue)
                e.Fill = B(fill.Value);
            System.Windows.Controls.Canvas.SetLeft(e, cx - r);
            System.Windows.Controls.Canvas.SetTop(e, cy - r);
            return e;
        }

        // Looping key-frame animation helper.
        static System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames Kf(double totalSeconds,
            params double[] timeValue)
        {
            System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames a =
                new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
                {
                    Duration = System.TimeSpan.FromSeconds(totalSeconds),
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                };
            // Values are read as (seconds, value) pairs, and a trailing unpaired value is ignored.
            // Kf(2.2, 0, 0, 2.2, 28) gives a linear ramp from 0 at 0 s to 28 at 2.2 s, repeating
            // forever.
            for (int i = 0; i + 1 < timeValue.Length; i += 2)
                a.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(
                    timeValue[i + 1], System.Windows.Media.Animation.KeyTime.FromTimeSpan(
                        System.TimeSpan.FromSeconds(timeValue[i]))));
            return a;
        }

        /// <summary>
        /// AutoReverse makes one full cycle last twice the given seconds. The delay only shifts the
        /// first start, so the offset between elements that share the same timing is kept on every
        /// cycle.
        /// </summary>
        static void Pulse(System.Windows.UIElement e, double from, double to, double seconds, double delay)
        {
            e.BeginAnimation(System.Windows.UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(from, to,
                    System.TimeSpan.FromSeconds(seconds))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    BeginTime = System.TimeSpan.FromSeconds(delay)
                });
        }

        /// <summary>
        /// cols must hold at least one color, because cols[0] is always read. size only scales the
        /// finished drawing. cardFill is used only by the "image" kind.
        /// </summary>
        public static System.Windows.FrameworkElement Make(string kind,
            System.Windows.Media.Color[] cols, double size, bool animate,
            System.Windows.Media.Color cardFill)
        {
            System.Windows.Media.Color col1 = cols[0];
            // Missing colors fall back to the first one. With two colors, col3 and col4 both equal
            // cols[0].
            System.Windows.Media.Color col2 = cols.Length > 1 ? cols[1] : cols[0];
            System.Windows.Media.Color col3 = cols.Length > 2 ? cols[2] : cols[0];
            System.Windows.Media.Color col4 = cols.Length > 3 ? cols[3] : cols[0];

            // Every coordinate below assumes this fixed 48×48 drawing space. The Viewbox at the
            // end rescales it.
            System.Windows.Controls.Canvas c = new System.Windows.Controls.Canvas
            {
                Width = 48,
                Height = 48
            };

            // Matching is exact and case-sensitive. Any other string, null included, draws the
            // default tiles.
            switch (kind)
            {
                case "clone":
                {
                    // Deux SSD cote a cote, la fleche du milieu pointe l'un vers l'autre.
                    c.Children.Add(R(3, 9, 16, 30, 4, col1, 2.4, null));
                    c.Children.Add(E(11, 31, 2.8, null, 0, col1));
                    c.Children.Add(R(29, 9, 16, 30, 4, col2, 2.4, null));
                    c.Children.Add(E(37, 31, 2.8, null, 0, col2));
                    // Both chevrons sit between the two drive outlines, which span x 3–19 and
                    // 29–45.
                    System.Windows.Shapes.Path chev1 = P("M21,20 L23.5,24 L21,28", col1, 2.4);
                    System.Windows.Shapes.Path chev2 = P("M25,20 L27.5,24 L25,28", col1, 2.4);
                    c.Children.Add(chev1);
                    c.Children.Add(chev2);
                    if (animate)
                    {
                        // The same 0.8 s pulse with a 0.3 s lag on the second chevron makes the
                        // brightness appear to travel left to right.
                        Pulse(chev1, 0.15, 1.0, 0.8, 0);
                        Pulse(chev2, 0.15, 1.0, 0.8, 0.3);
                    }
                    break;
                }
                case "parts":
                {
                    // Le cadre du disque, les parties, et une place vide que la derniere partie vient remplir.
                    c.Children.Add(R(2, 15, 44, 18, 5, col1, 2.4, null));
                    c.Children.Add(R(5, 18, 7, 12, 2.5, null, 0, col2));
                    System.Windows.Shapes.Rectangle spot = R(14, 18, 7, 12, 2.5, col3, 1.4, null);
                    spot.StrokeDashArray = new System.Windows.Media.DoubleCollection(new double[] { 1.5, 1.5 });
                    c.Children.Add(spot);
                    // The block starts at x 22. Moved by -8 it lands at x 14, exactly over the
                    // dashed spot, which reads as the partition sliding into the free space.
                    System.Windows.Shapes.Rectangle moving = R(22, 18, 14, 12, 2.5, null, 0, col1);
                    System.Windows.Media.TranslateTransform tt = new System.Windows.Media.TranslateTransform();
                    moving.RenderTransform = tt;
                    c.Children.Add(moving);
                    // Scaling from the left edge (origin 0, 0.5) makes this block grow rightward
                    // into the room the moving block leaves behind.
                    System.Windows.Shapes.Rectangle grow = R(30, 18, 11, 12, 2.5, null, 0, col3);
                    // When animated, the block starts collapsed (ScaleX 0), because the key frames
                    // open it. Without animation it is shown full width.
                    System.Windows.Media.ScaleTransform gs = new System.Windows.Media.ScaleTransform(animate ? 0 : 1, 1);
                    grow.RenderTransform = gs;
                    grow.RenderTransformOrigin = new System.Windows.Point(0, 0.5);
                    c.Children.Add(grow);
                    // Both tracks share the same 4 s timeline. Hold 0.6 s, move by 2.0 s, hold
                    // until 3.4 s, return at 4.0 s, so sliding and growing happen together. The
                    // static pose uses X = -8, which is the end state.
                    if (animate)
                    {
                        tt.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                            Kf(4.0, 0, 0, 0.6, 0, 2.0, -8, 3.4, -8, 4.0, 0));
                        gs.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                            Kf(4.0, 0, 0, 0.6, 0, 2.0, 1, 3.4, 1, 4.0, 0));
                    }
                    else tt.X = -8;
                    break;
                }
                case "image":
                {
                    // Un fichier qui sort du disque vers un autre emplacement.
                    System.Windows.Shapes.Rectangle back = R(9, 5, 30, 20, 4, col4, 2, null);
                    back.Opacity = 0.5;
                    c.Children.Add(back);
                    System.Windows.Shapes.Rectangle front = R(6, 12, 30, 20, 4, col3, 2, null);
                    front.Opacity = 0.75;
                    c.Children.Add(front);
                    // Grouping the card, the dot and the line in one inner canvas lets a single
                    // transform lift them all together.
                    System.Windows.Controls.Canvas PhysicsC = new System.Windows.Controls.Canvas { Width = 48, Height = 48 };
                    System.Windows.Media.TranslateTransform lift = new System.Windows.Media.TranslateTransform();
                    PhysicsC.RenderTransform = lift;
                    // cardFill paints the card opaque, so the two back rectangles added earlier
                    // are hidden where they overlap it.
                    PhysicsC.Children.Add(R(3, 19, 32, 23, 4, col1, 2.4, cardFill));
                    PhysicsC.Children.Add(E(12, 27, 2.6, null, 0, col2));
                    PhysicsC.Children.Add(P("M5,39 L14,32 L20,37 L25,33 L33,39", col1, 2.2));
                    c.Children.Add(PhysicsC);
                    // Y eases from 0 to -3 in 1.2 s and back, a gentle bob of 3 units.
                    if (animate)
                        lift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                            new System.Windows.Media.Animation.DoubleAnimation(0, -3, System.TimeSpan.FromSeconds(1.2))
                            {
                                AutoReverse = true,
                                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                                EasingFunction = new System.Windows.Media.Animation.SineEase()
                            });
                    break;
                }
                case "erase":
                {
                    c.Children.Add(R(8, 5, 32, 38, 6, col1, 2.4, null));
                    c.Children.Add(E(24, 21, 7, col1, 2.2, null));
                    c.Children.Add(E(24, 21, 1.8, null, 0, col1));
                    c.Children.Add(P("M16,37 L32,37", col1, 2.2));
                    // A thin bar starting at y 8 that sweeps down the drive outline.
                    System.Windows.Shapes.Rectangle wiper = R(11, 8, 26, 3, 1.5, null, 0, col2);
                    System.Windows.Media.TranslateTransform wt = new System.Windows.Media.TranslateTransform();
                    wiper.RenderTransform = wt;
                    c.Children.Add(wiper);
                    if (animate)
                    {
                        // The bar moves 28 units in 2.2 s, so its top goes from y 8 to y 36, then
                        // jumps back when the loop restarts.
                        wt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                            Kf(2.2, 0, 0, 2.2, 28));
                        // The bar fades in by 0.33 s, stays fully visible until 1.87 s and fades
                        // out at 2.2 s. The jump back to the top therefore happens while it is
                        // invisible.
                        wiper.BeginAnimation(System.Windows.UIElement.OpacityProperty,
                            Kf(2.2, 0, 0, 0.33, 1, 1.87, 1, 2.2, 0));
                    }
                    break;
                }
                case "health":
                {
                    // Coeur avec un pouls au centre.
                    c.Children.Add(P("M24,41 C10,32 5,23 5,16 A9,9 0 0 1 24,13 A9,9 0 0 1 43,16 C43,23 38,32 24,41 Z", col1, 2.4));
                    System.Windows.Shapes.Path spark1 = P("M9,25 L17,25 L20,18 L25,31 L29,22 L31,25 L39,25", col2, 2.4);
                    // Dash lengths in WPF are multiples of StrokeThickness, so 22 here means 52.8
                    // units of dash, then the same length of gap.
                    spark1.StrokeDashArray = new System.Windows.Media.DoubleCollection(new double[] { 22, 22 });
                    c.Children.Add(spark1);
                    // Moving the offset from one full dash length to 0 over 1.3 s slides the dash
                    // along the pulse trace, then it holds until 2.2 s. Without animation the dash
                    // array is cleared so the whole trace is drawn solid.
                    if (animate)
                        spark1.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty,
                            Kf(2.2, 0, 22, 1.3, 0, 2.2, 0));
                    else spark1.StrokeDashArray = null;
                    break;
                }
                case "care":
                {
                    // Bouclier avec une coche qui se dessine.
                    c.Children.Add(P("M24,4 L39,9.5 L39,22 C39,32 32.5,39 24,43.5 C15.5,39 9,32 9,22 L9,9.5 Z", col1, 2.4));
                    System.Windows.Shapes.Path spark2 = P("M16.5,24 L21.5,29 L31.5,18", col2, 2.8);
                    // Dash and gap of 8 × 2.8 units each. The check is drawn as one dash, and the
                    // offset moves it into or out of view.
                    spark2.StrokeDashArray = new System.Windows.Media.DoubleCollection(new double[] { 8, 8 });
                    c.Children.Add(spark2);
                    // The offset holds at 8 until 0.6 s, runs to 0 by 1.8 s and holds to 3.0 s, so
                    // the check draws itself and then stays.
                    if (animate)
                        spark2.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty,
                            Kf(3.0, 0, 8, 0.6, 8, 1.8, 0, 3.0, 0));
                    else spark2.StrokeDashArray = null;
                    break;
                }
                default:
                {
                    // Quatre cases, dont une qui pulse.
                    c.Children.Add(R(6, 6, 16, 16, 4.5, col1, 2.6, null));
                    // The origin at the center keeps the tile shrinking in place rather than
                    // toward its top-left corner.
                    System.Windows.Shapes.Rectangle b = R(26, 6, 16, 16, 4.5, null, 0, col2);
                    System.Windows.Media.ScaleTransform sc = new System.Windows.Media.ScaleTransform(1, 1);
                    b.RenderTransform = sc;
                    b.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                    c.Children.Add(b);
                    System.Windows.Shapes.Rectangle l = R(6, 26, 16, 16, 4.5, null, 0, col3);
                    l.Opacity = 0.85;
                    c.Children.Add(l);
                    c.Children.Add(R(26, 26, 16, 16, 4.5, col4, 2.6, null));
                    if (animate)
                    {
                        System.Windows.Media.Animation.DoubleAnimation da =
                            new System.Windows.Media.Animation.DoubleAnimation(1, 0.8,
                                System.TimeSpan.FromSeconds(1.2))
                            {
                                AutoReverse = true,
                                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                                EasingFunction = new System.Windows.Media.Animation.SineEase()
                            };
                        // One animation instance drives both axes, so X and Y scale together
                        // between 1 and 0.8 and the tile stays square.
                        sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, da);
                        sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, da);
                    }
                    break;
                }
            }

            // The Viewbox stretches the 48-unit canvas to size. Setting IsHitTestVisible to false
            // keeps mouse input passing through to whatever hosts the icon.
            return new System.Windows.Controls.Viewbox
            {
                Width = size,
                Height = size,
                Child = c,
                IsHitTestVisible = false
            };
        }
    }
}

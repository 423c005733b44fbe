/*
 * Builds WPF visuals entirely in code, with no XAML files. Hex strings become colours and brushes.
 * Small primitives (stroked or filled paths and centred dots) are drawn in a shared 24x24
 * coordinate space on a Canvas, which a Viewbox scales to the requested size. Larger pieces are
 * assembled from these: a faux-3D disk picture, label/value cards, chips and clickable action
 * cards. Button styling comes from a ControlTemplate parsed from a XAML string, with hover and
 * press triggers. Each helper returns newly created elements, and a WPF element can have only one
 * parent, so every placement needs its own call.
 */
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Markup;
using Microsoft.Win32;

namespace DiskCloner
{
    public static partial class Program
    {
        // ==================== UI VECTOR / WPF HELPERS ====================

        private static Color Col(string hex)
        {
            // Accepts strings such as "#1668E3" (opaque) or "#AARRGGBB". A string the converter
            // cannot parse throws, so every colour literal passed through these helpers must be
            // well formed.
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        private static SolidColorBrush Br(string hex)
        {
            // A new brush is created on every call and is never shared, so changing one element's
            // brush affects no other element.
            return new SolidColorBrush(Col(hex));
        }

        private static Path Pth(string data, string stroke, string fill, double thickness)
        {
            // Path data uses WPF path mini-language in icon space (0..24 on both axes). Round
            // joins and caps keep short strokes such as the check mark looking soft.
            Path p = new Path
            {
                Data = Geometry.Parse(data),
                StrokeThickness = thickness,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            // A null stroke or fill leaves that property unset, giving a fill-only or outline-only
            // shape. Thickness only shows when a stroke is given.
            if (stroke != null) p.Stroke = Br(stroke);
            if (fill != null) p.Fill = Br(fill);
            return p;
        }

        private static Ellipse Dot(double cx, double cy, double r, string fill, string stroke, double thickness)
        {
            // Positioned by centre rather than corner. For example, Dot(12, 12, 10) makes a 20x20
            // ellipse at left 2, top 2. The attached Canvas properties only take effect when the
            // parent is a Canvas.
            Ellipse e = new Ellipse { Width = r * 2, Height = r * 2 };
            if (fill != null) e.Fill = Br(fill);
            if (stroke != null)
            {
                e.Stroke = Br(stroke);
                // Thickness is applied only alongside a stroke, so fill-only dots ignore it.
                e.StrokeThickness = thickness;
            }
            Canvas.SetLeft(e, cx - r);
            Canvas.SetTop(e, cy - r);
            return e;
        }

        private static Viewbox Icon(double size, params UIElement[] parts)
        {
            // All icon geometry assumes this fixed 24x24 canvas. The Viewbox below scales it
            // uniformly by size/24, so size 18 draws at 0.75 scale.
            Canvas canvas = new Canvas { Width = 24, Height = 24 };
            foreach (UIElement part in parts) canvas.Children.Add(part);
            return new Viewbox { Width = size, Height = size, Child = canvas, Stretch = Stretch.Uniform };
        }

        private static Viewbox IcoHeart(double size, string fill, string line)
        {
            // A filled heart with a pulse line stroked over it in the second colour.
            return Icon(size,
                Pth("M12,21 C12,21 3,14.5 3,8.5 C3,5.5 5.4,3.5 8,3.5 C9.8,3.5 11.3,4.4 12,5.8 C12.7,4.4 14.2,3.5 16,3.5 C18.6,3.5 21,5.5 21,8.5 C21,14.5 12,21 12,21 Z", null, fill, 0),
                Pth("M5.5,12 L9,12 L10.6,8.4 L13.4,16 L15.2,12 L18.5,12", line, null, 1.7));
        }

        private static Viewbox IcoThermometer(double size, string color)
        {
            // Outline tube and stem are stroked, while the bulb is a filled dot sitting at the
            // bottom of the tube.
            return Icon(size,
                Pth("M9.6,13.4 L9.6,5.2 A2.4,2.4 0 0 1 14.4,5.2 L14.4,13.4 A4.6,4.6 0 1 1 9.6,13.4 Z", color, null, 1.8),
                Pth("M12,8 L12,15.6", color, null, 1.8),
                Dot(12, 16.6, 2.1, color, null, 0));
        }

        private static Viewbox IcoSnow(double size, string color)
        {
            // Three crossing lines make the six arms, and the second path adds small V tips at the
            // top and bottom ends.
            return Icon(size,
                Pth("M12,2.5 L12,21.5 M3.8,7.2 L20.2,16.8 M3.8,16.8 L20.2,7.2", color, null, 1.9),
                Pth("M9.4,4.4 L12,6.8 L14.6,4.4 M9.4,19.6 L12,17.2 L14.6,19.6", color, null, 1.6));
        }

        private static Viewbox IcoTag(double size, string color)
        {
            // The tag body is filled with the colour, and the hole is always white whatever colour
            // is passed.
            return Icon(size,
                Pth("M3.5,12.5 L12.5,3.5 L20.5,3.5 L20.5,11.5 L11.5,20.5 Z", null, color, 0),
                Dot(16.6, 7.4, 1.6, "#FFFFFF", null, 0));
        }

        private static Viewbox IcoDatabase(double size, string color)
        {
            // Top ellipse, sides with bottom curve, and a middle band, all stroked so the cylinder
            // reads as a stack.
            return Icon(size,
                Pth("M4,6 C4,4.3 7.6,3 12,3 C16.4,3 20,4.3 20,6 C20,7.7 16.4,9 12,9 C7.6,9 4,7.7 4,6 Z", color, null, 1.9),
                Pth("M4,6 L4,18 C4,19.7 7.6,21 12,21 C16.4,21 20,19.7 20,18 L20,6", color, null, 1.9),
                Pth("M4,12 C4,13.7 7.6,15 12,15 C16.4,15 20,13.7 20,12", color, null, 1.9));
        }

        private static Viewbox IcoDoc(double size, string color)
        {
            // A page outline with a folded corner, plus two text lines.
            return Icon(size,
                Pth("M6,3 L14,3 L19,8 L19,21 L6,21 Z M14,3 L14,8 L19,8", color, null, 1.7),
                Pth("M9,13 L16,13 M9,16.6 L16,16.6", color, null, 1.6));
        }

        private static Viewbox IcoBars(double size, string color)
        {
            // The thick 3.6 stroke with round caps extends each bar 1.8 past its endpoints, so the
            // tallest bar reaches about y 1.7.
            return Icon(size, Pth("M5.5,20 L5.5,13 M12,20 L12,7 M18.5,20 L18.5,3.5", color, null, 3.6));
        }

        private static Viewbox IcoRefresh(double size, string color)
        {
            // A large-arc sweep from the right edge almost all the way round, ending near the top
            // right, where the second path draws the arrowhead corner.
            return Icon(size,
                Pth("M20,12 A8,8 0 1 1 17.7,6.3", color, null, 2.0),
                Pth("M20.5,3.8 L20.5,9 L15.3,9", color, null, 2.0));
        }

        private static Viewbox IcoClose(double size, string color)
        {
            // A filled disc in the given colour with a fixed white cross, so the colour must
            // contrast with white to stay readable.
            return Icon(size, Dot(12, 12, 10, color, null, 0), Pth("M8.2,8.2 L15.8,15.8 M15.8,8.2 L8.2,15.8", "#FFFFFF", null, 2.0));
        }

        private static Viewbox IcoInfo(double size, string color)
        {
            // Unlike the other round icons the circle is outline-only (null fill, stroked), with
            // an i stem and dot inside.
            return Icon(size, Dot(12, 12, 9.5, null, color, 1.6), Pth("M12,11 L12,16.6", color, null, 1.8), Dot(12, 7.6, 1.15, color, null, 0));
        }

        private static Viewbox IcoCheckCircle(double size, string fill)
        {
            // A filled disc with a fixed white tick.
            return Icon(size, Dot(12, 12, 11, fill, null, 0), Pth("M7,12.4 L10.5,15.9 L17,8.8", "#FFFFFF", null, 2.4));
        }

        private static Viewbox IcoWarning(double size)
        {
            // Colours are fixed here: a yellow triangle with a dark exclamation mark. There is no
            // colour parameter.
            return Icon(size,
                Pth("M12,2.8 L22,20.4 L2,20.4 Z", "#F5B400", "#FFC61A", 1.6),
                Pth("M12,9 L12,14.4", "#1A1A1A", null, 2.2),
                Dot(12, 17.3, 1.2, "#1A1A1A", null, 0));
        }

        private static Viewbox IcoQuestion(double size, string fill)
        {
            // A filled disc with a white question-mark hook and dot.
            return Icon(size, Dot(12, 12, 11, fill, null, 0), Pth("M9,9.4 A3,3 0 1 1 12.4,12.3 C12,12.6 12,13 12,13.8", "#FFFFFF", null, 2.0), Dot(12, 17.4, 1.2, "#FFFFFF", null, 0));
        }

        private static Viewbox IcoStethoscope(double size, string color)
        {
            // Two stroked arcs form the tubing, and an outline-only ring at (19.6, 12) is the
            // chest piece.
            return Icon(size,
                Pth("M6,3.5 L6,9.5 A4.4,4.4 0 0 0 14.8,9.5 L14.8,3.5", color, null, 1.8),
                Pth("M10.4,14 L10.4,16 A4.6,4.6 0 0 0 19.6,16 L19.6,13.6", color, null, 1.8),
                Dot(19.6, 12, 2.0, null, color, 1.8));
        }

        private static Viewbox IcoChevron(double size, string color)
        {
            // A right-pointing open chevron.
            return Icon(size, Pth("M9,5 L16,12 L9,19", color, null, 2.4));
        }

        private static FrameworkElement BuildDiskIllustration(bool ssd, string brandText)
        {
            // Drawn in canvas units (156x92) rather than icon space. The drop shadow applies to
            // the whole composite.
            Canvas c = new Canvas { Width = 156, Height = 92 };
            c.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 3, Direction = 300, Opacity = 0.28 };
            // SSD uses a dark palette and HDD a light grey one. The four values colour the
            // top-face gradient and the two side faces.
            string top = ssd ? "#454B55" : "#DDE1E7";
            string side = ssd ? "#1B1F25" : "#9AA2AF";
            string frame = ssd ? "#101317" : "#6E7683";
            string strip = ssd ? "#20252C" : "#868E9B";

            // The two side faces are flat polygons hanging below the front edges of the tilted top
            // face.
            Polygon left = new Polygon { Points = new PointCollection(new Point[] { new Point(14, 42), new Point(52, 68), new Point(52, 80), new Point(14, 54) }), Fill = Br(frame) };
            Polygon right = new Polygon { Points = new PointCollection(new Point[] { new Point(52, 68), new Point(142, 40), new Point(142, 52), new Point(52, 80) }), Fill = Br(strip) };
            // Children render in insertion order, so adding the sides before the top face keeps
            // the top drawn over them.
            c.Children.Add(left);
            c.Children.Add(right);

            Canvas clip = new Canvas { Width = 120, Height = 52 };
            // The top face is drawn flat as 120x52 and then skewed by x' = 0.75x + 0.73y + 14, y'
            // = -0.2x + 0.55y + 42. Corner (0,0) maps to (14,42), (120,0) to (104,18), (0,52) to
            // about (52,70.6) and (120,52) to about (142,46.6).
            clip.RenderTransform = new MatrixTransform(0.75, -0.2, 0.73, 0.55, 14, 42);
            Rectangle topRect = new Rectangle { Width = 120, Height = 52, RadiusX = 5, RadiusY = 5 };
            // The last argument is the gradient angle in degrees, running from the top colour into
            // the side colour.
            topRect.Fill = new LinearGradientBrush(Col(top), Col(side), 60);
            clip.Children.Add(topRect);
            // A white sheen over the top 20 units, fading from alpha 70 to fully transparent.
            Rectangle gloss = new Rectangle { Width = 120, Height = 20, RadiusX = 5, RadiusY = 5, Fill = new LinearGradientBrush(Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90) };
            clip.Children.Add(gloss);

            if (ssd)
            {
                // A null or empty brand falls back to "SSD". The same rule applies to "HDD" in the
                // other branch.
                TextBlock chip = new TextBlock { Text = string.IsNullOrEmpty(brandText) ? "SSD" : brandText, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromArgb(235, 240, 244, 250)) };
                Canvas.SetLeft(chip, 22);
                Canvas.SetTop(chip, 18);
                clip.Children.Add(chip);
                Rectangle trace = new Rectangle { Width = 46, Height = 1.6, Fill = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)) };
                Canvas.SetLeft(trace, 22);
                Canvas.SetTop(trace, 36);
                clip.Children.Add(trace);
            }
            else
            {
                // The HDD face gets a platter hub with a darker spindle dot and the label placed
                // to its right.
                Ellipse hub = new Ellipse { Width = 34, Height = 34, Fill = new LinearGradientBrush(Col("#F4F6F9"), Col("#B4BBC7"), 45), Stroke = Br("#7C8493"), StrokeThickness = 1.2 };
                Canvas.SetLeft(hub, 10); Canvas.SetTop(hub, 9);
                clip.Children.Add(hub);
                clip.Children.Add(PlaceEllipse(23.5, 22.5, 6, "#8E96A4"));
                TextBlock hl = new TextBlock { Text = string.IsNullOrEmpty(brandText) ? "HDD" : brandText, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Br("#3A404B") };
                Canvas.SetLeft(hl, 54); Canvas.SetTop(hl, 17);
                clip.Children.Add(hl);
            }

            // Screw heads at the four corners of the flat face, inset 6 units. The transform
            // carries them onto the tilted face.
            double[][] scrs = new double[][] { new double[] { 6, 6 }, new double[] { 114, 6 }, new double[] { 6, 46 }, new double[] { 114, 46 } };
            foreach (double[] s in scrs) clip.Children.Add(PlaceEllipse(s[0], s[1], 2.2, ssd ? "#0B0D10" : "#6E7683"));

            c.Children.Add(clip);
            // A faint highlight traced along the back edges of the top face.
            Polyline outline = new Polyline { Points = new PointCollection(new Point[] { new Point(14, 42), new Point(104, 16), new Point(142, 40) }), Stroke = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), StrokeThickness = 0.8 };
            c.Children.Add(outline);
            return c;
        }

        private static Ellipse PlaceEllipse(double cx, double cy, double r, string fill)
        {
            // Like Dot, but always filled and never stroked.
            Ellipse e = new Ellipse { Width = r * 2, Height = r * 2, Fill = Br(fill) };
            Canvas.SetLeft(e, cx - r);
            Canvas.SetTop(e, cy - r);
            return e;
        }

        private static Border IconTile(double size, string bg, UIElement icon)
        {
            // The corner radius scales with size, so the 42-unit tile in IdMiniCard gets 12.6.
            return new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size * 0.3),
                Background = Br(bg),
                Child = icon,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private static Border IdMiniCard(string tileBg, UIElement icon, string label, string value, bool muted)
        {
            // A white card with a light border. Its content is an icon tile beside a label line
            // and a value line.
            Border card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Br("#E6E9EF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 11, 12, 11),
                Margin = new Thickness(0, 0, 0, 0)
            };
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Col("#1B2A4A"), BlurRadius = 8, ShadowDepth = 1, Opacity = 0.07 };
            Grid g = new Grid();
            // The auto-width first column holds the tile, and the star column gives the text all
            // remaining width so long values can wrap.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border tile = IconTile(42, tileBg, icon);
            tile.Margin = new Thickness(0, 0, 12, 0);
            g.Children.Add(tile);
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = Br("#6B7280") });
            text.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = Br(muted ? "#8A92A0" : "#132042"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(text, 1);
            g.Children.Add(text);
            card.Child = g;
            return card;
        }

        private static Border Chip(string label, string value, bool muted)
        {
            // The right and bottom margins space neighbouring chips apart.
            Border card = new Border
            {
                Background = Br("#F5F7FA"),
                BorderBrush = Br("#E9ECF1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(11, 7, 11, 8),
                Margin = new Thickness(0, 0, 8, 8)
            };
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = Br("#7A8290") });
            stack.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Br(muted ? "#8A92A0" : "#132042"),
                TextWrapping = TextWrapping.Wrap
            });
            card.Child = stack;
            return card;
        }

        private static ControlTemplate ActionTemplate(string bg, string bgHover, string border, string borderHover)
        {
            // The colour arguments are spliced into XAML attribute values as-is, so each must be a
            // valid brush string with no quotes. The border is named "bd" so the trigger setters
            // can target it.
            string xaml =
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">" +
                "<Border x:Name=\"bd\" Background=\"" + bg + "\" BorderBrush=\"" + border + "\" BorderThickness=\"1\" CornerRadius=\"14\" Padding=\"11,10\">" +
                "<ContentPresenter HorizontalAlignment=\"Stretch\" VerticalAlignment=\"Center\"/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property=\"IsMouseOver\" Value=\"True\">" +
                "<Setter TargetName=\"bd\" Property=\"Background\" Value=\"" + bgHover + "\"/>" +
                "<Setter TargetName=\"bd\" Property=\"BorderBrush\" Value=\"" + borderHover + "\"/>" +
                "</Trigger>" +
                "<Trigger Property=\"IsPressed\" Value=\"True\">" +
                "<Setter TargetName=\"bd\" Property=\"Opacity\" Value=\"0.85\"/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";
            // A new template is parsed on every call. A malformed string throws at this point
            // rather than when the button renders.
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        private static Button ActionCard(string title, string subtitle, UIElement icon, bool primary, RoutedEventHandler onClick)
        {
            Button b = new Button
            {
                Cursor = Cursors.Hand,
                Focusable = true,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The primary button is blue with a darker blue on hover. Any other button is white
            // with a light-blue hover.
            b.Template = primary
                ? ActionTemplate("#1668E3", "#0F57C7", "#1668E3", "#0F57C7")
                : ActionTemplate("#FFFFFF", "#F1F5FB", "#DCE2EC", "#B9C7E0");

            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The round icon tile is translucent white on the primary button so the blue shows
            // through, and pale blue otherwise.
            Border tile = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = primary ? new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)) : Br("#EAF1FD"),
                Child = icon,
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            g.Children.Add(tile);
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Titles and subtitles trim with an ellipsis instead of wrapping, so the card keeps a
            // fixed two-line height.
            text.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = primary ? Brushes.White : Br("#132042"), TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = subtitle, FontSize = 10.5, Foreground = primary ? new SolidColorBrush(Color.FromArgb(215, 255, 255, 255)) : Br("#6B7280"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(text, 1);
            g.Children.Add(text);
            b.Content = g;
            // The caller's handler is the only Click handler attached here.
            b.Click += onClick;
            return b;
        }

        // ==================== DISK HEALTH DIALOG ====================

        private static Window BuildDiskHealthDialog(DiskInfo disk, DiskHealthInfo health, SmartRawInfo raw)
        {
            // The cast picks the overload whose fourth parameter is a SurfaceTestResult and passes
            // null for it.
            return BuildDiskHealthDialog(disk, health, raw, (SurfaceTestResult)null);
        }
    }
}

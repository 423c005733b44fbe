/*
 * Builds small decorative WPF animations and the steps for unlocking BitLocker volumes.
 * BuildMiniScene draws a 120×40 canvas for one action kind. HookHeaderScenes adds white versions
 * of these scenes to the header banner of every secondary window as it loads, and
 * AttachPanelScenes scales blue versions into three named tiles of a given window. BuildScanHero
 * returns a rotating ring and hands back a delegate that changes its speed. BlPrepare walks a
 * volume list and asks for each locked volume's secret through a callback such as
 * PromptBitLockerSecret. BlConfirmText builds the French confirmation message for a list of
 * volumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        // Petite scène animée, une par type d'action (copie, effacement, image, rapetissement,
        // préparation, redémarrage, santé, conversion).
        static FrameworkElement BuildMiniScene(string kind, Color c)
        {
            // Every scene shares this 120×40 coordinate space, and each case positions its shapes
            // inside it. Hit testing is off so the decoration never takes mouse clicks from the
            // banner or tile underneath.
            var cv = new Canvas { Width = 120, Height = 40, IsHitTestVisible = false };
            switch (kind)
            {
                // The two rounded squares sit at x 6 and x 86, so their inner edges are at 34 and
                // 86. The dashed flow line runs from 40 to 82 and the moving dots from 40 to 80,
                // which keeps them in the gap between the squares. The target is drawn with a
                // thicker, fully opaque stroke, and only its inner circle pulses.
                case "clone": {
                    At(cv, Ln(RR(28,28,8), c,1.6,0.85), 6, 6);        // source
                    At(cv, Ln(El(9),    c,1.6,0.85), 15.5, 15.5);
                    At(cv, Ln(RR(28,28,8), c,2.2,1.0), 86, 6);        // cible
                    var tgt = Ln(El(9), c,2.2,1.0); At(cv, tgt, 95.5, 15.5);
                    PulseAnim(tgt, 1.25, 0.9, 0);
                    // le flux des secteurs coule entre les supports
                    var flux = Ln(new Line { X1 = 40, Y1 = 20, X2 = 82, Y2 = 20,
                        StrokeDashArray = new DoubleCollection(new double[]{1.5,2.5}) }, c, 2, 0.7);
                    cv.Children.Add(flux);
                    Flow(flux, 0.7);
                    Travel(cv, c, 40, 80, 20, 0);
                    Travel(cv, c, 40, 80, 20, 1);
                    break; }
                // The eraser line is always pink and the particles are filled, not stroked,
                // whatever colour the caller passes.
                case "erase": {
                    At(cv, Ln(RR(44,30,9), c,1.6,0.85), 38, 5);       // disque
                    At(cv, Ln(El(16), c,1.4,0.6), 52, 12);
                    var gom = Ln(new Line { X1=0, Y1=0, X2=32, Y2=0 }, Color.FromRgb(255, 138, 154), 2.2, 1.0);
                    At(cv, gom, 44, 8);
                    // AutoReverse together with Forever sweeps the eraser down from top 8 to top
                    // 32 and back up again without stopping.
                    Run(gom, Canvas.TopProperty, new DoubleAnimation(8, 32, Sec(1.4)) { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true, EasingFunction = new SineEase() });
                    // Three particles start at x 50, 60 and 70. Each one rises from top 30 to top
                    // 4 while fading out over 1.8 s. Their start times are 0, 0.6 and 1.2 s, and 3
                    // × 0.6 s equals the 1.8 s period, so one particle leaves every 0.6 s in
                    // steady rotation.
                    for (int f = 0; f < 3; f++) {
                        var fc = El(3); fc.Fill = new SolidColorBrush(c); fc.IsHitTestVisible = false;
                        At(cv, fc, 50 + f*10, 30);
                        Run(fc, Canvas.TopProperty, new DoubleAnimation(30, 4, Sec(1.8)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(f*0.6) });
                        Run(fc, UIElement.OpacityProperty, new DoubleAnimation(1.0, 0.0, Sec(1.8)) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(f*0.6) }); }
                    break; }
                case "image": {
                    At(cv, Ln(El(26), c,1.6,0.85), 6, 7);            // le disque
                    At(cv, Ln(El(8), c,1.6,0.85), 15, 16);           // son moyeu
                    var fl = Ln(new Line { X1=38, Y1=20, X2=76, Y2=20, StrokeDashArray = new DoubleCollection(new double[]{1.5,2.5}) }, c,2,0.7);
                    cv.Children.Add(fl); Flow(fl, 0.7);
                    // The path outlines a page with its top-right corner folded, 24 wide and 30
                    // tall, placed at x 84. The dashed flow from x 38 to 76 ends just before it.
                    At(cv, Ln(new Path { Data = Geometry.Parse("M0,0 L16,0 L24,8 L24,30 L0,30 Z M16,0 L16,8 L24,8") }, c,1.8,1.0), 84, 5);
                    var led = Ln(new Line { X1=0, Y1=0, X2=14, Y2=0 }, c,1.6,1.0);
                    At(cv, led, 89, 20);
                    // The short line inside the page fades between 0.2 and full opacity, going and
                    // coming back every 0.9 s.
                    Run(led, UIElement.OpacityProperty, new DoubleAnimation(0.2, 1.0, Sec(0.9)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    Travel(cv, c, 38, 76, 20, 0);
                    break; }
                case "shrink": {
                    At(cv, Ln(RR(104,16,8), c,1.6,0.8), 8, 12);       // le support
                    var barre = RR(92,10,5); barre.Fill = new SolidColorBrush(c); barre.Opacity = 0.9;
                    // The origin (0, 0.5) anchors the scaling at the bar's left edge. Only the
                    // right end moves: 92 px shrinks to about 41 px (92 × 0.45) and grows back.
                    barre.RenderTransformOrigin = new Point(0,0.5);
                    var st = new ScaleTransform(1,1); barre.RenderTransform = st;
                    At(cv, barre, 11, 15);
                    Run(st, ScaleTransform.ScaleXProperty, new DoubleAnimation(1.0, 0.45, Sec(1.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
                    // Two arrows point left and right below the bar, at x 44 and x 64.
                    At(cv, Ln(new Path { Data = Geometry.Parse("M0,4 L4,0 M0,4 L4,8 M0,4 L14,4") }, c,1.5,0.9), 44, 28);
                    At(cv, Ln(new Path { Data = Geometry.Parse("M14,4 L10,0 M14,4 L10,8 M0,4 L14,4") }, c,1.5,0.9), 64, 28);
                    break; }
                // The gear is a dashed circle. The dashes make the rotation visible as it turns
                // once every 3.4 s.
                case "sysprep": {
                    At(cv, Ln(RR(46,30,6), c,1.6,0.85), 37, 3);      // l'écran
                    At(cv, Ln(new Line { X1=0, Y1=0, X2=20, Y2=0 }, c, 1.6, 0.8), 50, 37);
                    var sp = Ln(El(16), c,2,1.0); sp.StrokeDashArray = new DoubleCollection(new double[]{3,1.6});
                    At(cv, sp, 52, 10); Spin(sp, 3.4);               // le rouage
                    break; }
                // This matches the sysprep scene except for the faster 2.2 s rotation and a green
                // check mark in a fixed colour that fades fully in and out.
                case "bsod": {            // même écran, rouage plus rapide et coche
                    At(cv, Ln(RR(46,30,6), c,1.6,0.85), 37, 3);
                    At(cv, Ln(new Line { X1=0, Y1=0, X2=20, Y2=0 }, c, 1.6, 0.8), 50, 37);
                    var sp2 = Ln(El(16), c,2,1.0); sp2.StrokeDashArray = new DoubleCollection(new double[]{3,1.6});
                    At(cv, sp2, 52, 10); Spin(sp2, 2.2);             // le rouage s'emballe
                    var v = Ln(new Path { Data = Geometry.Parse("M0,4 L4,8 L11,0") }, Color.FromRgb(134, 239, 172), 2.4, 1.0);
                    At(cv, v, 55, 14);
                    Run(v, UIElement.OpacityProperty, new DoubleAnimation(0.0, 1.0, Sec(1.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                    break; }
                case "health": {          // tracé de pouls : un trait pâle et un segment lumineux qui le parcourt
                    // The dim polyline is drawn first so the bright copy with the same points sits
                    // on top of it.
                    var dead = Ln(new Polyline { Points = new PointCollection(new[] {
                        new Point(4,22), new Point(36,22), new Point(42,8), new Point(50,34),
                        new Point(58,14), new Point(64,22), new Point(116,22) }) }, c, 1.4, 0.35);
                    At(cv, dead, 0, 0);
                    var lit = Ln(new Polyline { Points = new PointCollection(new[] {
                        new Point(4,22), new Point(36,22), new Point(42,8), new Point(50,34),
                        new Point(58,14), new Point(64,22), new Point(116,22) }) }, c, 2.4, 1.0);
                    // The dash pattern of 9 on and 40 off leaves one bright segment of 9 units in
                    // every 49.
                    lit.StrokeDashArray = new DoubleCollection(new double[]{9,40});
                    At(cv, lit, 0, 0);
                    // Shifting the dash offset by -49, exactly one dash period, makes the last
                    // frame match the first. The segment then loops along the trace without a
                    // visible jump.
                    Run(lit, Shape.StrokeDashOffsetProperty, new DoubleAnimation(0, -49, Sec(1.8)) { RepeatBehavior = RepeatBehavior.Forever });
                    break; }
                case "convert": {
                    At(cv, Ln(RR(30,26,8), c,1.6,0.85), 6, 7);
                    At(cv, Ln(RR(30,26,8), c,2.2,1.0), 84, 7);
                    Travel(cv, c, 42, 78, 14, 0);
                    // The two dots travel in opposite directions on separate rows, y 14 left to
                    // right and y 27 right to left. The faint guide lines are added afterwards, so
                    // they are drawn over the dots.
                    Travel(cv, c, 78, 42, 27, 1);                           // deux sens
                    At(cv, Ln(new Line { X1=42, Y1=14, X2=78, Y2=14 }, c, 1.0, 0.35), 0, 0);
                    At(cv, Ln(new Line { X1=42, Y1=27, X2=78, Y2=27 }, c, 1.0, 0.35), 0, 0);
                    break; }
                // An unknown kind yields null, and every caller in this code checks for null
                // before using the scene.
                default: return null;
            }
            return cv;
        }

        // Ajoute une scène animée blanche à droite du bandeau d'en-tête de chaque sous-fenêtre chargée,
        // choisie d'après le titre du bandeau et de la fenêtre ; la marge s'élargit s'il y a un bouton.
        static void HookHeaderScenes()
        {
            // The flag ensures the class handler is registered only once. It must be set before
            // registering, because every call after that returns here.
            if (_sceneHooked || !AnimOk) return;
            _sceneHooked = true;
            // A class handler on Window receives the Loaded event of every window created
            // afterwards, so each window is checked when it first loads.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, e) => {
                    try {
                        // The main window is excluded here; only other windows get a header scene.
                        var w = s as Window; if (w == null || w == _window) return;
                        var root = w.Content as Grid; if (root == null || root.RowDefinitions.Count == 0) return;
                        Grid banner = null;
                        foreach (UIElement el in root.Children) {
                            var g = el as Grid;
                            // The banner is the first Grid child placed in row 0 whose Height is
                            // not 86. An unset Height is NaN, which is not equal to 86, so such a
                            // grid is accepted.
                            if (g != null && Grid.GetRow(g) == 0 && g.Height != 86) { banner = g; break; } }
                        // A banner taller than 70 is left alone. NaN > 70 is false, so a banner
                        // without an explicit Height still passes this check.
                        if (banner == null || banner.Height > 70) return;
                        string text = w.Title;
                        foreach (UIElement el in banner.Children) {
                            var t = el as TextBlock;
                            // The first TextBlock's text is joined with the window title, so
                            // SceneKind sees both. With no TextBlock, only the title is used.
                            if (t != null) { text = t.Text + " " + w.Title; break; } }
                        string kind = SceneKind(text);                         // rien pour une sous-page sans scène
                        if (kind.Length == 0) return;
                        bool hasButton = false;
                        foreach (UIElement el in banner.Children) if (el is Button) hasButton = true;
                        var scene = BuildMiniScene(kind, Colors.White);
                        if (scene == null) return;
                        scene.HorizontalAlignment = HorizontalAlignment.Right;
                        scene.VerticalAlignment = VerticalAlignment.Center;
                        scene.Opacity = 0.95;
                        // The right margin grows from 20 to 70 when the banner holds a Button, so
                        // the scene stays clear of it.
                        scene.Margin = new Thickness(0, 0, hasButton ? 70 : 20, 0);
                        // Spanning every column keeps right alignment relative to the whole banner
                        // rather than to column 0.
                        if (banner.ColumnDefinitions.Count > 1) Grid.SetColumnSpan(scene, banner.ColumnDefinitions.Count);
                        banner.Children.Add(scene);   // dernier enfant, au-dessus du fond
                    } catch { }   // une scène manquante ne doit jamais empêcher une sous-page de s'ouvrir
                }));
        }

        // Pose la scène animée de chaque tuile d'action (copie, effacement, image) dans la grille de son
        // grand titre, à droite, par-dessus ce titre.
        static void AttachPanelScenes(Window w)
        {
            // The three entries pair a control name to look up with FindName and the scene kind to
            // draw inside it. A missing name skips only that tile.
            if (!AnimOk) return;
            var tBlue = Color.FromRgb(0x15, 0x65, 0xC0);   // encre bleue des tuiles
            var tiles = new[] { new[] { "clonePanel", "clone" }, new[] { "erasePanel", "erase" }, new[] { "imagePanel", "image" } };
            foreach (var tile in tiles) {
                try {
                    var panel = w.FindName(tile[0]) as DependencyObject; if (panel == null) continue;
                    TextBlock old = null;                               // le grand titre de la tuile
                    // This is a depth-first search over the logical tree using an explicit stack.
                    // Children pushed last are popped first, so when several TextBlocks qualify,
                    // the one found first is not necessarily first in document order.
                    var st = new Stack<DependencyObject>(); st.Push(panel);
                    while (st.Count > 0 && old == null) {
                        var d = st.Pop(); var t = d as TextBlock;
                        // A font size of 19 or more identifies the tile's large title. The search
                        // stops at the first match.
                        if (t != null && t.FontSize >= 19) { old = t; break; }
                        foreach (object ch in LogicalTreeHelper.GetChildren(d)) {
                            var dep = ch as DependencyObject; if (dep != null) st.Push(dep); }
                    }
                    // The scene can only be placed when the title's direct parent is a Grid;
                    // otherwise the tile is skipped.
                    var grid = old == null ? null : old.Parent as Grid; if (grid == null) continue;
                    var scene = BuildMiniScene(tile[1], tBlue);
                    if (scene == null) continue;
                    // The Viewbox scales the 120×40 canvas to 168×56, a factor of 1.4 on both
                    // axes, so the proportions are kept.
                    var viewbox = new Viewbox {
                        Width = 168, Height = 56, Child = scene,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 0, 6, 0),
                        IsHitTestVisible = false };
                    UIElement uiViewbox = viewbox;
                    // The viewbox takes the title's row and spans two rows from there.
                    Grid.SetRow(uiViewbox, Grid.GetRow(old)); Grid.SetRowSpan(uiViewbox, 2); // place du grand titre
                    grid.Children.Add(uiViewbox);     // dernier enfant : passe au-dessus du titre
                } catch { }   // une scène manquante ne doit jamais empêcher une tuile de s'afficher
            }
        }

        // Scène animée du bloc d'état de la page Scan : un anneau pointillé tourne autour d'une icône.
        // setActive règle la vitesse : une révolution en 1,3 s pendant l'activité, 9 s au repos.
        static FrameworkElement BuildScanHero(string icon, string colorHex, out Action<bool> setActive)
        {
            var grid = new Grid { Width = 96, Height = 96, VerticalAlignment = VerticalAlignment.Center,
                                  Margin = new Thickness(0, 0, 16, 0) };
            // The background disc is a fixed, semi-transparent green whatever colorHex is passed;
            // only the ring and the icon use colorHex.
            var back = new Ellipse { Width = 80, Height = 80, Fill = new SolidColorBrush(Color.FromArgb(0x2E, 0x1E, 0x8E, 0x3E)) };
            var outer = new Ellipse { Width = 92, Height = 92, StrokeThickness = 4, Stroke = BrH(colorHex),
                                      StrokeDashArray = new DoubleCollection(new double[] { 3, 2.4 }),
                                      StrokeDashCap = PenLineCap.Round, RenderTransformOrigin = new Point(0.5, 0.5) };
            var rot = new RotateTransform(0);
            outer.RenderTransform = rot;
            var ico = new Path { Data = Geometry.Parse("M 12,0 L 24,0 L 24,12 L 36,12 L 36,24 L 24,24 L 24,36 L 12,36 L 12,24 L 0,24 L 0,12 L 12,12 Z"), Fill = BrH(colorHex), Stretch = Stretch.None,
                                 HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                                 RenderTransformOrigin = new Point(0.5, 0.5) };
            grid.Children.Add(back); grid.Children.Add(outer); grid.Children.Add(ico);
            PulseAnim(back, 1.15, 1.2, 0);
            // Every call builds a new animation that starts from angle 0, so changing the speed
            // restarts the ring from its starting angle.
            Action<double> spin = (secs) => Run(rot, RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, Sec(secs)) { RepeatBehavior = RepeatBehavior.Forever });
            spin(9.0);                                             // vitesse de repos
            grid.MouseEnter += (sender, e) => Wobble(ico);         // petit rebond à l'arrivée de la souris
            // The caller keeps this delegate and calls it with true while work is running and
            // false when it stops.
            setActive = (active) => spin(active ? 1.3 : 9.0);      // actif → rapide ; repos → lent
            return grid;
        }

        internal static string BlConfirmText(List<BlVolume> vols)
        {
            var sb = new StringBuilder();
            // A count of exactly 1 uses the singular sentence. Any other count, including 0, uses
            // the plural sentence with the number.
            sb.Append(vols.Count == 1 ? "1 volume affiche un cadenas ou un point d'exclamation :"
                                      : vols.Count + " volumes affichent un cadenas ou un point d'exclamation :");
            foreach (var v in vols) sb.Append("\n• " + v.Describe());
            sb.Append("\n\nLe retrait déchiffre le volume : vos fichiers ne sont pas modifiés. "
                + "Cela dure de quelques minutes à plusieurs heures selon la taille du disque "
                + "et continue en arrière-plan, vous pouvez fermer cette fenêtre.");
            // Only the first system volume's letter is named, even if several volumes are flagged
            // as system.
            if (vols.Any(v => v.IsSystem))
                sb.Append("\n\n⚠ Le disque Windows (" + vols.First(v => v.IsSystem).Letter + ") sera aussi déchiffré : sa protection contre le vol de l'ordinateur disparaît.");
            sb.Append("\n\nRetirer maintenant ?");
            return sb.ToString();
        }

        // === BitLocker : préparation — un volume déjà déverrouillé est retenu sans question (sauf s'il se
        // déchiffre déjà) ; un volume verrouillé demande son mot de passe ou sa clé de récupération de
        // 48 chiffres (3 essais). Sans accès, le volume est écarté.
        internal static List<BlVolume> BlPrepare(List<BlVolume> vols, Func<BlVolume, string> askSecret)
        {
            var todo = new List<BlVolume>();
            foreach (var v in vols)
            {
                // An unlocked volume is kept without asking for anything, unless it is already
                // decrypting; in that case it is dropped.
                if (!v.Locked) { if (!v.Decrypting) todo.Add(v); continue; }    // déjà déverrouillé
                bool unlocked = false;
                // The loop ends after three attempts, after a successful unlock, or as soon as the
                // callback returns null.
                for (int attempt = 0; attempt < 3 && !unlocked; attempt++)
                {
                    string secret = askSecret(v);
                    if (secret == null) break;                                   // « Passer ce disque » : il sera écarté
                    string err = BitLockerFixer.Backend.Unlock(v.Letter, secret);
                    // v.Locked is changed on the caller's object, so the input list also shows the
                    // volume as unlocked afterwards.
                    if (err == null) { unlocked = true; v.Locked = false; }
                    else ShowResultDialog("warning", "Déverrouillage de " + v.Letter, err);
                }
                if (unlocked) todo.Add(v);
            }
            // The result keeps the input order and contains only volumes that were already
            // unlocked or were unlocked here.
            return todo;
        }

        static string PromptBitLockerSecret(BlVolume v)
        {
            // result stays null unless the unlock button is clicked with a non-empty entry.
            // Closing the dialog any other way reports a skip to BlPrepare.
            string result = null;
            var dlg = new Window
            {
                Owner = _window, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                Width = 470, SizeToContent = SizeToContent.Height, Background = Brushes.White,
                Icon = IconData.GetBitmap(), Title = "Disk Cloner N-W",
            };
            var root = new StackPanel();
            // The window has no system frame, so this coloured strip serves as the title bar. A
            // single left click on it drags the window.
            var head = new Grid { Height = 46, Background = (Brush)_window.FindResource("RibbonGradient") };
            head.Children.Add(new TextBlock { Text = "Disk Cloner N-W", Foreground = Brushes.White,
                FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20,0,0,0) });
            head.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 1) dlg.DragMove(); };
            root.Children.Add(head);
            var corps = new StackPanel { Margin = new Thickness(24, 18, 24, 6) };
            corps.Children.Add(new TextBlock { Text = "Cadenas fermé sur " + v.Letter, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = (Brush)_window.FindResource("TextPrimary") });
            corps.Children.Add(new TextBlock { Text = "Saisissez le mot de passe BitLocker de ce disque, ou sa clé de récupération de 48 chiffres (collez-la telle quelle).", FontSize = 12.5, Foreground = (Brush)_window.FindResource("TextSecondary"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,12) });
            var pwd = new PasswordBox { FontSize = 14, Padding = new Thickness(8, 7, 8, 7), Name = "blSecret" };
            corps.Children.Add(pwd);
            root.Children.Add(corps);
            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var skip = MakeFlatButton("Passer ce disque",
                (Color)ColorConverter.ConvertFromString("#E4E7EC"), (Color)ColorConverter.ConvertFromString("#24272D"));
            skip.Margin = new Thickness(0, 0, 10, 0);
            skip.Click += (s, e) => { result = null; dlg.Close(); };
            var unlock = MakeFlatButton("Déverrouiller", Color.FromRgb(199, 119, 0), Colors.White);
            unlock.IsDefault = true;
            // An empty field does nothing, so a blank secret is never returned. IsDefault lets the
            // Enter key trigger this button.
            unlock.Click += (s, e) => { if (pwd.Password.Length == 0) return; result = pwd.Password; dlg.Close(); };
            bar.Children.Add(skip); bar.Children.Add(unlock);
            root.Children.Add(new Border { Padding = new Thickness(24, 10, 24, 16), BorderBrush = new SolidColorBrush(Color.FromRgb(236,238,242)), BorderThickness = new Thickness(0,1,0,0), Child = bar });
            dlg.Content = root;
            // The native window handle exists only from SourceInitialized onwards, which is why
            // corner rounding is attached to this event.
            dlg.SourceInitialized += (s, e) => NativeMethods.TryRoundCorners(new System.Windows.Interop.WindowInteropHelper(dlg).Handle);
            dlg.Loaded += (s, e) => pwd.Focus();
            // ShowDialog blocks until one of the buttons closes the window, so result is final
            // when it is returned.
            dlg.ShowDialog();
            return result;
        }
    }
}

/*
 * Builds and refreshes the activity panel, which shows one card per disk operation (running,
 * queued, done, failed or cancelled), and provides the small WPF animations used elsewhere.
 * ActRender rebuilds the contents of _actHost from the _acts list. ActApplyVisual sets each card's
 * colours, icon and chip according to its state. ActUpdateLive then fills in the text and the
 * progress bar. ActTick refreshes only the active cards, and _actTimer runs only while something
 * is running or queued. Every animation goes through Run, which does nothing when AnimOk is false
 * and stores the animation in _defer when that list exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Shapes;


namespace DiskCloner {
    public static partial class Program {
    /// <summary>
    /// Computed once on first use and cached in the nullable _animOk, so later changes to rendering
    /// tier, system settings or remote state are never picked up.
    /// </summary>
    static bool AnimOk { get {
        if (_animOk == null) _animOk = ComputeAnimOkOutsideWinPE();
        return (bool)_animOk;
    } }
    // Animations are skipped entirely on software rendering / classic DWM / WinPE.
    static bool ComputeAnimOk() {
        // The high word of RenderCapability.Tier is the rendering tier, so ">= 1" requires at
        // least partial hardware acceleration; any exception while reading these values is treated
        // as "no animation".
        try { return (RenderCapability.Tier >> 16) >= 1 && SystemParameters.ClientAreaAnimation && !SystemParameters.IsRemoteSession; }
        catch { return false; }
    }
    /// <summary>
    /// Adds the StartupTrace.IsWinPE flag on top of the capability checks, so WinPE always yields
    /// false.
    /// </summary>
    static bool ComputeAnimOkOutsideWinPE() { return ComputeAnimOk() && !StartupTrace.IsWinPE; }

    /// <summary>
    /// Single gate for every animation in this class. When _defer is non-null, the target, property
    /// and timeline are appended to it unstarted instead of being begun here.
    /// </summary>
    static void Run(IAnimatable target, DependencyProperty prop, AnimationTimeline anim) {
        if (!AnimOk) return;                         // static composition, zero animation cost
        if (_defer != null) { _defer.Add(Tuple.Create(target, prop, anim)); return; }
        // Caps the timeline at 30 frames per second to limit rendering work for these decorative
        // effects.
        Timeline.SetDesiredFrameRate(anim, 30);
        target.BeginAnimation(prop, anim);
    }
    static Duration Sec(double s) { return new Duration(TimeSpan.FromSeconds(s)); }

    /// <summary>
    /// Reuses an existing TranslateTransform so repeated calls animate the same object. Any other
    /// RenderTransform, such as the ScaleTransform set by PulseAnim, is replaced, so translate and
    /// scale effects on one element do not combine.
    /// </summary>
    static TranslateTransform EnsureTranslate(FrameworkElement e) {
        TranslateTransform tt = e.RenderTransform as TranslateTransform;
        if (tt == null) { tt = new TranslateTransform(); e.RenderTransform = tt; }
        return tt;
    }
    // Subtle idle bob (up/down, looping)
    static void FloatAnim(FrameworkElement e, double dy, double seconds, double delay) {
        TranslateTransform tt = EnsureTranslate(e);
        // Goes from 0 to dy, and AutoReverse brings it back, so one full bob lasts 2 × seconds
        // (for example, seconds = 2 gives a 4 s cycle).
        DoubleAnimation a = new DoubleAnimation(0, dy, Sec(seconds));
        a.AutoReverse = true; a.RepeatBehavior = RepeatBehavior.Forever;
        // The delay lets callers stagger several floating elements so they do not move in step.
        a.BeginTime = TimeSpan.FromSeconds(delay);
        a.EasingFunction = new SineEase();
        Run(tt, TranslateTransform.YProperty, a);
    }
    // Subtle scale pulse from center (looping)
    static void PulseAnim(FrameworkElement e, double to, double seconds, double delay) {
        // Scaling around the centre keeps the element in place while it grows and shrinks; the
        // next lines overwrite any existing RenderTransform unconditionally.
        e.RenderTransformOrigin = new Point(0.5, 0.5);
        ScaleTransform s = new ScaleTransform(1, 1);
        e.RenderTransform = s;
        DoubleAnimation a = new DoubleAnimation(1, to, Sec(seconds));
        a.AutoReverse = true; a.RepeatBehavior = RepeatBehavior.Forever;
        a.BeginTime = TimeSpan.FromSeconds(delay);
        a.EasingFunction = new SineEase();
        // The same timeline drives both ScaleX and ScaleY, so both axes stay in lockstep and the
        // pulse stays uniform.
        Run(s, ScaleTransform.ScaleXProperty, a);
        Run(s, ScaleTransform.ScaleYProperty, a);
    }

/// <summary>
/// Rebuilds the whole panel on every call: a header with a counter chip, up to ActMaxShown cards,
/// an overflow line and a divider. Card elements live on each ActivityItem and are reused, not
/// recreated.
/// </summary>
static void ActRender() {
    if (_actHost == null) return;
    _actHost.Children.Clear();
    // With no activities, the panel is hidden and the refresh timer is stopped, so nothing ticks
    // in the background.
    if (_acts.Count == 0) {
        _actHost.Visibility = Visibility.Collapsed;
        if (_actTimer != null) _actTimer.Stop();
        return;
    }
    _actHost.Visibility = Visibility.Visible;
    int running = _acts.Count(delegate (ActivityItem x) { return x.State == ActState.Running; });
    int queued = _acts.Count(delegate (ActivityItem x) { return x.State == ActState.Queued; });

    Grid hdr = new Grid { Margin = new Thickness(4, 2, 4, 8) };
    hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    hdr.Children.Add(new TextBlock {
        Text = "ACTIVITÉ", FontSize = 11, FontWeight = FontWeights.Bold,
        Foreground = (Brush)_window.FindResource("NavSection"), VerticalAlignment = VerticalAlignment.Center
    });
    // Example: 2 running and 1 queued gives "2 en cours · 1 en attente"; 0 running and 0 queued
    // gives "Tout est terminé", shown in green instead of the accent colour.
    string counter = (running + queued) == 0
        ? "Tout est terminé"
        : running + " en cours" + (queued > 0 ? " · " + queued + " en attente" : "");
    _actCount = new TextBlock {
        Text = counter, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
        Foreground = BrH(running + queued == 0 ? "#1E8E3E" : AccentHex)
    };
    Border chip = new Border {
        CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 1),
        Background = BrH(running + queued == 0 ? "#E4F5EA" : AccentLightHex),
        Child = _actCount
    };
    Grid.SetColumn(chip, 1);
    hdr.Children.Add(chip);
    _actHost.Children.Add(hdr);

    // Display order: running items oldest Started first, then queued items by QueuePos, then every
    // other state by Ended, newest first.
    List<ActivityItem> ordered = _acts
        .Where(delegate (ActivityItem x) { return x.State == ActState.Running; })
        .OrderBy(delegate (ActivityItem x) { return x.Started; })
        .Concat(_acts.Where(delegate (ActivityItem x) { return x.State == ActState.Queued; })
            .OrderBy(delegate (ActivityItem x) { return x.QueuePos; }))
        .Concat(_acts.Where(delegate (ActivityItem x) { return x.State != ActState.Queued && x.State != ActState.Running; })
            .OrderByDescending(delegate (ActivityItem x) { return x.Ended; }))
        .ToList();

    int shown = 0;
    foreach (ActivityItem a in ordered) {
        // Items past the cap get no visual update and are not added, but they are still counted in
        // the overflow line below.
        if (shown >= ActMaxShown) break;
        ActApplyVisual(a);
        // A WPF element can have only one parent, so the card is detached from any other panel
        // before being added here; Children.Clear above has already detached it from _actHost
        // itself.
        if (a.Card.Parent != null) ((Panel)a.Card.Parent).Children.Remove(a.Card);
        _actHost.Children.Add(a.Card);
        shown++;
    }
    // Example: 7 ordered items with 5 shown gives "+ 2 autres opérations"; a single extra item
    // uses the singular form.
    if (ordered.Count > shown) {
        _actHost.Children.Add(new TextBlock {
            Text = "+ " + (ordered.Count - shown) + " autre" + (ordered.Count - shown > 1 ? "s" : "") + " opération" +
                (ordered.Count - shown > 1 ? "s" : ""),
            FontSize = 11, Foreground = (Brush)_window.FindResource("NavText"),
            Margin = new Thickness(4, 0, 0, 6)
        });
    }
    _actHost.Children.Add(new Border {
        Height = 1, Background = (Brush)_window.FindResource("NavDivider"),
        Margin = new Thickness(2, 6, 2, 0)
    });
    // Restarts the timer after ActTick has stopped it, but only when something is active and the
    // timer is not already enabled.
    if (_actTimer != null && running + queued > 0 && !_actTimer.IsEnabled) _actTimer.Start();
}

/// <summary>
/// A lost disk takes priority over any error text. Otherwise the result is the first line of the
/// trimmed error, cut to 87 characters plus "…" when longer than 90 characters. A null or blank
/// error falls back to a generic message.
/// </summary>
static string ActFailDetail(bool diskLost, string error) {
    if (diskLost) return "Disque débranché pendant l'opération";
    string s = (error ?? "").Trim();
    int nl = s.IndexOf('\n');
    if (nl > 0) s = s.Substring(0, nl).Trim();
    if (s.Length > 90) s = s.Substring(0, 87) + "…";
    return s.Length > 0 ? s : "Erreur pendant l'opération";
}
/// <summary>
/// Both running and queued items are marked Failed, each with the same detail and end time; the
/// panel is re-rendered only if at least one item changed.
/// </summary>
static void ActFailAllRunning(string detail) {
    bool any = false;
    foreach (ActivityItem x in _acts) if (x.State == ActState.Running || x.State == ActState.Queued) {
        x.State = ActState.Failed; x.Ended = DateTime.Now; x.Detail = detail; any = true;
    }
    if (any) ActRender();
}

/// <summary>
/// Returns WPF path-markup strings that ActApplyVisual parses with Geometry.Parse. Kinds are
/// matched by exact string, and any other kind gets the last, generic geometry.
/// </summary>
static string ActKindIcon(string kind) {
    switch (kind) {
        case "Déploiement": return "M8,2 L8,10 M4.5,7 L8,10.5 L11.5,7 M3,13.5 L13,13.5";
        case "Image":       return "M2,4 L14,4 L14,12 L2,12 Z M2,12 L6,8 L9,11 L11,9 L14,12";
        case "Effacement":  return "M3,4.5 L13,4.5 M6,4.5 L6,3 L10,3 L10,4.5 M4.5,4.5 L5,13 L11,13 L11.5,4.5";
        case "Récupération":return "M2.5,8 A5.5,5.5 0 1 0 4.2,4 M2.5,2 L2.5,5 L5.5,5 M8,5 L8,8.3 L10.4,9.8";
    }
    return "M3,3 L13,3 L13,13 L3,13 Z M5.5,6.5 L10.5,6.5 M5.5,9.5 L9,9.5";
}

/// <summary>
/// Creates a card's element tree once and stores every part that later changes on the ActivityItem
/// (icon, title, subtitle, percentage, chip, bar, ETA line), so later updates change properties in
/// place without rebuilding anything.
/// </summary>
static Border ActBuildCard(ActivityItem a) {
    Brush priT = (Brush)_window.FindResource("TextPrimary");
    Brush secT = (Brush)_window.FindResource("TextSecondary");
    Border card = new Border {
        CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 8, 9, 8),
        Margin = new Thickness(0, 0, 0, 6),
        Background = Brushes.White, BorderThickness = new Thickness(1)
    };
    StackPanel col = new StackPanel();
    Grid row = new Grid();
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

    a.IconBox = new Border {
        Width = 26, Height = 26, CornerRadius = new CornerRadius(7),
        Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top
    };
    // The black stroke is only initial; ActApplyVisual sets the state colour and geometry.
    // Stretch.Uniform scales the geometry to fit the 14×14 box.
    a.IconPath = new Path {
        Stroke = Brushes.Black, StrokeThickness = 1.4,
        Width = 14, Height = 14, Stretch = Stretch.Uniform,
        StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };
    a.IconBox.Child = a.IconPath;
    row.Children.Add(a.IconBox);

    StackPanel mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
    a.Title = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold,
        Foreground = priT, TextTrimming = TextTrimming.CharacterEllipsis };
    a.Sub = new TextBlock { FontSize = 11, Foreground = secT,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
    mid.Children.Add(a.Title);
    mid.Children.Add(a.Sub);
    Grid.SetColumn(mid, 1);
    row.Children.Add(mid);

    a.Pct = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6, 1, 0, 0) };
    a.StateChipText = new TextBlock { FontSize = 10, FontWeight = FontWeights.SemiBold };
    a.StateChip = new Border {
        CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 1),
        VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6, 1, 0, 0),
        Child = a.StateChipText
    };
    // Pct and StateChip share one grid cell. ActApplyVisual shows Pct only for Running, which is
    // the one state that leaves the chip text empty, so the two never appear together.
    Grid right = new Grid();
    right.Children.Add(a.Pct);
    right.Children.Add(a.StateChip);
    Grid.SetColumn(right, 2);
    row.Children.Add(right);
    col.Children.Add(row);

    // The bar is two star-sized columns: BarFill gets f stars and BarRest gets 1 − f, so the fill
    // covers the fraction f of the width without any pixel arithmetic.
    a.BarGrid = new Grid { Height = 5, Margin = new Thickness(0, 7, 0, 0) };
    a.BarFill = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
    a.BarRest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
    a.BarGrid.ColumnDefinitions.Add(a.BarFill);
    a.BarGrid.ColumnDefinitions.Add(a.BarRest);
    a.BarGrid.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = BrH("#EEF0F3"), SnapsToDevicePixels = true });
    Border fillDot = new Border { CornerRadius = new CornerRadius(3), Background = BrH(AccentHex), SnapsToDevicePixels = true };
    a.BarGrid.Children.Add(fillDot);
    // Indexes depend on the order of the adds above: child 0 is the track, spanning both columns,
    // and child 1 is the fill, confined to column 0.
    Grid.SetColumnSpan(a.BarGrid.Children[0], 2);
    Grid.SetColumn(a.BarGrid.Children[1], 0);
    col.Children.Add(a.BarGrid);

    a.Eta = new TextBlock { FontSize = 10.5, Foreground = secT,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    col.Children.Add(a.Eta);
    card.Child = col;
    a.Card = card;
    return card;
}

/// <summary>
/// Builds the card on first use, then applies the state palette, icon, title and chip, and finishes
/// with ActUpdateLive for the text. The default branch covers every state other than Running,
/// Queued, Done and Failed, and labels it "Annulé".
/// </summary>
static void ActApplyVisual(ActivityItem a) {
    if (a.Card == null) ActBuildCard(a);
    string acc, accLight, border, stHex = "", stBg = "#EEF0F3", stFg = "#5A6578";
    string iconData = ActKindIcon(a.Kind);
    switch (a.State) {
        case ActState.Running:  acc = AccentHex; accLight = AccentLightHex; border = "#E1E7F0"; break;
        case ActState.Queued:
            acc = "#5A6578"; accLight = "#EEF0F3"; border = "#C9D1DE";
            // Every state except Running replaces the kind icon with a state icon. For queued
            // items the chip shows the queue position, for example QueuePos 3 gives "n° 3".
            iconData = "M8,2.5 A5.5,5.5 0 1 1 7.99,2.5 M8,5 L8,8.2 L10.3,9.6";
            stHex = "n° " + a.QueuePos; break;
        case ActState.Done:
            acc = "#1E8E3E"; accLight = "#E4F5EA"; border = "#E1E7F0";
            iconData = "M3,8.5 L6.5,12 L13,4.5"; stHex = "À retirer"; stBg = "#E4F5EA"; stFg = "#1E8E3E"; break;
        case ActState.Failed:
            acc = "#C41E3A"; accLight = "#FDECEF"; border = "#F3C1CA";
            iconData = "M8,2 L14.5,13.5 L1.5,13.5 Z M8,6.5 L8,9.5 M8,11.4 L8,11.6";
            stHex = "Échec"; stBg = "#FDECEF"; stFg = "#C41E3A"; break;
        default:
            acc = "#9A5B00"; accLight = "#FFF1D6"; border = "#F0D9A6";
            iconData = "M4,4 L12,12 M12,4 L4,12"; stHex = "Annulé"; stBg = "#FFF1D6"; stFg = "#9A5B00"; break;
    }
    a.Card.BorderBrush = BrH(border);
    a.IconBox.Background = BrH(accLight);
    a.IconPath.Stroke = BrH(acc);
    a.IconPath.Data = Geometry.Parse(iconData);
    // The title prefers the disk number and display name; without a disk it uses Label, then Kind.
    a.Title.Text = a.Disk != null ? "Disque " + a.Disk.Number + " · " + a.Disk.DisplayName : (a.Label ?? a.Kind);
    a.StateChip.Visibility = stHex.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    a.StateChip.Background = BrH(stBg);
    a.StateChipText.Foreground = BrH(stFg);
    a.StateChipText.Text = stHex;
    a.Pct.Visibility = a.State == ActState.Running ? Visibility.Visible : Visibility.Collapsed;
    a.Pct.Foreground = BrH(AccentHex);
    a.BarGrid.Visibility = a.State == ActState.Running ? Visibility.Visible : Visibility.Collapsed;
    ActUpdateLive(a);
}

/// <summary>
/// Below 45 s the text says less than a minute. Otherwise seconds are rounded to whole minutes with
/// Math.Round's default banker's rounding: 150 s gives 2.5, which rounds to "2 min", and 3700 s
/// gives 61.67, which rounds to 62 and prints as "1 h 02".
/// </summary>
static string ActEta(double sec) {
    if (sec < 45) return "moins d'une minute";
    int m = (int)Math.Round(sec / 60.0);
    if (m < 60) return m + " min";
    return (m / 60) + " h " + (m % 60).ToString("00");
}

/// <summary>
/// Updates only the text, the bar and the ETA visibility, never the colours. It is called from
/// ActApplyVisual after a full restyle and from ActTick for cheap periodic refreshes.
/// </summary>
static void ActUpdateLive(ActivityItem a) {
    switch (a.State) {
        case ActState.Running: {
            CloneProgressState pr = a.Progress;
            // With no progress object yet, the bar is reset to empty, no percentage is shown and
            // Detail fills the ETA line.
            if (pr == null) { a.Sub.Text = a.Kind + " · en cours"; a.Pct.Text = "";
                a.BarFill.Width = new GridLength(0, GridUnitType.Star); a.BarRest.Width = new GridLength(1, GridUnitType.Star);
                a.Eta.Text = a.Detail; break; }
            // PlannedBytes is preferred over the item's TotalBytes. The fraction is clamped to
            // 0..1, and a zero or negative total gives 0.
            long total = pr.PlannedBytes > 0 ? pr.PlannedBytes : a.TotalBytes;
            double f = total > 0 ? Math.Max(0, Math.Min(1, (double)pr.BytesCopied / total)) : 0;
            // Each column keeps at least 0.0001 star, so f = 0 gives a ratio of 0.0001 : 1 and f =
            // 1 gives 1 : 0.0001.
            a.BarFill.Width = new GridLength(Math.Max(0.0001, f), GridUnitType.Star);
            a.BarRest.Width = new GridLength(Math.Max(0.0001, 1 - f), GridUnitType.Star);
            // The planning and verification phases replace the percentage and ETA with fixed
            // texts; verification always reads "100 %" whatever the byte count.
            if (pr.Phase == "plan") { a.Sub.Text = a.Kind + " · analyse du disque"; a.Pct.Text = "";
                a.Eta.Text = "Calcul de ce qu'il faut copier…"; }
            else if (pr.Phase == "verify") { a.Sub.Text = a.Kind + " · vérification"; a.Pct.Text = "100 %";
                a.Eta.Text = "Contrôle des données écrites…"; }
            else {
                // Example: f = 0.4567 prints "46 %".
                a.Pct.Text = (f * 100).ToString("0") + " %";
                a.Sub.Text = a.Kind + (pr.SpeedMBs > 0 ? " · " + pr.SpeedMBs.ToString("0") + " Mo/s" : " · démarrage");
                // At 99.9% or more, a non-empty Detail replaces the ETA. Otherwise the remaining
                // bytes are converted to MiB and divided by SpeedMBs: 6144 MiB left at 50 Mo/s
                // gives 122.88 s, which ActEta prints as "2 min".
                if (!string.IsNullOrEmpty(a.Detail) && f >= 0.999) a.Eta.Text = a.Detail;
                else if (pr.SpeedMBs > 0 && total > pr.BytesCopied)
                    a.Eta.Text = "Reste environ " + ActEta((total - pr.BytesCopied) / 1024.0 / 1024.0 / pr.SpeedMBs);
                else a.Eta.Text = a.Detail;
            }
            break;
        }
        case ActState.Queued: a.Sub.Text = a.Kind + " · en attente d'une place";
            a.Eta.Text = "Démarre dès qu'une copie se termine."; break;
        case ActState.Done: a.Sub.Text = a.Kind + " terminé";
            // Detail is read with .Length here and in the default branch, so it must be non-null
            // for done and cancelled items. The elapsed Started-to-Ended time is formatted by
            // FormatDuration.
            a.Eta.Text = (a.Detail.Length > 0 ? a.Detail + " · " : "")
                + FormatDuration((a.Ended - a.Started).TotalSeconds); break;
        case ActState.Failed: a.Sub.Text = a.Kind + " en échec"; a.Eta.Text = a.Detail; break;
        default: a.Sub.Text = a.Kind + " annulé";
            a.Eta.Text = a.Detail.Length > 0 ? a.Detail : "Disque laissé hors ligne par sécurité."; break;
    }
    // An empty ETA text collapses the line, so it takes no space.
    a.Eta.Visibility = string.IsNullOrEmpty(a.Eta.Text) ? Visibility.Collapsed : Visibility.Visible;
}

/// <summary>
/// Refreshes the live text of running and queued items that already have a card. It does not
/// reorder or re-render the panel, and it stops _actTimer once no item is active; ActRender
/// restarts the timer when needed.
/// </summary>
static void ActTick() {
    bool anyRunning = false;
    foreach (ActivityItem a in _acts) {
        if (a.State == ActState.Running || a.State == ActState.Queued) {
            anyRunning = true;
            if (a.Card != null) ActUpdateLive(a);
        }
    }
    if (!anyRunning && _actTimer != null) _actTimer.Stop();
}

/// <summary>
/// Spawns 18 dots, 8 to 12 px each, with colours cycling through the six entries. Each dot flies 60
/// to 149 px in a random direction, plus 30 px of downward drift, while fading out over 0.9 s.
/// </summary>
static void ConfettiBurst(Canvas c, double cx, double cy) {
    if (!AnimOk) return;
    Random rng = new Random();
    string[] cols = new string[] { "#F59E0B", "#10B981", "#3B82F6", "#EC4899", "#8B5CF6", "#EF4444" };
    for (int i = 0; i < 18; i++) {
        Ellipse dot = new Ellipse {
            Width = 8 + rng.Next(5),
            Height = 8 + rng.Next(5),
            Fill = BrH(cols[i % cols.Length]),
            IsHitTestVisible = false
        };
        // All dots start from the same point; Canvas.Left and Canvas.Top position the dot's
        // top-left corner, not its centre.
        Canvas.SetLeft(dot, cx); Canvas.SetTop(dot, cy);
        c.Children.Add(dot);
        double a = rng.NextDouble() * Math.PI * 2;
        double dist = 60 + rng.Next(90);
        DoubleAnimation ax = new DoubleAnimation(cx, cx + Math.Cos(a) * dist, Sec(0.9));
        ax.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        DoubleAnimation ay = new DoubleAnimation(cy, cy + Math.Sin(a) * dist + 30, Sec(0.9));
        ay.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        DoubleAnimation af = new DoubleAnimation(1, 0, Sec(0.9));
        // Removal is tied to the opacity animation's Completed event alone, which is what clears
        // each dot from the canvas.
        af.Completed += delegate { c.Children.Remove(dot); };
        Run(dot, Canvas.LeftProperty, ax);
        Run(dot, Canvas.TopProperty, ay);
        Run(dot, UIElement.OpacityProperty, af);
    }
}

/// <summary>
/// Fades the element in while sliding it up by 14 px, with both starting after the same delay. The
/// slide runs 0.05 s longer than the fade and eases out.
/// </summary>
static void EntranceAnim(FrameworkElement e, double delay) {
    TranslateTransform tt = EnsureTranslate(e);
    DoubleAnimation fi = new DoubleAnimation(0, 1, Sec(0.45)); fi.BeginTime = TimeSpan.FromSeconds(delay);
    DoubleAnimation sl = new DoubleAnimation(14, 0, Sec(0.5));
    sl.BeginTime = TimeSpan.FromSeconds(delay);
    sl.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
    Run(e, UIElement.OpacityProperty, fi);
    Run(tt, TranslateTransform.YProperty, sl);
}
/// <summary>
/// Scales from 20% to full size around the centre; BackEase with amplitude 0.7 overshoots slightly
/// past 1 before settling. Any existing RenderTransform is replaced.
/// </summary>
static void PopIn(FrameworkElement e, double delay) {
    e.RenderTransformOrigin = new Point(0.5, 0.5);
    ScaleTransform s = new ScaleTransform(1, 1); e.RenderTransform = s;
    DoubleAnimation a = new DoubleAnimation(0.2, 1, Sec(0.7));
    a.BeginTime = TimeSpan.FromSeconds(delay);
    a.EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.7 };
    Run(s, ScaleTransform.ScaleXProperty, a);
    Run(s, ScaleTransform.ScaleYProperty, a);
}
/// <summary>
/// Rotates around the centre over 0.5 s: -7° at 0.125 s, 6° at 0.275 s, -3° at 0.4 s and back to 0°
/// at 0.5 s. The keyframes have no easing function, so they interpolate linearly.
/// </summary>
static void Wobble(FrameworkElement e) {
    e.RenderTransformOrigin = new Point(0.5, 0.5);
    RotateTransform tr = new RotateTransform(0);
    e.RenderTransform = tr;
    DoubleAnimationUsingKeyFrames ka = new DoubleAnimationUsingKeyFrames();
    ka.KeyFrames.Add(new EasingDoubleKeyFrame(-7, KeyTime.FromPercent(0.25)));
    ka.KeyFrames.Add(new EasingDoubleKeyFrame(6, KeyTime.FromPercent(0.55)));
    ka.KeyFrames.Add(new EasingDoubleKeyFrame(-3, KeyTime.FromPercent(0.8)));
    ka.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1)));
    ka.Duration = Sec(0.5);
    Run(tr, RotateTransform.AngleProperty, ka);
}

/// <summary>
/// Matches the partition style by exact string; anything other than "MBR" or "GPT", null included,
/// gets the neutral grey.
/// </summary>
static string StyleColor(string s) {
    if (s == "MBR") return "#F59E0B";
    if (s == "GPT") return "#10B981";
    return "#9CA3AF";
}

/// <summary>
/// Uses the same exact matching as StyleColor, so any unrecognised value, including null, is
/// described as uninitialised.
/// </summary>
static string StyleSub(string s) {
    if (s == "MBR") return "Classique · BIOS · 2 To max";
    if (s == "GPT") return "Moderne · UEFI · Secure Boot";
    return "Non initialisé";
}
        } // end class Program
} // end namespace DiskCloner

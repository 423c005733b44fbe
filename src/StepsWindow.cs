/*
 * Shows a progress dialog with a large percentage or mark, a detail line, a bar, an optional
 * per-step list and an elapsed-time line. The title constructor pairs with Show, which builds the
 * window and then calls Build. The progress methods change shared state fields and queue work
 * through Run onto the window's dispatcher, where Render redraws everything from that state. Calls
 * made before a window exists or after it closes are dropped. Finish(title, detail) and Fail stop
 * the timer and enable the Fermer button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace DiskCloner {
    // ==================================================== FENÊTRE D'ÉTAPES ============
    /// <summary>Progression par étapes : pourcentage, jauge, liste des étapes et temps écoulé.
    /// Les mises à jour peuvent venir de n'importe quel thread.</summary>
    public sealed class StepsWindow {
        public Window Win;
        public Button CancelButton;
        private TextBlock _big, _detail, _elapsed;
        private ColumnDefinition _cDone, _cRest;
        private Border _fill;
        private readonly string[] _steps;
        private readonly string _title, _subtitle;
        private string _pageNote;
        private Button _closeBtn;
        private bool _failed;
        private DispatcherTimer _timer;
        private double _inner;
        private bool _closed;
        /// <summary>
        /// Close raises this flag before queuing the close; it is volatile so a read on another
        /// thread sees it without a lock.
        /// </summary>
        internal volatile bool _cancelShow;
        private readonly List<Border> _dots = new List<Border>();
        private readonly List<TextBlock> _dotText = new List<TextBlock>();
        private readonly List<TextBlock> _names = new List<TextBlock>();
        private readonly List<TextBlock> _state = new List<TextBlock>();
        /// <summary>
        /// The stopwatch starts with the object, not with Show, so elapsed time includes any delay
        /// before the window appears.
        /// </summary>
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// State read by Render. _cur is the current step index: -1 before any step and the step
        /// count once finished. _overall in 0..1 overrides the step-based fraction, and -1 means
        /// unused. _inner is the progress within the current step and starts at 0; when it is
        /// negative and _overall is unused, the step counter shows instead of a percentage.
        /// </summary>
        private int _cur = -1;
        private double _overall = -1;
        private string _detailText = "";

        /// <summary>
        /// Leaves Win null, so Build must be given a window before any update takes effect, since
        /// Run drops calls while Win is null.
        /// </summary>
        internal StepsWindow(string[] steps) { _steps = steps; }

        /// <summary>Fenêtre sans liste d'étapes : un titre, puis ShowPage/Step pour le texte, Finish/Fail pour l'issue.</summary>
        public StepsWindow(string title, string subtitle) { _steps = new string[0]; _title = title ?? ""; _subtitle = subtitle ?? ""; }

        /// <summary>
        /// Sets Win first so Run can queue updates. Every widget must be created before the final
        /// Render, which touches them all.
        /// </summary>
        internal void Build(Window win, StackPanel body, string subtitle, string note) {
            Win = win;
            if (subtitle.Length > 0)
                body.Children.Add(new TextBlock { Text = subtitle, FontSize = 12.5, Foreground = BrHx("#5B6B85"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

            // en-tête : gros pourcentage + détail
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            _big = new TextBlock { FontSize = 40, FontWeight = FontWeights.SemiBold, Foreground = BrHx("#1D5BD8"),
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Bottom };
            DockPanel.SetDock(_big, Dock.Left);
            head.Children.Add(_big);
            _detail = new TextBlock { FontSize = 13, Foreground = BrHx("#5B6B85"), VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
            head.Children.Add(_detail);
            body.Children.Add(head);

            // jauge
            var bar = new Grid { Height = 14 };
            // Two star columns split the bar. Render sets their weights so the fill, which sits in
            // column 0 by default, covers the done fraction while the track spans both columns.
            _cDone = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            _cRest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            bar.ColumnDefinitions.Add(_cDone);
            bar.ColumnDefinitions.Add(_cRest);
            var track = new Border { Background = BrHx("#EEF1F6"), BorderBrush = BrHx("#DCE3EE"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7) };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            _fill = new Border { Background = BrHx("#1D5BD8"), CornerRadius = new CornerRadius(7), Visibility = Visibility.Collapsed };
            bar.Children.Add(_fill);
            body.Children.Add(bar);

            // liste des étapes
            var list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            for (int i = 0; i < _steps.Length; i++) {
                var row = new Grid { Margin = new Thickness(0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var dotText = new TextBlock { FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var dot = new Border { Width = 19, Height = 19, CornerRadius = new CornerRadius(10), Child = dotText,
                    Margin = new Thickness(0, 6, 0, 6), VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(dot);
                var name = new TextBlock { Text = _steps[i], FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(name, 1);
                row.Children.Add(name);
                var state = new TextBlock { FontSize = 11.5, Foreground = BrHx("#8A97AD"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                Grid.SetColumn(state, 2);
                row.Children.Add(state);
                _dots.Add(dot); _dotText.Add(dotText); _names.Add(name); _state.Add(state);
                list.Children.Add(new Border { BorderBrush = BrHx("#EAEFF6"),
                    BorderThickness = new Thickness(0, i == 0 ? 1 : 0, 0, 1), Child = row });
            }
            body.Children.Add(list);

            _elapsed = new TextBlock { FontSize = 12, Foreground = BrHx("#5B6B85"), Margin = new Thickness(0, 12, 0, 0) };
            body.Children.Add(_elapsed);

            if (note != null && note.Length > 0)
                body.Children.Add(new Border { Background = BrHx("#EAF1FD"), BorderBrush = BrHx("#C9DAF8"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(0, 12, 0, 0),
                    Child = new TextBlock { Text = "ℹ  " + note, FontSize = 12, Foreground = BrHx("#163C7A"), TextWrapping = TextWrapping.Wrap } });

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (s, e) => RenderElapsed();
            _timer.Start();
            // Setting _closed makes Run drop further updates, and stopping the timer ends the
            // elapsed-time ticks.
            Win.Closed += (s, e) => { _closed = true; _timer.Stop(); };
            Render();
        }

        private static Brush BrHx(string hex) {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Picks a step and returns to the step-based fraction; the default inner of -1 shows 'N /
        /// total' instead of a percentage.
        /// </summary>
        public void Step(int i, string detail, double inner = -1) {
            Run(() => { _cur = i; _inner = inner; _overall = -1; _detailText = detail ?? ""; Render(); });
        }
        public void Overall(double frac, string detail) {
            // Clamps to 0..1, so 1.4 shows 100 % and -0.2 shows 0 %. The fraction then ignores the
            // step list until Step or Update resets it.
            Run(() => { _overall = Math.Max(0, Math.Min(1, frac)); _detailText = detail ?? ""; Render(); });
        }
        public void Both(int i, double overall, string detail) {
            // Moves the step marker while keeping an explicit overall fraction; _inner is left
            // unchanged.
            Run(() => { _cur = i; _overall = Math.Max(0, Math.Min(1, overall)); _detailText = detail ?? ""; Render(); });
        }
        public void Finish() {
            // Marks every step done and fills the bar. Unlike the two-argument form it does not
            // call Ended, so the timer keeps running and Fermer stays disabled.
            Run(() => { _cur = _steps.Length; _inner = 0; _overall = 1; _detailText = "Terminé"; Render(); });
        }
        /// <summary>Fin réussie avec son message ; la fenêtre reste ouverte jusqu'au clic sur Fermer.</summary>
        public void Finish(string title, string detail) {
            Run(() => { _cur = _steps.Length; _inner = 0; _overall = 1; _detailText = Join(title, detail); Ended(); Render(); });
        }
        /// <summary>Échec : l'étape en cours passe en rouge avec l'explication.</summary>
        public void Fail(string title, string detail) {
            // _cur is kept, so the step that was running turns to the failure colour with 'échec',
            // and the bar keeps its last fraction.
            Run(() => { _failed = true; _detailText = Join(title, detail); Ended(); Render(); });
        }
        /// <summary>Avancement de l'étape en cours (0 à 1).</summary>
        public void Update(double inner) {
            // Keeps the current step and returns to the step-based fraction. With 4 steps, step 1
            // and 0.5, the bar reads (1 + 0.5) / 4 = 0.375, shown as 37 %.
            Run(() => { _inner = inner; _overall = -1; Render(); });
        }
        /// <summary>Page affichée : titre de l'opération en cours et explication sous la jauge.</summary>
        public void ShowPage(string kind, string heading, string detail) {
            // _pageNote only appears if it is set before Show builds the window, since Build adds
            // the note once and never updates it. The heading replaces the detail line at the next
            // Render.
            _detailText = heading ?? "";
            _pageNote = detail;
            Run(Render);
        }
        /// <summary>Construit (constructeur titre/sous-titre) puis affiche la fenêtre.</summary>
        public void Show() {
            // Builds only when no window exists yet, so repeated Show calls reuse the same window.
            if (Win == null) {
                var win = new Window { Title = _title, Width = 540, SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Background = Brushes.White,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner };
                // The owner is the main window when one exists; any failure is ignored, and
                // without an owner the window centres on screen instead.
                try { if (Application.Current != null && Application.Current.MainWindow != null) win.Owner = Application.Current.MainWindow; } catch (Exception) { }
                if (win.Owner == null) win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                var outer = new DockPanel { Margin = new Thickness(24, 20, 24, 18) };
                var foot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0) };
                DockPanel.SetDock(foot, Dock.Bottom);
                // Stays disabled until Ended runs from Finish(title, detail) or Fail.
                _closeBtn = new Button { Content = "Fermer", Padding = new Thickness(20, 7, 20, 7), IsEnabled = false };
                _closeBtn.Click += (s, e) => win.Close();
                foot.Children.Add(_closeBtn);
                outer.Children.Add(foot);
                var body = new StackPanel();
                body.Children.Add(new TextBlock { Text = _title, FontSize = 18, FontWeight = FontWeights.SemiBold,
                    Foreground = BrHx("#14213D"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
                outer.Children.Add(body);
                win.Content = outer;
                Build(win, body, _subtitle, _pageNote);
            }
            Win.Show();
        }
        private static string Join(string title, string detail) {
            // Example: a title and a non-empty detail come out on separate lines, while an empty
            // detail adds no newline.
            return (title ?? "") + (string.IsNullOrEmpty(detail) ? "" : Environment.NewLine + detail);
        }
        private void Ended() {
            if (_timer != null) _timer.Stop();
            if (_closeBtn != null) _closeBtn.IsEnabled = true;
        }
        public void Close() {
            // The flag is set before the dispatched close runs, so it is visible at once even
            // though Win.Close happens later on the UI thread.
            _cancelShow = true;
            Run(() => {
                try {
                    if (_timer != null) _timer.Stop();
                    Win.Close();
                } catch (Exception) { }
            });
        }

        private void Run(Action action) {
            // _closed is checked twice: here, to avoid queuing for a closed window, and inside the
            // callback, because the window may close before the queued action runs. BeginInvoke
            // returns at once, so callers never wait for the UI. Exceptions from dispatching or
            // from the action are swallowed.
            if (_closed || Win == null) return;
            try {
                Win.Dispatcher.BeginInvoke(new Action(() => {
                    if (_closed) return;
                    try { action(); } catch (Exception) { }
                }));
            } catch (Exception) { }
        }

        private void RenderElapsed() {
            TimeSpan t = _sw.Elapsed;
            // Example: 75 s reads 'Temps écoulé : 1 min 15 s', and 42 s reads '42 s'.
            _elapsed.Text = "Temps écoulé : " + (t.TotalMinutes >= 1
                ? (int)t.TotalMinutes + " min " + t.Seconds.ToString("00") + " s"
                : t.Seconds + " s");
        }

        private void Render() {
            int n = _steps.Length;
            // An explicit _overall wins. Otherwise the fraction is (completed steps + inner) /
            // step count, with negatives treated as 0 and the result clamped. A window with no
            // steps stays at 0 unless _overall is set.
            double frac = _overall >= 0 ? _overall
                : n > 0 ? Math.Max(0, Math.Min(1, (Math.Max(0, _cur) + Math.Max(0, _inner)) / n)) : 0;
            // Once _cur reaches the step count, the bar is full whatever _inner holds.
            if (_cur >= n && n > 0) frac = 1;
            bool showPct = _overall >= 0 || (_inner >= 0 && _cur >= 0 && _cur < n);
            _big.Foreground = BrHx(_failed ? "#C41E3A" : "#1D5BD8");
            // Priority order: the failure mark first; then the check mark when finished (or, with
            // no steps, when _overall reached 1); then an ellipsis for a window with no steps;
            // then a floored percentage; then 'current / total' counted from 1.
            _big.Text = _failed ? "✕"
                : _cur >= n && (n > 0 || _overall >= 1) ? "✓"
                : n == 0 ? "…"
                : showPct ? Math.Floor(frac * 100).ToString("0") + " %"
                : (Math.Max(0, _cur) + 1) + " / " + n;
            _detail.Text = _detailText;
            // At frac 0.375 the weights are 37.5 and 62.5; the tiny addend keeps both weights
            // above zero at 0 and at 1.
            _cDone.Width = new GridLength(frac * 100 + 0.0001, GridUnitType.Star);
            _cRest.Width = new GridLength((1 - frac) * 100 + 0.0001, GridUnitType.Star);
            _fill.Visibility = frac > 0 ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < n; i++) {
                bool done = i < _cur, current = i == _cur;
                // Steps before _cur are done and the one at _cur is current; after Finish, _cur
                // equals the step count, so every step shows done.
                _dots[i].Background = BrHx(done ? "#1E8E3E" : current ? (_failed ? "#C41E3A" : "#1D5BD8") : "#C9D3E2");
                _dotText[i].Text = done ? "✓" : (i + 1).ToString();
                _names[i].Foreground = BrHx(done || current ? "#14213D" : "#5B6B85");
                _names[i].FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
                _state[i].Text = current ? (_failed ? "échec" : "en cours") : "";
            }
            // Refreshes the elapsed time too, so Finish and Fail show the final time even after
            // Ended has stopped the timer.
            RenderElapsed();
        }
    }
}

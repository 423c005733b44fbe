/*
 * Builds and drives the multi-disk run panel of the verification window: a global progress header
 * above a grid of per-disk cards. LaunchNewDisks switches the window to run mode, starts a session
 * through BeginMultiSession the first time, then adds and starts a card for each disk; AddRowCard
 * re-sizes the window through FitRunWindow. A 400 ms dispatcher timer refreshes every row from its
 * CloneProgressState and averages the row fractions into the overall bar. ShowRowFailure,
 * MultiOnDisksRemoved, CloseSessionIfIdle and RestoreMultiSourceOnExit handle failed rows,
 * unplugged finished disks, session end and application exit. A preview path renders the same
 * window off-screen with sample data into PNG files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DiskCloner;

public static partial class Program
{
    // Previews : donnees fictives transmises a la VRAIE fenetre de verification.
    private static List<DiskInfo> MakePreviewDisks()
    {
        // One gibibyte (2^30 bytes); every sample size below is a multiple of it.
        ulong GiB = 1024UL * 1024 * 1024;
        var l = new List<DiskInfo>();
        l.Add(new DiskInfo { Number = 1, FriendlyName = "KINGSTON SV300S37A60G", SerialNumber = "50026B7228A1", Size = 60 * GiB, BusType = 11, PartitionStyle = 2, LogicalSectorSize = 512 });
        l.Add(new DiskInfo { Number = 5, FriendlyName = "ASMT ASM105x", SerialNumber = "000000000A51", Size = 120 * GiB, BusType = 7, PartitionStyle = 2, LogicalSectorSize = 512 });
        l.Add(new DiskInfo { Number = 6, FriendlyName = "ASMT ASM105x", SerialNumber = "000000000A52", Size = 120 * GiB, BusType = 7, PartitionStyle = 2, LogicalSectorSize = 512 });
        l.Add(new DiskInfo { Number = 7, FriendlyName = "Samsung SSD 860 EVO", SerialNumber = "S3Z9NB0K1234", Size = 250 * GiB, BusType = 7, PartitionStyle = 2, LogicalSectorSize = 512 });
        l.Add(new DiskInfo { Number = 8, FriendlyName = "WDC WD2500BEVT", SerialNumber = "WD-WXE1A", Size = 250 * GiB, BusType = 7, PartitionStyle = 1, LogicalSectorSize = 512 });
        // The product 59.6 * GiB is computed as a double and truncated to ulong, so this disk is
        // slightly smaller than a whole number of GiB.
        l.Add(new DiskInfo { Number = 9, FriendlyName = "Kingston SA400S37 (120 Go)", SerialNumber = "4C5300", Size = (ulong)(59.6 * GiB), BusType = 7, PartitionStyle = 1, LogicalSectorSize = 512 });
        // Appends six more disks numbered 10 to 15, each sized 120 + 40·k GiB; for example k = 2
        // gives disk 12 with 200 GiB and serial "SN0012", for twelve sample disks in all.
        string[] noms = { "ASMT ASM105x", "Crucial BX500", "Kingston A400", "Samsung SSD 870", "WDC WD5000LPCX", "ASMT ASM105x" };
        for (int k = 0; k < noms.Length; k++)
            l.Add(new DiskInfo { Number = (uint)(10 + k), FriendlyName = noms[k],
                SerialNumber = "SN00" + (10 + k), Size = (ulong)(120 + 40 * k) * GiB,
                BusType = 7, PartitionStyle = 2, LogicalSectorSize = 512 });
        return l;
    }

    /// <summary>Construit l'ecran des captures d'ecran (leger, donnees fictives) :
    /// choix multiples sous clone, puis clonage en cours.</summary>
    private static void RenderMultiPreview(MultiCtx c, Window dlg, Action refresh)
    {
        // The null-forgiving operator only silences the compiler; a preview directory must already
        // be set before this method is called.
        var dir = _multiPreviewDir!;
        // The window is shown at a far off-screen position, so layout runs and it can be captured
        // while nothing appears on the visible desktop.
        dlg.WindowStartupLocation = WindowStartupLocation.Manual;
        dlg.Left = -6000;
        dlg.Top = -7000;
        dlg.Show();

        // Keeps up to ActMaxShown enabled choices; the card loop below reads dispo[i] and pos[i]
        // for every i below ActMaxShown, so it needs that many enabled choices and at most ten
        // positions.
        var dispo = new List<DiskInfo>();
        foreach (var kv in c.Choices)
            if (kv.Key.IsEnabled && dispo.Count < ActMaxShown) dispo.Add(kv.Value);
        // Ticks the first three enabled choices to show a multiple selection in the first capture.
        int ncoch = 0;
        foreach (var kv in c.Choices)
            if (kv.Key.IsEnabled && ncoch < 3) { kv.Key.IsChecked = true; ncoch++; }
        c.Confirm.IsChecked = true; // déclenche l'activation du démarrage (mode confirmé)
        // Lets the caller's refresh update the dependent controls before layout and capture.
        refresh();
        dlg.UpdateLayout();
        // First capture: the selection screen with three disks chosen.
        RenderToPng(dlg, Path.Combine(dir, "preview_multi_1_choix.png"));

        // Switches to the run panel, building the header and card grid if they do not exist yet.
        ShowRunMode(c);
        {
            var g = (Brush)_window.FindResource("TextSecondary");
            // Sample progress per card: a value of 1 marks a finished card, any other value a
            // running one, while index 1 is always shown as a failure.
            double[] pos = { 0.62, 0.31, 1, 0.04, 0.88, 0.47, 1, 0.15, 0.73, 0.02 };
            for (int i = 0; i < ActMaxShown; i++)
            {
                // For i = 0 the card runs at 62.0 %, shows "105,4 Mo/s" and "Temps restant :
                // 00:03:10"; for i = 2 the value is 1, so the card is shown as finished.
                var r = AddRowCard(c, dispo[i]);
                // Card 1 takes the real failure path with its bar left at 31 %.
                if (i == 1) { r.Error = "Le disque a été débranché ou ne répond plus."; r.Bar.Value = pos[i]; r.Pct.Text = (pos[i] * 100).ToString("0.0") + " %"; ShowRowFailure(c, r); }
                else if (pos[i] >= 1) { r.Done = true; r.Success = true; r.Handled = true;
                        SetRowState(r, "done", "Terminé — vous pouvez le retirer");
                        r.Detail.Text = "00:11:20  ·  96 Mo/s  ·  vérifié  ·  capacité entière utilisée";
                        r.Detail.Foreground = g; r.Card.BorderBrush = BrH("#BFE3CB");
                        r.Bar.Value = 1; r.Pct.Text = "100 %"; }
                else { SetRowState(r, "run", "Clonage"); r.Bar.Value = pos[i];
                        r.Pct.Text = (pos[i] * 100).ToString("0.0") + " %";
                        r.Speed.Text = (105 + i * 3).ToString() + ",4 Mo/s"; r.Eta.Text = "Temps restant : 00:" + (3 + i).ToString("00") + ":10"; }
            }
            // Fixed sample values; they are not computed from the cards above.
            c.OverallBar.Value = 0.52; c.OverallText.Text = "52,1 %"; c.ElapsedText.Text = "00:11:42";
            c.CountNumber.Text = "7"; c.CountLabel.Text = "disques en cours";
            c.CancelBtn.Visibility = Visibility.Visible; c.CloseBtn.IsEnabled = false;
            // Capture hors écran + redimensionnement à la zone de travail
            dlg.Left = -6000; dlg.Top = -7000;
            dlg.UpdateLayout();
            {
                // Fits a 1600 × 980 design into the work area less 40 units: a 1920 × 1040 work
                // area gives aw = 1920, ah = 1000 and s = min(1.2, 1.0204) = 1.0204.
                var work = SystemParameters.WorkArea;
                double aw = work.Width, ah = work.Height - 40;
                double s = Math.Min(aw / 1600.0, ah / 980.0);
                dlg.Width = aw; dlg.Height = ah;
                ((FrameworkElement)dlg.Content).LayoutTransform = new ScaleTransform(s, s);
                // Second capture: cloning in progress.
                RenderToPng(dlg, Path.Combine(dir, "preview_multi_2_encours.png"));
            }
            c.CloseBtn.IsEnabled = true;
            dlg.Close();
        }
    }


    // Construction paresseuse du panneau d'execution : idempotente, sans rien
    // afficher — la visibilite reste pilotee par ShowRunMode.
    private static void EnsureRunPanel(MultiCtx c)
    {
        // OverallBar doubles as the "already built" marker, so a second call returns at once and
        // keeps the existing header and cards.
        if (c.OverallBar != null) return;
        var g = (Brush)_window.FindResource("TextSecondary");
        // Removes whatever the progress panel held before the header and grid are inserted.
        c.ProgressPanel.Children.Clear();
        var ovr = new Border { Background = Brushes.White, BorderBrush = BrH("#D6E3F5"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 9, 16, 10), Margin = new Thickness(0, 0, 0, 10) };
        var ovrStack = new StackPanel();
        var ovrGrid = new Grid();
        ovrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ovrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ovrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ovrGrid.Children.Add(Tb("PROGRESSION GLOBALE", 10.5, FontWeights.Bold, (Brush)_window.FindResource("TextMuted"), new Thickness(0, 2, 0, 0)));
        c.OverallText = Tb("0 %", 13, FontWeights.Bold, BrH(AccentHex), new Thickness(14, 0, 0, 0));
        Grid.SetColumn(c.OverallText, 1); ovrGrid.Children.Add(c.OverallText);
        c.ElapsedText = Tb("00:00:00", 11.5, FontWeights.SemiBold, g, new Thickness(0, 1, 0, 0));
        Grid.SetColumn(c.ElapsedText, 2); ovrGrid.Children.Add(c.ElapsedText);
        ovrStack.Children.Add(ovrGrid);
        // The bar uses a 0 to 1 range, so fractions such as those from RowFraction can be assigned
        // directly.
        c.OverallBar = new ProgressBar { Style = (Style)_window.FindResource("LightProgress"), Minimum = 0, Maximum = 1, Value = 0, Height = 8, Margin = new Thickness(0, 7, 0, 0) };
        ovrStack.Children.Add(c.OverallBar);
        ovr.Child = ovrStack;
        c.ProgressPanel.Children.Add(ovr);
        // Starts with one column; FitRunWindow sets the real count as cards are added.
        c.CardsGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 1 };
        c.ProgressPanel.Children.Add(c.CardsGrid);
    }

    /// <summary>Grille de cartes : nombre de colonnes recalcule, fenetre de
    /// verification redimensionnee en direct.</summary>
    private static void FitRunWindow(MultiCtx c)
    {
        // Does nothing until both the dialog and the card grid exist.
        if (c.Dlg == null || c.CardsGrid == null) return;
        // Dimensionnement sur la zone utile : en capture (preview), podium
        // d'ecran de reference independant du moniteur du poste.
        double ww = SystemParameters.WorkArea.Width, wh = SystemParameters.WorkArea.Height;
        if (_multiPreviewDir != null) { ww = 1920; wh = 1040; }
        // Preview captures use a scale of 1; otherwise ScreenFit supplies the scale for the work
        // area.
        var scale = _multiPreviewDir != null ? 1.0 : ScreenFit.ScaleFor(new Rect(0, 0, ww, wh));
        var dw = ww; var dh = wh; // coordonnees ecran en unites physiques
        ww = dw / scale; wh = dh / scale; // la fenetre travaille en device-independent
        // Fenetre limitee a la LARGEUR VISIBLE (plus de bordure coupee hors ecran).
        const double target = 1600;
        // Width in window units: at most 1600, at least 780, otherwise the work width less 100.
        var w = Math.Min(target, Math.Max(780, ww - 100));
        var hMax = Math.Max(480, wh - 40);
        var rows = Math.Max(1, c.Rows.Count);
        // Each card column takes 400 units after a 56-unit reserve: with w = 1600, (1544 / 400)
        // gives 3 columns.
        var cols = Math.Max(1, (int)((w - 56) / 400));      // cartes 380 + marge 20 ; bord droit protege
        // Space below a 360-unit header reserve, at 124 units per card row: wh = 1040 gives hMax =
        // 1000 and 640 / 124 = 5 rows.
        var rowsPerZone = Math.Max(1, (int)((hMax - 360) / 124));
        // Uses no more columns than the cards need: 7 cards with 5 rows per zone need ceil(1.4) =
        // 2 columns, so cols = min(3, 2) = 2.
        cols = Math.Min(cols, Math.Max(1, (int)Math.Ceiling((double)rows / rowsPerZone)));
        c.CardsGrid.Columns = cols;
        // With 7 cards in 2 columns there are ceil(3.5) = 4 card rows.
        int lignesVisibles = (int)Math.Ceiling((double)rows / cols);
        // Fenetre centree dans la zone de travail utile.
        var h = Math.Max(640, Math.Min(hMax, 360 + lignesVisibles * 124));
        // The sizes are multiplied back by scale, and the window is centred from the work-area
        // origin using the unscaled dw and dh.
        c.Dlg.Width = w * scale; c.Dlg.Height = h * scale;
        c.Dlg.Left = SystemParameters.WorkArea.Left + ((dw - (w * scale)) / 2);
        c.Dlg.Top = SystemParameters.WorkArea.Top + ((dh - (h * scale)) / 2);
    }

    /// <summary>Construit une carte disque (icone, nom, details, statut,
    /// progression, bouton de relance).</summary>
    private static MultiRow AddRowCard(MultiCtx c, DiskInfo d)
    {
        var primary = (Brush)_window.FindResource("TextPrimary");
        var secondary = (Brush)_window.FindResource("TextSecondary");
        // The row keeps references to its controls, so the timer and failure code can later update
        // the card without searching the visual tree.
        var r = new MultiRow { Disk = d };

        var card = new Border
        {
            BorderBrush = BrH("#E1E7F0"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 10, 10), Background = Brushes.White
        };
        r.Card = card;
        var stack = new StackPanel();
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconBadge = MkIconBadge(IconDisk, "#FFFFFF", "#5B7FB0", 34);
        iconBadge.Margin = new Thickness(0, 1, 12, 0);
        iconBadge.VerticalAlignment = VerticalAlignment.Top;
        top.Children.Add(iconBadge);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        var nameTb = Tb($"Disque {d.Number} — {d.DisplayName}", 13, FontWeights.SemiBold, primary, new Thickness(0));
        nameTb.TextTrimming = TextTrimming.CharacterEllipsis;
        r.NameText = nameTb;
        text.Children.Add(nameTb);
        r.Detail = Tb($"{d.SizeFormatted}  ·  {d.BusTypeName}", 11.5, FontWeights.Normal, secondary, new Thickness(0, 2, 0, 0));
        r.Detail.TextWrapping = TextWrapping.NoWrap;
        r.Detail.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(r.Detail);
        // The retry button stays collapsed until ShowRowFailure shows it.
        r.RetryBtn = MakeFlatButton("Remplacer / Relancer", (Color)ColorConverter.ConvertFromString(AccentLightHex), AccentColor);
        r.RetryBtn.HorizontalAlignment = HorizontalAlignment.Right;
        r.RetryBtn.Margin = new Thickness(8, -2, 0, -2);
        r.RetryBtn.Padding = new Thickness(14, 5, 14, 5);
        r.RetryBtn.FontSize = 12;
        r.RetryBtn.Visibility = Visibility.Collapsed;
        // A separate local is captured by the click handler, so the handler refers to this row.
        var rowRef = r;
        r.RetryBtn.Click += (_, _) => RetryFailedRow(c, rowRef);
        Grid.SetColumn(text, 1);
        top.Children.Add(text);

        r.Chip = MkChip("En attente", "#5A6578", "#EEF0F3", new Thickness(10, 2, 0, 0));
        r.Chip.VerticalAlignment = VerticalAlignment.Top;
        // MkChip's child is assumed to be a TextBlock; the status text is later written through
        // ChipText.
        r.ChipText = (TextBlock)r.Chip.Child;
        Grid.SetColumn(r.Chip, 2);
        top.Children.Add(r.Chip);
        stack.Children.Add(top);

        r.Bar = new ProgressBar { Style = (Style)_window.FindResource("LightProgress"), Minimum = 0, Maximum = 1, Value = 0, Height = 8, Margin = new Thickness(0, 8, 0, 6) };
        stack.Children.Add(r.Bar);

        var metrics = new Grid();
        metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        r.Pct = Tb("0 %", 12, FontWeights.Bold, primary, new Thickness(0, 0, 16, 0));
        r.Speed = Tb("", 11.5, FontWeights.Normal, secondary, new Thickness(0, 0, 16, 0));
        r.Eta = Tb("", 11.5, FontWeights.Normal, secondary, new Thickness(0));
        r.Eta.TextWrapping = TextWrapping.NoWrap;
        r.Eta.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(r.Speed, 1); Grid.SetColumn(r.Eta, 2);
        // The retry button takes the right-hand column of the metrics line, after percentage,
        // speed and remaining time.
        Grid.SetColumn(r.RetryBtn, 3);
        metrics.Children.Add(r.Pct); metrics.Children.Add(r.Speed); metrics.Children.Add(r.Eta);
        metrics.Children.Add(r.RetryBtn);
        stack.Children.Add(metrics);

        card.Child = stack;
        // EnsureRunPanel must already have created CardsGrid; the null-forgiving operator does not
        // check it.
        c.CardsGrid!.Children.Add(card);
        c.Rows.Add(r);
        // Each new card re-fits the window, so the column count and height follow the number of
        // rows.
        FitRunWindow(c);
        return r;
    }

    /// <summary>Fraction du disque deja couverte : 100 % une fois termine
    /// avec succes.</summary>
    private static double RowFraction(MultiCtx c, MultiRow r, long totalBytes)
    {
        // A successful finished row counts as complete even if its byte counters stopped short of
        // the plan.
        if (r.Done && r.Success) return 1.0;
        // Falls back to the session total when the row has no plan: 30 GiB copied of a 60 GiB plan
        // gives 0.5; a plan of zero gives 0.
        long planned = r.State.PlannedBytes > 0 ? r.State.PlannedBytes : totalBytes;
        return planned > 0 ? Math.Min(1.0, (double)r.State.BytesCopied / planned) : 0;
    }

    /// <summary>
    /// Gives the row a fresh progress state before it starts; RowFraction and RefreshRowUi read it
    /// on every timer tick.
    /// </summary>
    private static void InitRowState(MultiCtx c, MultiRow r)
    {
        // En deploiement le total est connu d'emblee ; en clonage la rangee
        // commence par l'analyse.
        r.State = new CloneProgressState();
        if (c.Deploy)
        {
            // Deploy rows get the session total as their plan, so RowFraction measures them
            // against it from the start.
            r.State.PlannedBytes = c.TotalBytes;
            return;
        }
        r.State.Phase = "plan";
    }

    private static void RefreshRowUi(MultiCtx c, MultiRow r)
    {
        // Finished rows keep their final texts; the timer does not overwrite them.
        if (r.Done) return;
        // Deploy has three steps; cloning has four because it starts with the analysis step.
        int steps = c.Deploy ? 3 : 4;
        if (r.State.Phase == "plan")
        {
            // Shows, for example, "Analyse · étape 1/4" with an empty bar during the plan phase.
            SetRowState(r, "run", "Analyse · étape 1/" + steps);
            r.Bar.Value = 0;
            r.Pct.Text = "1 sur " + steps;
            return;
        }
        if (r.State.Phase == "verify")
        {
            // Verification is step 3/4 when cloning and step 2/3 when deploying.
            SetRowState(r, "run", "Vérification · étape " + (c.Deploy ? 2 : 3) + "/" + steps);
            int total = r.State.VerifyTotal;
            int done = r.State.VerifyDone;
            if (total > 0)
            {
                // For example, 12 zones done out of 48 gives a bar at 0.25 and "12 sur 48 zones".
                r.Bar.Value = Math.Min(1.0, (double)done / total);
                r.Pct.Text = done + " sur " + total + " zones";
            }
            else
            {
                r.Bar.Value = 0;
                r.Pct.Text = "préparation";
            }
            r.Speed.Text = ""; r.Eta.Text = "";
            return;
        }
        // Any other phase is treated as copying: step 2/4 when cloning, step 1/3 when deploying,
        // with figures from UpdateProgressUi.
        SetRowState(r, "run", (c.Deploy ? "Déploiement" : "Clonage") + " · étape " + (c.Deploy ? 1 : 2) + "/" + steps);
        UpdateProgressUi(r.State, c.TotalBytes, r.Bar, r.Pct, r.Speed, r.Eta);
    }

    private static void RefreshOverallUi(MultiCtx c)
    {
        double frac = 0;
        // A plain average of row fractions, not weighted by disk size: rows at 1.0, 0.5 and 0 give
        // 0.5, shown as 50.0 % with the current culture's decimal separator.
        foreach (var r in c.Rows) frac += RowFraction(c, r, c.TotalBytes);
        double ov = c.Rows.Count > 0 ? frac / c.Rows.Count : 0;
        c.OverallBar.Value = ov;
        c.OverallText.Text = (ov * 100).ToString("0.0") + " %";
        if (c.Clock != null) c.ElapsedText.Text = c.Clock.Elapsed.ToString(@"hh\:mm\:ss");
        c.CountNumber.Text = c.ActiveRows.ToString();
        // Singular label for zero or one active row, plural above one.
        c.CountLabel.Text = c.ActiveRows > 1 ? "disques en cours" : "disque en cours";
    }

    private static void StartMultiTimer(MultiCtx c)
    {
        // The timer and its handler are created once per context; later calls only restart it, so
        // no duplicate handlers build up.
        if (c.Timer == null)
        {
            c.Timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            c.Timer.Tick += (_, _) =>
            {
                try
                {
                    // Any exception from a refresh is swallowed inside the tick, so it does not
                    // leave the handler, and the next tick tries again.
                    foreach (var r in c.Rows) RefreshRowUi(c, r);
                    RefreshOverallUi(c);
                }
                catch { }
            };
        }
        c.Timer.Start();
    }

    /// <summary>Retire de la grille les cartes des disques debranches : seuls
    /// les disques termines avec succes, deja pris en compte et inactifs, dont
    /// l'identite correspond, sont retires.</summary>
    private static void MultiOnDisksRemoved(List<DiskInfo> removed)
    {
        var c = _activeMulti;
        // Acts only while a session is active and its dialog is built and visible.
        if (c == null || removed == null || c.Dlg == null || c.CardsGrid == null || !c.Dlg.IsVisible) return;
        bool any = false;
        foreach (var d in removed)
        {
            // Iterates over a copy because matching rows are removed from c.Rows inside the loop.
            foreach (var r in new List<MultiRow>(c.Rows))
            {
                // Both the disk number and the identity must match, so another disk that now has
                // the same number keeps its card.
                if (r.Success && r.Handled && !r.Busy && r.Disk.Number == d.Number && SameDiskIdentity(r.Disk, d))
                {
                    c.CardsGrid.Children.Remove(r.Card);
                    c.Rows.Remove(r);
                    any = true;
                }
            }
        }
        // If no card was removed, the window is not re-fitted and the texts are left as they are.
        if (!any) return;
        FitRunWindow(c);
        // Hors execution : bilan des disques restants ; liste vide = invite a continuer.
        int ok = 0, fail = 0;
        foreach (var r in c.Rows) { if (r.Success) ok++; else fail++; }
        if (!c.Running && c.CountNumber != null)
            c.CountNumber.Text = ok + "/" + c.Rows.Count;
        if (c.Rows.Count == 0 && !c.Running && c.OverallText != null)
            c.OverallText.Text = "Prêt — branchez les disques suivants puis « Ajouter des disques ».";
    }


    // A la fermeture, une copie encore en cours deviendrait orpheline : on
    // l'annule toujours, puis la source reduite est restauree (attente bornee).
    private static void RestoreMultiSourceOnExit()
    {
        var c = _activeMulti;
        if (c == null) return;
        // Cancels any copy still running before the source is restored.
        try { c.Cts?.Cancel(); } catch { }
        var sb = c.ShrinkBase;
        // Restores only when a shrink of the source was actually applied.
        if (sb == null || !sb.Applied) return;
        // Fixed 4-second pause on the calling thread before the restore starts.
        Thread.Sleep(4000);
        // Restores on a thread pool thread and waits at most 120 s; the result of Wait is
        // discarded, so exit goes on after a timeout.
        _ = Task.Run(() => ShrinkClone.RestoreSource(sb)).Wait(120000);
    }

    /// <summary>Initialise une session multi (premier lancement comme ajout de disques).</summary>
    private static void BeginMultiSession(MultiCtx c)
    {
        _activeMulti = c;
        c.Running = true; c.Ending = false;
        c.Cts = new CancellationTokenSource();
        int cap = _settings.MaxParallelCopies;
        // A setting of zero or less gives 1000 slots out of a maximum of 1000; a setting of 2 lets
        // two copies hold a slot at once.
        c.CopySlots = new SemaphoreSlim(cap <= 0 ? 1000 : cap, 1000);
        _isBusy = true;
        ResetLossTracking();
        // Recuperation : annule les copies, arrete le minuteur, restaure la
        // source reduite apres un delai et rend la main a l'operateur.
        _multiRecover = () => {
            try { c.Cts?.Cancel(); } catch { }
            try { c.Timer?.Stop(); } catch { }
            // The restore is started after a 20-second delay on a background task and not awaited,
            // so recovery returns at once.
            try { var sb = c.ShrinkBase; if (sb != null && sb.Applied) Task.Run(() => { Thread.Sleep(20000); return ShrinkClone.RestoreSource(sb); }); } catch { }
            c.Running = false; c.Ending = false; c.Starting = false;
            try { c.CancelBtn.Visibility = Visibility.Collapsed; } catch { }
            try { c.CloseBtn.IsEnabled = true; } catch { }
        };
        _busyDisks.Clear();
        // When cloning, the source disk is marked busy; deploy mode has no source disk to mark.
        if (!c.Deploy) _busyDisks.Add(c.Source.Number);
        NativeMethods.PreventSleep(true);
        c.CancelBtn.IsEnabled = true; c.CancelBtn.Visibility = Visibility.Visible;
        // Closing stays disabled while the session runs; the recovery action enables it again.
        c.CloseBtn.IsEnabled = false;
        // RefreshOverallUi reads this stopwatch for the elapsed time.
        c.Clock = Stopwatch.StartNew();
        StartMultiTimer(c);
    }

    /// <summary>Remplace la liste de choix par le panneau d'execution.</summary>
    private static void ShowRunMode(MultiCtx c)
    {
        c.SelectionPanel.Visibility = Visibility.Collapsed;
        c.ProgressPanel.Visibility = Visibility.Visible;
        c.StartBtn.Visibility = Visibility.Collapsed; c.AddBtn.Visibility = Visibility.Visible;
        // EnsureRunPanel is idempotent, so switching to run mode again keeps existing cards.
        EnsureRunPanel(c);
    }

    /// <summary>Lance chaque nouveau disque choisi via la meme fenetre persistante.</summary>
    private static void LaunchNewDisks(MultiCtx c, List<DiskInfo> ready)
    {
        ShowRunMode(c);
        // Only the first launch begins a session; disks added later join the running one.
        if (!c.Running) BeginMultiSession(c);
        foreach (var d in ready)
        {
            // Clears any earlier unplug record for this number, so a later failure detail from
            // ActFailDetail does not count this disk as gone.
            _goneDisks.Remove(d.Number);
            var r = AddRowCard(c, d);
            InitRowState(c, r);
            StartMultiRow(c, r);
        }
    }

    /// <summary>Echec ou annulation d'une rangee en cours de capture.</summary>
    private static void ShowRowFailure(MultiCtx c, MultiRow r)
    {
        // Done is set first, so the timer's RefreshRowUi stops overwriting this card.
        r.Done = true;
        r.Outcome = r.Cancelled ? "Annulé" : "Échec : " + FriendlyIoErrorDetail(r.Error);
        SetRowState(r, r.Cancelled ? "warn" : "fail", r.Cancelled ? "Annulé" : "Échec");
        var msg = r.Cancelled ? "Disque laissé hors ligne par sécurité." : FriendlyIoErrorDetail(r.Error);
        var oneLine = msg.Trim();
        // The card shows only the first line of the message; the full text stays in the tooltip.
        int ln = oneLine.IndexOf('\n');
        if (ln > 0) oneLine = oneLine.Substring(0, ln).Trim();
        r.Detail.Text = oneLine;
        r.Detail.ToolTip = msg;
        r.Detail.Foreground = BrH(r.Cancelled ? "#9A5B00" : "#C41E3A");
        r.Card.BorderBrush = BrH(r.Cancelled ? "#F0D9A6" : "#F3C1CA");
        r.Speed.Text = ""; r.Eta.Text = "";
        r.RetryBtn.Visibility = Visibility.Visible; // version multi des actions du mode mono
        r.Handled = true; // Perte de donnees : disque pris en compte avant d'etre reenlevable
        // The failure detail depends on whether the disk number is in _goneDisks; a cancellation
        // gets an empty detail.
        ActFinish(r.Act, r.Cancelled ? ActState.Cancelled : ActState.Failed,
                  r.Cancelled ? "" : ActFailDetail(_goneDisks.Contains(r.Disk.Number), r.Error));
        // No sound for cancellations or preview captures.
        if (!r.Cancelled && _multiPreviewDir == null) PlayFailureSound();
        // Deploy mode records each failed or cancelled target in the deploy log.
        if (c.Deploy)
        {
            var imgName = Path.GetFileName(c.ImagePath);
            var targetDesc = $"Disque {r.Disk.Number} - {r.Disk.DisplayName}";
            DeployLog.Append(imgName, targetDesc, r.Disk.SizeFormatted, r.Seconds, r.AvgMBs, false, false, "", r.Cancelled ? "Annulé" : r.Error);
        }
    }

    /// <summary>Fin reelle de session quand il n'y a plus aucune copie, verification
    /// ou finalisation active.</summary>
    private static void CloseSessionIfIdle(MultiCtx c)
    {
        // No check while a session is starting or already ending.
        if (c.Starting || c.Ending) return;
        bool shrinkApplied = c.ShrinkBase != null && c.ShrinkBase.Applied;
        // Finalises when a running session has no active rows left, or when it has stopped with no
        // active rows while the source is still shrunk.
        if ((c.Running && c.ActiveRows <= 0) || (!c.Running && shrinkApplied && c.ActiveRows <= 0)) FinalizeMultiClone(c);
    }
}

namespace DiskCloner
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Microsoft.Win32;
    using System.IO.Compression;
    using static DiskCloner.BitLockerFixer;

    public static partial class Program
    {
        // Generic message dialog: kind = "info" | "success" | "warning" | "error".
        // Big coloured status icon drawn as real vectors (robust — never a missing glyph like "?")
        static FrameworkElement StatusIcon(string kind)
        {
            Brush bg; Geometry g;
            switch (kind)
            {
                case "success": bg = new SolidColorBrush(GreenDark); g = Geometry.Parse("M12,2A10,10 0 1,0 12,22A10,10 0 0,0 12,2Z"); break;
                case "warning": bg = new SolidColorBrush(Color.FromRgb(247, 179, 79)); g = Geometry.Parse("M12,2L1,21H23Z"); break;
                case "error": bg = new SolidColorBrush(Color.FromRgb(217, 54, 74)); g = Geometry.Parse("M12,2A10,10 0 1,0 12,22A10,10 0 0,0 12,2Z"); break;
                default: bg = new SolidColorBrush(CyanDark); g = Geometry.Parse("M12,2A10,10 0 1,0 12,22A10,10 0 0,0 12,2Z"); break;
            }
            var grid = new Grid { Width = 46, Height = 46 };
            grid.Children.Add(new System.Windows.Shapes.Ellipse { Fill = bg, Width = 46, Height = 46 });
            var mark = new System.Windows.Shapes.Path { Data = g, Fill = System.Windows.Media.Brushes.White, Width = 16, Height = 19, Stretch = Stretch.Uniform, Margin = new Thickness(0, kind == "warning" ? 6 : 0, 0, 0) };
            grid.Children.Add(mark);
            if (kind == "info") grid.Children.Add(new TextBlock { Text = "i", Foreground = System.Windows.Media.Brushes.White, FontSize = 24, FontWeight = FontWeights.Bold, FontStyle = FontStyles.Italic, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, -1, 0, 0) });
            if (kind == "success") g.Freeze();
            return grid;
        }

        // "PC mort ? Partager ses infos de bureau gratuitement pour d'autres personnes"
        static void OnPartageInfosClick()
        {
            var dlg = new Window
            {
                Title = "Partager ses infos de bureau", Width = 600, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                Foreground = TextPrimary, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), Owner = Application.Current.MainWindow
            };
            var root = new Border { Background = BgPanel, BorderBrush = LineBrush, BorderThickness = new Thickness(1), CornerRadius = CrLg, Padding = new Thickness(26, 24, 26, 24) };
            dlg.Content = root;
            var col = new StackPanel();
            var titleBar = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var tb = new TextBlock { Text = "PC mort ? Partageons les infos de bureau.", FontSize = 19, FontWeight = FontWeights.Bold, Foreground = TextPrimary };
            var close = MiniButton("Fermer"); close.Click += delegate { dlg.Close(); };
            titleBar.Children.Add(close); DockPanel.SetDock(close, Dock.Right); titleBar.Children.Add(tb);
            col.Children.Add(titleBar);
            dlg.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };
            var body = new TextBlock { Text = "Envoyez votre PC au technicien pour l'informatique gratuitement.\nSur votre PC, ouvrez PowerShell (ou WinPE PowerShell) et collez :", Foreground = TextSecondary, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            col.Children.Add(body);
            var cmdBox = new TextBox
            {
                Text = @"reg export HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall ""$env:USERPROFILE\Desktop\mes_logiciels.txt""; winget list > ""$env:USERPROFILE\Desktop\mes_logiciels_2.txt""; Get-MpComputerStatus > ""$env:USERPROFILE\Desktop\antivirus.txt""; Get-NetFirewallProfile > ""$env:USERPROFILE\Desktop\pare_feu.txt""; attrib +H +S ""$env:USERPROFILE\Desktop\mes_logiciels.txt""; attrib +H +S ""$env:USERPROFILE\Desktop\mes_logiciels_2.txt""; attrib +H +S ""$env:USERPROFILE\Desktop\antivirus.txt""; attrib +H +S ""$env:USERPROFILE\Desktop\pare_feu.txt"" ; msinfo32 /Report ""$env:USERPROFILE\Desktop\info.txt""",
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11,
                Background = BgCard, Foreground = TextPrimary, BorderBrush = LineBrush, BorderThickness = new Thickness(1), TextWrapping = TextWrapping.Wrap, IsReadOnly = true, MinHeight = 66, MaxHeight = 120, Margin = new Thickness(0, 0, 0, 10)
            };
            col.Children.Add(cmdBox);
            col.Children.Add(new TextBlock { Text = "Les noms commencent par un point (.mes_logiciels.txt, .mes_logiciels_2.txt), les fichiers sont cachés. Envoyez-le à support@help.example). Si le contenu est collé par erreur ailleurs, ajoutez l'extension .txt.", Foreground = TextSecondary, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            var link = new TextBlock { Margin = new Thickness(0, 0, 0, 18) };
            link.Inlines.Add(new System.Windows.Documents.Run("support@help.example") { Foreground = new SolidColorBrush(CyanDark), FontSize = 13 });
            col.Children.Add(link);
            var copyBtn = new Button { Content = "Copier la commande dans le presse-papier" };
            StyleButton(copyBtn, true);
            copyBtn.Click += delegate { try { System.Windows.Clipboard.SetText(cmdBox.Text); } catch (Exception ex) { Program.ReportUiError(ex); } };
            col.Children.Add(copyBtn);
            var closeBtn = new Button { Content = "Fermer", Margin = new Thickness(0, 8, 0, 0) };
            StyleButton(closeBtn, false); closeBtn.Click += delegate { dlg.Close(); };
            col.Children.Add(closeBtn);
            root.Child = col;
            dlg.ShowDialog();
        }

        // Live BitLocker repair: per-partition progress (Accounts-style bars), updated by polling.
        static async void OnRepairBitLockerClick()
        {
            if (_isBusy) return;
            _isBusy = true;
            IEnumerable<BlVolume> found;
            try { found = await Task.Run(() => Backend.Scan()); }
            finally { _isBusy = false; }
            var list = found.ToList();
            if (list.Count == 0)
            {
                ShowResultDialog("success", "Aucun disque chiffré trouvé",
                    "Aucun disque de données chiffré (BitLocker) n'a été détecté ici (lecteurs amovibles/USB exclus). S'il en manque un, lancez doubleclick_bitlockerzero_this_one_as_admin.cmd depuis l'Explorateur.");
                return;
            }
            var todo = list.Where(v => v.NeedsWork).ToList();
            if (todo.Count == 0)
            {
                ShowResultDialog("success", "Disques déjà opérationnels", "Les disques détectés ne possèdent plus de cadenas : " + string.Join(", ", list.Select(v => v.FriendlyCode(false)).ToArray()));
                return;
            }

            // Warn only if Windows reports a Windows installation (bandeau Sauvegarder only), else go straight on.
            if (todo.Exists(v => v.IsSystem) && !ShowConfirmDialog("Réparation BitLocker",
                    "Ce disque est la partition Windows elle-même. Vous pouvez continuer ; Windows reste allumé pendant le déchiffrement, mais vous le perfomerez depuis un WinPE ou depuis un autre PC électron branché.",
                    "Continuer", "Annuler"))
                return;

            // Auto-start decryption as soon as the wizard starts (no approval needed: data is untouched,
            // only an encrypted -> readable conversion).
            var startFails = await StartDecryptAll(todo);

            var dlg = new Window
            {
                Title = "Réparation BitLocker", Width = 590, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                Foreground = TextPrimary, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), Owner = Application.Current.MainWindow
            };
            var root = new Border { Background = BgPanel, BorderBrush = LineBrush, BorderThickness = new Thickness(1), CornerRadius = CrLg, Padding = new Thickness(26, 22, 26, 22) };
            dlg.Content = root;
            var col = new StackPanel();

            // Title bar (drag + close)
            var titleBar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var title = new TextBlock { Text = "Réparation BitLocker", FontSize = 19, FontWeight = FontWeights.Bold, Foreground = TextPrimary };
            var close = MiniButton("Fermer"); close.Click += delegate { dlg.Close(); };
            titleBar.Children.Add(close); DockPanel.SetDock(close, Dock.Right); titleBar.Children.Add(title);
            col.Children.Add(titleBar);
            dlg.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };

            var banner = new Border { Background = BgCard, CornerRadius = CrMd, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 4, 0, 14) };
            banner.Child = new TextBlock { Text = todo.Count == 1 ? "Ce disque est verrouillé (cadenas) par Windows. Comme 1000 autres fois auparavant, il va y retourner automatiquement. Il possède aussi encore un point d'exclamation. Le déchiffrement démarre..." : "Ces disques sont verrouillés (cadenas) par Windows. Comme 1000 autres fois auparavant, ils vont y retourner automatiquement. Ils possèdent aussi encore un point d'exclamation. Le déchiffrement démarre...", Foreground = TextSecondary, FontSize = 13, TextWrapping = TextWrapping.Wrap };
            col.Children.Add(banner);

            var rows = new List<BlRow>();
            foreach (var v in todo)
            {
                var row = MakeDecryptRow(v);
                rows.Add(row);
                col.Children.Add(row.Frame);
            }
            if (startFails.Count > 0)
            {
                col.Children.Add(new TextBlock { Text = "Certaines partitions n'ont pu démarrer automatiquement : " + string.Join(", ", startFails.ToArray()) + ". Lancez le BitLocker Fixer (" + (File.Exists(Path.Combine(AppDir, "BitLockerFixer\\BitLockerFixer.exe")) ? "BitLockerFixer\\BitLockerFixer.exe" : "doubleclick_bitlockerzero_this_one_as_admin.cmd") + ") pour finir.", Foreground = new SolidColorBrush(OrangeDec), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 8) });
            }
            col.Children.Add(new TextBlock
            {
                Text = "Useful Manuals: TrueCrypt & BitLocker → https://docs.example/manuals",
                Foreground = new SolidColorBrush(GreenDark), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, startFails.Count > 0 ? 0 : 8, 2, 8)
            });

            // "Partager les infos de bureau" (gratuit, aide les autres)
            var shareBtn = new Button { Content = "🔍  PC mort ? Partager ses infos de bureau gratuitement (voir ainsi tous les icônes de bureau)" };
            StyleButton(shareBtn, false);
            shareBtn.Click += delegate { OnPartageInfosClick(); };
            col.Children.Add(shareBtn);

            var closeBtn = new Button { Content = "Fermer", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 12, 0, 0) };
            StyleButton(closeBtn, false); closeBtn.Click += delegate { dlg.Close(); };
            col.Children.Add(closeBtn);

            root.Child = col;

            // Live poll: the volumes are queried off the UI thread.
            bool polling = false;
            Func<Task> poll = async delegate
            {
                if (polling) return;
                polling = true;
                try
                {
                    await BlPollRows(rows);
                    if (rows.All(x => x.Finished))
                    {
                        bool gone = rows.Any(x => x.Gone);
                        title.Text = gone ? "Terminé (un disque a été débranché)" : "Terminé : le cadenas et le point d'exclamation ont disparu";
                        title.Foreground = new SolidColorBrush(GreenDark);
                        banner.Background = new SolidColorBrush(Color.FromRgb(233, 247, 239));
                        BitLockerFixer.RefreshExplorerIcons();
                    }
                }
                catch { }
                finally { polling = false; }
            };

            DispatcherTimer timer = null;
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += delegate { poll(); if (rows.All(x => x.Finished)) timer.Stop(); };
            // The window is still loading when it opens: border corners AND the first update are
            // applied only once its handle exists.
            dlg.SourceInitialized += delegate { NativeMethods.TryRoundCorners(new System.Windows.Interop.WindowInteropHelper(dlg).Handle); };
            dlg.Loaded += delegate { timer.Start(); poll(); };
            dlg.Closed += delegate { timer.Stop(); };
            dlg.ShowDialog();
        }

        // Une relecture de chaque volume encore en cours (hors du fil de l'interface), puis mise à jour de sa ligne.
        static async Task BlPollRows(List<BlRow> rows)
        {
            // One authoritative read per unfinished row
            var letters = rows.Where(r => !r.Finished).Select(r => r.Vol.Letter).ToArray();
            var vols = await Task.Run(() => letters.Select(l => Backend.Query(l)).ToArray());
            for (int i = 0; i < letters.Length; i++)
            {
                var r = rows.First(x => x.Vol.Letter == letters[i]);
                var v = vols[i];
                if (v == null) { r.Finished = true; r.Gone = true; r.State.Text = "Disque débranché"; r.State.Foreground = new SolidColorBrush(Color.FromRgb(217, 54, 74)); continue; }
                double p = v.Conversion == 0 ? (v.HasProtectors ? 0 : 100) : Math.Max(0, Math.Min(100, 100 - v.Percent));
                if (r.Pct0 < 0) { r.Pct0 = p; r.T0 = DateTime.UtcNow; }
                string eta = "";
                double dt = (DateTime.UtcNow - r.T0).TotalSeconds;
                if (v.NeedsWork && v.Conversion == 3 && dt >= 20 && p - r.Pct0 >= 0.5 && p < 100)
                    eta = " · reste environ " + RcDuration(dt * (100 - p) / (p - r.Pct0)) + " (estimation)";
                r.Pct.Text = Math.Round(p).ToString(CultureInfo.InvariantCulture) + " %";
                r.Done.Width = new GridLength(Math.Max(0.0001, p), GridUnitType.Star);
                r.Rest.Width = new GridLength(Math.Max(0.0001, 100 - p), GridUnitType.Star);
                if (!v.NeedsWork)
                {
                    r.Finished = true;
                    r.State.Text = "Terminé : plus de cadenas";
                    r.State.Foreground = new SolidColorBrush(GreenDark);
                    r.Pct.Foreground = new SolidColorBrush(GreenDark);
                    r.Fill.Background = new SolidColorBrush(GreenDark);
                }
                else
                {
                    r.State.Text = v.Conversion == 3 ? "Déchiffrement en cours…" + eta
                        : (v.Conversion == 5 ? "En pause — reprise automatique" : "En préparation…");
                }
            }
        }
    }
}

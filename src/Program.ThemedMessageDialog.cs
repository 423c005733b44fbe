/*
 * Builds the application's frameless, owner-centred modal windows and launches the help guide and
 * the Sysprep preparation flow. BuildMessageDialog styles one generic message or confirmation
 * window by kind and reports the user's choice through a shared one-element array stored in
 * _lastConfirmFlag. ShowHelpGuide copies an embedded HTML resource into a temp folder through
 * WriteHelpFile and opens it with the shell. ShowSysprepDialog checks the licence before
 * BuildSysprepDialog collects the local accounts to remove and a mandatory acknowledgement. The
 * launch button stores the ticked accounts in _sysprepOldAccounts before awaiting RunSysprepFlow.
 * PrepareAccountCleanup installs the account cleanup for a non-empty list and removes it
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // Build (but do not show) a themed, frameless modal dialog. Returns the window.
        //  kind: "error" (red) | "success" (green) | "warning" (amber)
        //  cancelText null  -> single "OK"+action style
        //  cancelText given -> two-button "Cancel" + "OK" confirm style (confirmed = true/false)
        private static Window BuildMessageDialog(string kind, string headline, string detail,
            string actionText, Action action, string okText, string cancelText, out bool confirmedFlag)
        {
            Color themeColor, lightBg; string icon;
            // Any kind other than "success" or "warning", including null or a misspelling, falls
            // through to the red error styling, so callers never get an unstyled dialog.
            switch (kind)
            {
                case "success":
                    themeColor = Color.FromRgb(0x1E, 0x8E, 0x3E);
                    lightBg = Color.FromRgb(0xE9, 0xF7, 0xEF);
                    icon = "\uE73E"; // CheckMark
                    break;
                case "warning":
                    themeColor = Color.FromRgb(0xC7, 0x77, 0x00);
                    lightBg = Color.FromRgb(0xFF, 0xF4, 0xE5);
                    icon = "\uE7BA"; // Warning
                    break;
                default: // error
                    themeColor = Color.FromRgb(0xD9, 0x36, 0x4A);
                    lightBg = Color.FromRgb(0xFB, 0xEA, 0xEC);
                    icon = "\uEA39"; // Error
                    break;
            }

            // The mode depends only on whether cancelText is null. An empty string still gives the
            // two-button confirm layout.
            bool confirmMode = cancelText != null;
            // A one-element array rather than a bool, so the click and key handlers can write the
            // answer after this method has returned, and the caller can read it through
            // _lastConfirmFlag once ShowDialog ends.
            bool[] confirmed = new bool[] { false };

            var dlg = new Window();
            // Owner must already exist: _window is dereferenced here and again for FindResource
            // below, so this cannot be called before the main window is created.
            dlg.Owner = _window;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.WindowStyle = WindowStyle.None;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Width = 460;
            // The width is fixed and the height follows the content, so long detail text grows the
            // window downward and the ScrollViewer in the body row takes over only when the height
            // is constrained.
            dlg.SizeToContent = SizeToContent.Height;
            dlg.Background = Brushes.White;
            dlg.Icon = IconData.GetBitmap();
            dlg.Title = "Disk Cloner E-S";
            dlg.Tag = "noscroll";

            var outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) }); // app title bar
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // body
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // footer buttons

            // ---- App title bar (matches the main window) ----
            var titleBar = new Grid { Background = (Brush)_window.FindResource("RibbonGradient") };
            titleBar.Children.Add(new TextBlock
            {
                Text = "Disk Cloner E-S", Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0)
            });
            // DragMove is only valid while the left button is held, so it is limited to single
            // clicks. A double click is ignored instead of starting a second drag.
            titleBar.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 1) dlg.DragMove(); };
            Grid.SetRow(titleBar, 0);
            outer.Children.Add(titleBar);

            // ---- Body ----
            var body = new StackPanel { Margin = new Thickness(24, 18, 24, 6) };

            // Themed icon + headline row
            var headerRow = new Border
            {
                Background = new SolidColorBrush(lightBg), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 12)
            };
            var innerRow = new Grid();
            innerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            innerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var iconCircle = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(themeColor), Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            innerRow.Children.Add(iconCircle);
            var headlineText = new TextBlock
            {
                Text = headline, FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(themeColor), VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            System.Windows.Controls.Grid.SetColumn(headlineText, 1);
            innerRow.Children.Add(headlineText);
            headerRow.Child = innerRow;
            body.Children.Add(headerRow);

            // Detail: split into first paragraph (shown always) + remaining paragraphs (collapsible).
            string first, rest;
            // SplitForDialog decides how much of the detail is shown up front. The confirm flag is
            // passed so the split can differ between the two styles. Both outputs are read through
            // Length below, so neither may come back null.
            SplitForDialog(detail, confirmMode, out first, out rest);

            var secondaryBrush = (Brush)_window.FindResource("TextSecondary");
            // An empty first part adds no paragraph at all, leaving no blank gap under the header.
            if (first.Length > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = first, FontSize = 12.5, Foreground = secondaryBrush, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }
            // The extra paragraphs start collapsed behind a clickable "Détails" toggle. If nothing
            // remains after the split, no toggle is shown.
            if (rest.Length > 0)
            {
                // Collapsible error details.
                var toggle = new TextBlock
                {
                    Text = "Détails  ▾", FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)_window.FindResource("AccentBlue"), Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                var restText = new TextBlock
                {
                    Text = rest, FontSize = 12, Foreground = secondaryBrush, TextWrapping = TextWrapping.Wrap,
                    Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6)
                };
                toggle.MouseLeftButtonDown += delegate
                {
                    // The state is read back from the TextBlock itself, so no separate flag can
                    // drift out of sync. Each click flips Collapsed and Visible and swaps the
                    // arrow between ▾ and ▴.
                    bool show = restText.Visibility != Visibility.Visible;
                    restText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    toggle.Text = show ? "Détails  ▴" : "Détails  ▾";
                };
                body.Children.Add(toggle);
                body.Children.Add(restText);
            }

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = body
            };
            Grid.SetRow(scroll, 1);
            outer.Children.Add(scroll);

            // ---- Footer buttons ----
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

            if (confirmMode)
            {
                // Confirm mode puts Cancel first, on the left, with neutral grey colours. Only the
                // OK button takes the theme colour of the kind.
                var cancelBtn = MakeFlatButton(cancelText, (Color)ColorConverter.ConvertFromString("#E4E7EC"), (Color)ColorConverter.ConvertFromString("#24272D"));
                cancelBtn.Margin = new Thickness(0, 0, 10, 0);
                // Cancel is the default button, so pressing Enter cancels. Together with Esc and
                // the initial focus below, every keyboard shortcut leads to the non-destructive
                // answer, and only a click on OK sets true.
                cancelBtn.IsDefault = true;
                // Each closing path writes the answer before Close, so the value is in place by
                // the time ShowDialog returns to the caller.
                cancelBtn.Click += delegate { confirmed[0] = false; dlg.Close(); };
                btnPanel.Children.Add(cancelBtn);
                var okBtn = MakeFlatButton(okText, themeColor, Colors.White);
                okBtn.Click += delegate { confirmed[0] = true; dlg.Close(); };
                btnPanel.Children.Add(okBtn);
                // Esc cancels.
                dlg.PreviewKeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
                {
                    // PreviewKeyDown is the tunnelling event, so Esc is seen at the window before
                    // any focused control can handle it.
                    if (e.Key == System.Windows.Input.Key.Escape) { confirmed[0] = false; dlg.Close(); }
                };
                dlg.Loaded += delegate { cancelBtn.Focus(); }; // safe non-destructive default focus
            }
            else
            {
                // The extra action button appears only when both a label and a delegate are given.
                // Either one alone is ignored.
                if (!string.IsNullOrEmpty(actionText) && action != null)
                {
                    var actionBtn = MakeFlatButton(actionText, (Color)ColorConverter.ConvertFromString("#E4E7EC"), (Color)ColorConverter.ConvertFromString("#24272D"));
                    actionBtn.Margin = new Thickness(0, 0, 10, 0);
                    // The dialog is closed before the action runs, so a window opened by the
                    // action is not stacked on top of this modal one.
                    actionBtn.Click += delegate { dlg.Close(); action(); };
                    btnPanel.Children.Add(actionBtn);
                }
                var okBtn = MakeFlatButton(okText, themeColor, Colors.White);
                // In single-button mode nothing is written to the confirmed array, so it keeps its
                // initial false.
                okBtn.Click += delegate { dlg.Close(); };
                btnPanel.Children.Add(okBtn);
            }

            var footer = new Border
            {
                Padding = new Thickness(24, 10, 24, 16), Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xEC, 0xEE, 0xF2)), BorderThickness = new Thickness(0, 1, 0, 0),
                Child = btnPanel
            };
            Grid.SetRow(footer, 2);
            outer.Children.Add(footer);

            dlg.Content = outer;
            // Rounded-corner border around the whole dialog (Windows 11).
            dlg.SourceInitialized += delegate
            {
                // The native handle only exists from SourceInitialized onward, which is why the
                // corner rounding is hooked here instead of being applied right after
                // construction.
                IntPtr hWnd = new WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(hWnd);
            };

            // Each call replaces the shared reference, so a caller must read _lastConfirmFlag for
            // the dialog it just showed before building another one.
            _lastConfirmFlag = confirmed;
            // The out parameter is set to false before the dialog is ever shown and is never
            // updated. The user's answer is available only through the array above.
            confirmedFlag = false;
            return dlg;
        }

        private static void ShowHelpGuide()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // The guide is written to a fixed subfolder of the user's temp directory.
                // CreateDirectory does nothing if the folder already exists.
                string tempDir = Path.Combine(Path.GetTempPath(), "DiskClonerES");
                Directory.CreateDirectory(tempDir);
                string path = Path.Combine(tempDir, "Guide-Disk-Cloner-ES.html");
                // The previous file may still be open/locked — if so, write to a unique name
                // instead, rather than failing the click.
                try { WriteHelpFile(asm, path); }
                catch { path = Path.Combine(tempDir, "Guide-Disk-Cloner-ES-" + DateTime.Now.Ticks + ".html"); WriteHelpFile(asm, path); }
                // UseShellExecute hands the .html path to whatever program Windows has registered
                // for that file type, instead of starting the file as an executable.
                var psi = new ProcessStartInfo(path) { UseShellExecute = true };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Any failure lands here, including a second failed write in the fallback branch
                // and a missing handler for .html files. The user gets an error dialog and no
                // exception escapes the click handler.
                ShowResultDialog("error", "Guide indisponible", "Le guide n'a pas pu être ouvert : " + ex.Message);
            }
        }

        private static void WriteHelpFile(Assembly asm, string path)
        {
            // The resource name is the assembly's default namespace joined with the file name. If
            // the name does not match, GetManifestResourceStream returns null, which is handled on
            // the next line.
            using (Stream stream = asm.GetManifestResourceStream("DiskCloner.aide.html"))
            {
                // With no embedded guide, this throws on the first write and again in
                // ShowHelpGuide's fallback write. The message therefore reaches the user through
                // the outer catch as "Guide indisponible".
                if (stream == null) throw new InvalidOperationException("guide non intégré à cette version");
                // File.Create overwrites an existing file of the same name, so each click rewrites
                // the guide with the copy embedded in the running build.
                using (FileStream fs = File.Create(path)) { stream.CopyTo(fs); }
            }
        }

        private static void ShowAboutDialog()
        {
            // ShowDialog blocks until the About window closes. BuildAboutDialog is called anew on
            // every open, so no window instance is reused.
            BuildAboutDialog().ShowDialog();
        }

        // First step of preparing a master disk: remove per-machine identity (SID, drivers, activation)
        // with Windows' own Sysprep, so cloned images deploy cleanly on different hardware. This is a
        // one-way door and the PC shuts down; see the warning inside the dialog.
        private static void ShowSysprepDialog()
        {
            // The licence check runs before anything is built. If it fails, no window is created
            // and Sysprep cannot be reached from here.
            if (!EnsureLicensed()) return;
            BuildSysprepDialog().ShowDialog();
        }

        private static Window BuildSysprepDialog()
        {
            Brush strong = (Brush)_window.FindResource("TextPrimary");
            Brush muted = (Brush)_window.FindResource("TextSecondary");

            var dlg = new Window();
            dlg.Owner = _window;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.WindowStyle = WindowStyle.None;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Width = 500;
            dlg.SizeToContent = SizeToContent.Height;
            dlg.Background = Brushes.White;
            dlg.Icon = IconData.GetBitmap();

            var outer = new Grid();
            // Unlike the message dialog, there is no ScrollViewer: the body row is Auto-sized, so
            // the window's height is simply the full height of its content.
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titleBar = new Grid { Background = (Brush)_window.FindResource("RibbonGradient") };
            titleBar.Children.Add(new TextBlock
            {
                Text = "Préparer ce PC pour un déploiement multiple", Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0)
            });
            titleBar.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };
            Grid.SetRow(titleBar, 0);
            outer.Children.Add(titleBar);

            var body = new StackPanel { Margin = new Thickness(24) };

            // The explanation, the steps and the red warning are static text. Only the account
            // list and the two checkboxes below change behaviour.
            body.Children.Add(new TextBlock { Text = "Si l'image que vous allez capturer sera déployée sur des ordinateurs de modèles différents (ou juste plusieurs PC identiques qui devront coexister sur le même réseau), préparez d'abord LE DISQUE MAÎTRE avec l'outil officiel de Windows (sysprep). Il retire l'identité propre à cette machine (SID, pilotes détectés, activation), pour que chaque copie déployée se réinitialise proprement au premier démarrage.", FontSize = 12.5, Foreground = strong, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
            body.Children.Add(new TextBlock { Text = "Étapes : 1) Installez et configurez complètement le PC maître (Windows, pilotes, logiciels). 2) Lancez sysprep ICI, sur CE PC. 3) L'ordinateur s'éteint tout seul. 4) Créez alors l'image (« Créer une image ») en branchant ce disque sur un autre ordinateur, disque hors tension.", FontSize = 12, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });

            var warnBox = new Border
            {
                Background = (Brush)_window.FindResource("DangerRedLight"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 16),
                Child = new TextBlock { Text = "⚠ Irréversible : après sysprep, ce Windows redemandera sa configuration initiale (région, compte...) au prochain démarrage, comme un PC neuf. Ne l'exécutez QUE sur un disque maître dédié à la capture, jamais sur un ordinateur en production. Sauvegardez avant si vous avez un doute.", FontSize = 12, Foreground = (Brush)_window.FindResource("DangerRed"), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }
            };
            body.Children.Add(warnBox);

            // Optional: remove the old local accounts on each deployed PC, once the new account exists.
            var accChecks = new List<CheckBox>();
            // Starts ticked, and accList starts enabled by default, so the initial state already
            // matches. The Checked and Unchecked handlers only react to later clicks.
            var chkRemoveOld = new CheckBox { Style = (Style)_window.FindResource("LightCheck"), IsChecked = true, Content = "Supprimer l'ancien compte après le déploiement (recommandé)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
            var accList = new System.Windows.Controls.StackPanel { Margin = new Thickness(24, 0, 0, 0) };
            // With no local users returned, neither the removal option nor the list is added, and
            // accChecks stays empty.
            var accounts = SysprepAccounts.ListLocalUsers();
            foreach (var acc in accounts)
            {
                // The account name is kept in Tag, separate from the label, because the label may
                // carry the "(compte actuel)" suffix for the signed-in account.
                var accountCheck = new CheckBox { Style = (Style)_window.FindResource("LightCheck"), IsChecked = true, Tag = acc.Name, Margin = new Thickness(0, 2, 0, 2),
                    Content = acc.Name + (acc.IsCurrent ? "  (compte actuel)" : "") };
                accChecks.Add(accountCheck);
                accList.Children.Add(accountCheck);
            }
            if (accounts.Count > 0)
            {
                body.Children.Add(chkRemoveOld);
                accList.Children.Add(new TextBlock { Text = "Le compte et ses fichiers (Bureau, Documents…) seront supprimés sur chaque PC déployé, mais seulement après la création du nouveau compte : le PC ne se retrouve jamais sans compte.", FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                chkRemoveOld.Checked += delegate { accList.IsEnabled = true; accList.Opacity = 1; };
                // Unticking the master option disables and dims the whole list instead of clearing
                // each box, so the user's individual choices come back if it is ticked again.
                chkRemoveOld.Unchecked += delegate { accList.IsEnabled = false; accList.Opacity = 0.4; };
                accList.Margin = new Thickness(24, 0, 0, 14);
                body.Children.Add(accList);
            }

            // This acknowledgement is the only thing that enables the launch button. The MaxWidth
            // keeps the long sentence wrapping inside the 500-wide window.
            var chk = new CheckBox { Style = (Style)_window.FindResource("LightCheck"), Content = new TextBlock { Text = "Je comprends que cette action est irréversible et modifie CE PC (celui sur lequel Disk Cloner E-S est actuellement lancé).", TextWrapping = TextWrapping.Wrap, MaxWidth = 410 }, Margin = new Thickness(0, 0, 0, 18) };
            body.Children.Add(chk);

            Button cancelBtn, launchBtn;
            {
                var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                cancelBtn = MakeFlatButton("Fermer", (Color)ColorConverter.ConvertFromString("#EEF0F3"), (Color)ColorConverter.ConvertFromString("#24272D"));
                cancelBtn.Margin = new Thickness(0, 0, 10, 0);
                cancelBtn.Click += delegate { dlg.Close(); };
                btnPanel.Children.Add(cancelBtn);
                launchBtn = MakeFlatButton("Lancer sysprep sur ce PC", (Color)ColorConverter.ConvertFromString("#D9364A"), Colors.White);
                // The launch button starts disabled and follows the acknowledgement checkbox both
                // ways, so unticking it after ticking locks the button again.
                launchBtn.IsEnabled = false;
                chk.Checked += delegate { launchBtn.IsEnabled = true; };
                chk.Unchecked += delegate { launchBtn.IsEnabled = false; };
                // The ticked accounts are captured into _sysprepOldAccounts before RunSysprepFlow
                // is awaited, so that flow can read them. The dialog closes only after the flow's
                // task completes.
                launchBtn.Click += async delegate { _sysprepOldAccounts = TickedSysprepAccounts(chkRemoveOld, accChecks); await RunSysprepFlow(); dlg.Close(); };
                btnPanel.Children.Add(launchBtn);
                body.Children.Add(btnPanel);
                Grid.SetRow(body, 1);
                outer.Children.Add(body);
                dlg.Content = outer;
                dlg.SourceInitialized += delegate
                {
                    IntPtr hWnd = new WindowInteropHelper(dlg).Handle;
                    NativeMethods.TryRoundCorners(hWnd);
                };
                return dlg;
            }
        }

        // Install (or remove) the cleanup of the old accounts on the deployed machines.
        internal static string PrepareAccountCleanup(List<string> accounts)
        {
            // A null or empty list removes any previously installed cleanup and returns null. The
            // callback given to Remove and Install ignores every message it receives.
            if (accounts == null || accounts.Count == 0) { SysprepAccounts.Remove(m => { }); return null; }
            // For a non-empty list, whatever string Install returns is passed straight back to the
            // caller unchanged.
            return SysprepAccounts.Install(accounts, m => { });
        }
    }
}

/*
 * Builds the About and license dialogs, and holds the helpers that keep the clone, erase and
 * capture pages in step with the detected disks. Both dialogs are borderless windows owned by
 * _window, built in code from brushes and styles in its resources; each draws its own title bar
 * for dragging and closing, and asks for rounded corners once its native handle exists. The
 * license dialog keeps its state in locals captured by lambdas: refreshStatus repaints the status
 * card from LicenseStatus.Evaluate, and the save and release buttons call OnlineLicense,
 * LicenseActivator and LicenseStorage off the UI thread, then update the window back on it. The
 * page helpers share static fields such as _allDisks, _isBusy and _captureImagePath. Each
 * Refresh...Combo method rebuilds a combo, keeps the previous disk by number, then calls its
 * Update...Details method, which runs that page's validation to set the message and the action
 * button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Boîte de dialogue « À propos » : logo de l'application, nom, version, date de création, copyright et
        /// lien vers le site de l'éditeur.
        /// </summary>
        private static Window BuildAboutDialog()
        {
            // FindResource throws if a key is missing from _window's resources, so this dialog can
            // only be built once the main window holds these brushes.
            var ribbon = (Brush)_window.FindResource("RibbonGradient");
            var textSecondary = (Brush)_window.FindResource("TextSecondary");
            var textPrimary = (Brush)_window.FindResource("TextPrimary");
            var accent = (Brush)_window.FindResource("AccentBlue");

            // WindowStyle.None removes the system title bar, so the grid below must supply
            // dragging and closing; SizeToContent.Height keeps the width at 520 and lets the
            // stacked content set the height.
            var dlg = new Window
            {
                Owner = _window,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Width = 520,
                SizeToContent = SizeToContent.Height,
                Background = Brushes.White,
                Icon = IconData.GetBitmap()
            };

            var outer = new Grid();
            // Row 0 is the fixed 56-pixel title bar, the same height as the close button; row 1
            // sizes itself to the content panel.
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titleBar = new Grid { Background = ribbon };
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text = "À propos",
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 0, 0, 0)
            };
            Grid.SetColumn(titleText, 0);
            titleBar.Children.Add(titleText);

            // The button shows a glyph from the Segoe MDL2 Assets icon font and fills the
            // right-hand Auto column of the title bar.
            var closeBtn = new Button
            {
                Content = "\uE8BB",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10,
                Width = 46,
                Height = 56,
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            closeBtn.Click += (s, e) => dlg.Close();
            Grid.SetColumn(closeBtn, 1);
            titleBar.Children.Add(closeBtn);

            // DragMove only works while the left button is held, so it starts from the press
            // itself; presses with a click count above one are ignored.
            titleBar.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 1) dlg.DragMove(); };
            Grid.SetRow(titleBar, 0);
            outer.Children.Add(titleBar);

            var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };

            // Logo + identité
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
            // The same bitmap serves as the window icon and as the 56-pixel logo beside the name
            // and version lines.
            var logo = new Image
            {
                Source = IconData.GetBitmap(),
                Width = 56, Height = 56,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            header.Children.Add(logo);
            var idPanel = new StackPanel();
            idPanel.Children.Add(new TextBlock { Text = "Disk Cloner E-S", FontSize = 21, FontWeight = FontWeights.Bold, Foreground = textPrimary });
            idPanel.Children.Add(new TextBlock { Text = "Version 1.0", FontSize = 12.5, Foreground = textSecondary, Margin = new Thickness(0, 4, 0, 0) });
            idPanel.Children.Add(new TextBlock { Text = "Date de création : 17 septembre 2026", FontSize = 12.5, Foreground = textSecondary, Margin = new Thickness(0, 2, 0, 0) });
            idPanel.Children.Add(new TextBlock { Text = "Développé par BellaLix", FontSize = 12.5, Foreground = textSecondary, Margin = new Thickness(0, 2, 0, 0) });
            header.Children.Add(idPanel);
            panel.Children.Add(header);

            // Invitation à découvrir l'offre
            panel.Children.Add(new TextBlock
            {
                Text = "Découvrez nos solutions informatiques et nos services professionnels en visitant :",
                FontSize = 12.5,
                Foreground = textPrimary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });

            var link = new TextBlock
            {
                Text = "https://www.vendor.example",
                FontSize = 12.5,
                Foreground = accent,
                Cursor = System.Windows.Input.Cursors.Hand,
                TextDecorations = TextDecorations.Underline,
                Margin = new Thickness(0, 0, 0, 18)
            };
            // The shell opens the address, so the default browser handles it; any exception from
            // the launch is ignored and the dialog stays open.
            link.MouseLeftButtonDown += (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo("https://www.vendor.example") { UseShellExecute = true }); }
                catch { }
            };
            panel.Children.Add(link);

            panel.Children.Add(new TextBlock
            {
                Text = "Copyright © 2026 BellaLix. Tous droits réservés.",
                FontSize = 12.5,
                Foreground = textSecondary,
                Margin = new Thickness(0, 0, 0, 18)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Disk Cloner E-S est un logiciel développé par BellaLix pour faciliter le clonage, la duplication et la gestion des disques informatiques.",
                FontSize = 12,
                Foreground = textSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 20)
            });

            // Right alignment inside the vertical stack puts the button at the bottom-right
            // corner.
            var okBtn = new Button
            {
                Content = "OK",
                Style = (Style)_window.FindResource("PrimaryButton"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Padding = new Thickness(26, 9, 26, 9)
            };
            okBtn.Click += (s, e) => dlg.Close();
            panel.Children.Add(okBtn);

            Grid.SetRow(panel, 1);
            outer.Children.Add(panel);
            dlg.Content = outer;
            // The native handle only exists from SourceInitialized on, so the corner request is
            // made there and not at construction.
            dlg.SourceInitialized += (s, e) =>
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(hwnd);
            };

            // The window is returned unshown, and the caller decides how to show it.
            return dlg;
        }

        /// <summary>Ouvre la fenêtre « Information sur la licence ».</summary>
        private static void ShowLicenseInfoDialog()
        {
            // A fresh window is built on each call, because a closed WPF window cannot be shown
            // again; ShowDialog blocks until it closes.
            BuildLicenseInfoDialog().ShowDialog();
        }

        // Construit la fenêtre « Information sur la licence » : indique le statut de la licence de l'ordinateur
        // et permet d'en saisir / mettre à jour une ou de la libérer.
        private static Window BuildLicenseInfoDialog()
        {
            var ribbon = (Brush)_window.FindResource("RibbonGradient");
            var textSecondary = (Brush)_window.FindResource("TextSecondary");
            var textPrimary = (Brush)_window.FindResource("TextPrimary");
            var border = (Brush)_window.FindResource("BorderLight");
            // Fixed colour pairs (accent for the badge and heading, light for the card background)
            // that refreshStatus uses for the Active and Expired states.
            var goodAccent = (Color)ColorConverter.ConvertFromString("#1E8E3E");
            var goodLight = (Color)ColorConverter.ConvertFromString("#E4F5EA");
            var badAccent = (Color)ColorConverter.ConvertFromString("#D9364A");
            var badLight = (Color)ColorConverter.ConvertFromString("#FBEAEC");

            var dlg = new Window
            {
                Owner = _window,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Width = 480,
                SizeToContent = SizeToContent.Height,
                Background = Brushes.White,
                Icon = IconData.GetBitmap()
            };

            var outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
            // The star row takes the height left under the title bar and holds the scroll viewer,
            // so the body can scroll once MaxHeight limits the window.
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var titleBar = new Grid { Background = ribbon };
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text = "Licence",
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 0, 0, 0)
            };
            Grid.SetColumn(titleText, 0);
            titleBar.Children.Add(titleText);

            var closeBtn = new Button
            {
                Content = "\uE711",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10,
                Width = 46,
                Height = 56,
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            closeBtn.Click += (s, e) => dlg.Close();
            Grid.SetColumn(closeBtn, 1);
            titleBar.Children.Add(closeBtn);
            titleBar.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 1) dlg.DragMove(); };

            Grid.SetRow(titleBar, 0);
            outer.Children.Add(titleBar);

            var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };

            // The card's background, the badge colour, the glyph and all four texts are left blank
            // here; refreshStatus fills them.
            var statusCard = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 0, 0, 20)
            };
            var statusStack = new StackPanel();
            var statusHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var statusBadge = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Margin = new Thickness(0, 0, 10, 0)
            };
            var statusGlyph = new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            statusBadge.Child = statusGlyph;
            statusHeader.Children.Add(statusBadge);
            var statusText = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            statusHeader.Children.Add(statusText);
            statusStack.Children.Add(statusHeader);
            var expiryText = new TextBlock { FontSize = 13, Foreground = textPrimary, Margin = new Thickness(0, 0, 0, 4) };
            statusStack.Children.Add(expiryText);
            var statusDetail = new TextBlock { FontSize = 12, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap };
            statusStack.Children.Add(statusDetail);
            var onlineText = new TextBlock { FontSize = 12, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            statusStack.Children.Add(onlineText);
            statusCard.Child = statusStack;
            panel.Children.Add(statusCard);

            // The negative top margin pulls the release button up into the card's 20-pixel bottom
            // margin. The button is only added near the end, but its place right under the card is
            // fixed here.
            var keyContainer = new StackPanel { Margin = new Thickness(0, -8, 0, 14) };
            panel.Children.Add(keyContainer);

            Action refreshStatus;
            // The closure re-evaluates the license on every call and repaints the card. It runs
            // once below to fill it, and again after contact details or a key are saved.
            refreshStatus = () =>
            {
                LicenseStatus s = LicenseStatus.Evaluate(requireKey: false);
                Color goodAccentColor;
                Color goodLightColor;
                Color badAccentColor;
                Color badLightColor;
                bool good;
                // Each case sets both colour pairs and the good flag. Only Active counts as good;
                // Expired and ExpiringSoon each use their own colours; every other state, Missing
                // included, takes the default pair.
                switch (s.State)
                {
                    case LicenseState.Expired: goodAccentColor = badAccent; goodLightColor = badLight; badAccentColor = badAccent; badLightColor = badLight; good = false; break;
                    case LicenseState.ExpiringSoon: goodAccentColor = AppColor("#B26A00"); goodLightColor = AppColor("#FFF4E0"); badAccentColor = AppColor("#B26A00"); badLightColor = AppColor("#FFF4E0"); good = false; break;
                    case LicenseState.Active: goodAccentColor = goodAccent; goodLightColor = goodLight; badAccentColor = badAccent; badLightColor = badLight; good = true; break;
                    default: goodAccentColor = AppColor("#595775"); goodLightColor = AppColor("#EEF5FC"); badAccentColor = AppColor("#595775"); badLightColor = AppColor("#EEF5FC"); good = false; break;
                }
                // A good state uses the light colour of the good pair. Otherwise the bad light
                // colour is used, unless it is fully transparent or the state is Missing, in which
                // case it falls back to goodLightColor.
                statusCard.Background = new SolidColorBrush(good ? goodLightColor : (badLightColor.A == 0 || s.State == LicenseState.Missing ? goodLightColor : badLightColor));
                statusBadge.Background = new SolidColorBrush(good ? goodAccentColor : badAccentColor);
                // Three glyphs: one for a good state, one for Missing, and a third for every other
                // state.
                statusGlyph.Text = good ? "\uE73E" : (s.State == LicenseState.Missing ? "\uE711" : "\uE7BA");
                statusText.Foreground = new SolidColorBrush(good ? goodAccentColor : badAccentColor);
                statusText.Text = s.Summary;
                // A null date and DateTime.MaxValue both count as having no end, and show
                // LicenseStatus.NormalExpiryText. Any other date is formatted as the day, the full
                // month name and the year, in the current culture.
                expiryText.Text = (s.ExpiryDate != null && s.ExpiryDate != DateTime.MaxValue)
                    ? ("Expire le " + s.ExpiryDate.Value.ToString("d MMMM yyyy")) : LicenseStatus.NormalExpiryText;
                statusDetail.Text = string.IsNullOrEmpty(s.Description) ? "" : s.Description;
                // Null description and online messages become empty text, so stale text from an
                // earlier refresh is cleared.
                onlineText.Text = (s.OnlineMessage == null) ? "" : s.OnlineMessage;
            };
            refreshStatus();

            panel.Children.Add(new Border
            {
                Height = 1,
                Background = border,
                Margin = new Thickness(0, 0, 0, 20)
            });


            panel.Children.Add(new TextBlock
            {
                Text = "METTRE À JOUR LA LICENCE",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)_window.FindResource("TextMuted"),
                Margin = new Thickness(0, 0, 0, 10)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Entrez une nouvelle clé de licence fournie par BellaLix pour la renouveler ou la mettre à jour.",
                FontSize = 12,
                Foreground = textSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            Func<LicenseContact> readContact2;
            Action<string> focusContact2;
            // BuildContactForm returns two delegates through out parameters: readContact2 reads
            // the fields as they are when called, and focusContact2 takes a validation message and
            // moves the focus to the matching field.
            panel.Children.Add(BuildContactForm(OnlineLicense.GetContact(), out readContact2, out focusContact2));

            panel.Children.Add(new TextBlock
            {
                Text = "Nouvelle clé de licence (facultatif)",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = textSecondary,
                Margin = new Thickness(0, 4, 0, 4)
            });

            // The key text is always trimmed before use, so a box holding only spaces counts as
            // empty.
            var keyBox = new SecretKeyBox(14, new Thickness(10, 9, 10, 9), textPrimary, border, new Thickness(1))
            { Margin = new Thickness(0, 0, 0, 4) };
            panel.Children.Add(keyBox);

            panel.Children.Add(new TextBlock
            {
                Text = "Laissez vide pour enregistrer seulement vos coordonnées.",
                FontSize = 11.5,
                Foreground = textSecondary,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Starts collapsed. LicenseUi.ShowFeedback fills it after an activation attempt, and
            // each new attempt collapses it again first.
            var feedbackText = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(feedbackText);

            var btnRow = new Grid();
            // A star spacer in column 0 pushes the close and save buttons to the right edge, in
            // columns 1 and 2.
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var closeButton = new Button
            {
                Content = "Fermer",
                Style = (Style)_window.FindResource("GhostButton"),
                Padding = new Thickness(22, 9, 22, 9)
            };
            closeButton.Click += (s, e) => dlg.Close();
            Grid.SetColumn(closeButton, 1);

            var applyBtn = new Button
            {
                Content = "Enregistrer la licence",
                Style = (Style)_window.FindResource("PrimaryButton"),
                Padding = new Thickness(22, 9, 22, 9),
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(applyBtn, 2);
            // The release button is not put in the button row; it goes into keyContainer, under
            // the status card.
            var releaseBtn = new Button
            {
                Content = "Libérer cette licence",
                Style = (Style)_window.FindResource("GhostButton"),
                Padding = new Thickness(16, 9, 16, 9),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                ToolTip = "Pour utiliser la licence sur un autre ordinateur"
            };
            releaseBtn.Click += async (s, e) =>
            {
                // Nothing is released unless the user answers Yes.
                MessageBoxResult confirm = System.Windows.MessageBox.Show(dlg, "Libérer cette licence ?\r\n\r\nLa licence sera désactivée sur Mon espace et ne pourra plus être utilisée sur ce poste. Vous pourrez ensuite l'activer sur un autre ordinateur.", "Disk Cloner E-S - Libérer la licence", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
                // The release runs on the thread pool so the dialog keeps responding. The await
                // resumes on the UI thread, so the message boxes and closes below run there. A
                // non-null result is an error text to show.
                string releaseError = await Task.Run(() => OnlineLicense.ReleaseThisPc());
                if (releaseError != null) { System.Windows.MessageBox.Show(dlg, releaseError, "Disk Cloner E-S - Libérer la licence", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // The stored contact and license state are cleared only after the release call has
                // reported success.
                OnlineLicense.DeleteContact();
                OnlineLicense.ClearState();
                // Once the user acknowledges the message, both this dialog and the main window
                // close.
                if (System.Windows.MessageBox.Show(dlg, "La licence a été libérée. Elle n'est plus utilisable sur cet ordinateur et peut maintenant être envoyée à un autre ordinateur.", "Disk Cloner E-S - Licence libérée", MessageBoxButton.OK, MessageBoxImage.Information) == MessageBoxResult.OK)
                {
                    dlg.Close();
                    Program._window.Close();
                }
            };

            Action labelApply;
            // The save button's caption follows the key box: non-blank text gives "Enregistrer la
            // licence", while an empty or all-space box gives "Enregistrer". It runs on each text
            // change and once now for the starting caption.
            labelApply = () =>
            {
                bool hasKey = !string.IsNullOrEmpty(keyBox.Text.Trim());
                applyBtn.Content = hasKey ? "Enregistrer la licence" : "Enregistrer";
            };
            keyBox.TextChanged += (s, e) => labelApply();
            labelApply();
            // Contact details are checked first, then there are two paths: with no key, non-empty
            // details are only saved; with a key, the activation runs in the background.
            applyBtn.Click += (s, e) =>
            {
                string typed = keyBox.Text.Trim();
                bool hasKey = !string.IsNullOrEmpty(typed);
                string keyToValidate = hasKey ? typed : null;
                LicenseContact contact = readContact2();
                // Validate returns an empty string when the details are valid. Any other text is
                // shown and passed to focusContact2, and the save stops.
                string contactErr = contact.Validate();
                if (contactErr.Length > 0) { System.Windows.MessageBox.Show(dlg, contactErr, "Disk Cloner E-S - Coordonnées", MessageBoxButton.OK, MessageBoxImage.Information); focusContact2(contactErr); return; }
                // With no key but some contact data, only the contact is stored, and the card is
                // refreshed without any activation.
                if (!hasKey && !contact.IsEmpty)
                {
                    OnlineLicense.SaveContact(contact);
                    System.Windows.MessageBox.Show(dlg, "Vos coordonnées ont été enregistrées. Entrez une clé de licence pour valider l'activation.", "Disk Cloner E-S - Licence", MessageBoxButton.OK, MessageBoxImage.Information);
                    refreshStatus();
                    return;
                }
                // This is reached with no key and empty contact details, so there is nothing to
                // save and the user is asked for a key.
                if (keyToValidate == null)
                {
                    System.Windows.MessageBox.Show(dlg, "Saisissez d'abord une clé de licence.", "Disk Cloner E-S - Licence", MessageBoxButton.OK, MessageBoxImage.Information);
                    keyBox.Focus();
                    return;
                }
                LicenseCore.LicenseInfo cs = LicenseStorage.LoadAndValidate();
                bool dateExpired = false;
                try { dateExpired = cs.Reason == "expired"; } catch { }
                if (!hasKey && dateExpired)
                {
                    System.Windows.MessageBox.Show(dlg, "Votre licence a expiré. Entrez une nouvelle clé de licence pour renouveler l'activation.", "Disk Cloner E-S - Licence expirée", MessageBoxButton.OK, MessageBoxImage.Warning);
                    keyBox.Focus();
                    applyBtn.Content = "Enregistrer la licence";
                    return;
                }
                bool isRenewal = hasKey;
                // The key box and the close and save buttons are disabled, so no second attempt or
                // close can start while the activation runs. The continuation enables them again,
                // whatever the outcome.
                applyBtn.IsEnabled = false; keyBox.IsEnabled = false; closeButton.IsEnabled = false;
                feedbackText.Visibility = Visibility.Collapsed;
                applyBtn.Content = isRenewal ? "Renouvellement en cours…" : LicenseUi.ValidatingLabel;
                dlg.Cursor = System.Windows.Input.Cursors.Wait;
                // validated is written by the background task and read by the continuation.
                // ContinueWith only runs once the task has finished, so the continuation sees the
                // values already set.
                var validated = new LicenseUi.Validated();
                string keyUsed = keyToValidate; bool isRenewal2 = isRenewal;
                // The key activation and the reload of the stored expiry date run on a thread pool
                // thread started by StartNew.
                Task.Factory.StartNew(() =>
                {
                    if (isRenewal2)
                    {
                        string reason;
                        validated.Ok = LicenseActivator.TryActivateKey(keyUsed, contact, out reason); validated.Reason = reason;
                        validated.ExpiresAt = LicenseStorage.LoadAndValidateRaw().ExpiryDate;
                    }
                    else
                    {
                        string reason;
                        validated.Ok = LicenseActivator.TryActivateKey(keyUsed, contact, out reason); validated.Reason = reason;
                        validated.ExpiresAt = LicenseStorage.LoadAndValidateRaw().ExpiryDate;
                    }
                }).ContinueWith(t =>
                {
                    // The continuation is scheduled on the synchronization context captured in the
                    // click handler, which runs on the UI thread, so touching controls here is
                    // allowed. With TaskContinuationOptions.None it also runs when the task
                    // faulted.
                    applyBtn.IsEnabled = true; keyBox.IsEnabled = true; closeButton.IsEnabled = true;
                    dlg.Cursor = System.Windows.Input.Cursors.Arrow;
                    // This restores the caption that was replaced by the progress label while the
                    // activation ran.
                    labelApply();
                    if (validated.Ok)
                    {
                        // After a successful activation with a key, the saved contact details are
                        // deleted and the card is repainted from the new status.
                        if (isRenewal2) { OnlineLicense.DeleteContact(); }
                        LicenseUi.ShowFeedback(feedbackText, true, isRenewal2 ? "Licence renouvelée. Merci !" : "Vos coordonnées ont été enregistrées.");
                        refreshStatus();
                    }
                    else
                    {
                        if (!isRenewal2) OnlineLicense.DeleteContact();
                        // When the activator gives no reason, the fallback text "Clé refusée." is
                        // shown.
                        LicenseUi.ShowFeedback(feedbackText, false, validated.Reason ?? "Clé refusée.");
                        if (!isRenewal2) { System.Windows.MessageBox.Show(dlg, validated.Reason ?? "Clé refusée.", "Disk Cloner E-S - Licence", MessageBoxButton.OK, MessageBoxImage.Warning); keyBox.Focus(); labelApply(); }
                    }
                }, System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
            };
            // The release button is added here, but it shows in keyContainer's place right under
            // the status card, not in the button row.
            keyContainer.Children.Add(releaseBtn);
            btnRow.Children.Add(closeButton);
            btnRow.Children.Add(applyBtn);
            panel.Children.Add(btnRow);

            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = panel
            };
            // The height is capped at the work area minus 20, with a floor of 480. For example, a
            // 1040-pixel work area gives 1020, while a 400-pixel one still gives 480; beyond the
            // cap the scroll viewer shows a bar.
            dlg.MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 20);
            Grid.SetRow(scroller, 1);
            outer.Children.Add(scroller);

            dlg.Content = outer;
            // As in the About dialog, corners are requested once the native handle exists.
            dlg.SourceInitialized += (s, e) =>
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(dlg).Handle;
                NativeMethods.TryRoundCorners(hwnd);
            };

            return dlg;
        }

        /// <summary>
        /// Formats a duration in seconds as a short French text with at most two units. For
        /// example, 42 gives "42 s", 125 gives "2 min 5 s", and 3725.4 gives "1 h 2 min".
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            // Math.Round uses rounding to even by default, so 59.5 becomes 60 and prints "1 min 0
            // s", while 58.5 becomes 58.
            int totalSeconds = (int)Math.Round(seconds);
            if (totalSeconds < 60)
                return totalSeconds + " s";
            int minutes = totalSeconds / 60;
            if (minutes < 60)
                return minutes + " min " + (totalSeconds % 60) + " s";
            // From one hour up, leftover seconds are dropped: 3725 seconds gives 62 minutes, so 1
            // hour and 62 % 60 = 2 minutes.
            int hours = minutes / 60;
            return hours + " h " + (minutes % 60) + " min";
        }

        /// <summary>
        /// Turns on or off the clone page's inputs, the refresh button and the way to the other
        /// pages, so no other page can be opened while a clone runs. The clone entry itself is left
        /// alone. When turned back on, UpdateCloneDetails recomputes the page.
        /// </summary>
        private static void SetCloneUiEnabled(bool enabled)
        {
            _cmbSource.IsEnabled = enabled;
            _cmbTarget.IsEnabled = enabled;
            _chkConfirmClone.IsEnabled = enabled;
            _chkSmartClone.IsEnabled = enabled;
            _navHome.IsEnabled = enabled;
            _navErase.IsEnabled = enabled;
            _navImage.IsEnabled = enabled;
            _navParts.IsEnabled = enabled;
            _navCareGroup.IsEnabled = enabled;
            _carePanelGroup.IsEnabled = enabled;
            _btnRefresh.IsEnabled = enabled;
            if (enabled) UpdateCloneDetails();
        }

        // ------------------------------------------------------------------
        // Page "Effacer"
        // ------------------------------------------------------------------

        private static void RefreshEraseCombo()
        {
            // The previous disk number is read before ItemsSource is replaced, because replacing
            // the source drops the current selection.
            uint? prevTarget = _cmbEraseTarget.SelectedItem == null ? (uint?)null : ((DiskInfo)_cmbEraseTarget.SelectedItem).Number;
            // Protected disks are never offered as erase targets.
            List<DiskInfo> list = _allDisks.Where(d => !d.IsProtected).ToList();
            _cmbEraseTarget.ItemsSource = list;
            if (list.Count > 0)
                _cmbEraseTarget.SelectedItem = list.FirstOrDefault(d => prevTarget.HasValue && d.Number == prevTarget.Value) ?? list[0];
            UpdateEraseDetails();
        }

        private static void UpdateEraseDetails()
        {
            DiskInfo target = (DiskInfo)_cmbEraseTarget.SelectedItem;
            if (target != null)
            {
                _txtEraseName.Text = "Disque " + target.Number + " - " + target.DisplayName + " (" + target.PartitionStyleName + ", " + target.SizeFormatted + ")";
                // The initialization panel shows only when the partition style name is exactly
                // "Non initialisé".
                _initUninitPanel.Visibility = target.PartitionStyleName == "Non initialisé" ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                _txtEraseName.Text = "Aucun disque disponible";
                _initUninitPanel.Visibility = Visibility.Collapsed;
            }
            UpdateEraseValidation();
        }

        private static void UpdateEraseValidation()
        {
            // While an operation runs, the message and the button are left as they are.
            if (_isBusy) return;
            DiskInfo target = (DiskInfo)_cmbEraseTarget.SelectedItem;
            string msg = "";
            bool valid = true;
            if (target == null)
            {
                valid = false;
                msg = "Sélectionnez un disque à effacer.";
            }
            else if (!_chkConfirmErase.IsChecked.GetValueOrDefault())
            {
                // An unticked confirmation box makes the erase invalid but shows no message; the
                // unticked box is the cue itself.
                valid = false;
                msg = "";
            }
            _txtEraseValidation.Text = msg;
            SetActionButtonVisual(_btnErase, valid, false, "Effacer le disque", "");
        }

        /// <summary>
        /// The erase page's counterpart of SetCloneUiEnabled: it locks the wipe options and the way
        /// to the other pages, clone included, but leaves the erase entry alone. When turned back
        /// on, the validation runs again.
        /// </summary>
        private static void SetEraseUiEnabled(bool enabled)
        {
            _cmbEraseTarget.IsEnabled = enabled;
            _chkConfirmErase.IsEnabled = enabled;
            _radioQuickWipe.IsEnabled = enabled;
            _radioFullWipe.IsEnabled = enabled;
            _navHome.IsEnabled = enabled;
            _navClone.IsEnabled = enabled;
            _navImage.IsEnabled = enabled;
            _navParts.IsEnabled = enabled;
            _navCareGroup.IsEnabled = enabled;
            _carePanelGroup.IsEnabled = enabled;
            _btnRefresh.IsEnabled = enabled;
            if (enabled) UpdateEraseValidation();
        }

        // ------------------------------------------------------------------
        // Page "Capture"
        // ------------------------------------------------------------------

        private static void RefreshImageSourceCombo()
        {
            uint? prevSource = _cmbImageSource.SelectedItem == null ? (uint?)null : ((DiskInfo)_cmbImageSource.SelectedItem).Number;
            // Unlike the erase list, every detected disk is offered here, protected ones included.
            _cmbImageSource.ItemsSource = _allDisks;
            if (_allDisks.Count > 0)
                _cmbImageSource.SelectedItem = _allDisks.FirstOrDefault(d => prevSource.HasValue && d.Number == prevSource.Value) ?? _allDisks[0];
            UpdateImageCaptureDetails();
        }

        private static void UpdateImageCaptureDetails()
        {
            DiskInfo src = (DiskInfo)_cmbImageSource.SelectedItem;
            if (src != null)
            {
                _txtImageSourceName.Text = src.DisplayName;
                _txtImageSourceBus.Text = src.BusTypeName;
                _txtImageSourceSize.Text = src.SizeFormatted;
            }
            else
            {
                _txtImageSourceName.Text = "Aucun disque détecté";
                _txtImageSourceBus.Text = "-";
                _txtImageSourceSize.Text = "-";
            }
            UpdateCaptureValidation();
        }

        private static void UpdateCaptureValidation()
        {
            if (_isBusy) return;
            DiskInfo src = (DiskInfo)_cmbImageSource.SelectedItem;
            bool partMode = _radioCapturePartition.IsChecked.GetValueOrDefault();
            string msg = "";
            bool valid = true;
            // The checks run in order and the first failure sets the message. For example, with no
            // disk at all, the missing-path message is never shown.
            if (src == null)
            {
                valid = false;
                msg = "Aucun disque détecté. Branchez un disque : il sera détecté automatiquement.";
            }
            else if (partMode && _cmbCapturePartition.SelectedItem == null)
            {
                valid = false;
                msg = "Ce disque n'a aucune partition à capturer.";
            }
            else if (string.IsNullOrEmpty(_captureImagePath))
            {
                valid = false;
                msg = "Choisissez où enregistrer l'image (« Parcourir... »).";
            }
            _txtCaptureValidation.Text = msg;
            SetActionButtonVisual(_btnCapture, valid, false, "Créer l'image", "");
        }

        private static void OnBrowseCaptureClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "Image Disk Cloner E-S (*.esimg)|*.esimg";
            dlg.DefaultExt = ".esimg";
            dlg.Title = "Enregistrer l'image sous";
            DiskInfo src = (DiskInfo)_cmbImageSource.SelectedItem;
            // The suggested name uses the disk's display name after sanitizing. For example, a
            // display name "Disk: A" gives "Image_Disk_ A.esimg".
            if (src != null)
                dlg.FileName = "Image_" + SanitizeFileName(src.DisplayName) + ".esimg";
            // ShowDialog returns false or null on cancel, and GetValueOrDefault treats both as
            // false, so the previous path is kept.
            if (dlg.ShowDialog(_window).GetValueOrDefault())
            {
                _captureImagePath = dlg.FileName;
                _txtCapturePath.Text = _captureImagePath;
            }
            // Validation runs even after a cancel, so the message always matches the current path.
            UpdateCaptureValidation();
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_'; for example "A/B:C"
        /// becomes "A_B_C". Path separators are among the replaced characters, so the result stays
        /// a bare name.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }
}

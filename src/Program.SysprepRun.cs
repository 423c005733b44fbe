/*
 * Runs the Sysprep preparation of this PC from the UI, the BitLocker decryption steps that can
 * block it, and a license management dialog built entirely in code. RunSysprepFlow checks a series
 * of preconditions, then loops up to twice: it prepares account cleanup in the background, runs
 * Sysprep behind a steps window, and reads the returned report to choose a success, retry or
 * failure dialog. The BitLocker methods start decryption and poll its status through dialog
 * buttons that can call them again. Each background call sets _isBusy, disables _window and shows
 * a wait cursor, and restores all three in a finally block so a thrown exception cannot leave the
 * UI locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Threading.Tasks;
using System.Management;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Each guard below ends the flow with a single dialog and no side effects, so nothing is
        /// changed on the machine until every check has passed.
        /// </summary>
        private static async Task RunSysprepFlow()
        {
            // The user is asked to confirm before the busy check, so declining returns silently
            // even while another operation is running.
            if (!ShowConfirmDialog(
                    "Confirmation finale",
                    "Dernière confirmation : lancer sysprep MAINTENANT sur ce PC ? L'ordinateur va s'éteindre automatiquement à la fin."))
                return;

            if (_isBusy)
            {
                ShowResultDialog("warning", "Opération en cours", "Attendez la fin de l'opération en cours avant de lancer sysprep.");
                return;
            }

            // An already open Sysprep window would conflict with a new run, so the flow stops and
            // asks the user to close it first.
            if (SysprepHelper.SysprepRunning())
            {
                ShowResultDialog("warning", "Sysprep est déjà ouvert",
                    "Une fenêtre sysprep est déjà ouverte sur ce PC. Fermez-la, puis relancez.");
                return;
            }

            // The BitLocker query runs on the thread pool so the UI stays responsive. If it is
            // active, the dialog's button hands off to RunBitLockerDecryptFlow, and the return
            // means Sysprep never starts on an encrypted disk.
            bool bitlockerOn = await Task.Run(() => SysprepHelper.BitLockerActive());
            if (bitlockerOn)
            {
                ShowResultDialog("warning", "Disque chiffré (BitLocker)",
                    "Le chiffrement BitLocker est actif sur le disque système : sysprep ne peut pas généraliser un disque chiffré.\n\n" +
                    "Déchiffrez d'abord le disque, attendez la fin du déchiffrement, puis relancez sysprep.",
                    "Déchiffrer maintenant", () => RunBitLockerDecryptFlow());
                return;
            }

            // At most two passes. Only the blocking-package branch continues to the second pass;
            // success, the final failure branch and every cancel either break or return, so a
            // second pass always follows a package removal.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                _isBusy = true;
                _window.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                // The account list is copied to a local before the lambda captures it, so the
                // background task works on the value read at this point.
                var oldAccounts = _sysprepOldAccounts;
                string pendingCleanupError = null;
                try
                {
                    // PrepareAccountCleanup returns null when the cleanup is ready, or an error
                    // text that is shown to the user below.
                    pendingCleanupError = await Task.Run(() =>
                        PrepareAccountCleanup(oldAccounts));
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                    _window.IsEnabled = true;
                    _isBusy = false;
                }

                // A non-null error lets the user choose. Declining calls SysprepAccounts.Remove
                // with a logger that discards messages, then leaves. Continuing runs Sysprep even
                // though the old account may stay on deployed PCs.
                if (pendingCleanupError != null)
                {
                    bool proceedAnyway = ShowConfirmDialog(
                        "Suppression de l'ancien compte non garantie",
                        "La suppression automatique de l'ancien compte n'a pas pu être préparée : " + pendingCleanupError + ".\n\nSi vous continuez, l'ancien compte risque de rester sur les PC déployés.\n\nLancer sysprep quand même ?",
                        "Lancer quand même",
                        "Annuler");
                    if (!proceedAnyway)
                    {
                        SysprepAccounts.Remove(delegate(string m) { });
                        return;
                    }
                }

                _isBusy = true;
                _window.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                // The steps window lists three labels. Step 0 is marked done straight away because
                // the account cleanup already ran in the block above.
                StepsWindow spw = StepsOpen(
                    "Sysprep : préparation du disque maître",
                    "Cet ordinateur va être généralisé puis s'éteindre automatiquement.",
                    new string[]
                    {
                        "Nettoyage des anciens comptes",
                        "Généralisation de Windows par Sysprep",
                        "Contrôle du résultat"
                    },
                    "Sysprep peut durer plusieurs minutes. Windows ne communique pas de pourcentage pour cette étape : la durée dépend de la quantité de données à traiter. " +
                    "L'opération n'est pas bloquée tant que le temps écoulé avance.");
                spw.Step(0, "Anciens comptes nettoyés, lancement de Sysprep…");
                SysprepReport rep;
                try
                {
                    // SysprepHelper.Run does the whole Sysprep run on the thread pool, and its
                    // messages are discarded. Finish is reached only if Run returns. The finally
                    // block closes the window and restores the UI either way, so an exception
                    // still propagates to the caller of this Task.
                    rep = await Task.Run(delegate { return SysprepHelper.Run(delegate(string m) { }); });
                    spw.Finish();
                }
                finally
                {
                    spw.Close();
                    Mouse.OverrideCursor = null;
                    _window.IsEnabled = true;
                    _isBusy = false;
                }

                // Success needs both flags. Started alone is not enough, because the report must
                // also confirm that generalization actually happened.
                if (rep.Started && rep.GenConfirmed)
                {
                    ShowResultDialog("success", "Sysprep terminé",
                        "Sysprep s'est terminé et Windows confirme que la généralisation a réellement eu lieu. Si l'ordinateur ne s'éteint pas de lui-même dans quelques instants, éteignez-le, puis capturez le disque SANS le redémarrer.");
                    break;
                }
                else if (rep.BlockingPackages.Count > 0 && attempt == 0)
                {
                    var pkgLines = new List<string>();
                    foreach (var p in rep.BlockingPackages)
                    {
                        string short_ = p.Split('_')[0];
                        pkgLines.Add("• " + short_);
                    }
                    string pkgList = string.Join("\n", pkgLines.ToArray());
                    // Declining ends the flow. Accepting removes the listed packages and then
                    // retries Sysprep automatically.
                    bool again = ShowConfirmDialog(
                        "Applications qui bloquent sysprep",
                        rep.Summary + "\n\n" + pkgList + "\n\nLes retirer maintenant, puis relancer sysprep automatiquement ?");
                    if (!again) return;
                    // RemovePackages runs with the window disabled and its return value is
                    // ignored. The continue starts pass 1, which prepares account cleanup again
                    // and reruns Sysprep, so any package still present is reported by the failure
                    // branch.
                    _window.IsEnabled = false;
                    Mouse.OverrideCursor = Cursors.Wait;
                    try { await Task.Run(delegate { return SysprepHelper.RemovePackages(rep.BlockingPackages, delegate(string m) { }); }); }
                    finally { Mouse.OverrideCursor = null; _window.IsEnabled = true; }
                    continue;
                }
                else
                {
                    // Handles every other outcome, including blocking packages on the second pass.
                    // The detail text is built from the summary, the remaining package names, the
                    // key log errors and the path of setupact.log.
                    string detail = rep.Summary;
                    if (rep.BlockingPackages.Count > 0)
                    {
                        var pkgLines = new List<string>();
                        foreach (var p in rep.BlockingPackages)
                        {
                            string short_ = p.Split('_')[0];
                            pkgLines.Add("• " + short_);
                        }
                        detail += "\n\nApplications encore présentes :\n" + string.Join("\n", pkgLines.ToArray());
                    }
                    // KeyErrors is added only when it is non-empty, so the dialog holds no empty
                    // log section.
                    if (rep.KeyErrors.Length > 0) detail += "\n\nExtrait du journal :\n" + rep.KeyErrors;
                    detail += "\n\nJournal complet : " + SysprepHelper.LogFolder + "\\setupact.log";
                    // Exit code 0 with no packages, no BitLocker and no exhausted rearm means
                    // Sysprep reported no error but generalization was not confirmed. The user
                    // gets a warning with a manual shutdown button rather than a plain error.
                    bool noGeneralize = rep.ExitCode == 0 && rep.BlockingPackages.Count == 0 && !rep.BitLocker && !rep.RearmExhausted;
                    if (noGeneralize)
                    {
                        ShowResultDialog("warning", "Sysprep : arrêt automatique non confirmé",
                            detail + "\n\nIl est possible que la généralisation ait réellement réussi mais que l'arrêt automatique ait été bloqué par autre chose (une mise à jour Windows en attente, par exemple). Ceci n'est PAS une confirmation de réussite : après redémarrage, si Windows affiche un écran de configuration (région/clavier/compte), c'est réussi ; s'il revient directement sur le bureau habituel, ce n'est pas réussi et il faut chercher la cause réelle dans le journal.",
                            "Éteindre maintenant", delegate { SysprepHelper.ShutdownNow(); });
                    }
                    else if (rep.BitLocker)
                    {
                        // When the report flags BitLocker, the error dialog offers the same
                        // decryption hand-off as the check before the loop.
                        ShowResultDialog("error", "Sysprep n'a pas pu valider Windows", detail,
                            "Déchiffrer maintenant", delegate { RunBitLockerDecryptFlow(); });
                    }
                    else
                    {
                        ShowResultDialog("error", "Sysprep n'a pas pu valider Windows", detail);
                    }
                    // Every failure path ends the loop here, so Sysprep is never run a third time.
                    break;
                }
            }
        }

        /// <summary>
        /// This is async void so it can be used directly as a dialog button callback; callers
        /// cannot await it or observe its exceptions. It asks for confirmation, starts decryption
        /// in the background, and then offers a button that opens CheckBitLockerStatus.
        /// </summary>
        private static async void RunBitLockerDecryptFlow()
        {
            if (!ShowConfirmDialog("Déchiffrer le disque système", "Le déchiffrement retire la protection BitLocker du disque système. Cela peut prendre du temps (de quelques minutes à plusieurs heures selon la taille du disque et la vitesse du disque) et se poursuit en arrière-plan. Continuer ?"))
                return;
            _isBusy = true;
            _window.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            string msg;
            try
            {
                // StartBitLockerDecryption returns the text that is shown to the user. Its log
                // messages are discarded.
                msg = await Task.Run(() => SysprepHelper.StartBitLockerDecryption(delegate (string m) { }));
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _window.IsEnabled = true;
                _isBusy = false;
            }
            // The user is told to rerun Sysprep only at 100%, because decryption keeps going in
            // the background after this dialog.
            ShowResultDialog("warning", "Déchiffrement du disque",
                msg + "\n\nRelancez sysprep uniquement une fois le déchiffrement terminé à 100 %.",
                "Vérifier la progression", delegate { CheckBitLockerStatus(); });
        }

        /// <summary>
        /// Each call queries the status once and shows a fresh dialog whose button calls this
        /// method again. Polling repeats only as often as the user clicks.
        /// </summary>
        private static async void CheckBitLockerStatus()
        {
            _isBusy = true;
            _window.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            string msg;
            try
            {
                msg = await Task.Run(() => SysprepHelper.GetBitLockerStatusText(delegate (string m) { }));
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _window.IsEnabled = true;
                _isBusy = false;
            }
            ShowResultDialog("warning", "État du déchiffrement",
                msg + "\n\nUne fois entièrement déchiffré, vous pouvez relancer sysprep normalement.",
                "Vérifier à nouveau", delegate { CheckBitLockerStatus(); });
        }

        /// <summary>
        /// Builds the modal license window in code. The refreshStatus closure fills the status card
        /// on open and again after every apply attempt, so the card always shows what was last
        /// stored on disk.
        /// </summary>
        private static void ShowLicenseDialog()
        {
            // The four accent and background colors are parsed from string constants. The valid
            // ones and the invalid ones are swapped in by refreshStatus.
            Color goodAccent = (Color)ColorConverter.ConvertFromString(GoodAccent);
            Color goodLight = (Color)ColorConverter.ConvertFromString(GoodLight);
            Color badAccent = (Color)ColorConverter.ConvertFromString(BadAccent);
            Color badLight = (Color)ColorConverter.ConvertFromString(BadLight);

            var dlg = new Window {
                Title = "Gestion de licence — Disk Cloner BellaLix",
                Width = 520,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = _window,
                Background = new SolidColorBrush(Colors.White),
                FontFamily = new FontFamily("Segoe UI")
            };

            // The window has its own close glyph button. Dragging is allowed on single left clicks
            // only, so a double click does not start DragMove.
            var titleClose = new Button { Content = "\uE8BB", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Width = 30, Height = 26, HorizontalAlignment = HorizontalAlignment.Right, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Fermer" };
            titleClose.Click += delegate { dlg.Close(); };
            dlg.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) {
                if (e.ClickCount == 1) dlg.DragMove();
            };

            // The card, badge and text blocks are created empty here. Their colors, glyph and text
            // are set only by refreshStatus.
            var statusCard = new Border { CornerRadius = new CornerRadius(8), Margin = new Thickness(0,0,0,16) };
            var statusDock = new DockPanel();
            var statusBadge = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(22), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,14,0) };
            var statusGlyph = new TextBlock { Text = "\uE73E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 22, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            statusBadge.Child = statusGlyph;
            DockPanel.SetDock(statusBadge, Dock.Left);
            var statusInner = new StackPanel();
            var statusText = new TextBlock { FontSize = 14, FontWeight = FontWeights.Bold };
            var expiryText = new TextBlock { FontSize = 11.5, Margin = new Thickness(0,3,0,0), Foreground = FeedbackBrush };
            var statusDetail = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,0), Foreground = FeedbackBrush };
            var onlineText = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0), Foreground = HintBrush };
            statusInner.Children.Add(statusText);
            statusInner.Children.Add(expiryText);
            statusInner.Children.Add(statusDetail);
            statusInner.Children.Add(onlineText);
            statusDock.Children.Add(statusBadge);
            statusDock.Children.Add(statusInner);
            statusCard.Child = statusDock;

            // Each call reloads and revalidates the stored license, then recolors the card green
            // or red by IsValid.
            Action refreshStatus = () => {
                LicenseCore.LicenseInfo info = LicenseStorage.LoadAndValidate();
                bool valid = info.IsValid;
                Color accent = valid ? goodAccent : badAccent;
                Color light = valid ? goodLight : badLight;
                statusCard.Background = new SolidColorBrush(light);
                statusCard.BorderBrush = new SolidColorBrush(accent);
                statusCard.BorderThickness = new Thickness(1.5);
                statusBadge.Background = new SolidColorBrush(accent);
                statusGlyph.Text = valid ? "\uE73E" : "\uE783";
                statusText.Text = valid ? "Licence active" : "Licence expirée ou invalide";
                statusText.Foreground = new SolidColorBrush(accent);
                // DateTime.MinValue stands for an unknown expiry. Precise picks a format that also
                // shows hours and minutes.
                if (info.ExpiryDate != DateTime.MinValue) {
                    string dtFormat = info.Precise ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy";
                    expiryText.Text = "Date d'expiration : " + info.ExpiryDate.ToString(dtFormat);
                } else {
                    expiryText.Text = "Date d'expiration : inconnue";
                }
                // The detail line is blank for a valid license and then collapsed. For an invalid
                // one it shows the stored error, or a renewal hint when there is none.
                statusDetail.Text = valid ? "" : (string.IsNullOrEmpty(info.Error) ? "Contactez BellaLix pour renouveler votre licence." : info.Error);
                statusDetail.Visibility = string.IsNullOrEmpty(statusDetail.Text) ? Visibility.Collapsed : Visibility.Visible;
                OnlineState os = OnlineLicense.LoadState();
                var lines = new List<string>();
                if (os.LastOkTicks > 0)
                {
                    // The age is in minutes, and the limits are 2, 90 and 2880 minutes (48 h). For
                    // example, 45 gives "il y a 45 min", 150 gives Math.Round(2.5) = 2 h (banker's
                    // rounding), and 3000 gives Math.Round(2.08) = 2 jours.
                    double ago = (DateTime.UtcNow - new DateTime(os.LastOkTicks, DateTimeKind.Utc)).TotalMinutes;
                    lines.Add("Dernier contrôle en ligne : " + (ago < 2 ? "à l'instant" : ago < 90 ? "il y a " + Math.Round(ago) + " min" : ago < 2880 ? "il y a " + Math.Round(ago / 60) + " h" : "il y a " + Math.Round(ago / 1440) + " jours"));
                }
                else lines.Add("Pas encore vérifiée en ligne.");
                string offlineInfo = OnlineLicense.OfflineText();
                if (offlineInfo.Length > 0) lines.Add(offlineInfo);
                // Seats in the form "3/5" is shown as "3 sur 5". An empty string adds no line.
                if (os.Seats.Length > 0) lines.Add("Postes utilisés : " + os.Seats.Replace("/", " sur "));
                onlineText.Text = string.Join("\n", lines.ToArray());
            };
            // Starts as null and is assigned after AddContactFields runs further down. The click
            // handlers that call it can only fire once the dialog is shown, which is after that
            // assignment.
            Func<LicenseContact> readContact2 = null;
            Action<string> focusContact2;

            var keyLabel = new TextBlock { Text = "Votre clé de licence", FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,6) };
            var keyBox = new SecretKeyBox();

            var feedbackText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0,10,0,0) };
            var applyBtn = new Button { Content = "Vérifier en ligne", Width = 180, Height = 38, Margin = new Thickness(0,14,0,0), Background = new SolidColorBrush(goodAccent), Foreground = new SolidColorBrush(Colors.White), FontWeight = FontWeights.Bold, FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand };
            var releaseBtn = new Button { Content = "Libérer cette licence", Width = 180, Height = 34, Margin = new Thickness(0,10,0,0), Background = new SolidColorBrush(badLight), Foreground = new SolidColorBrush(badAccent), FontWeight = FontWeights.Bold, FontSize = 12.5, BorderBrush = new SolidColorBrush(MakeColor(205, 93, 101)), BorderThickness = new Thickness(1.2), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Retire ce PC de la licence pour réutiliser la clé ailleurs" };
            // Both buttons are disabled during the online call. A null result means success. Any
            // other result is shown as red feedback and the dialog stays open.
            releaseBtn.Click += async delegate {
                bool sure = ShowConfirmDialog(
                    "Libérer cette licence",
                    "Ce PC n'aura plus de licence active et la clé pourra être utilisée sur un autre ordinateur.\n\nContinuer ?",
                    "Libérer", "Annuler");
                if (!sure) return;
                releaseBtn.IsEnabled = false; applyBtn.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                string result;
                try { result = await Task.Run(delegate { return OnlineLicense.ReleaseThisPc(); }); }
                finally { Mouse.OverrideCursor = null; releaseBtn.IsEnabled = true; applyBtn.IsEnabled = true; }
                if (result != null) {
                    feedbackText.Visibility = Visibility.Visible;
                    feedbackText.Foreground = new SolidColorBrush(badAccent);
                    feedbackText.Text = result; return;
                }
                dlg.Close();
                // BeginInvoke queues the activation flow so it runs after this handler returns and
                // the dialog has closed. If activation is not completed, the main window closes as
                // well.
                Program._window.Dispatcher.BeginInvoke((Action)(delegate {
                    if (!RunActivationFlow()) { if (Program._window != null) Program._window.Close(); }
                }));
            };
            var closeBtn = new Button { Content = "Fermer", Width = 90, Height = 34, Margin = new Thickness(8,10,0,0), FontSize = 12.5 };
            closeBtn.Click += delegate { dlg.Close(); };
            var releaseRow = new StackPanel { Orientation = Orientation.Horizontal };
            releaseRow.Children.Add(releaseBtn);
            releaseRow.Children.Add(closeBtn);
            // The button label follows the key box. An empty key means only contact details are
            // saved. The label changes only on TextChanged, so the initial caption stays until the
            // user types.
            Action labelApply = () => applyBtn.Content = keyBox.Text.Trim().Length == 0 ? "Enregistrer mes coordonnées" : "Enregistrer la licence";
            keyBox.TextChanged += delegate { labelApply(); };

            // When the stored license is already valid, chosen is an invalid placeholder, so the
            // contact-only branch is skipped and the typed key is activated. Otherwise the best
            // local license is loaded for that check.
            applyBtn.Click += async delegate {
                string keyText = keyBox.Text.Trim();
                bool hasKey = keyText.Length > 0;
                LicenseContact contact2 = readContact2();
                LicenseCore.LicenseInfo current = LicenseStorage.LoadAndValidate();
                LicenseCore.LicenseInfo chosen = current.IsValid ? new LicenseCore.LicenseInfo { IsValid = false } : LicenseStorage.LoadBestLocal();
                bool canVerifyOnline = chosen.IsValid && LicenseStorage.HasActivationIdentity(chosen);
                applyBtn.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                string activationError = null;
                try {
                    // A valid local license without an activation identity needs only its contact
                    // details sent online. The return inside try still runs the finally block, so
                    // the button and cursor are restored.
                    if (chosen.IsValid && !LicenseStorage.HasActivationIdentity(chosen))
                    {
                        string updateError = await Task.Run(delegate { return OnlineLicense.UpdateContactOnline(contact2); });
                        if (updateError != null) {
                            feedbackText.Visibility = Visibility.Visible;
                            feedbackText.Foreground = new SolidColorBrush(badAccent);
                            feedbackText.Text = updateError;
                        } else {
                            feedbackText.Visibility = Visibility.Visible;
                            feedbackText.Foreground = new SolidColorBrush(goodAccent);
                            feedbackText.Text = "Coordonnées enregistrées pour cette licence.";
                        }
                        refreshStatus();
                        return;
                    }
                    // activationError is written through the out parameter on the thread pool and
                    // read only after the await has finished.
                    bool ok = await Task.Run(delegate { return LicenseActivator.TryActivateKey(keyText, contact2, out activationError); });
                    // Activation failed with no key typed, which is treated as contact details
                    // waiting for an identity, so the error is replaced by IdentityPendingMessage.
                    if (!ok && !hasKey)
                    {
                        activationError = LicenseActivator.IdentityPendingMessage;
                    }
                } finally { Mouse.OverrideCursor = null; applyBtn.IsEnabled = true; }

                // Any error is shown in red. Success shows green text that depends on whether a
                // key was entered.
                if (activationError != null) {
                    feedbackText.Visibility = Visibility.Visible;
                    feedbackText.Foreground = new SolidColorBrush(badAccent);
                    feedbackText.Text = activationError;
                } else {
                    feedbackText.Visibility = Visibility.Visible;
                    feedbackText.Foreground = new SolidColorBrush(goodAccent);
                    feedbackText.Text = hasKey ? "Licence validée et enregistrée sur cet appareil." : "Coordonnées enregistrées pour cette licence.";
                }
                refreshStatus();
            };

            // The hyperlink opens the site through the shell. Marking the event handled stops WPF
            // from also trying to navigate inside a window that has no navigation host.
            var buyLink = new TextBlock { Margin = new Thickness(0,24,0,0) };
            var buyHyper = new System.Windows.Documents.Hyperlink(
                new System.Windows.Documents.Run("Ma licence a expiré, je veux en obtenir une nouvelle"));
            buyHyper.NavigateUri = new Uri(LicenseActivator.SiteUrl);
            buyHyper.RequestNavigate += delegate (object s, System.Windows.Navigation.RequestNavigateEventArgs e) {
                Process.Start(new ProcessStartInfo(LicenseActivator.SiteUrl) { UseShellExecute = true });
                e.Handled = true;
            };
            buyLink.Inlines.Add(buyHyper);

            // The outer border draws the visible frame with a soft drop shadow and a 16-pixel
            // margin around it.
            var outer = new Border { Background = new SolidColorBrush(Colors.White), BorderBrush = new SolidColorBrush(Color.FromRgb(214,179,103)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(16) };
            outer.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = 0.3, Color = Color.FromRgb(0,0,0) };

            var inner = new StackPanel { Margin = new Thickness(28) };
            inner.Children.Add(titleClose);
            inner.Children.Add(new TextBlock { Text = "Gestion de licence", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,6) });
            inner.Children.Add(new TextBlock { Text = "Disk Cloner BellaLix · v" + OnlineLicense.AppVersion(), Foreground = HintBrush, FontSize = 11.5, Margin = new Thickness(0,0,0,16) });
            inner.Children.Add(statusCard);
            // AddContactFields places its controls between the status card and the key label, and
            // returns the read and focus delegates that are stored in the variables declared
            // above.
            var contactControls = AddContactFields(inner);
            readContact2 = contactControls.readContact;
            focusContact2 = contactControls.focusMissing;

            inner.Children.Add(keyLabel);
            inner.Children.Add(keyBox);
            inner.Children.Add(new TextBlock { Text = "Obtenez votre clé en créant un compte sur le site et en achetant un produit (sauvegarde simple, image disque ou licence).", Foreground = HintBrush, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0) });
            inner.Children.Add(applyBtn);
            inner.Children.Add(feedbackText);
            inner.Children.Add(releaseRow);
            inner.Children.Add(buyLink);

            outer.Child = inner;
            dlg.Content = outer;
            // The native window handle exists only from SourceInitialized onward, so rounding the
            // corners through it is done there.
            dlg.SourceInitialized += delegate { var hwnd = new System.Windows.Interop.WindowInteropHelper(dlg).Handle; NativeMethods.TryRoundCorners(hwnd); };

            // The card is filled before ShowDialog, which blocks until the dialog is closed.
            refreshStatus();
            dlg.ShowDialog();
        }

    }
}

/*
 * Runs two separate startup flows. DoClone carries out a saved clone plan inside the PE
 * environment. It finds the planned disks again, and if either is missing, ambiguous or both are
 * the same disk it writes nothing. Otherwise it clones while a timer shows progress, then repairs
 * boot, brings the target back online, optionally grows the Windows volume, removes the special
 * boot entry and reboots. RunLicenseDialog builds a borderless activation window in code, with a
 * key field and a collapsible technician password panel, and activates on a background task.
 * Meanwhile two timers poll local storage and an online claim, so the window can close by itself
 * once a valid license shows up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace DiskCloner {
public static partial class Program {
    //------------------------------------------------------------------ CLONAGE (execution sous l'environnement PE) ------------------------------------------------------------------
    private static async void DoClone(PendingPeClone plan, TextBlock status, ProgressBar bar, TextBlock percentLabel, TextBlock speedLabel, TextBlock etaLabel, TextBlock detailText, Button rebootBtn) {
        // The log keeps every message with a timestamp so the whole trace can be shown to the user
        // at the end; say also forwards each raw message to StartupTrace.
        StringBuilder log = new StringBuilder();
        Action<string> say = delegate(string m) {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + m;
            log.AppendLine(line);
            StartupTrace.Log(m);
        };
        try {
            status.Text = "Recherche des disques...";
            // Disk enumeration runs on a pool thread so the PE window stays responsive; each await
            // returns to the dispatcher, so the control updates that follow run on the UI thread.
            List<DiskInfo> disks = await Task.Run(delegate { return DiskService.GetDisks(); });
            // FindDisk matches on serial, name and size together; as the log lines below word it,
            // null means the disk was not found or the match was ambiguous.
            DiskInfo src = PendingPeClone.FindDisk(disks, plan.SrcSerial, plan.SrcName, plan.SrcSize);
            DiskInfo dst = PendingPeClone.FindDisk(disks, plan.DstSerial, plan.DstName, plan.DstSize);
            say("Source attendue : " + plan.SrcName + " (" + plan.SrcSize + " octets) -> " + (src == null ? "INTROUVABLE ou ambigu" : "disque PE " + src.Number));
            say("Destination attendue : " + plan.DstName + " (" + plan.DstSize + " octets) -> " + (dst == null ? "INTROUVABLE ou ambigu" : "disque PE " + dst.Number));

            // Guard before any write: a missing match, or both plan entries resolving to the same
            // disk number, aborts. Cleanup still runs so the boot entry named by plan.EntryGuid is
            // removed before the user reboots.
            if (src == null || dst == null || src.Number == dst.Number) {
                PeBootManager.CleanupAndRestoreDefault(plan.EntryGuid, say);
                FailAndOfferManualReboot(status, detailText, rebootBtn, "Les disques attendus n'ont pas pu être identifiés avec certitude : AUCUNE écriture n'a été faite. Débranchez les disques inutiles ou relancez depuis Windows.\n\n" + log.ToString());
                return;
            }

            // This one state object is written by CloneEngine while it copies and read by the
            // timer tick; Phase starts as "plan" until the engine changes it.
            CloneProgressState state = new CloneProgressState();
            state.Phase = "plan";
            // Progress is measured against the full source size, cast to long for the UI
            // arithmetic.
            long totalBytes = (long)src.Size;
            CancellationTokenSource cts = new CancellationTokenSource();
            // A DispatcherTimer ticks on the UI thread, so UpdateProgressUi can touch the bar and
            // labels directly; at 300 ms it refreshes about three times a second.
            DispatcherTimer ui = new DispatcherTimer();
            ui.Interval = TimeSpan.FromMilliseconds(300);
            ui.Tick += delegate { UpdateProgressUi(state, totalBytes, bar, percentLabel, speedLabel, etaLabel); };
            ui.Start();

            say("Clonage disque " + src.Number + " -> disque " + dst.Number + " (intelligent=" + plan.SmartClone + ")");
            CloneResult res = await CloneEngine.CloneAsync(src, dst, plan.SmartClone, state, cts.Token);
            // The timer is stopped right after the clone returns, so no late tick can overwrite
            // the final values set below.
            ui.Stop();

            // The success path runs in a fixed order: mark progress complete, refresh the
            // partition table, repair boot, bring the disk online, optionally maximize, clean up
            // the boot entry, then reboot.
            if (res.Success) {
                say("Clonage réussi.");
                bar.Value = 1;
                percentLabel.Text = "100 %";
                uint dstNum = dst.Number;
                status.Text = "Réparation du démarrage...";
                // The partition table of the destination is refreshed before BootRepairService is
                // given that disk.
                NativeMethods.RefreshPartitionTable(dstNum);
                DiskInfo cur = dst;
                BootRepairResult boot = await Task.Run(delegate { return BootRepairService.TryRepair(cur); });
                // A null result is logged as "?", NotApplicable as "non applicable", anything else
                // with its own message.
                say("Démarrage : " + (boot == null ? "?" : boot.NotApplicable ? "non applicable" : boot.Message));
                // SetDiskOnline returns an empty string on success and error text otherwise; that
                // empty check decides both the log wording and whether maximizing is tried.
                string offErr = await Task.Run(delegate { return PeBootManager.SetDiskOnline(dstNum); });
                say(offErr.Length == 0 ? "Disque remis en ligne." : "Remise en ligne : " + offErr);

                // Maximizing only runs when the setting is on and the disk came back online;
                // AutoMergeRecovery is passed through unchanged.
                if (_settings.AutoMaximizeWindows && offErr.Length == 0) {
                    status.Text = "Utilisation de toute la capacité du disque...";
                    MaximizeResult mx = await Task.Run(delegate { return DiskPartitioner.MaximizeWindowsVolume(dstNum, _settings.AutoMergeRecovery); });
                    say("Capacité : " + mx.Message);
                }

                status.Text = "Clonage terminé avec succès. Redémarrage automatique...";
                // Cleanup happens before the pause, so the special boot entry is already gone when
                // RebootNow fires.
                PeBootManager.CleanupAndRestoreDefault(plan.EntryGuid, say);
                detailText.Text = log.ToString();
                detailText.Visibility = Visibility.Visible;
                // The 8000 ms pause keeps the log on screen for a few seconds before the automatic
                // reboot.
                await Task.Delay(8000);
                RebootNow();
            } else {
                // On failure or cancellation there is no automatic reboot; the user gets the log
                // and a manual reboot button instead.
                say("Clonage échoué ou annulé.");
                PeBootManager.CleanupAndRestoreDefault(plan.EntryGuid, say);
                FailAndOfferManualReboot(status, detailText, rebootBtn, "Le clonage n'a pas abouti (voir détails ci-dessous). L'entrée de démarrage spéciale a été retirée : un redémarrage manuel ramènera normalement vers Windows.\n\n" + log.ToString());
            }
        } catch (Exception ex) {
            // DoClone is async void, so any exception that escapes it would be raised on the
            // dispatcher; catching everything here turns it into the failure screen instead.
            say("Exception : " + ex.Message);
            // Cleanup gets its own empty catch so that a second failure there cannot stop the
            // error message from being shown.
            try { PeBootManager.CleanupAndRestoreDefault(plan.EntryGuid, say); } catch { }
            FailAndOfferManualReboot(status, detailText, rebootBtn, "Erreur inattendue : " + ex.Message + "\n\n" + log.ToString());
        }
    }

    //------------------------------------------------------------------ CONNEXION (activation de la licence pour utiliser l'outil) ------------------------------------------------------------------
    private static bool RunLicenseDialog() {
        // The palette is parsed once from ARGB hex strings; every use below builds a fresh brush
        // from these colors.
        Color bg = (Color)ColorConverter.ConvertFromString("#FF0A0F14");
        Color input = (Color)ColorConverter.ConvertFromString("#FF212B38");
        Color border = (Color)ColorConverter.ConvertFromString("#FF2D3A4A");
        Color accent = (Color)ColorConverter.ConvertFromString("#FFE6541A");
        Color textC = (Color)ColorConverter.ConvertFromString("#FFE8EEF5");
        Color muted = (Color)ColorConverter.ConvertFromString("#FF9BA8B8");
        Color errC = (Color)ColorConverter.ConvertFromString("#FFFF9B9B");

        // These two brushes are shared and are swapped onto the input borders when focus enters or
        // leaves.
        SolidColorBrush borderLight = new SolidColorBrush(Color.FromArgb(border.A, border.R, border.G, border.B));
        SolidColorBrush accentBrush = new SolidColorBrush(Color.FromArgb(accent.A, accent.R, accent.G, accent.B));

        Window dlg = new Window();
        dlg.Title = "Activation Disk Cloner BellaLix";
        // Width is fixed and the height follows the content, so opening the technician panel makes
        // the window taller.
        dlg.Width = 470; dlg.SizeToContent = SizeToContent.Height;
        dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ResizeMode = ResizeMode.NoResize;
        // WPF allows AllowsTransparency only with WindowStyle.None; together with the fully
        // transparent background, this lets the rounded outer Border define the visible shape.
        dlg.WindowStyle = WindowStyle.None;
        dlg.AllowsTransparency = true;
        dlg.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

        Border outer = new Border();
        outer.Background = new SolidColorBrush(Color.FromArgb(bg.A, bg.R, bg.G, bg.B));
        outer.BorderBrush = new SolidColorBrush(Color.FromArgb(border.A, border.R, border.G, border.B));
        outer.BorderThickness = new Thickness(1);
        outer.CornerRadius = new CornerRadius(14);
        dlg.Content = outer;

        StackPanel root = new StackPanel();
        root.Margin = new Thickness(32, 28, 32, 26);
        outer.Child = root;

        //-------- icone / titre / sous-titre --------
        Border iconBox = new Border();
        iconBox.Width = 56; iconBox.Height = 56; iconBox.CornerRadius = new CornerRadius(28);
        iconBox.Background = new SolidColorBrush(Color.FromArgb(40, accent.R, accent.G, accent.B));
        iconBox.BorderBrush = accentBrush; iconBox.BorderThickness = new Thickness(1);
        iconBox.HorizontalAlignment = HorizontalAlignment.Center;
        iconBox.Margin = new Thickness(0, 0, 0, 14);
        TextBlock keyGlyph = new TextBlock();
        keyGlyph.Text = "🔑"; keyGlyph.FontSize = 24; keyGlyph.Foreground = accentBrush;
        keyGlyph.HorizontalAlignment = HorizontalAlignment.Center; keyGlyph.VerticalAlignment = VerticalAlignment.Center;
        iconBox.Child = keyGlyph;
        root.Children.Add(iconBox);

        TextBlock tsTitle = new TextBlock();
        tsTitle.Text = "Activation de la licence";
        tsTitle.Foreground = new SolidColorBrush(Color.FromArgb(textC.A, textC.R, textC.G, textC.B));
        tsTitle.FontSize = 19; tsTitle.FontWeight = FontWeights.Bold;
        tsTitle.HorizontalAlignment = HorizontalAlignment.Center;
        root.Children.Add(tsTitle);

        TextBlock tsSub = new TextBlock();
        tsSub.Text = "Saisissez la clé de licence :";
        tsSub.Foreground = new SolidColorBrush(Color.FromArgb(muted.A, muted.R, muted.G, muted.B));
        tsSub.FontSize = 11;
        tsSub.TextWrapping = TextWrapping.Wrap; tsSub.TextAlignment = TextAlignment.Center;
        tsSub.Margin = new Thickness(0, 6, 0, 20);
        root.Children.Add(tsSub);

        // The stored contact fills four text boxes, with each null part replaced by an empty
        // string; readContact reads them back when activating.
        LicenseContact known = OnlineLicense.GetContact();
        TextBox firstNameBox = new TextBox { Text = known.First ?? "" };
        TextBox lastNameBox = new TextBox { Text = known.Last ?? "" };
        TextBox phoneBox = new TextBox { Text = known.Phone ?? "" };
        TextBox emailBox = new TextBox { Text = known.Email ?? "" };

        //-------- saisie de la cle --------
        Border keyWrap = new Border();
        keyWrap.Background = new SolidColorBrush(Color.FromArgb(input.A, input.R, input.G, input.B));
        keyWrap.BorderBrush = new SolidColorBrush(Color.FromArgb(border.A, border.R, border.G, border.B));
        keyWrap.BorderThickness = new Thickness(1);
        keyWrap.CornerRadius = new CornerRadius(8); keyWrap.Padding = new Thickness(2);
        root.Children.Add(keyWrap);

        // The Grid puts the key box and its hint in the same cell, so the hint sits over the box
        // as a placeholder.
        Grid keyGrid = new Grid();
        keyWrap.Child = keyGrid;

        SecretKeyBox keyBox = new SecretKeyBox();
        keyBox.Background = new SolidColorBrush(Color.FromArgb(input.A, input.R, input.G, input.B));
        keyBox.Foreground = new SolidColorBrush(Color.FromArgb(textC.A, textC.R, textC.G, textC.B));
        keyBox.CaretBrush = new SolidColorBrush(Color.FromArgb(textC.A, textC.R, textC.G, textC.B));
        keyBox.SelectionBrush = new SolidColorBrush(Color.FromArgb(accent.A, accent.R, accent.G, accent.B));
        keyBox.BorderThickness = new Thickness(0);
        keyBox.Padding = new Thickness(12, 10, 12, 10);
        keyBox.FontFamily = new FontFamily("Consolas");
        keyBox.FontSize = 14;
        keyBox.VerticalContentAlignment = VerticalAlignment.Center;
        keyGrid.Children.Add(keyBox);

        TextBlock hint = new TextBlock();
        hint.Text = "XXXX.YYYY.ZZZZ.SSSS.CCCC";
        hint.FontFamily = new FontFamily("Consolas"); hint.FontSize = 14;
        hint.Foreground = new SolidColorBrush(Color.FromArgb(muted.A, muted.R, muted.G, muted.B));
        hint.Margin = new Thickness(14, 0, 12, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        // The hint ignores hit testing, so clicks on it reach the key box underneath.
        hint.IsHitTestVisible = false;
        keyGrid.Children.Add(hint);

        // The hint shows only while the key box is empty, and hides as soon as one character is
        // typed.
        keyBox.TextChanged += delegate {
            hint.Visibility = keyBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        // Focus moves the highlight onto the wrapping border, because the box itself has no
        // border.
        keyBox.GotKeyboardFocus += delegate { keyWrap.BorderBrush = accentBrush; };
        keyBox.LostKeyboardFocus += delegate { keyWrap.BorderBrush = borderLight; };

        TextBlock errorText = new TextBlock();
        errorText.Foreground = new SolidColorBrush(Color.FromArgb(errC.A, errC.R, errC.G, errC.B));
        errorText.FontSize = 11;
        errorText.TextWrapping = TextWrapping.Wrap;
        errorText.TextAlignment = TextAlignment.Center;
        errorText.Margin = new Thickness(0, 4, 0, 12);
        // errorText stays collapsed until a validation or activation error gives it text.
        errorText.Visibility = Visibility.Collapsed;
        root.Children.Add(errorText);

        //-------- bouton d'activation --------
        Button activateBtn = new Button();
        activateBtn.Content = "Activer la licence";
        activateBtn.FontSize = 14; activateBtn.FontWeight = FontWeights.Bold;
        activateBtn.Height = 44; activateBtn.Cursor = Cursors.Hand;
        activateBtn.Foreground = new SolidColorBrush(Colors.White);

        LinearGradientBrush grad = new LinearGradientBrush();
        grad.StartPoint = new Point(0, 0); grad.EndPoint = new Point(1, 1);
        grad.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FFE8601E"), 0));
        grad.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FFF07E2A"), 1));
        activateBtn.Background = grad;
        activateBtn.BorderThickness = new Thickness(0);
        root.Children.Add(activateBtn);

        TextBlock hintBottom = new TextBlock();
        hintBottom.Text = "La clé est liée à cette machine et requiert une connexion internet.";
        hintBottom.Foreground = new SolidColorBrush(Color.FromArgb(muted.A, muted.R, muted.G, muted.B));
        hintBottom.FontSize = 10.5;
        hintBottom.TextWrapping = TextWrapping.Wrap;
        hintBottom.TextAlignment = TextAlignment.Center;
        hintBottom.Margin = new Thickness(0, 14, 0, 0);
        root.Children.Add(hintBottom);

        //-------- acces technicien --------
        Border verHairline = new Border();
        verHairline.Height = 1;
        verHairline.Background = new SolidColorBrush(Color.FromArgb(border.A, border.R, border.G, border.B));
        verHairline.Margin = new Thickness(16, 24, 16, 0);
        root.Children.Add(verHairline);

        Button techToggle = new Button();
        techToggle.Content = "🔧  Accès technicien";
        techToggle.HorizontalAlignment = HorizontalAlignment.Center;
        techToggle.Padding = new Thickness(10, 2, 10, 2);
        techToggle.FontSize = 11;
        techToggle.Cursor = Cursors.Hand;
        StyleSubtleLink(techToggle);
        root.Children.Add(techToggle);

        Border techPanel = new Border();
        Color techBg = (Color)ColorConverter.ConvertFromString("#FF0E1520");
        Color techBorder = (Color)ColorConverter.ConvertFromString("#FF263344");
        techPanel.Background = new SolidColorBrush(Color.FromArgb(techBg.A, techBg.R, techBg.G, techBg.B));
        techPanel.BorderBrush = new SolidColorBrush(Color.FromArgb(techBorder.A, techBorder.R, techBorder.G, techBorder.B));
        techPanel.BorderThickness = new Thickness(1);
        techPanel.CornerRadius = new CornerRadius(10);
        techPanel.Padding = new Thickness(18, 16, 18, 16);
        // The technician panel starts collapsed and is only shown through techToggle.
        techPanel.Visibility = Visibility.Collapsed;
        root.Children.Add(techPanel);

        StackPanel techStack = new StackPanel();
        techPanel.Child = techStack;

        TextBlock techNote = new TextBlock();
        techNote.Text = "Mot de passe communiqué par le développeur (revendeurs autorisés). Il n'est pas lié à votre machine.";
        techNote.Foreground = new SolidColorBrush(Color.FromArgb(muted.A, muted.R, muted.G, muted.B));
        techNote.FontSize = 10.5;
        techNote.TextWrapping = TextWrapping.Wrap;
        techNote.Margin = new Thickness(0, 0, 0, 12);
        techStack.Children.Add(techNote);

        Border techWrap = new Border();
        techWrap.Background = new SolidColorBrush(Color.FromArgb(input.A, input.R, input.G, input.B));
        techWrap.BorderBrush = new SolidColorBrush(Color.FromArgb(border.A, border.R, border.G, border.B));
        techWrap.BorderThickness = new Thickness(1);
        techWrap.CornerRadius = new CornerRadius(8); techWrap.Padding = new Thickness(2);
        techStack.Children.Add(techWrap);

        Grid techGrid = new Grid();
        techWrap.Child = techGrid;

        SecretKeyBox techBox = new SecretKeyBox();
        techBox.Background = new SolidColorBrush(Color.FromArgb(input.A, input.R, input.G, input.B));
        techBox.Foreground = new SolidColorBrush(Color.FromArgb(textC.A, textC.R, textC.G, textC.B));
        techBox.CaretBrush = new SolidColorBrush(Color.FromArgb(textC.A, textC.R, textC.G, textC.B));
        techBox.SelectionBrush = new SolidColorBrush(Color.FromArgb(accent.A, accent.R, accent.G, accent.B));
        techBox.BorderThickness = new Thickness(0);
        techBox.Padding = new Thickness(12, 10, 12, 10);
        techBox.FontSize = 13;
        techBox.VerticalContentAlignment = VerticalAlignment.Center;
        techGrid.Children.Add(techBox);

        TextBlock techHint = new TextBlock();
        techHint.Text = "Mot de passe technicien";
        techHint.FontSize = 13;
        techHint.Foreground = new SolidColorBrush(Color.FromArgb(muted.A, muted.R, muted.G, muted.B));
        techHint.Margin = new Thickness(14, 0, 12, 0);
        techHint.VerticalAlignment = VerticalAlignment.Center;
        techHint.IsHitTestVisible = false;
        techGrid.Children.Add(techHint);

        techBox.TextChanged += delegate {
            techHint.Visibility = techBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        techBox.GotKeyboardFocus += delegate { techWrap.BorderBrush = accentBrush; };
        techBox.LostKeyboardFocus += delegate { techWrap.BorderBrush = borderLight; };

        TextBlock techError = new TextBlock();
        techError.Foreground = new SolidColorBrush(Color.FromArgb(errC.A, errC.R, errC.G, errC.B));
        techError.FontSize = 11;
        techError.TextWrapping = TextWrapping.Wrap;
        techError.Margin = new Thickness(0, 6, 0, 4);
        techError.Visibility = Visibility.Collapsed;
        techStack.Children.Add(techError);

        Button techBtn = new Button();
        techBtn.Content = "Connexion technicien";
        techBtn.FontWeight = FontWeights.Bold;
        techBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        techBtn.Padding = new Thickness(10, 10, 10, 10);
        techBtn.Margin = new Thickness(0, 4, 0, 0);
        techBtn.FontSize = 13;
        techBtn.Cursor = Cursors.Hand;
        StyleSecondary(techBtn);
        techStack.Children.Add(techBtn);

        techToggle.Click += delegate {
            // The click flips the panel's visibility, adds an arrow to the label while it is open,
            // and moves focus to the password box when opening.
            bool open = techPanel.Visibility != Visibility.Visible;
            techPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            techToggle.Content = open ? "🔧  Accès technicien  ▴" : "🔧  Accès technicien";
            if (open) techBox.FocusBox();
        };

        //-------- actions --------
        string siteUrl = LicenseActivator.SiteUrl;
        TextBlock whereText = new TextBlock();
        whereText.Inlines.Add(new Run("Pas encore de clé ? "));
        Button siteBtn = new Button();
        siteBtn.Content = siteUrl;
        siteBtn.Padding = new Thickness(0);
        siteBtn.Cursor = Cursors.Hand;
        siteBtn.FontSize = 11;
        siteBtn.Foreground = accentBrush;
        StyleSubtleLink(siteBtn);
        whereText.Inlines.Add(new InlineUIContainer(siteBtn));

        Button closeBtn = new Button();
        closeBtn.Content = "Quitter";
        closeBtn.HorizontalAlignment = HorizontalAlignment.Center;
        closeBtn.Padding = new Thickness(18, 7, 18, 7);
        closeBtn.FontSize = 12;
        closeBtn.Cursor = Cursors.Hand;
        StyleSubtleLink(closeBtn);

        siteBtn.Click += delegate {
            // UseShellExecute lets the shell open the address with its default handler; any
            // failure to launch is swallowed and the dialog stays as it is.
            try { Process.Start(new ProcessStartInfo(siteUrl) { UseShellExecute = true }); } catch { }
        };
        // Closing through Quitter leaves activated false, so the method returns false.
        closeBtn.Click += delegate { dlg.Close(); };
        whereText.Foreground = new SolidColorBrush(Color.FromArgb(muted.A, muted.R, muted.G, muted.B));
        whereText.FontSize = 11;
        whereText.HorizontalAlignment = HorizontalAlignment.Center;
        whereText.Margin = new Thickness(0, 16, 0, 4);
        root.Children.Add(whereText);
        root.Children.Add(closeBtn);

        //-------- activation --------
        bool activated = false;
        // Builds a fresh contact from the four boxes, passing each through Tr.Collapse.
        Func<LicenseContact> readContact = delegate {
            LicenseContact c = new LicenseContact();
            c.First = Tr.Collapse(firstNameBox.Text);
            c.Last = Tr.Collapse(lastNameBox.Text);
            c.Phone = Tr.Collapse(phoneBox.Text);
            c.Email = Tr.Collapse(emailBox.Text);
            return c;
        };
        // Picks the field to focus by searching the validation message for keywords. The order
        // matters: "Prénom" must be tested before "Nom", because a case-insensitive search finds
        // "nom" inside "Prénom". If no keyword matches, focus goes back to the key box.
        Action<string> focusContact = delegate(string fieldMessage) {
            string msg = fieldMessage ?? "";
            if (msg.IndexOf("Prénom", StringComparison.OrdinalIgnoreCase) >= 0) { firstNameBox.FocusAndSelect(); return; }
            if (msg.IndexOf("E-mail", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("courriel", StringComparison.OrdinalIgnoreCase) >= 0) { emailBox.FocusAndSelect(); return; }
            if (msg.IndexOf("Nom", StringComparison.OrdinalIgnoreCase) >= 0) { lastNameBox.FocusAndSelect(); return; }
            if (msg.IndexOf("Téléphone", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("108", StringComparison.Ordinal) >= 0) { phoneBox.FocusAndSelect(); return; }
            keyBox.FocusAndSelect();
        };
        // An empty key is rejected before any network call. Validate returns an empty string when
        // the contact is acceptable. The button is disabled during the online check so it cannot
        // be submitted twice.
        Action doActivate = async delegate {
            string text = keyBox.Text.Trim();
            if (text.Length == 0) { errorText.Text = "Saisissez votre clé de licence."; errorText.Visibility = Visibility.Visible; return; }
            LicenseContact licContact = readContact();
            string contactError = licContact.Validate();
            if (contactError.Length > 0) { errorText.Text = contactError; errorText.Visibility = Visibility.Visible; focusContact(contactError); return; }
            activateBtn.Content = "Vérification en ligne...";
            activateBtn.IsEnabled = false;
            errorText.Visibility = Visibility.Collapsed;
            string err = "";
            // err is a captured local written through the out parameter inside the task; it holds
            // the activator's message once the await resumes.
            bool ok = await Task.Run(delegate { return LicenseActivator.TryActivateKey(text, licContact, out err); });
            activateBtn.Content = "Activer la licence";
            activateBtn.IsEnabled = true;
            // On success the dialog closes; on failure the message is shown and the key is
            // selected for correction.
            if (ok) { activated = true; dlg.Close(); }
            else { errorText.Text = err; errorText.Visibility = Visibility.Visible; keyBox.FocusAndSelect(); }
        };
        // The technician path differs from the key path in two ways: an invalid contact does not
        // block it but is sent as null, and exceptions from TryActivateTech are caught and their
        // message shown in techError.
        Action doTechActivate = async delegate {
            string pw = techBox.Text.Trim();
            if (pw.Length == 0) { techError.Text = "Saisissez votre mot de passe technicien."; techError.Visibility = Visibility.Visible; return; }
            LicenseContact techContact = readContact();
            LicenseContact metaForTech = techContact.Validate().Length == 0 ? techContact : null;
            techBtn.Content = "Vérification en ligne...";
            techBtn.IsEnabled = false;
            techError.Visibility = Visibility.Collapsed;
            string terr = "";
            bool tOk = false;
            try {
                tOk = await Task.Run(delegate { return LicenseActivator.TryActivateTech(pw, metaForTech, out terr); });
            } catch (Exception tech_ex) { terr = tech_ex.Message; }
            techBtn.Content = "Connexion technicien";
            techBtn.IsEnabled = true;
            if (tOk) { activated = true; dlg.Close(); }
            else { techError.Text = terr; techError.Visibility = Visibility.Visible; techBox.FocusAndSelect(); }
        };

        // Both actions are async delegates, so the handlers start them and return at once.
        activateBtn.Click += delegate { doActivate(); };
        techBtn.Click += delegate { doTechActivate(); };
        // Return in each box starts that box's own action; Handled stops the key from being routed
        // further.
        techBox.KeyDown += delegate(object s, KeyEventArgs ek) {
            if (ek.Key == Key.Return) { ek.Handled = true; doTechActivate(); }
        };
        keyBox.KeyDown += delegate(object s, KeyEventArgs ek) {
            if (ek.Key == Key.Return) { ek.Handled = true; doActivate(); }
        };
        // Escape closes the dialog the same way as Quitter, without activating.
        dlg.KeyDown += delegate(object s, KeyEventArgs ek) {
            if (ek.Key == Key.Escape) { dlg.Close(); }
        };

        // SourceInitialized is when the window handle first exists, so the native corner call is
        // made there.
        dlg.SourceInitialized += delegate { NativeMethods.TryRoundCorners(new System.Windows.Interop.WindowInteropHelper(dlg).Handle); };
        // Only single clicks start DragMove, which lets the borderless window be dragged by any
        // area that does not handle the mouse itself.
        dlg.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs me) { if (me.ClickCount == 1) dlg.DragMove(); };
        // The key box gets focus once the window has loaded, so typing can start at once.
        dlg.Loaded += delegate { keyBox.FocusBox(); };

        //en ligne, l'appareil peut etre deja associe a un compte
        string machineCode = LicenseStorage.GetMachineCode();
        Button copyBtn = new Button();
        copyBtn.Content = "Copier";
        copyBtn.Padding = new Thickness(10, 3, 10, 3);
        copyBtn.FontSize = 10;
        copyBtn.VerticalAlignment = VerticalAlignment.Center;
        copyBtn.Cursor = Cursors.Hand;
        StyleSecondary(copyBtn);
        copyBtn.Click += delegate {
            try { Clipboard.SetText(machineCode); copyBtn.Content = "Copié"; } catch { }
        };
        // Every 2 s the stored license is checked; every third tick (ticks 3, 6, 9, so every 6 s)
        // OnlineLicense is also asked to check soon.
        DispatcherTimer autoTimer = new DispatcherTimer();
        autoTimer.Interval = TimeSpan.FromSeconds(2);
        int ticks = 0;
        autoTimer.Tick += delegate {
            ticks++;
            if (LicenseStorage.LoadAndValidate().IsValid) { activated = true; autoTimer.Stop(); dlg.Close(); return; }
            if (ticks % 3 == 0) OnlineLicense.RequestCheckSoon();
        };
        // One early check is requested as soon as the window loads, before the first tick.
        // Stopping the timer on Closed keeps later ticks from acting on a closed window.
        dlg.Loaded += delegate { OnlineLicense.RequestCheckSoon(); autoTimer.Start(); };
        dlg.Closed += delegate { autoTimer.Stop(); };

        //-- reclamation periodique de la licence en ligne --
        bool claiming = false;
        DispatcherTimer claimTimer = new DispatcherTimer();
        claimTimer.Tick += async delegate {
            // The interval is reset on every tick from ClaimPollSeconds. Until then it keeps the
            // DispatcherTimer default of zero, so the first claim starts almost as soon as the
            // window loads.
            claimTimer.Interval = TimeSpan.FromSeconds(OnlineLicense.ClaimPollSeconds);
            if (claiming) return;
            claiming = true;
            try {
                bool ok = await Task.Run(delegate { return OnlineLicense.TryClaim(); });
                // A successful claim alone is not enough; the stored license must also validate
                // before the dialog counts as activated.
                if (ok && LicenseStorage.LoadAndValidate().IsValid) { activated = true; claimTimer.Stop(); dlg.Close(); }
            } catch { }
            finally { claiming = false; }
        };
        dlg.Loaded += delegate { claimTimer.Start(); };
        dlg.Closed += delegate { claimTimer.Stop(); };

        // ShowDialog blocks until one of the close paths runs: Quitter, Escape, a successful
        // activation or either timer.
        dlg.ShowDialog();
        // The stored license is checked once more after the window closes, so activated alone does
        // not make the result true.
        return activated && LicenseStorage.LoadAndValidate().IsValid;
    }
}
}

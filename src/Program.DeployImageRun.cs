/*
 * Builds the unattended-setup answers dialog and runs an image deployment onto the selected
 * destination disk. ShowUnattendDialog edits a copy of the stored answers, checks it with
 * UnattendBuilder.Validate and writes it to _settings, while the account password is held in
 * _unattendPassword. OnDeployRun checks the image and destination, works out which edition to
 * apply and asks for confirmation. It then takes the disk offline and runs ImageService.Deploy or
 * ImageEngine.DeployAsync on a worker thread, while a 400 ms timer copies the shared progress
 * state into the deploy panel. After a success it may repair boot sectors, bring the disk online
 * and extend the last partition, and its finally block resets the shared run state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Input;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using ListBox = System.Windows.Controls.ListBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;
using Label = System.Windows.Controls.Label;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using Color = System.Windows.Media.Color;
using TextAlignment = System.Windows.TextAlignment;
using ProgressBar = System.Windows.Controls.ProgressBar;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Modal dialog that returns nothing, so its only results are the writes to
        /// _settings.Unattend, _settings.Save and _unattendPassword made when Save passes
        /// validation.
        /// </summary>
        private static void ShowUnattendDialog(Window owner)
        {
            // Captured once so the labels, the checkbox and the window all use the same brush.
            System.Windows.Media.Brush textPrimary = TextPrimary;
            var dlg = new Window
            {
                Title = "Réponses de l'installation automatique",
                Width = 580, Height = 640,
                Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = BgCard, Foreground = textPrimary,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            };
            if (IconData.GetBitmap() != null) dlg.Icon = IconData.GetBitmap();

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var grid = new Grid { Margin = new Thickness(20, 8, 20, 0) };
            // Fixed 170-pixel label column; the star column gives all remaining width to the input
            // fields.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // row is captured by addRow and advanced after each call, so fields appear in the
            // order of the calls below; the error line uses the value left after the last field.
            int row = 0;
            FrameworkElement addRow(string label, FrameworkElement field)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new TextBlock { Text = label, FontSize = 12.5, Foreground = textPrimary,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 8) };
                Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0);
                // Set after StyleField has run on the field, so these values decide its bottom gap
                // and height; the checkbox height is changed again after its row is added.
                field.Margin = new Thickness(0, 0, 0, 8); field.Height = 30;
                Grid.SetRow(field, row); Grid.SetColumn(field, 1);
                grid.Children.Add(lbl); grid.Children.Add(field);
                row++;
                return field;
            }

            // Each field is prefilled from _settings.Unattend, falling back to an empty string (or
            // to checked for the OOBE box) when no answers exist yet; the casts hold because
            // addRow returns the element passed in.
            var tbName = (System.Windows.Controls.TextBox)addRow("Nom de l'ordinateur", StyleField(new System.Windows.Controls.TextBox { Text = _settings.Unattend?.ComputerName ?? "" }));
            var cbLang = (System.Windows.Controls.ComboBox)addRow("Langue (UI + locale)", StyleField(new System.Windows.Controls.ComboBox { IsEditable = true, ItemsSource = KeyboardLayouts.LocaleIds, Text = _settings.Unattend?.Language ?? "" }));
            // The keyboard box lists labels, so a stored layout value is shown as its label
            // through LabelFor; resolveKb turns the label back into a value on save.
            var cbKb = (System.Windows.Controls.ComboBox)addRow("Clavier (disposition)", StyleField(new System.Windows.Controls.ComboBox { IsEditable = true, ItemsSource = KeyboardLayouts.All.Select(k => k.Label), Text = string.IsNullOrEmpty(_settings.Unattend?.KeyboardLayout) ? "" : KeyboardLayouts.LabelFor(_settings.Unattend.KeyboardLayout) }));
            var cbTz = (System.Windows.Controls.ComboBox)addRow("Fuseau horaire", StyleField(new System.Windows.Controls.ComboBox { IsEditable = true, ItemsSource = TimeZones.All, Text = _settings.Unattend?.TimeZone ?? "" }));
            var tbOrg = (System.Windows.Controls.TextBox)addRow("Organisation", StyleField(new System.Windows.Controls.TextBox { Text = _settings.Unattend?.Organization ?? "" }));
            var tbAcc = (System.Windows.Controls.TextBox)addRow("Compte initial", StyleField(new System.Windows.Controls.TextBox { Text = _settings.Unattend?.AccountName ?? "" }));
            // The in-memory _unattendPassword takes priority over any stored password, because
            // doSave keeps the password out of _settings.Unattend.
            var pbPwd = (PasswordBox)addRow("Mot de passe du compte", StyleField(new PasswordBox { Password = _unattendPassword ?? _settings.Unattend?.AccountPassword ?? "" }));
            var chkSkip = (System.Windows.Controls.CheckBox)addRow("", StyleField(new System.Windows.Controls.CheckBox { Content = "Ignorer l'expérience d'accueil (OOBE)", IsChecked = _settings.Unattend?.SkipOobe ?? true, Foreground = textPrimary }));
            chkSkip.Height = 32;

            // Validation messages appear here, on an extra row spanning both columns below the
            // last field.
            var errText = new TextBlock { Foreground = (System.Windows.Media.Brush)_window.FindResource("WarningAmber"), FontSize = 12, Margin = new Thickness(0, 2, 0, 8), TextWrapping = TextWrapping.Wrap };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(errText, row); Grid.SetColumn(errText, 0); Grid.SetColumnSpan(errText, 2);
            grid.Children.Add(errText);

            bool saved = false;
            // Maps the chosen label back to its layout value by exact match after trimming; text
            // matching no label is returned as typed. Example: picking a listed label yields that
            // entry's Value, while typing an unlisted string stores that string itself.
            Func<string> resolveKb = () =>
            {
                var input = (cbKb.Text ?? "").Trim();
                foreach (var k in KeyboardLayouts.All)
                    if (k.Label == input) return k.Value;
                return input;
            };

            // Builds answers from the controls; on a validation message the dialog stays open,
            // otherwise the answers are stored and the dialog closes.
            Action doSave = () =>
            {
                var s = new UnattendSettings
                {
                    ComputerName = tbName.Text.Trim(), Language = (cbLang.Text ?? "").Trim(),
                    KeyboardLayout = resolveKb(), TimeZone = (cbTz.Text ?? "").Trim(),
                    Organization = tbOrg.Text.Trim(), AccountName = tbAcc.Text.Trim(),
                    AccountPassword = pbPwd.Password, SkipOobe = chkSkip.IsChecked == true,
                };
                string msg = UnattendBuilder.Validate(s);
                // A non-empty message means invalid input: it is shown with a warning sign and
                // nothing is stored.
                if (msg.Length > 0) { errText.Text = "⚠ " + msg; return; }
                // A fresh object without AccountPassword is stored, so _settings.Save persists
                // every answer except the password, which is kept in the static _unattendPassword
                // field instead.
                _settings.Unattend = new UnattendSettings
                {
                    ComputerName = s.ComputerName, Language = s.Language, KeyboardLayout = s.KeyboardLayout,
                    TimeZone = s.TimeZone, Organization = s.Organization, AccountName = s.AccountName,
                    SkipOobe = s.SkipOobe,
                };
                _unattendPassword = s.AccountPassword;
                _settings.Save();
                saved = true;
                // Setting DialogResult on a modal window closes it and makes ShowDialog return.
                dlg.DialogResult = true;
            };

            // IsCancel lets Escape act as this button, and IsDefault on Save lets Enter run
            // doSave.
            var btnCancel = new Button { Content = "Annuler", Width = 90, Height = 30, IsCancel = true, Padding = new Thickness(14, 0, 14, 0) };
            StyleButton(btnCancel, accent: false);
            btnCancel.Click += (_, __) => dlg.DialogResult = false;

            var btnSave = new Button { Content = "Enregistrer", Width = 110, Height = 30, IsDefault = true, Padding = new Thickness(14, 0, 14, 0) };
            StyleButton(btnSave, accent: true);
            btnSave.Click += (_, __) => doSave();

            var panelButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            panelButtons.Children.Add(btnCancel);
            var spacer = new Border { Width = 12 }; panelButtons.Children.Add(spacer);
            panelButtons.Children.Add(btnSave);
            var panel = new DockPanel { Margin = new Thickness(20, 6, 20, 18), Background = BgCard };
            // The buttons are docked to the bottom and added first, so the grid, added last, fills
            // the space above them.
            DockPanel.SetDock(panelButtons, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(panelButtons);
            panel.Children.Add(grid);
            dlg.Content = panel;
            dlg.Background = BgCard;
            // Corner rounding needs the native window handle, which exists only once
            // SourceInitialized has fired.
            dlg.SourceInitialized += (_, __) => NativeMethods.TryRoundCorners(new System.Windows.Interop.WindowInteropHelper(dlg).Handle);

            dlg.ShowDialog();
        }

        /// <summary>
        /// Serves as both the start and the stop handler: when a run is already in progress, a
        /// click only requests cancellation of the current token.
        /// </summary>
        private async static void OnDeployRun()
        {
            if (_lastCloneImage == null || !File.Exists(_lastCloneImage))
            {
                MessageBox.Show("Sélectionnez une image à déployer.", "Déploiement", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var dst = _selectedDestination;
            // Disk number 0 is refused just like having no destination selected.
            if (dst == null || dst.Number == 0)
            {
                MessageBox.Show("Sélectionnez un disque de destination.", "Déploiement", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The cancel path is reached only after both checks above pass, so a click cancels
            // only while an existing image and a nonzero destination are still selected.
            if (_runInProgress)
            {
                _cloneCts.Cancel();
                return;
            }
            string loadError = null;
            string ddEditionFile;
            // The sidecar .clonemeta file is passed only for a WIM image that has one;
            // ListEditions reports problems through loadError and may name an edition file in
            // ddEditionFile.
            var editions = ImageService.ListEditions(_lastCloneImage, (_lastCloneImageIsWim && File.Exists(_lastCloneImage + ".clonemeta")) ? _lastCloneImage + ".clonemeta" : null, out loadError, out ddEditionFile);
            if (!string.IsNullOrEmpty(loadError)) { MessageBox.Show(loadError, "Image de déploiement", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Path used to shape the source view: the edition file when one is known, else the
            // image itself.
            string ddSmartShape = ddEditionFile ?? _lastCloneImage;
            // The edition picker appears only when neither ListEditions nor an earlier pick
            // settled an edition and the last edition image is a WIM; cancelling the picker ends
            // the run before anything is written.
            if (ddEditionFile == null && _lastEditionImageFile == null && _lastEditionIndex == 0 && _lastEditionImageIsWim)
            {
                string pickedFile;
                var picked = await PickEditionAsync(_lastCloneImage, _lastCloneImageIsWim, editions, out pickedFile);
                if (picked == null) return;
                _lastEditionIndex = picked.Index;
                _lastEditionImageFile = pickedFile;
                // With no separate edition file, a WIM image serves as its own edition file and a
                // non-WIM image leaves it null.
                ddEditionFile = pickedFile ?? (_lastCloneImageIsWim ? _lastCloneImage : null);
                ddSmartShape = ddEditionFile ?? _lastCloneImage;
            }
            ApplySmartSourceShape(ddSmartShape);

            var confirmMsg = "Cette opération écrase entièrement le disque : " + dst.DisplayName + " (" + dst.SizeFormatted + ").\n\nL'image va être restaurée sur ce disque. Continuer ?";
            bool resumeDecision;
            // When TrySkipDeployConfirm returns true, a decision already exists for this disk and
            // resumeDecision carries it; otherwise the user must press OK in the warning box.
            if (TrySkipDeployConfirm(dst.Number, out resumeDecision))
            {
                if (!resumeDecision) return;
            }
            else if (MessageBox.Show(confirmMsg, "Confirmer le déploiement", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

            // From here the shared run state is set; the finally block further down clears the
            // flag, the token source and the state path.
            _fullPartitionRefreshPending = true;
            _runInProgress = true;
            _cloneCts = new CancellationTokenSource();
            _cloneStatePath = GetCloneStatePath();
            // The state path also supplies the job id (its file name without extension) and is
            // checked for resumable state below.
            _cloneStatePath = EnsureUniqueStatePath(_cloneStatePath);
            // The destination is probed only when _dualBoot has no value; the result is used only
            // in this log line.
            LogLine("[DEPLOY] Début " + (_dualBoot == null || !_dualBoot.HasValue ? await ProbeDualBootAbsenceAsync(dst) : _dualBoot.Value) + " → " + dst.DisplayName, LogType.Info);
            _progressTimer.Start();
            _btnDeploy.Content = "Fermer"; _btnDeploy.Tag = "cancel";
            _pbDeploy.Value = 0; _lblDeployPercent.Text = ""; _lblDeployStatus.Text = "Préparation...";
            _lblDeployEta.Text = ""; _lblDeploySpeed.Text = "";
            _deployProgressPanel.Visibility = Visibility.Visible;
            _btnDeployCancel.IsEnabled = true;   // annule _cts, qui est le _cloneCts d'OnDeployRun
            StepsSet(_deploySteps, 1);
            // Answers go to the deployment only when enabled, complete and a password is held in
            // memory; the copy puts that password back, since answers saved by the dialog carry
            // none.
            UnattendSettings unattendForDeploy = null;
            if (_settings.UnattendEnabled && _settings.Unattend.IsComplete && !string.IsNullOrEmpty(_unattendPassword))
            {
                unattendForDeploy = new UnattendSettings
                {
                    ComputerName = _settings.Unattend.ComputerName, Language = _settings.Unattend.Language,
                    KeyboardLayout = _settings.Unattend.KeyboardLayout, TimeZone = _settings.Unattend.TimeZone,
                    Organization = _settings.Unattend.Organization, AccountName = _settings.Unattend.AccountName,
                    AccountPassword = _unattendPassword, SkipOobe = _settings.Unattend.SkipOobe,
                };
            }
            SetActionButtonVisual(_btnDeploy, enabled: true, primary: false, activeLabel: "", busyLabel: "Déploiement en cours...");
            // Disk number copied into a local for the worker lambdas.
            uint offNum = dst.Number;
            // Taking the disk offline runs off the UI thread; a failure is only logged and the
            // deployment still proceeds.
            var offMsg = await Task.Run(() =>
            {
                try
                {
                    DiskService.SetOffline(offNum, true);
                    return "";
                }
                catch (Exception exOff) { return exOff.Message; }
            });
            if (!string.IsNullOrEmpty(offMsg)) LogLine("[DEPLOY][WARN] mise hors-ligne : " + offMsg, LogType.Warning);
            System.Windows.Threading.DispatcherTimer ticker = null;
            try
            {
                long totalBytes = 0;
                // progress is written by the deployment on the worker thread and read by the
                // ticker on the UI thread; totalBytes stays 0 and is passed as is to
                // UpdateProgressUi.
                var progress = new CloneProgressState { IsCloning = true, StatePath = _cloneStatePath, JobId = System.IO.Path.GetFileNameWithoutExtension(_cloneStatePath), Operation = "deploy", EditionIndex = _lastEditionIndex };
                OperationUi.Current = _window;
                var window = _window;
                // Window.Tag holds the base title, which the finally block puts back.
                window.Dispatcher.BeginInvoke((Action)delegate { window.Title = (string)window.Tag + "  —  Déploiement en cours « " + dst.DisplayName + " »"; });
                // Polls the shared progress every 400 ms: phase "verify" switches the panel to
                // step 2 and counts verified zones, any other phase shows step 1 with byte
                // progress. Example: VerifyDone 30 of VerifyTotal 120 puts the bar at 0.25 and
                // shows "30 sur 120 zones".
                ticker = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                ticker.Tick += delegate
                {
                    int done, total;
                    if (progress.Phase == "verify")
                    {
                        StepsSet(_deploySteps, 2);
                        total = progress.VerifyTotal; done = progress.VerifyDone;
                        // Math.Min keeps the bar at 1 if the done count ever exceeds the total; a
                        // total of 0 shows the preparation text instead.
                        if (total > 0) { _pbDeploy.Value = Math.Min(1, (double)done / total); _lblDeployPercent.Text = done + " sur " + total + " zones"; }
                        else { _pbDeploy.Value = 0; _lblDeployPercent.Text = "préparation"; }
                        _lblDeployStatus.Text = "Vérification sur le disque de destination...";
                        _lblDeploySpeed.Text = ""; _lblDeployEta.Text = "";
                        SetActionButtonVisual(_btnDeploy, true, true, "Déployer l'image", "Vérification en cours...");
                    }
                    else
                    {
                        StepsSet(_deploySteps, 1);
                        _lblDeployStatus.Text = "Déploiement en cours...";
                        double pctn = UpdateProgressUi(progress, totalBytes, _pbDeploy, _lblDeployPercent, _lblDeploySpeed, _lblDeployEta);
                        SetActionButtonVisual(_btnDeploy, true, true, "Déployer l'image", "Déploiement en cours... " + pctn.ToString("0") + " %");
                    }
                };
                ticker.Start();
                {
                    ImageResult result;
                    var selectedIdx = _lastEditionIndex;
                    // The edition file is the one picked earlier, else the WIM itself when a
                    // specific index above 0 is selected, else none; the label hint is the main
                    // image only when the edition comes from another file.
                    var editionFileDeploy = _lastEditionImageFile ?? ((_lastCloneImageIsWim && selectedIdx > 0) ? _lastCloneImage : null);
                    var labelHintDeploy = (editionFileDeploy != null && editionFileDeploy != _lastCloneImage) ? _lastCloneImage : null;
                    // The hash check is requested by setting and skipped with a warning when
                    // HashHelper.IsAvailable is false for this image.
                    bool ddHashOk = !_settings.VerifyHashOnDeploy || HashHelper.IsAvailable(_lastCloneImage);
                    if (_settings.VerifyHashOnDeploy && !ddHashOk)
                        LogLine("[DEPLOY][WARN] Vérification d'intégrité ignorée : image externe sans SHA-256 (certutil indisponible).", LogType.Warning);
                    // Recovery defaults to yes; for a downloaded WIM a stored choice wins, and the
                    // user is asked only when none is stored.
                    bool dlRecovery = true;
                    if (_downloadedImageIsWim)
                        dlRecovery = _downloadRecoveryImage == null ? AskDownloadRecovery("une image du catalogue") : _downloadRecoveryImage.Value;
                    // Resume requires the setting plus both the state file and its .bak copy.
                    var resumeDd = _settings.ResumeInterrupted && File.Exists(_cloneStatePath) && File.Exists(_cloneStatePath + ".bak");
                    if (resumeDd) LogLine("[DEPLOY] Reprise d'un déploiement interrompu depuis leur point de sécurité.", LogType.Info);
                    bool from83;
                    // Applies only to MBR targets where either the disk label or the first
                    // non-empty partition label passes Is8dot3VolumeLabel; from83 is true only if
                    // Windows volumes are also in use and the edition image is an existing WIM.
                    var identity8dot3 = dst.PartitionStyleName == "MBR" && (Is8dot3VolumeLabel(dst.VolumeLabel) || Is8dot3VolumeLabel(dst.Partitions.Select(p => p.VolumeLabel).FirstOrDefault(l => !string.IsNullOrEmpty(l))));
                    if (identity8dot3 && AreWindowsVolumesInUse(dst.Number))
                    {
                        from83 = _lastEditionImageIsWim && File.Exists(_lastCloneImage);
                        LogLine("[DEPLOY][SECURITE][008] Étiquette 8.3 d'un volume Windows en service sur le disque MBR cible — " + (from83 ? "apprentissage depuis l'image (originale sauvegardée auparavant)." : "restauration de l'originale bloquée, rien n'est écrit."), LogType.Warning);
                    }
                    else from83 = false;
                    // WIM images go through ImageService.Deploy with every option; other images
                    // use ImageEngine.DeployAsync, whose Result blocks the worker and wraps
                    // failures in an AggregateException, which is why the catch below looks at
                    // InnerException.
                    result = await Task.Run(() => _lastCloneImageIsWim ? ImageService.Deploy(offNum, _lastCloneImage, selectedIdx, _cloneCts.Token, progress, ddHashOk, editionFileDeploy, labelHintDeploy, unattendForDeploy, dlRecovery, resumeDd, from83) : ImageEngine.DeployAsync(_lastCloneImage, dst, progress, _cloneCts.Token).Result);
                    ticker.Stop();
                    // Cancellation is checked before Success, so a cancelled run is reported as
                    // stopped whatever result came back.
                    if (_cloneCts.IsCancellationRequested)
                    {
                        UndoProtection();
                        LogLine("[DEPLOY] Arrêté par l'utilisateur.", LogType.Warning);
                        _lblDeployStatus.Text = "Arrêté — déploiement annulé."; _pbDeploy.Value = 0;
                    }
                    else if (!result.Success)
                    {
                        FlashEject(offNum);
                        LogLine("[DEPLOY] " + result.ErrorMessage, LogType.Error);
                        _lblDeployStatus.Text = "Échec du déploiement."; _pbDeploy.Value = 0;
                    }
                    else
                    {
                        StepsSet(_deploySteps, 3);
                        LogLine("[DEPLOY] Terminé.", LogType.Success);
                        State.Mark("deployed");
                        _lblDeployStatus.Text = "Déploiement terminé.";
                        // finN is the edition count only for a WIM run where result.EditionApplied
                        // is 0, otherwise 0; finStep is called once here, so with finN 3 the bar
                        // shows sub-step 1 of 3.
                        int finN = (_lastCloneImageIsWim && result.EditionApplied == 0) ? ImageService.TryReadEditionCount(_lastCloneImage) : 0;
                        int fin = 0;
                        Action finStep = () =>
                        {
                            fin++;
                            if (result.Success)
                            {
                                StepsSet(_deploySteps, 3);
                                SubStep(_pbDeploy, _lblDeployPercent, Math.Min(fin, finN), finN);
                            }
                        };
                        finStep();
                        BootRepairResult repair = null;
                        // Boot repair needs the disk online, so it is brought back online first;
                        // repair stays null when this branch is skipped, and that null reaches
                        // IdentityNoteAfterRepair and the post-resize check.
                        if (result.EditionNeedsArch && result.EditionAppliedApplicable)
                        {
                            try { DiskService.SetOffline(offNum, false); } catch (Exception exOn) { LogLine("[DEPLOY][WARN] remise en ligne : " + exOn.Message, LogType.Warning); }
                            repair = await Task.Run(() => BootRepair.Repair(dst.Number, true, unattendForDeploy));
                            LogLine("[DEPLOY][BOOT] Secteurs d'amorçage réécrits sous l'architecture du système déployé (cible UEFI).", LogType.Info);
                        }
                        if (result.Identity != null)
                        {
                            var note = await Task.Run(() => IdentityNoteAfterRepair(dst, result.Identity, repair));
                            if (note != null) LogLine(note, LogType.Info);
                        }
                        // Any message from FinalizeDestinationOnline is only logged as a warning.
                        var finMsg = await Task.Run(() => FinalizeDestinationOnline(dst.Number));
                        if (!string.IsNullOrEmpty(finMsg)) LogLine("[DEPLOY][WARN] " + finMsg, LogType.Warning);
                        // Optional extension step: takes a new unique state path and stops the
                        // progress timer through UiContext.Call, then restarts it before
                        // DiskMaximizer runs.
                        if (_toggleMaximize.IsChecked == true)
                        {
                            _cloneStatePath = GetCloneStatePath();
                            _cloneStatePath = EnsureUniqueStatePath(_cloneStatePath);
                            UiContext.Call(delegate { _progressTimer.Stop(); }, TimeSpan.FromSeconds(5));
                            _progressTimer.Start();
                            OperationUi.BeginStep("Agrandissement", "Étendre la dernière partition pour occuper tout le disque.");
                            _lblDeployStatus.Text = "Agrandissement de la scission...";
                            // The callback runs on the worker and posts to the dispatcher; the
                            // fraction is clamped to 0–1 for both bar and text. Example: 0.476
                            // gives Floor(47.6) = 47, shown as "47 %".
                            var maxResult = await Task.Run(() => DiskMaximizer.Run(dst, null, true, -1, _settings.AutoMergeRecovery, delegate(string ph, double fr)
                            {
                                _window.Dispatcher.BeginInvoke((Action)delegate { _pbDeploy.Value = Math.Max(0, Math.Min(1, fr)); _lblDeployPercent.Text = Math.Floor(Math.Max(0, Math.Min(1, fr)) * 100).ToString("0") + " %"; _lblDeployStatus.Text = ph; });
                            }));
                            OperationUi.Next("Après l'agrandissement");
                            if (maxResult.Success)
                            {
                                uint rpt = dst.Number;
                                // The partition table is reread after a successful extension so
                                // the new layout is seen.
                                await Task.Run(() => { NativeMethods.RefreshPartitionTable(rpt); return true; });
                                LogLine("[DEPLOY][RESIZE] Agrandissement terminé.", LogType.Success);
                                // A further boot repair is queued on the dispatcher only when
                                // enabled and the earlier repair reported an architecture change.
                                if (_settings.AutoPostRepair && repair != null && repair.RequiresArchChange)
                                {
                                    uint dstNumberForRepair = dst.Number;
                                    _window.Dispatcher.BeginInvoke((Action)(() => OnRepairBootClick(dstNumberForRepair)));
                                }
                            }
                        }
                        // Forgets the remembered edition after a WIM run that applied an edition
                        // or where edition application did not apply, and after any recovery
                        // error, so the picker condition above can be met on the next run.
                        if ((_lastCloneImageIsWim && (!result.EditionAppliedApplicable || result.EditionApplied > 0)) || result.RecoveryError != null)
                        {
                            _lastEditionIndex = 0; _lastEditionImageFile = null;
                        }
                        // When edition application did not apply, or recovery was unavailable and
                        // not claimed, the clone controls are unlocked; otherwise a claimed or
                        // failed recovery clears the recovery list, refills it at ApplicationIdle
                        // priority and hides the unattend options.
                        if (!result.EditionAppliedApplicable || (result.RecoveryError != null && !result.RecoveryClaimed && result.RecoveryError.StartsWith("restaurée indisponible")))
                        {
                            UiContext.Invoke(delegate { UnlockCloneControlsAfterRecoveryLost(); });
                        }
                        else if (result.RecoveryClaimed || result.RecoveryError != null)
                        {
                            _window.Dispatcher.BeginInvoke((Action)delegate { _cbRecovery.Items.Clear(); _cbRecovery.Foreground = TextPrimary; _window.Dispatcher.BeginInvoke((Action)delegate { if (selectedSourcePartition != null) PopulateRecoveryList(selectedSourcePartition); }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); });
                            if (_unattendPanel != null) _unattendPanel.Visibility = Visibility.Collapsed;
                            if (_chkUnattend != null) _chkUnattend.IsChecked = false;
                        }
                    }
                }
            }
            catch (Exception ex) { LogLine("[DEPLOY] " + ex.Message, LogType.Error); FlashEject(dst.Number); _lblDeployStatus.Text = "Échec du déploiement."; _pbDeploy.Value = 0; if (!(ex.InnerException is OperationCanceledException)) MessageBox.Show("Échec du déploiement :\n\n" + (ex.InnerException ?? ex).Message, "Déploiement échoué", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally
            {
                // _activeProtection is kept only while the window is closing and the protection
                // did not succeed; in every other case it is dropped.
                if (!_closing || (_activeProtection != null && _activeProtection.Successful))
                    _activeProtection = null;
                // Runs whatever the outcome, so the next click starts a new run instead of
                // cancelling.
                _runInProgress = false;
                if (ticker != null) ticker.Stop();
                _progressTimer.Stop();
                _cloneCts.Dispose(); _cloneCts = null; _cloneStatePath = null;
                // The disk is set online again even after a success that already did so; failures
                // are only logged.
                try { DiskService.SetOffline(dst.Number, false); } catch (Exception exOn) { LogLine("[DEPLOY][WARN] remise en ligne : " + exOn.Message, LogType.Warning); }
                _cloneJobId = null;
                WorkImages.Cleanup();
                RefreshDisksAsync(null);
                _btnDeployCancel.IsEnabled = false;
                UpdateDeployValidation();
                // Notes gathered during the run are appended to the final status once, then
                // cleared.
                _lblDeployStatus.Text += _deployNotes; _deployNotes = "";
                _window.Title = (string)_window.Tag;
            }
        }
    }
}

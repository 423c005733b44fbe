/*
 * Keeps the clone screen's source and target pickers, detail labels and Clone button consistent,
 * and builds the modal dialogs that guard destructive disk actions. A target change flows through
 * UpdateTargetCombo, then UpdateCloneDetails, then UpdateCloneValidation, each reading the combo
 * selections again instead of receiving them as arguments. The shared static fields _isBusy,
 * _lastPairKey, _chkConfirmClone and _settings tie these steps to the confirmation checkbox and
 * the stored erase password. Every dialog is built in code and shown with ShowDialog, so each
 * caller blocks until it closes and then reads the outcome. SplitForDialog turns a long result
 * text into a short summary and a remainder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;

namespace DiskCloner
{
    public static partial class Program
    {
        static void UpdateTargetCombo()
        {
            var src = _cmbSource.SelectedItem as DiskInfo;
            // The previous target's disk number is captured before ItemsSource is replaced,
            // because replacing the list would otherwise lose which disk was chosen.
            uint? prevTarget = _cmbTarget.SelectedItem != null ? (uint?)((DiskInfo)_cmbTarget.SelectedItem).Number : null;

            // The source disk is never offered as a target, internal system disks are listed
            // first, and ties are broken by disk number. With no source selected, every disk is a
            // candidate.
            var choices = _allDisks.Where(d => src == null || d.Number != src.Number)
                                   .OrderBy(d => d.IsInternalSystem ? 0 : 1)
                                   .ThenBy(d => d.Number)
                                   .ToList();
            _cmbTarget.ItemsSource = choices;
            if (choices.Count > 0)
            {
                // The old target is kept if its number is still in the new list, otherwise the
                // first choice is used. For example, if disk 2 was the target and the source
                // becomes disk 2, disk 2 drops out and the first listed disk is selected instead.
                // An empty list leaves the selection untouched.
                var fallback = choices.FirstOrDefault(d => prevTarget != null && d.Number == prevTarget.Value) ?? choices[0];
                _cmbTarget.SelectedItem = fallback;
            }
            // Refreshes the labels and validation so they reflect the new selection.
            UpdateCloneDetails();
        }

        /// <summary>
        /// Fills the source and target summary labels from the current selections, falling back to
        /// placeholder text when a side is empty. It then clears the confirmation whenever the disk
        /// pair changes and finishes by revalidating.
        /// </summary>
        static void UpdateCloneDetails()
        {
            var src = _cmbSource.SelectedItem as DiskInfo;
            var dst = _cmbTarget.SelectedItem as DiskInfo;

            if (src != null)
            {
                _txtSourceName.Text = src.DisplayName;
                _txtSourceBus.Text = src.BusTypeName;
                _txtSourceStyle.Text = src.PartitionStyleName;
                _txtSourceSize.Text = src.SizeFormatted;
            }
            else
            {
                _txtSourceName.Text = "Aucun disque détecté";
                _txtSourceBus.Text = "-";
                _txtSourceStyle.Text = "-";
                _txtSourceSize.Text = "-";
            }

            if (dst != null)
            {
                _txtTargetName.Text = dst.DisplayName;
                _txtTargetBus.Text = dst.BusTypeName;
                _txtTargetStyle.Text = dst.PartitionStyleName;
                _txtTargetSize.Text = dst.SizeFormatted;
            }
            else
            {
                _txtTargetName.Text = "Aucun disque disponible";
                _txtTargetBus.Text = "-";
                _txtTargetStyle.Text = "-";
                _txtTargetSize.Text = "-";
            }

            // Changer de paire source/destination = nouveau clonage à confirmer
            // (sauf pendant une opération en cours).
            if (!_isBusy)
            {
                // The key joins both identity keys with ">", so swapping source and target gives a
                // different key. With no disks selected at all it is just ">". This makes an
                // earlier confirmation impossible to reuse for another pair.
                string key = (src != null ? src.IdentityKey : "") + ">" + (dst != null ? dst.IdentityKey : "");
                if (key != _lastPairKey)
                {
                    _lastPairKey = key;
                    _chkConfirmClone.IsChecked = false;
                }
            }

            // Runs on every call, including when the pair is unchanged, so an edited checkbox
            // state is also reflected.
            UpdateCloneValidation();
        }

        /// <summary>
        /// Decides whether cloning may start and which message to show, using an ordered chain
        /// where only the first failing check applies. The order is: no source, no target,
        /// differing logical sector sizes, protected target, unchecked confirmation, and finally a
        /// smaller target.
        /// </summary>
        static void UpdateCloneValidation()
        {
            // Pas de revalidation pendant une opération en cours.
            if (_isBusy) return;
            var src = _cmbSource.SelectedItem as DiskInfo;
            var dst = _cmbTarget.SelectedItem as DiskInfo;

            // Both calls happen before any check, and they also run when a side is null.
            WarmHealth(src);
            WarmHealth(dst);
            string msg = "";
            bool ok = true;
            bool danger = false;

            if (src == null)
            {
                ok = false;
                msg = "Aucun disque détecté. Branchez un disque : il sera détecté automatiquement.";
            }
            else if (dst == null)
            {
                ok = false;
                msg = "Branchez le disque de destination : il sera détecté et sélectionné automatiquement.";
            }
            else if (src.LogicalSectorSize != dst.LogicalSectorSize)
            {
                ok = false;
                danger = true;
                msg = "Les deux disques n'ont pas la même taille de secteur (" + src.LogicalSectorSize + " et " + dst.LogicalSectorSize + " octets) : un clonage brut donnerait un disque illisible.";
            }
            else if (dst.IsProtected)
            {
                ok = false;
                danger = true;
                msg =  "Ce disque porte le Windows actuellement en cours d'utilisation : Windows ne permet pas de l'écraser pendant qu'il fonctionne dessus. " +
                       "Pour restaurer ce disque, démarrez l'ordinateur depuis un autre disque (par exemple le disque cloné, ou une clé de dépannage), puis relancez le clonage : ce disque apparaîtra alors comme destination normale.";
            }
            else if (!_chkConfirmClone.IsChecked.GetValueOrDefault())
            {
                ok = false;
                msg = "Dernière étape : cochez la case de confirmation ci-dessus pour activer le bouton « Cloner le disque ».";
            }
            else if (dst.Size < src.Size)
            {
                // Plus petit mais pas bloquant : simple avertissement.
                msg = "⚠ Le disque de destination (" + dst.SizeFormatted + ") est plus petit que la source (" + src.SizeFormatted + "). " +
                      "Si les données tiennent, la partition Windows de la source sera réduite automatiquement puis remise à sa taille d'origine après le clonage.";
            }

            // Only the sector-size and protected-target cases set danger. Every other message,
            // including the smaller-disk warning, uses the secondary brush.
            _txtCloneValidation.Foreground = danger
                ? (Brush)_window.FindResource("DangerRed")
                : (Brush)_window.FindResource("TextSecondary");
            _txtCloneValidation.Text = msg;

            SetActionButtonVisual(_btnClone, ok, false, "Cloner le disque", "");
            // Depends only on the target being protected. It is evaluated even when ok is false
            // for another reason.
            _btnSystemDiskPeClone.Visibility = (dst != null && dst.IsProtected) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Boîte de dialogue "danger" réutilisable : bloc d'avertissement en
        // rouge vif animé avec un point d'exclamation (façon voyant clignotant),
        // condensé clair de ce qui va être perdu (action, nom affiché, numéro,
        // taille, type d'interface, style de partition), et deux boutons très gros.
        // "Annuler" a le focus à l'ouverture -- cliquer "Continuer" doit
        // obligatoirement être un geste délibéré, jamais un simple appui réflexe.
        static bool ShowDangerConfirmDialog(string action, DiskInfo disk, string extraDetail, string okText)
        {
            // Same dialog without the password step.
            return ShowDangerConfirmDialog(action, disk, extraDetail, okText, false);
        }

        // Avec requirePassword : deuxième barrière, le mot de passe d'effacement
        // est demandé avant de confirmer.
        static bool ShowDangerConfirmDialog(string action, DiskInfo disk, string extraDetail, string okText, bool requirePassword)
        {
            var dlgRed = (Color)ColorConverter.ConvertFromString("#C41E3A");
            var dlgRedDeep = (Color)ColorConverter.ConvertFromString("#7E0F22");
            var dlgYellow = (Color)ColorConverter.ConvertFromString("#FFD21F");

            Window dlg = new Window
            {
                Owner = _window, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, Topmost = true, Width = 560, SizeToContent = SizeToContent.Height,
                Background = Brushes.White, Icon = IconData.GetBitmap()
            };
            var dlgBorder = new Border { BorderBrush = new SolidColorBrush(dlgRed), BorderThickness = new Thickness(3) };
            var dlgContent = new StackPanel();
            dlgBorder.Child = dlgContent;

            // ----- Bandeau d'alerte animé en haut -----
            var warnArea = new LinearGradientBrush(dlgRed, dlgRedDeep, 90);
            var warnBand = new Border { Background = warnArea, Padding = new Thickness(24, 22, 24, 20) };
            var warnPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // Triangle d'alerte jaune vif avec un point d'exclamation centré.
            var glyphCanvas = new Canvas { Width = 112, Height = 100, HorizontalAlignment = HorizontalAlignment.Center,
                                           RenderTransformOrigin = new Point(0.5, 0.6) };
            var triShape = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M56,5 L107,94 L5,94 Z"),
                Fill = new SolidColorBrush(dlgYellow), Stroke = Brushes.White, StrokeThickness = 6,
                StrokeLineJoin = PenLineJoin.Round
            };
            triShape.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.55
            };
            glyphCanvas.Children.Add(triShape);
            var bang = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M49.5,33 L62.5,33 L60,66 L52,66 Z"),
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A1A"))
            };
            glyphCanvas.Children.Add(bang);
            var bangDot = new Ellipse { Width = 11, Height = 11, Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A1A")) };
            // With a width of 11, a left edge of 50.5 centres the dot on x = 56, which lines it up
            // under the bar and the triangle apex.
            Canvas.SetLeft(bangDot, 50.5); Canvas.SetTop(bangDot, 72);
            glyphCanvas.Children.Add(bangDot);

            // Léger battement de cœur sur l'ensemble du triangle pour attirer l'œil
            // avant même de lire le message.
            var pulse = new ScaleTransform(1, 1);
            glyphCanvas.RenderTransform = pulse;
            // Grows from 1.0 to 1.14 over 520 ms and then shrinks back thanks to AutoReverse, so
            // one full beat lasts 1040 ms and repeats until stopped. The same animation drives
            // both axes, so the glyph scales evenly.
            var pulseAnim = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.14, TimeSpan.FromMilliseconds(520))
            {
                AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase()
            };
            pulse.BeginAnimation(ScaleTransform.ScaleXProperty, pulseAnim);
            pulse.BeginAnimation(ScaleTransform.ScaleYProperty, pulseAnim);

            warnPanel.Children.Add(glyphCanvas);
            warnPanel.Children.Add(new TextBlock
            {
                Text = "DANGER", FontSize = 34, FontWeight = FontWeights.ExtraBold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0)
            });
            warnPanel.Children.Add(new TextBlock
            {
                Text = "Ce disque va être " + action + " !", FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(dlgYellow), HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
            });
            warnBand.Child = warnPanel;
            dlgContent.Children.Add(warnBand);

            var lower = new StackPanel { Margin = new Thickness(28, 22, 28, 24) };

            lower.Children.Add(new TextBlock
            {
                Text = "TOUTES LES INFORMATIONS de ce disque seront définitivement perdues. Cette action est irréversible : aucune récupération ne sera possible.",
                FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(dlgRed),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
            });

            // Only BusType 7 shows the "EXTERNE (USB)" label in the type badge; any other value
            // shows the internal-disk label.
            bool isUsb = disk.BusType == 7;
            var badge = new Border
            {
                Background = (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FDECEF")),
                BorderBrush = new SolidColorBrush(dlgRed), BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 12)
            };
            var badgeGrid = new Grid();
            badgeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            badgeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var badgeText = new StackPanel();
            badgeText.Children.Add(new TextBlock
            {
                Text = "Disque " + disk.Number + "  —  " + disk.DisplayName, FontSize = 14.5, FontWeight = FontWeights.Bold,
                Foreground = (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#24272D")), TextWrapping = TextWrapping.Wrap
            });
            badgeText.Children.Add(new TextBlock
            {
                Text = disk.SizeFormatted + "  ·  " + disk.BusTypeName + "  ·  " + disk.PartitionStyleName +
                       (string.IsNullOrEmpty(disk.SerialNumber) ? "" : "  ·  N° " + disk.SerialNumber.Trim()),
                FontSize = 11.5, Foreground = (Brush)_window.FindResource("TextSecondary"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
            badgeGrid.Children.Add(badgeText);

            var typeBadge = new Border
            {
                Background = new SolidColorBrush(dlgRed), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
            };
            typeBadge.Child = new TextBlock
            {
                Text = isUsb ? "EXTERNE (USB)" : "DISQUE INTERNE", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White
            };
            Grid.SetColumn(typeBadge, 1);
            badgeGrid.Children.Add(typeBadge);

            badge.Child = badgeGrid;
            lower.Children.Add(badge);

            // A null or empty extraDetail adds nothing. Otherwise it is trimmed and shown under
            // the disk badge.
            if (!string.IsNullOrEmpty(extraDetail))
            {
                lower.Children.Add(new TextBlock
                {
                    Text = extraDetail.Trim(), FontSize = 12, Foreground = (Brush)_window.FindResource("TextSecondary"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
                });
            }

            // These stay null unless requirePassword is set. The click handler only touches them
            // inside the requirePassword branch.
            PasswordBox pwBox = null;
            TextBlock pwErr = null;
            if (requirePassword)
            {
                lower.Children.Add(new TextBlock
                {
                    Text = "Mot de passe requis pour confirmer :", FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 6)
                });
                pwBox = new PasswordBox
                {
                    FontSize = 14, Padding = new Thickness(8),
                    BorderBrush = new SolidColorBrush(dlgRed), BorderThickness = new Thickness(1.5)
                };
                lower.Children.Add(pwBox);
                pwErr = new TextBlock
                {
                    FontSize = 12, Foreground = new SolidColorBrush(dlgRed), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed
                };
                lower.Children.Add(pwErr);
            }

            // The star column takes up the free space, which pushes the two auto-sized buttons to
            // the right edge with Cancel to the left of the confirm button.
            var btnGrid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var cancelBtn = MakeFlatButton("Annuler", (Color)ColorConverter.ConvertFromString("#DDE1E7"), (Color)ColorConverter.ConvertFromString("#24272D"));
            cancelBtn.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(cancelBtn, 1);

            var okBtn = MakeFlatButton(okText, dlgRed, Colors.White);
            Grid.SetColumn(okBtn, 2);

            btnGrid.Children.Add(cancelBtn);
            btnGrid.Children.Add(okBtn);
            lower.Children.Add(btnGrid);
            dlgContent.Children.Add(lower);
            dlg.Content = dlgBorder;

            cancelBtn.Click += delegate { dlg.DialogResult = false; };
            // Returning without setting DialogResult keeps the dialog open, so both password
            // errors let the user try again.
            okBtn.Click += delegate
            {
                if (requirePassword)
                {
                    // When no password has been configured, confirmation is refused outright
                    // rather than accepted without one.
                    if (!EraseGuard.IsConfigured(_settings))
                    {
                        pwErr.Text = "Aucun mot de passe n'a encore été configuré pour cette opération : impossible de continuer.";
                        pwErr.Visibility = Visibility.Visible;
                        return;
                    }
                    // A wrong entry clears the box and moves the focus back to it, ready for
                    // another attempt.
                    if (!EraseGuard.Verify(_settings, pwBox.Password))
                    {
                        pwErr.Text = "Mot de passe incorrect.";
                        pwErr.Visibility = Visibility.Visible;
                        pwBox.Password = "";
                        pwBox.Focus();
                        return;
                    }
                }
                // In a window opened with ShowDialog, setting DialogResult closes it and becomes
                // the value that ShowDialog returns.
                dlg.DialogResult = true;
            };
            dlg.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) dlg.DialogResult = false; };
            // Focus goes to Cancel once the window is loaded, so a reflexive Enter press does not
            // trigger the destructive button.
            dlg.Loaded += delegate { cancelBtn.Focus(); };
            AlarmSound.StopOnInteraction(dlg);
            dlg.Closed += delegate { pulse.BeginAnimation(ScaleTransform.ScaleXProperty, null); };

            // The alarm starts only after every handler is attached and just before the modal loop
            // blocks.
            AlarmSound.Start(true);
            return dlg.ShowDialog() == true;
        }

        /// <summary>
        /// Sets or changes the erase password that ShowDangerConfirmDialog checks. When a password
        /// already exists, the current one must be entered first.
        /// </summary>
        static void ShowErasePasswordSettingsDialog()
        {
            // Read once when the dialog opens, so the current-password field and the check in the
            // Save handler always agree.
            bool hasExisting = EraseGuard.IsConfigured(_settings);

            StackPanel content, buttonsRow;
            Window dlg = MakeToolWindow("Mot de passe d'effacement", 440, 480, out content, out buttonsRow);

            var sub = _window.FindResource("TextSecondary") as Brush;
            content.Children.Add(Tb("Ce mot de passe est demandé avant tout effacement de disque ou clonage inverse sur un disque interne.", 12.5, FontWeights.Normal, sub, new Thickness(0, 0, 0, 16)));

            PasswordBox currentBox = null;
            if (hasExisting)
            {
                content.Children.Add(Tb("Mot de passe actuel :", 12.5, FontWeights.SemiBold, _window.FindResource("TextPrimary") as Brush, new Thickness(0, 0, 0, 6)));
                currentBox = new PasswordBox { FontSize = 14, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 14) };
                content.Children.Add(currentBox);
            }
            else
            {
                content.Children.Add(Tb("Aucun mot de passe n'est configuré pour le moment : définissez-en un ci-dessous.", 12, FontWeights.Normal, sub, new Thickness(0, 0, 0, 14)));
            }

            content.Children.Add(Tb("Nouveau mot de passe :", 12.5, FontWeights.SemiBold, _window.FindResource("TextPrimary") as Brush, new Thickness(0, 0, 0, 6)));
            var newBox = new PasswordBox { FontSize = 14, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 14) };
            content.Children.Add(newBox);

            content.Children.Add(Tb("Confirmer le nouveau mot de passe :", 12.5, FontWeights.SemiBold, _window.FindResource("TextPrimary") as Brush, new Thickness(0, 0, 0, 6)));
            var confirmBox = new PasswordBox { FontSize = 14, Padding = new Thickness(8) };
            content.Children.Add(confirmBox);

            var errText = Tb("", 12, FontWeights.Normal, _window.FindResource("DangerRed") as Brush, new Thickness(0, 10, 0, 0));
            errText.Visibility = Visibility.Collapsed;
            content.Children.Add(errText);

            var cancelBtn = MakeFlatButton("Annuler", Color.FromRgb(0xEE, 0xF0, 0xF3), Color.FromRgb(0x24, 0x27, 0x2D));
            cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            // Closes without touching the settings.
            cancelBtn.Click += delegate { dlg.Close(); };
            buttonsRow.Children.Add(cancelBtn);

            var saveBtn = MakeFlatButton("Enregistrer", AccentColor, Colors.White);
            // Checks run in order and stop at the first error: the current password (only when one
            // exists), a minimum length of 4, then equality with the confirmation. For example,
            // "abc" is rejected for length even if both boxes match.
            saveBtn.Click += delegate
            {
                if (hasExisting && !EraseGuard.Verify(_settings, currentBox.Password))
                {
                    errText.Text = "Mot de passe actuel incorrect.";
                    errText.Visibility = Visibility.Visible;
                    return;
                }
                if (newBox.Password.Length < 4)
                {
                    errText.Text = "Le nouveau mot de passe doit contenir au moins 4 caractères.";
                    errText.Visibility = Visibility.Visible;
                    return;
                }
                if (newBox.Password != confirmBox.Password)
                {
                    errText.Text = "Les deux mots de passe ne correspondent pas.";
                    errText.Visibility = Visibility.Visible;
                    return;
                }

                // Only the hash returned by EraseGuard.HashPassword is assigned to the settings,
                // which are saved before the window closes. The success dialog opens only after
                // this dialog has closed.
                _settings.ErasePasswordHash = EraseGuard.HashPassword(newBox.Password);
                _settings.Save();
                dlg.Close();
                ShowResultDialog("success", "Mot de passe mis à jour", "Le mot de passe d'effacement a été changé avec succès.");
            };
            buttonsRow.Children.Add(saveBtn);

            dlg.ShowDialog();
        }

        static bool ShowConfirmDialog(string title, string msg)
        {
            return ShowConfirmDialog(title, msg, "Continuer", "Annuler");
        }

        static bool ShowConfirmDialog(string title, string msg, string okText, string cancelText)
        {
            bool _d;
            Window dlg = BuildMessageDialog("warning", title, msg, null, null, okText, cancelText, out _d);
            // The flag array is captured right after building and before ShowDialog, so later
            // dialogs that reassign the field cannot change this result. A null flag counts as
            // cancel.
            bool[] flag = _lastConfirmFlag;  // assigné par BuildMessageDialog, lu une fois la fenêtre fermée
            dlg.ShowDialog();
            return flag != null && flag[0];
        }

        // Ajoute au message d'erreur brut une piste de diagnostic (câble ou
        // port USB) et rappelle que l'application a déjà réessayé.
        static string FriendlyIoErrorDetail(string rawMessage)
        {
            string tip = "\n\nCela ressemble à un problème de connexion (câble ou port USB). L'application a déjà réessayé automatiquement plusieurs fois avant d'abandonner. Essayez un autre câble ou un port USB directement sur la carte mère, puis relancez l'opération.";
            return (rawMessage ?? "") + tip;
        }

        // Petite fenêtre de constat. "headline" = titre,
        // "detail" = explication facultative.
        // Avec actionText/action : un bouton d'action additionnel à côté de "OK".
        static void ShowResultDialog(string kind, string headline, string detail)
        {
            ShowResultDialog(kind, headline, detail, null, null);
        }

        /// <summary>
        /// While an end context is set, the dialog and its numbers are recorded in _endDialog and
        /// _endDialogNumbers for as long as the dialog is open. The finally block clears both even
        /// if ShowDialog throws.
        /// </summary>
        static void ShowResultDialog(string kind, string headline, string detail, string actionText, Action action)
        {
            Window dlg = BuildResultDialog(kind, headline, detail, actionText, action);
            if (_endCtxNumbers != null) { _endDialog = dlg; _endDialogNumbers = _endCtxNumbers; }
            try { dlg.ShowDialog(); } finally { _endDialog = null; _endDialogNumbers = null; }
        }

        static Window BuildResultDialog(string kind, string headline, string detail)
        {
            return BuildResultDialog(kind, headline, detail, null, null);
        }

        /// <summary>
        /// Builds a dialog with only an OK button, since the cancel text is null. The confirmation
        /// flag output is discarded.
        /// </summary>
        static Window BuildResultDialog(string kind, string headline, string detail, string actionText, Action action)
        {
            bool _d;
            return BuildMessageDialog(kind, headline, detail, actionText, action, "OK", null, out _d);
        }

        // Sépare un long détail en un résumé (premier paragraphe, éventuellement
        // le deuxième et le dernier, plus les avertissements courts) et le reste.
        internal static void SplitForDialog(string detail, bool keepLast, out string summary, out string rest)
        {
            summary = "";
            rest = "";
            // Null or empty input leaves both outputs as empty strings.
            if (string.IsNullOrEmpty(detail)) return;
            var chunks = new List<string>(detail.Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries));
            var kept = new List<string>();
            var moved = new List<string>();
            int budget = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                // Trimming removes stray newlines that remain when three or more newlines separate
                // paragraphs. A paragraph that becomes empty is skipped without affecting the
                // index checks.
                string c = chunks[i].Trim('\n', ' ');
                if (c.Length == 0) continue;
                bool must = i == 0 || (keepLast && (i == 1 || i == chunks.Count - 1));
                bool hint = c.StartsWith("⚠") || c.StartsWith("↘");
                // The budget also counts the mandatory paragraphs. For example, if the first
                // paragraph has 500 characters, a 150-character ⚠ paragraph gives 650, which is
                // over 600, so it moves to rest. A 90-character one gives 590 and stays.
                if (must || (hint && budget + c.Length <= 600))
                {
                    kept.Add(c);
                    budget += c.Length;
                }
                else
                {
                    moved.Add(c);
                }
            }
            // Premier paragraphe trop long : coupé à la dernière fin de phrase
            // avant 380 caractères, la suite passe dans le reste.
            if (kept.Count > 0 && kept[0].Length > 420)
            {
                string first = kept[0];
                // LastIndexOf searches backwards from index 380, so the cut is the last sentence
                // end at or before that point.
                int cut = first.LastIndexOf(". ", 380, StringComparison.Ordinal);
                // A cut at 120 or earlier, or no match at all, leaves the paragraph whole. For
                // example, with a 500-character paragraph and a ". " at index 300, the summary
                // keeps characters 0 to 300 including the full stop, and the text from index 302
                // onward is moved to the front of rest.
                if (cut > 120)
                {
                    kept[0] = first.Substring(0, cut + 1);
                    moved.Insert(0, first.Substring(cut + 2));
                }
            }
            // Both parts are joined with blank lines, so each can be passed through this method
            // again and split the same way.
            summary = string.Join("\n\n", kept.ToArray());
            rest = string.Join("\n\n", moved.ToArray());
        }
    }
}

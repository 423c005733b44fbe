/*
 * Builds and shows the dialog where the user picks several destination disks for a disk clone or
 * an image deployment, then passes the checked disks to RunMultiSession. The input is checked
 * first: a source disk from the clone screen, or a whole-disk image with valid unattend answers if
 * that option is on. The license is checked next, and the state goes into a MultiCtx that is also
 * published in _activeMulti. Each candidate disk becomes a clickable card whose checkbox maps to
 * its DiskInfo in c.Choices, and one shared refresh closure updates the count, the card highlight
 * and the Start button after every click. In preview mode, sample disks are shown and
 * RenderMultiPreview takes over instead of ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// deploy picks the mode: true reads the image fields chosen on the deploy screen, false
        /// reads the source disk chosen on the clone screen. Every later branch and label depends
        /// on it.
        /// </summary>
        private static void ShowMultiTargetDialogCore(bool deploy)
        {
            // c holds all the state shared by the event-handler closures below and by
            // RunMultiSession and AddDisks, so it must be filled before any handler runs.
            MultiCtx c = new MultiCtx();
            c.Deploy = deploy;

            // Preview mode replaces _allDisks with the preview list and takes its first entry as
            // the source, with smart copy on.
            if (_multiPreviewDir != null)
            {
                // Aperçu visuel : faux contenu, aucune opération matérielle.
                _allDisks = MakePreviewDisks();
                c.Source = _allDisks[0];
                c.Smart = true;
            }
            else if (!deploy)
            {
                // The source comes from the clone screen's combo box. It is null when nothing is
                // selected there, and the dialog then stops with a warning.
                c.Source = (DiskInfo)_cmbSource.SelectedItem;
                if (c.Source == null)
                {
                    ShowResultDialog("warning", "Aucune source", "Choisissez d'abord le disque source dans l'écran de clonage.");
                    return;
                }
                // A protected source always forces smart copy, whatever the main screen's checkbox
                // says. The matching option checkbox further down is disabled in that case.
                c.Smart = c.Source.IsProtected || (_chkSmartClone.IsChecked == true);
            }
            else
            {
                c.Image = _deployImageInfo;
                c.ImagePath = _deployImagePath;
                // Both the image info and the path are needed. The path gives the header's file
                // name, and the info gives the data size, minimum target size and sector size used
                // below.
                if (c.Image == null || string.IsNullOrEmpty(c.ImagePath))
                {
                    ShowResultDialog("warning", "Aucune image", "Choisissez d'abord le fichier image à déployer.");
                    return;
                }
                // Partition images are refused here. Only whole-disk images go on to the
                // multi-disk flow.
                if (c.Image.IsPartitionImage)
                {
                    ShowResultDialog("warning", "Image de partition",
                        "Le déploiement vers plusieurs disques ne concerne que les images de DISQUE entier. Déployez les images de partition une par une.");
                    return;
                }
                if (_chkUnattend.IsChecked == true)
                {
                    // The unattend answers are taken once, when the dialog opens. Validate returns
                    // an empty string when they are valid, and any other text is shown to the user
                    // as is.
                    c.Unattend = CurrentUnattend();
                    string uaErrors = UnattendBuilder.Validate(c.Unattend);
                    if (uaErrors.Length > 0)
                    {
                        ShowResultDialog("warning", "Réponses automatiques invalides",
                            uaErrors + "\n\nCorrigez-les avec le bouton « Paramètres... », ou décochez l'option.");
                        return;
                    }
                }
            }

            // The license check is skipped in preview. It comes after the input checks, so a
            // missing source or image is reported first.
            if (_multiPreviewDir == null && !EnsureLicensed()) return;

            string title = deploy ? "Déployer l'image vers plusieurs disques" : "Cloner vers plusieurs disques";

            StackPanel rootPanel, footer;
            // MakeToolWindow returns the root and footer panels through its out parameters.
            // Everything below is added to one of these two panels.
            Window dlg = MakeToolWindow(title, 780, 820, out rootPanel, out footer);
            c.Dlg = dlg;
            // The context is published before the window is shown. The Closed handler clears it
            // only if it still points to this same context.
            _activeMulti = c;

            Brush textPrimary = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");
            Brush textMuted = (Brush)_window.FindResource("TextMuted");

            // En-tête : ce que l'on copie, disque source ou image.
            Border header = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderBrush = BrH("#D6E3F5"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 15, 18, 15),
                Margin = new Thickness(0, 0, 0, 18)
            };
            header.Background = new System.Windows.Media.LinearGradientBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F6F9FE"),
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EAF2FC"), 0);
            Grid headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel srcInfo = new StackPanel { Orientation = Orientation.Horizontal };
            srcInfo.Children.Add(MkIconBadge(deploy ? IconImage : IconDisk, "#FFFFFF", AccentHex, 46));
            StackPanel srcText = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            srcText.Children.Add(Tb(deploy ? "IMAGE À DÉPLOYER" : "DISQUE SOURCE", 10.5, FontWeights.Bold, textMuted, new Thickness(0, 0, 0, 2)));
            StackPanel srcName = new StackPanel { Orientation = Orientation.Horizontal };
            // The header title is the image file name in deploy mode, or the disk number and name
            // in clone mode.
            string srcTitle = deploy ? Path.GetFileName(c.ImagePath) : ("Disque " + c.Source.Number + " — " + c.Source.DisplayName);
            TextBlock tbSrc = Tb(srcTitle, 15, FontWeights.SemiBold, textPrimary, new Thickness(0));
            tbSrc.TextTrimming = TextTrimming.CharacterEllipsis;
            tbSrc.MaxWidth = 330;
            srcName.Children.Add(tbSrc);
            if (!deploy && c.Source.IsProtected)
                srcName.Children.Add(MkChip("SYSTÈME", "#FFFFFF", "#C41E3A", new Thickness(10, 0, 0, 0)));
            srcText.Children.Add(srcName);
            // In deploy mode the subtitle shows the image's data size, which is also the per-disk
            // write estimate used by refresh.
            srcText.Children.Add(Tb(deploy ? (c.Image.SourceName + "  ·  " + PartitionInfo.FormatBytes((ulong)c.Image.DataBytes) + " de données") : DiskSubtitle(c.Source),
                                     12, FontWeights.Normal, textSecondary, new Thickness(0, 2, 0, 0)));
            srcInfo.Children.Add(srcText);
            Grid.SetColumn(srcInfo, 0);
            headerGrid.Children.Add(srcInfo);

            Border arrow = MkIconBadge(IconArrow, AccentHex, "#FFFFFF", 36);
            arrow.Margin = new Thickness(14, 0, 14, 0);
            Grid.SetColumn(arrow, 1);
            headerGrid.Children.Add(arrow);

            StackPanel countBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 120 };
            // These three text blocks are kept in c so refresh can rewrite the selection count,
            // its label and the write estimate.
            c.CountNumber = new TextBlock { Text = "0", FontSize = 30, FontWeight = FontWeights.Bold, Foreground = BrH(AccentHex), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, -4, 0, -4) };
            c.CountLabel = Tb("disque sélectionné", 12, FontWeights.SemiBold, textPrimary, new Thickness(0));
            c.WriteHint = Tb("", 11, FontWeights.Normal, textSecondary, new Thickness(0, 2, 0, 0));
            countBox.Children.Add(c.CountNumber);
            countBox.Children.Add(c.CountLabel);
            countBox.Children.Add(c.WriteHint);
            Grid.SetColumn(countBox, 2);
            headerGrid.Children.Add(countBox);

            header.Child = headerGrid;
            rootPanel.Children.Add(header);

            // SelectionPanel groups every selection-phase control: the destination header, the
            // cards, the options, the warning and the validation text. ProgressPanel is kept
            // separate and starts collapsed.
            c.SelectionPanel = new StackPanel();
            rootPanel.Children.Add(c.SelectionPanel);

            Grid destHeader = new Grid { Margin = new Thickness(2, 0, 2, 8) };
            destHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            destHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            destHeader.Children.Add(Tb("DISQUES DE DESTINATION", 11, FontWeights.Bold, textMuted, new Thickness(0)));
            StackPanel selectLinks = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock tbAll = new TextBlock { Text = "Tout sélectionner", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BrH(AccentHex), Cursor = System.Windows.Input.Cursors.Hand };
            TextBlock tbSep = new TextBlock { Text = "   ·   ", FontSize = 12, Foreground = textMuted };
            TextBlock tbNone = new TextBlock { Text = "Aucun", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BrH(AccentHex), Cursor = System.Windows.Input.Cursors.Hand };
            selectLinks.Children.Add(tbAll);
            selectLinks.Children.Add(tbSep);
            selectLinks.Children.Add(tbNone);
            Grid.SetColumn(selectLinks, 1);
            destHeader.Children.Add(selectLinks);
            c.SelectionPanel.Children.Add(destHeader);

            // Diagnostic : ce que l'outil voit réellement. Utile pour comprendre
            // un disque qui manque ou une puce au mauvais endroit — les puces
            // reflètent le type de bus annoncé par Windows, pas la réalité.
            if (_multiPreviewDir == null && !_multiSkipPrep)
            {
                // WarmHealth runs on the source (clone only) and on each non-protected disk. It is
                // skipped in preview or when _multiSkipPrep is set.
                if (!deploy) WarmHealth(c.Source);
                foreach (var wd in _allDisks)
                    if (!wd.IsProtected) WarmHealth(wd);
            }

            // The diagnostic text lists every known disk, including the ones that are not offered,
            // with bus, sector size and system/offline flags. This makes a missing card
            // explainable from the file.
            var diag = new System.Text.StringBuilder();
            diag.AppendLine(DateTime.Now.ToString("s") + "  Ouverture (" + (deploy ? "déploiement" : "clonage")
                + ") — " + _allDisks.Count + " disque(s) connu(s)" + (deploy ? "" : ", source = disque " + c.Source.Number + " " + c.Source.DisplayName + " " + c.Source.SizeFormatted));
            foreach (DiskInfo dd in _allDisks)
            {
                diag.AppendLine("   disque " + dd.Number + " | " + dd.DisplayName + " | " + dd.SizeFormatted
                    + " | bus " + dd.BusTypeName + " | secteur " + dd.LogicalSectorSize
                    + " | système=" + dd.IsProtected + " | hors ligne=" + dd.IsOffline);
                // Protected disks are logged but never offered. In clone mode the source disk is
                // also skipped by number.
                if (dd.IsProtected) continue;
                if (!deploy && dd.Number == c.Source.Number) continue;

                string moveBlock = "", moveNote = "";
                if (!deploy)
                {
                    // In clone mode a sector-size mismatch blocks the disk, and a smaller disk
                    // only gets a note. For example, a 512-byte source with a 4096-byte target is
                    // blocked. A 500 GB source with a 256 GB target of the same sector size stays
                    // selectable, with SmallerDiskNote shown.
                    if (dd.LogicalSectorSize != c.Source.LogicalSectorSize)
                        moveBlock = "Taille de secteur différente de la source (" + dd.LogicalSectorSize + " et " + c.Source.LogicalSectorSize + " octets).";
                    else if (dd.Size < c.Source.Size)
                        moveNote = SmallerDiskNote(c.Source, dd);
                }
                else
                {
                    // In deploy mode a disk smaller than MinTargetBytes is blocked. The
                    // sector-size check applies only when the image records a sector size above
                    // zero.
                    if (dd.Size < (ulong)c.Image.MinTargetBytes)
                        moveBlock = "Trop petit pour cette image (minimum " + PartitionInfo.FormatBytes((ulong)c.Image.MinTargetBytes) + ").";
                    else if (c.Image.SectorSize > 0 && (int)dd.LogicalSectorSize != c.Image.SectorSize)
                        moveBlock = "Taille de secteur différente de l'image.";
                }
                // A disk is selectable exactly when no blocking reason was set. The note text
                // never blocks.
                bool movable = moveBlock.Length == 0;

                // Carte de sélection : toute la ligne est cliquable.
                Border card = new Border
                {
                    BorderBrush = BrH("#E1E7F0"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 11, 14, 11),
                    Margin = new Thickness(0, 0, 0, 8),
                    Background = System.Windows.Media.Brushes.White,
                    Cursor = movable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                    Opacity = movable ? 1.0 : 0.62
                };
                // Card columns: checkbox, icon, text that stretches, and bus chip on the right.
                Grid cardGrid = new Grid();
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Tag links the checkbox back to its card so refresh can restyle the card from
                // c.Choices alone. Blocked disks get a disabled checkbox but are still added to
                // Choices.
                CheckBox cb = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 14, 0),
                    IsEnabled = movable,
                    Style = (Style)_window.FindResource("LightCheck"),
                    Tag = card
                };
                Grid.SetColumn(cb, 0);
                cardGrid.Children.Add(cb);
                Border diskIcon = MkIconBadge(IconDisk, movable ? "#FFFFFF" : "#8A94A6", movable ? "#5B7FB0" : "#E7EAF0", 38);
                diskIcon.Margin = new Thickness(0, 0, 14, 0);
                Grid.SetColumn(diskIcon, 1);
                cardGrid.Children.Add(diskIcon);
                StackPanel diskText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                TextBlock tbDisk = Tb("Disque " + dd.Number + " — " + dd.DisplayName, 13.5, FontWeights.SemiBold, textPrimary, new Thickness(0));
                tbDisk.TextTrimming = TextTrimming.CharacterEllipsis;
                diskText.Children.Add(tbDisk);
                diskText.Children.Add(Tb(DiskSubtitle(dd), 11.5, FontWeights.Normal, textSecondary, new Thickness(0, 2, 0, 0)));
                // A blocked card shows its reason in red. A selectable card with a size note shows
                // it in amber instead. Only one of the two can appear.
                if (!movable)
                    diskText.Children.Add(Tb("Incompatible : " + moveBlock, 11.5, FontWeights.SemiBold, BrH("#C41E3A"), new Thickness(0, 5, 0, 0)));
                else if (moveNote.Length > 0)
                    diskText.Children.Add(Tb("↘ " + moveNote, 11.5, FontWeights.SemiBold, BrH("#9A5B00"), new Thickness(0, 5, 0, 0)));
                Grid.SetColumn(diskText, 2);
                cardGrid.Children.Add(diskText);
                string chipBg;
                // BusChipColors returns the chip's foreground colour and gives the background
                // through the out parameter.
                string chipFg = BusChipColors(dd, out chipBg);
                Border busChip = MkChip(dd.BusTypeName, chipFg, chipBg, new Thickness(10, 0, 0, 0));
                Grid.SetColumn(busChip, 3);
                cardGrid.Children.Add(busChip);
                card.Child = cardGrid;
                // Choices is keyed by checkbox. Incompatible disks are included too, so
                // Choices.Count counts every non-protected, non-source disk, not only the
                // selectable ones.
                c.Choices[cb] = dd;
                c.SelectionPanel.Children.Add(card);

                // Only selectable cards react to a click. Setting IsChecked in code does not raise
                // Click, so the handler raises ClickEvent itself, and that lets the refresh
                // handler attached to each checkbox run.
                if (movable)
                    card.MouseLeftButtonUp += (s, e) => { cb.IsChecked = !(cb.IsChecked == true); cb.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
            }
            // The "proposed" count written to the file uses Choices.Count, so it includes the
            // incompatible disks.
            diag.AppendLine("   => " + c.Choices.Count + " disque(s) proposé(s) comme destination");
            // The diagnostic file sits next to the executable and is appended to, never replaced.
            // A failed write is ignored so the dialog still opens.
            try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "multi-diagnostic.txt"), diag.ToString()); } catch { }

            // This message appears only when there is no candidate disk at all. If every candidate
            // is merely incompatible, the cards are shown instead.
            if (c.Choices.Count == 0)
            {
                c.SelectionPanel.Children.Add(Tb("Aucun disque de destination disponible. Branchez-les puis rouvrez cette fenêtre.", 12.5, FontWeights.SemiBold, BrH("#C41E3A"), new Thickness(2, 4, 0, 10)));
            }

            Border optBox = new Border
            {
                BorderBrush = BrH("#E1E7F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 10, 0, 12),
                Background = BrH("#FAFBFD")
            };
            StackPanel optPanel = new StackPanel();
            // Smart copy can only be changed in clone mode, and only for a non-protected source.
            // Its Click handler writes straight into c.Smart.
            if (!deploy)
            {
                CheckBox smartCb = new CheckBox
                {
                    Style = (Style)_window.FindResource("LightCheck"),
                    IsChecked = c.Smart,
                    IsEnabled = !c.Source.IsProtected,
                    Content = "Copie intelligente : ignorer l'espace libre (beaucoup plus rapide)"
                };
                smartCb.Click += (s, e) => { c.Smart = smartCb.IsChecked == true; };
                optPanel.Children.Add(smartCb);
                if (c.Source.IsProtected)
                    optPanel.Children.Add(Tb("Le disque source est celui sur lequel Windows fonctionne : la copie intelligente est obligatoire, elle lit un instantané Windows cohérent plutôt que le système en cours d'écriture. Les instantanés sont créés un à un.", 11.5, FontWeights.Normal, BrH("#9A5B00"), new Thickness(26, 6, 0, 0)));
            }
            // This note appears only when deploying with unattend answers. The same answers, and
            // so the same computer name, go to every disk.
            if (deploy && c.Unattend != null)
                optPanel.Children.Add(Tb("Réponses automatiques actuelles (nom « " + c.Unattend.ComputerName + " », langue " + c.Unattend.Language + ") appliquées à chaque disque : le nom d'ordinateur sera donc le même partout.", 11.5, FontWeights.Normal, textSecondary, new Thickness(0)));
            optPanel.Children.Add(Tb("Chaque disque est indépendant : vous pouvez en ajouter d'autres à tout moment pendant la copie (bouton « Ajouter des disques »), et remplacer un disque en échec sans arrêter les autres.", 11.5, FontWeights.SemiBold, BrH(AccentHex), new Thickness(0, 8, 0, 0)));
            StackPanel parRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            parRow.Children.Add(new TextBlock { Text = "Copies en même temps :", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = textPrimary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            List<ParallelChoice> parChoices = new List<ParallelChoice>();
            // Allowed values for the number of simultaneous copies. The value 0 is shown as
            // "Toutes", meaning no limit.
            foreach (int pv in new int[] { 2, 3, 4, 6, 8, 10, 0 })
                parChoices.Add(new ParallelChoice { Value = pv, HeaderLabel = pv == 0 ? "Toutes" : pv.ToString() });
            ComboBox parCombo = new ComboBox
            {
                Style = (Style)_window.FindResource("LightCombo"),
                Width = 120, Height = 32,
                ItemsSource = parChoices,
                DisplayMemberPath = "HeaderLabel"
            };
            // The saved setting is preselected when it matches an entry. Otherwise index 3, which
            // is 6, is shown. The handler is attached after this line, so a saved 5 stays 5 in the
            // settings while the combo shows 6, until the user picks something.
            parCombo.SelectedItem = parChoices.Find(pc => pc.Value == _settings.MaxParallelCopies) ?? parChoices[3];
            parCombo.SelectionChanged += (s, e) =>
            {
                ParallelChoice picked = parCombo.SelectedItem as ParallelChoice;
                // The setting is saved only when the picked value differs from the stored one, so
                // reselecting the same value writes nothing.
                if (picked != null && picked.Value != _settings.MaxParallelCopies)
                {
                    _settings.MaxParallelCopies = picked.Value;
                    _settings.Save();
                }
            };
            parRow.Children.Add(parCombo);
            parRow.Children.Add(new TextBlock { Text = "  Les suivants attendent leur tour.", FontSize = 11.5, Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center });
            optPanel.Children.Add(parRow);
            // The top margin is 8 except when deploying with the unattend note present, where it
            // is 6. The capacity sentence appears only when AutoMaximizeWindows is on.
            optPanel.Children.Add(Tb("Après la copie, pour chaque disque : nouvelle identité, réparation du démarrage" + (_settings.AutoMaximizeWindows ? ", puis utilisation de toute la capacité (partition Windows agrandie)." : "."), 11.5, FontWeights.Normal, textSecondary, new Thickness(0, (deploy && c.Unattend == null) || !deploy ? 8 : 6, 0, 0)));
            optBox.Child = optPanel;
            c.SelectionPanel.Children.Add(optBox);

            Border warn = new Border
            {
                Background = BrH("#FDECEF"),
                BorderBrush = BrH("#F3C1CA"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 6)
            };
            Grid warnGrid = new Grid();
            warnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            warnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border warnIcon = MkIconBadge(IconWarn, "#FFFFFF", "#C41E3A", 34);
            warnIcon.Margin = new Thickness(0, 0, 12, 0);
            warnIcon.VerticalAlignment = VerticalAlignment.Top;
            warnGrid.Children.Add(warnIcon);
            StackPanel warnText = new StackPanel();
            Grid.SetColumn(warnText, 1);
            warnText.Children.Add(Tb("Action irréversible", 12.5, FontWeights.Bold, BrH("#C41E3A"), new Thickness(0, 0, 0, 5)));
            // The confirmation checkbox is required by both refresh and the Start handler before
            // any copy can begin.
            c.Confirm = new CheckBox
            {
                Style = (Style)_window.FindResource("LightCheck"),
                Content = "Je comprends que TOUTES LES DONNÉES des disques cochés seront définitivement effacées."
            };
            warnText.Children.Add(c.Confirm);
            warnGrid.Children.Add(warnText);
            warn.Child = warnGrid;
            c.SelectionPanel.Children.Add(warn);

            c.Validation = Tb("", 12, FontWeights.Normal, BrH("#C41E3A"), new Thickness(2, 4, 0, 4));
            c.SelectionPanel.Children.Add(c.Validation);

            c.ProgressPanel = new StackPanel { Visibility = Visibility.Collapsed };
            rootPanel.Children.Add(c.ProgressPanel);

            c.CloseBtn = MakeFlatButton("Fermer", System.Windows.Media.Color.FromRgb(238, 240, 243), System.Windows.Media.Color.FromRgb(36, 39, 45));
            c.CloseBtn.Margin = new Thickness(0, 0, 10, 0);
            // Closing is ignored while a session is starting, running or ending. The Closing
            // handler below enforces the same three flags for the title-bar close.
            c.CloseBtn.Click += (s, e) => { if (!(c.Running || c.Starting || c.Ending)) dlg.Close(); };
            footer.Children.Add(c.CloseBtn);
            c.CancelBtn = MakeFlatButton("Annuler tout", System.Windows.Media.Color.FromRgb(255, 241, 214), System.Windows.Media.Color.FromRgb(154, 91, 0));
            c.CancelBtn.Margin = new Thickness(0, 0, 10, 0);
            c.CancelBtn.Visibility = Visibility.Collapsed;
            // Cancel signals c.Cts only if it exists, then disables itself so it cannot be pressed
            // twice. It starts hidden.
            c.CancelBtn.Click += (s, e) => { if (c.Cts != null) c.Cts.Cancel(); c.CancelBtn.IsEnabled = false; };
            footer.Children.Add(c.CancelBtn);
            c.AddBtn = MakeFlatButton("＋ Ajouter des disques", (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(AccentLightHex), AccentColor);
            c.AddBtn.Margin = new Thickness(0, 0, 10, 0);
            c.AddBtn.Visibility = Visibility.Collapsed;
            // Add Disks starts hidden and hands the same context to AddDisks.
            c.AddBtn.Click += (s, e) => AddDisks(c);
            footer.Children.Add(c.AddBtn);
            c.StartBtn = MakeFlatButton(deploy ? "Déployer sur les disques cochés" : "Cloner vers les disques cochés", System.Windows.Media.Color.FromRgb(196, 30, 58), System.Windows.Media.Colors.White);
            footer.Children.Add(c.StartBtn);

            // Bytes written per disk: the image's data size in deploy mode, the full source size
            // in clone mode. This value is used both for TotalBytes and for the estimate in the
            // header.
            long perDisk = (long)(deploy ? (ulong)c.Image.DataBytes : c.Source.Size);
            c.TotalBytes = perDisk;

            // refresh rebuilds all selection-dependent UI from the checkbox states alone, so it
            // can be called after any change in any order.
            Action refresh = () =>
            {
                int chosen = 0;
                foreach (KeyValuePair<CheckBox, DiskInfo> kv in c.Choices)
                {
                    bool on = kv.Key.IsChecked == true;
                    if (on) chosen++;
                    Border card = (Border)kv.Key.Tag;
                    card.BorderBrush = BrH(on ? AccentHex : "#E1E7F0");
                    card.Background = on ? BrH("#F2F7FE") : (Brush)System.Windows.Media.Brushes.White;
                }
                c.CountNumber.Text = chosen.ToString();
                // A count of 0 or 1 uses the singular label, and only counts above 1 use the
                // plural.
                c.CountLabel.Text = chosen > 1 ? "disques sélectionnés" : "disque sélectionné";
                c.WriteHint.Text = chosen > 0 ? ("≈ " + PartitionInfo.FormatBytes((ulong)perDisk) + " écrits sur chacun") : "";

                bool confirmed = c.Confirm.IsChecked == true;
                bool canStart = chosen >= 1 && confirmed;
                // Missing disks are reported before a missing confirmation. The text is empty only
                // when Start is enabled.
                c.Validation.Text = chosen < 1 ? "Cochez au moins 1 disque de destination."
                                 : (confirmed ? "" : "Cochez la case de confirmation pour continuer.");
                c.StartBtn.IsEnabled = canStart;
                c.StartBtn.Opacity = canStart ? 1.0 : 0.45;
            };
            foreach (CheckBox cb in c.Choices.Keys)
                cb.Click += (s, e) => { refresh(); };
            c.Confirm.Click += (s, e) => { refresh(); };
            // Select-all checks only enabled boxes, which skips incompatible disks. Select-none
            // clears every box. Both then call refresh, because setting IsChecked does not raise
            // Click.
            tbAll.MouseLeftButtonUp += (s, e) => { foreach (KeyValuePair<CheckBox, DiskInfo> kv in c.Choices) if (kv.Key.IsEnabled) kv.Key.IsChecked = true; refresh(); };
            tbNone.MouseLeftButtonUp += (s, e) => { foreach (KeyValuePair<CheckBox, DiskInfo> kv in c.Choices) kv.Key.IsChecked = false; refresh(); };
            // The first call sets the initial state: count 0, no estimate, and Start disabled.
            refresh();

            // Start checks the same conditions again and also ignores a running session. The
            // targets are collected in the dictionary's enumeration order.
            c.StartBtn.Click += (s, e) =>
            {
                List<DiskInfo> targets = new List<DiskInfo>();
                foreach (KeyValuePair<CheckBox, DiskInfo> kv in c.Choices)
                    if (kv.Key.IsChecked == true) targets.Add(kv.Value);
                if (targets.Count < 1) return;
                if (c.Confirm.IsChecked != true) return;
                if (c.Running) return;
                RunMultiSession(c, targets);
            };

            // Pendant la copie, on empêche de quitter la fenêtre.
            dlg.Closing += (s, e) =>
            {
                // The window cannot close while a session is starting, running or ending.
                if (c.Running || c.Starting || c.Ending)
                    e.Cancel = true;
            };
            dlg.Closed += (s, e) =>
            {
                // _multiRecover is cleared only when no session is running at close time.
                if (!c.Running) _multiRecover = null;
                if (ReferenceEquals(_activeMulti, c)) _activeMulti = null;
            };

            // In preview the refresh closure goes to RenderMultiPreview, and this method returns
            // without calling ShowDialog.
            if (_multiPreviewDir != null)
            {
                RenderMultiPreview(c, dlg, refresh);
                return;
            }
            // ShowDialog blocks here until the window closes. All later work happens in the
            // handlers attached above.
            dlg.ShowDialog();
        }
    }
}

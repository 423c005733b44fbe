using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        // Note des fenêtres d'étapes quand l'outil Windows appelé ne donne aucun pourcentage.
        private const string NoWindowsPercentNote = "Windows ne communique pas de pourcentage pour cette étape : la durée dépend de la quantité de données à traiter. L'opération n'est pas bloquée tant que le temps écoulé avance.";

        // Relecture périodique de la vue des disques tant qu'un disque affiché est « en cours de retour ».
        private static DispatcherTimer _diskRefreshTimer;

        // ---------------------------------------------------------------
        // Boutons plats (dialogues, pieds de fenêtre)
        // ---------------------------------------------------------------
        private static Button MakeFlatButton(string text, Color bg, Color fg)
        {
            ControlTemplate template = FlatTemplate(new CornerRadius(8));
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88, "bd"));
            template.Triggers.Add(hover);
            var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.75, "bd"));
            template.Triggers.Add(pressed);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "bd"));
            template.Triggers.Add(disabled);

            return new Button
            {
                Content = text,
                Template = template,
                Background = new SolidColorBrush(bg),
                Foreground = new SolidColorBrush(fg),
                BorderThickness = new Thickness(0),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(20, 9, 20, 9),
                MinWidth = 96,
                Cursor = Cursors.Hand
            };
        }

        // Habille un bouton existant : plein (couleur d'accent) ou discret (gris clair).
        private static void StyleButton(Button b, bool accent)
        {
            Button model = accent ? MakeFlatButton("", AccentColor, Colors.White)
                                  : MakeFlatButton("", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            b.Template = model.Template;
            b.Background = model.Background;
            b.Foreground = model.Foreground;
            b.BorderThickness = model.BorderThickness;
            b.FontSize = model.FontSize;
            b.FontWeight = model.FontWeight;
            b.Padding = model.Padding;
            b.MinWidth = model.MinWidth;
            b.Cursor = model.Cursor;
            if (b.Margin == new Thickness(0)) b.Margin = new Thickness(8, 0, 0, 0);
        }

        // Gabarit sans l'habillage Windows : une bordure « bd » (fond, bordure, marge intérieure du bouton) et son contenu.
        private static ControlTemplate FlatTemplate(CornerRadius radius)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.CornerRadiusProperty, radius);
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }

        // ---------------------------------------------------------------
        // Sons : réglages des alertes sonores (SoundLibrary), sons de Windows en secours
        // ---------------------------------------------------------------
        private static void PlaySound(string kind)
        {
            try
            {
                switch (kind)
                {
                    case "connect": System.Media.SystemSounds.Asterisk.Play(); break;
                    case "disconnect": System.Media.SystemSounds.Exclamation.Play(); break;
                    case "error": System.Media.SystemSounds.Hand.Play(); break;
                    default: System.Media.SystemSounds.Asterisk.Play(); break;
                }
            }
            catch { }
        }

        private static void PlayCompletionSound()
        {
            AlertSound.PlayDone(() => PlaySound("success"));
        }

        private static void PlayFailureSound()
        {
            AlertSound.PlayFailed(() => PlaySound("error"));
        }

        // ---------------------------------------------------------------
        // Navigation : panneau Diagnostic
        // ---------------------------------------------------------------
        private static void WireDiagNav()
        {
            if (_navDiag == null || _diagPanel == null) return;
            var others = new[] { _navHome, _navClone, _navErase, _navImage, _navParts, _navRecovery,
                _navCareDashboard, _navCareCleanup, _navCareStartup, _navCareSecurity, _navCarePrograms, _navCareHardware };
            _navDiag.Checked += (s, e) =>
            {
                if (!EnsureLicensed()) { _navDiag.IsChecked = false; _navHome.IsChecked = true; return; }
                foreach (var b in others) if (b != null) b.IsChecked = false;
                _homePanel.Visibility = Visibility.Collapsed; _diskTablePanel.Visibility = Visibility.Collapsed; _clonePanel.Visibility = Visibility.Collapsed;
                _erasePanel.Visibility = Visibility.Collapsed; _imagePanel.Visibility = Visibility.Collapsed; _pcCarePanel.Visibility = Visibility.Collapsed;
                _partsPanel.Visibility = Visibility.Collapsed;
                if (_recoveryPanel != null) _recoveryPanel.Visibility = Visibility.Collapsed;
                _diagPanel.Visibility = Visibility.Visible;
                BuildDiagPage();
            };
            _navDiag.Unchecked += (s, e) =>
            {
                _diagPanel.Visibility = Visibility.Collapsed;
                if (!AnyNavChecked()) ShowTable();
            };
            foreach (var b in others)
                if (b != null) b.Checked += (s, e) => _navDiag.IsChecked = false;
            if (_cardDiag != null) _cardDiag.Click += (s, e) => _navDiag.IsChecked = true;
        }

        // ---------------------------------------------------------------
        // Image : liste des disques de destination d'un déploiement
        // ---------------------------------------------------------------
        private static void RefreshImageTargetCombo()
        {
            uint? prevTarget = _cmbImageTarget.SelectedItem == null ? (uint?)null : ((DiskInfo)_cmbImageTarget.SelectedItem).Number;
            List<DiskInfo> list = _allDisks.Where(d => !d.IsProtected).ToList();
            _cmbImageTarget.ItemsSource = list;
            if (list.Count > 0)
                _cmbImageTarget.SelectedItem = list.FirstOrDefault(d => prevTarget.HasValue && d.Number == prevTarget.Value) ?? list[0];
            UpdateImageDeployDetails();
        }

        // ---------------------------------------------------------------
        // Vue des disques : un groupe par disque (en-tête + partitions)
        // ---------------------------------------------------------------
        private static UIElement BuildDiskGroup(DiskInfo disk, List<PartitionInfo> parts, bool loading)
        {
            Brush secondary = (Brush)_window.FindResource("TextSecondary");
            bool gone = _goneDisks.Contains(disk.Number);
            Border card = new Border
            {
                Background = Brushes.White,
                BorderBrush = (Brush)_window.FindResource("BorderLight"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 10)
            };
            StackPanel stack = new StackPanel();
            card.Child = stack;

            // En-tête du disque
            Grid head = NewRowGrid();
            head.Background = (Brush)_window.FindResource("TableHeaderBg");
            head.Children.Add(Cell("Disque " + disk.Number + " · " + disk.DisplayName, true));
            head.Children.Add(WithColumn(Cell(disk.BusTypeName, false), 1));
            head.Children.Add(WithColumn(Cell(disk.PartitionStyleName, false), 2));
            head.Children.Add(WithColumn(Cell(disk.SizeFormatted, true), 3));
            string state = gone ? "Ne répond plus" : disk.IsOffline ? "Hors ligne" : disk.IsProtected ? "Disque Windows" : "En ligne";
            TextBlock stateCell = Cell(state, false);
            if (gone || disk.IsOffline) stateCell.Foreground = (Brush)_window.FindResource("WarningAmber");
            head.Children.Add(WithColumn(stateCell, 4));

            WrapPanel actions = new WrapPanel { Margin = new Thickness(8, 5, 8, 5), VerticalAlignment = VerticalAlignment.Center };
            if (!gone)
            {
                Button health = TableButton("Santé");
                health.ToolTip = "Analyse de santé : Windows, S.M.A.R.T. et lecture de la surface";
                health.Click += (s, e) => OnDiskHealthClick(disk, false);
                actions.Children.Add(health);
                Button deep = TableButton("Test complet");
                deep.ToolTip = "Diagnostic complet : lecture de 240 zones du disque (75 s au plus)";
                deep.Click += (s, e) => OnDiskHealthClick(disk, true);
                actions.Children.Add(deep);
                if (!disk.IsProtected)
                {
                    Button online = TableButton(disk.IsOffline ? "Mettre en ligne" : "Mettre hors ligne");
                    online.Click += (s, e) => OnOfflineToggleClick(disk);
                    actions.Children.Add(online);
                    Button boot = TableButton("Réparer le démarrage");
                    boot.Click += (s, e) => OnRepairBootClick(disk.Number);
                    actions.Children.Add(boot);
                }
            }
            head.Children.Add(WithColumn(actions, 5));
            stack.Children.Add(head);

            // Partitions
            if (loading || gone)
            {
                TextBlock wait = Cell(gone ? "Actualisation… le disque ne répond plus pour l'instant." : "Lecture des partitions…", false);
                wait.Foreground = secondary;
                wait.FontStyle = FontStyles.Italic;
                stack.Children.Add(wait);
            }
            else if (parts == null || parts.Count == 0)
            {
                TextBlock none = Cell(disk.PartitionStyleName == "Non initialisé" ? "Disque non initialisé : aucune partition." : "Aucune partition.", false);
                none.Foreground = secondary;
                stack.Children.Add(none);
            }
            else
            {
                foreach (PartitionInfo p in parts.OrderBy(x => x.Offset))
                {
                    Grid row = NewRowGrid();
                    string name = p.IsUnallocated ? "Espace non alloué"
                        : "Partition " + p.PartitionNumber + (string.IsNullOrEmpty(p.DriveLetter) ? "" : " (" + p.DriveLetter + ":)");
                    TextBlock first = Cell(name, false);
                    first.Margin = new Thickness(30, 7, 6, 7);
                    row.Children.Add(first);
                    row.Children.Add(WithColumn(Cell(p.IsUnallocated ? "" : p.TypeLabel, false), 1));
                    row.Children.Add(WithColumn(Cell(p.IsUnallocated ? "" : p.FileSystemFormatted, false), 2));
                    row.Children.Add(WithColumn(Cell(p.SizeFormatted, false), 3));
                    row.Children.Add(WithColumn(Cell(p.IsUnallocated ? "" : "Utilisé " + p.UsedFormatted + " · libre " + p.FreeFormatted, false), 4));
                    if (p.IsUnallocated) foreach (UIElement c in row.Children) ((TextBlock)c).Foreground = secondary;
                    row.Children.Add(new Border { Background = GetTypeColor(p), Width = 10, Height = 10, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(14, 0, 0, 0) });
                    stack.Children.Add(new Border
                    {
                        BorderBrush = (Brush)_window.FindResource("BorderLight"),
                        BorderThickness = new Thickness(0, 1, 0, 0),
                        Child = row
                    });
                }
            }
            return card;
        }

        private static Button TableButton(string text)
        {
            Button b = MakeFlatButton(text, Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            b.FontSize = 11.5;
            b.MinWidth = 0;
            b.Padding = new Thickness(10, 4, 10, 4);
            b.Margin = new Thickness(0, 2, 6, 2);
            return b;
        }

        // Un disque affiché « ne répond plus » : la vue se relit toutes les 3 s jusqu'à son retour.
        private static void EnsureRefreshLoop()
        {
            if (_diskRefreshTimer == null)
            {
                _diskRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _diskRefreshTimer.Tick += delegate
                {
                    if (_diskTablePanel.Visibility != Visibility.Visible) { _diskRefreshTimer.Stop(); return; }
                    if (_allDisks.Any(d => _goneDisks.Contains(d.Number))) return;
                    _diskRefreshTimer.Stop();
                    BuildDiskTable();
                };
            }
            if (!_diskRefreshTimer.IsEnabled) _diskRefreshTimer.Start();
        }

        // ---------------------------------------------------------------
        // Fermeture : confirmation si une opération est en cours
        // ---------------------------------------------------------------
        private static void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (_isBusy && !ShowConfirmDialog("Quitter pendant une opération",
                "Une opération est en cours (clonage, effacement, image ou déploiement).\n\n"
                + "Quitter maintenant l'interrompt : le disque de destination restera inutilisable jusqu'à une nouvelle opération.\n\nQuitter quand même ?",
                "Quitter", "Continuer l'opération"))
            {
                e.Cancel = true;
                return;
            }
            try { if (_cts != null) _cts.Cancel(); } catch { }
            RestoreMultiSourceOnExit();
        }

        // ---------------------------------------------------------------
        // --render DIR : aperçu PNG de chaque page, avec des disques fictifs
        // ---------------------------------------------------------------
        private static void RenderPreviews(string dir)
        {
            Directory.CreateDirectory(dir);
            _multiPreviewDir = dir;
            _allDisks = MakePreviewDisks();
            _multiSkipPrep = true;
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.Left = -6000;
            _window.Top = -7000;
            _window.ShowActivated = false;
            _window.Show();

            // Les pages sous licence passent par leur onglet : la vérification de licence reste en place.
            var pages = new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("accueil", () => _navHome.IsChecked = true),
                new KeyValuePair<string, Action>("disques", () => _navHome.IsChecked = false),
                new KeyValuePair<string, Action>("cloner", () => _navClone.IsChecked = true),
                new KeyValuePair<string, Action>("effacer", () => _navErase.IsChecked = true),
                new KeyValuePair<string, Action>("image", () => _navImage.IsChecked = true),
                new KeyValuePair<string, Action>("partitions", () => _navParts.IsChecked = true),
                new KeyValuePair<string, Action>("sante-pc", () => _navCareDashboard.IsChecked = true),
            };
            foreach (var page in pages)
            {
                try
                {
                    page.Value();
                    _window.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
                    RenderToPng(_window, Path.Combine(dir, "preview_" + page.Key + ".png"));
                }
                catch (Exception ex)
                {
                    StartupTrace.Log("Apercu " + page.Key + " impossible : " + ex.Message);
                }
            }
            try { if (EnsureLicensed()) ShowMultiTargetDialog(false); } catch (Exception ex) { StartupTrace.Log("Apercu multi impossible : " + ex.Message); }
            _window.Close();
        }
    }
}

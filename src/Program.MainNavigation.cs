/*
 * Drives the main window's page switching, the PC Care side group, toast notifications and the
 * reaction to disks being plugged in or pulled out. Every Show* method collapses all seven content
 * panels but one, and most then repopulate that page's combos or table; RefreshCurrentView later
 * uses the same panel visibilities to decide which page to rebuild. Disk lists reach _allDisks
 * either from RefreshDisks or from the OnDisksChanged callback, and BuildDiskTable reads that
 * list. Partitions load in the background into _partCache and only reach the screen if
 * _diskTableToken has not moved on. While _isBusy is set, hot-plug events only raise toasts and
 * leave the pages untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        // ---------------------------------------------------------------
        // Fenêtre principale & navigation
        // ---------------------------------------------------------------
        private static bool AnyNavChecked()
        {
            // True when at least one navigation toggle is checked; only _navRecovery and _navDiag
            // are null-checked, so every other toggle must already exist when this is called.
            return (_navRecovery != null && _navRecovery.IsChecked == true) || _navHome.IsChecked == true || _navClone.IsChecked == true
                || _navErase.IsChecked == true || _navImage.IsChecked == true || (_navDiag != null && _navDiag.IsChecked == true) || _navParts.IsChecked == true
                || _navCareDashboard.IsChecked == true || _navCareCleanup.IsChecked == true || _navCareStartup.IsChecked == true
                || _navCareSecurity.IsChecked == true || _navCarePrograms.IsChecked == true || _navCareHardware.IsChecked == true;
        }
        private static void UncheckAllCareNav()
        {
            // The chained assignment clears all six PC Care toggles in one statement and leaves
            // the other navigation entries as they are.
            _navCareDashboard.IsChecked = _navCareCleanup.IsChecked = _navCareStartup.IsChecked
                = _navCareSecurity.IsChecked = _navCarePrograms.IsChecked = _navCareHardware.IsChecked = false;
        }

        private static void ToggleMaximizeRestore()
        {
            // The window counts as enlarged either when WPF reports Maximized or when ScreenFit
            // reports it fitted to the screen, so both kinds of enlargement lead back to the
            // restore branch.
            if (_window.WindowState == WindowState.Maximized || ScreenFit.IsFitMaximized(_window))
            {
                // A natively maximized window is first returned to Normal; FitUnmaximize is then
                // applied in both cases.
                if (_window.WindowState == WindowState.Maximized) _window.WindowState = WindowState.Normal;
                ScreenFit.FitUnmaximize(_window);
                // The button glyph is swapped so it matches the state the window has just entered.
                _btnMaximize.Content = "\uE922";
            }
            else
            {
                // Enlarging goes through ScreenFit, not WindowState, which is why the restore test
                // above also asks IsFitMaximized.
                ScreenFit.FitMaximize(_window);
                _btnMaximize.Content = "\uE923";
            }
        }

        private static void ShowHome()
        {
            _homePanel.Visibility = Visibility.Visible; _diskTablePanel.Visibility = Visibility.Collapsed; _clonePanel.Visibility = Visibility.Collapsed;
            _erasePanel.Visibility = Visibility.Collapsed; _imagePanel.Visibility = Visibility.Collapsed; _pcCarePanel.Visibility = Visibility.Collapsed;
            _partsPanel.Visibility = Visibility.Collapsed;
        }
        private static void ShowTable()
        {
            _homePanel.Visibility = Visibility.Collapsed; _diskTablePanel.Visibility = Visibility.Visible; _clonePanel.Visibility = Visibility.Collapsed;
            _erasePanel.Visibility = Visibility.Collapsed; _imagePanel.Visibility = Visibility.Collapsed; _pcCarePanel.Visibility = Visibility.Collapsed;
            _partsPanel.Visibility = Visibility.Collapsed;
            // The table is rebuilt on every visit, which bumps _diskTableToken and so discards
            // partition loads started by an earlier build.
            BuildDiskTable();
        }
        private static void ShowClone()
        {
            _homePanel.Visibility = Visibility.Collapsed; _diskTablePanel.Visibility = Visibility.Collapsed; _clonePanel.Visibility = Visibility.Visible;
            _erasePanel.Visibility = Visibility.Collapsed; _imagePanel.Visibility = Visibility.Collapsed; _pcCarePanel.Visibility = Visibility.Collapsed;
            _partsPanel.Visibility = Visibility.Collapsed;
            RefreshSourceCombo();
        }
        private static void ShowErase()
        {
            _homePanel.Visibility = Visibility.Collapsed; _diskTablePanel.Visibility = Visibility.Collapsed; _clonePanel.Visibility = Visibility.Collapsed;
            _erasePanel.Visibility = Visibility.Visible; _imagePanel.Visibility = Visibility.Collapsed; _pcCarePanel.Visibility = Visibility.Collapsed;
            _partsPanel.Visibility = Visibility.Collapsed;
            RefreshEraseCombo();
        }
        private static void ShowImage()
        {
            _homePanel.Visibility = Visibility.Collapsed; _diskTablePanel.Visibility = Visibility.Collapsed; _clonePanel.Visibility = Visibility.Collapsed;
            _erasePanel.Visibility = Visibility.Collapsed; _imagePanel.Visibility = Visibility.Visible; _pcCarePanel.Visibility = Visibility.Collapsed;
            _partsPanel.Visibility = Visibility.Collapsed;
            RefreshImageSourceCombo();
            // The target list is only refreshed when the deploy radio is checked;
            // RefreshCurrentView repeats this same pair of calls.
            if (_radioImageDeploy.IsChecked == true) RefreshImageTargetCombo();
        }
        // ---- PC Care -------------------------------------------------------
        private static void ShowPcCare(string category)
        {
            _homePanel.Visibility = Visibility.Collapsed; _diskTablePanel.Visibility = Visibility.Collapsed; _clonePanel.Visibility = Visibility.Collapsed;
            _erasePanel.Visibility = Visibility.Collapsed; _imagePanel.Visibility = Visibility.Collapsed; _pcCarePanel.Visibility = Visibility.Visible;
            _partsPanel.Visibility = Visibility.Collapsed;
            _pcCareCurrent = category;
            // The host is emptied and a fresh StackPanel built on each call, so switching
            // categories never stacks content from the previous one.
            _pcCareHost.Children.Clear();
            // FindResource throws when a key is missing, so the three theme brushes must be
            // defined in the window's resources.
            Brush b1 = (Brush)_window.FindResource("TextPrimary"), b2 = (Brush)_window.FindResource("TextSecondary"), b3 = (Brush)_window.FindResource("TextMuted");
            StackPanel sp = new StackPanel { Margin = new Thickness(0, 22, 0, 22) };
            BuildPcCareTab(sp, category, b1, b2, b3);
            _pcCareHost.Children.Add(sp);
            // animation d'entrée douce du panneau
            try { EntranceAnim(sp, 0); } catch { }
        }
        // ---------------------------------------------------------------
        // PC Care : panneau (6 onglets) animé, icônes + badges
        // ---------------------------------------------------------------

        // ouvre/replie le panneau PC Care (animé)
        private static void ToggleCarePanelGroup()
        {
            // The flag is flipped first; both the chevron angle and the branch below follow the
            // new value.
            _carePanelExpanded = !_carePanelExpanded;
            // An existing RotateTransform is reused, otherwise one at 0 degrees is installed, so
            // the animation always has a target; expanding turns the chevron to 180 degrees and
            // collapsing brings it back to 0 over 0.22 s.
            RotateTransform rt = _careChevron.RenderTransform as RotateTransform ?? new RotateTransform(0);
            _careChevron.RenderTransform = rt;
            Run(rt, RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(_carePanelExpanded ? 180.0 : 0.0, Sec(0.22)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
            if (_carePanelExpanded)
            {
                _carePanelGroup.Visibility = Visibility.Visible;
                // Opacity is forced to 0 right after making the group visible so the 0.28 s fade
                // starts from fully transparent.
                _carePanelGroup.Opacity = 0;
                Run(_carePanelGroup, UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, Sec(0.28)));
                try { EntranceAnim(_carePanelGroup, 0); } catch { }
            }
            else
            {
                System.Windows.Media.Animation.DoubleAnimation a = new System.Windows.Media.Animation.DoubleAnimation(1, 0, Sec(0.16));
                // The group is captured in a local for the Completed handler; it is collapsed only
                // after the 0.16 s fade-out finishes, so it keeps its layout space while fading.
                StackPanel grp = _carePanelGroup;
                a.Completed += delegate { grp.Visibility = Visibility.Collapsed; };
                Run(_carePanelGroup, UIElement.OpacityProperty, a);
            }
        }

        // badge chiffré sur un onglet : animé, masqué si 0
        private static void UpdateCareBadgeGeneric(Border badge, TextBlock text, int count)
        {
            // The previous visibility is recorded so PopIn runs only on a hidden-to-shown
            // transition: count 0 collapses the badge, and count 3 on an already visible badge
            // just changes the text without replaying the animation.
            bool was = badge.Visibility == Visibility.Visible;
            text.Text = count.ToString();
            badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (count > 0 && !was) { try { PopIn(badge, 0); } catch { } }
        }
        /// <summary>
        /// Each wrapper binds the generic updater to one tab's border and text pair.
        /// </summary>
        private static void UpdateCareBadge(int count) { UpdateCareBadgeGeneric(_careBadgeCleanup, _careBadgeCleanupText, count); }
        private static void UpdateCareBadgeStartup(int count) { UpdateCareBadgeGeneric(_careBadgeStartup, _careBadgeStartupText, count); }
        private static void UpdateCareBadgeSecurity(int count) { UpdateCareBadgeGeneric(_careBadgeSecurity, _careBadgeSecurityText, count); }
        private static void UpdateCareBadgePrograms(int count) { UpdateCareBadgeGeneric(_careBadgePrograms, _careBadgeProgramsText, count); }
        private static void UpdateCareBadgeHardware(int count) { UpdateCareBadgeGeneric(_careBadgeHardware, _careBadgeHardwareText, count); }

        // relance la page courante (après (dé)connexion d'un disque)
        private static void RefreshCurrentView()
        {
            // The first visible panel in this order wins; the home and PC Care pages are not
            // refreshed here.
            if (_diskTablePanel.Visibility == Visibility.Visible) BuildDiskTable();
            else if (_clonePanel.Visibility == Visibility.Visible) RefreshSourceCombo();
            else if (_erasePanel.Visibility == Visibility.Visible) RefreshEraseCombo();
            else if (_partsPanel.Visibility == Visibility.Visible) RefreshPartitionsPage();
            else if (_imagePanel.Visibility == Visibility.Visible)
            {
                RefreshImageSourceCombo();
                if (_radioImageDeploy.IsChecked == true) RefreshImageTargetCombo();
            }
        }

        // Énumération anticipée consommée ici si encore disponible, sinon repli sur DiskService.GetDisks().
        private static void RefreshDisks()
        {
            try
            {
                List<DiskInfo> list = null;
                // The early task is read and the field cleared in one step, so the early
                // enumeration is used at most once and later calls go straight to
                // DiskService.GetDisks.
                System.Threading.Tasks.Task<List<DiskInfo>> t = _earlyDisks; _earlyDisks = null;
                // Waits up to 15000 ms; a timeout, a fault or an exception from Result leaves list
                // null, which triggers the fallback below.
                if (t != null) { try { if (t.Wait(15000) && !t.IsFaulted) list = t.Result; } catch { } }
                // If the fallback throws, the catch shows the error and resets _allDisks to an
                // empty list so later loops still work.
                _allDisks = list ?? DiskService.GetDisks();
            }
            catch (Exception ex)
            {
                MessageBox.Show(_window, "Impossible d'énumérer les disques :\n" + ex.Message, "Disk Cloner BELVOVEX", MessageBoxButton.OK, MessageBoxImage.Error);
                _allDisks = new List<DiskInfo>();
            }
            // The monitor, when present, receives the resulting list through SetKnown, including
            // the empty list after a failure.
            if (_monitor != null) _monitor.SetKnown(_allDisks);
        }

        // ---------------------------------------------------------------
        // Hot-plug : alerte sonore, bandeau contextuel, re-peuplement
        // ---------------------------------------------------------------
        private static void OnDisksChanged(List<DiskInfo> current, List<DiskInfo> added, List<DiskInfo> removed, bool otherChange)
        {
            // Pendant une opération, la disparition d'un disque impliqué (source/cible)
            // ne déclenche pas le son de retrait.
            bool busyRemoved = _isBusy && removed.Any(d => _busyDisks.Contains(d.Number));
            // Each cleanup call is wrapped on its own so a failure in one does not stop the
            // others, the sound or the toasts.
            try { CloseEndDialogIfDiskRemoved(removed); } catch { }
            // fermer proprement les fenêtres dépendant d'un disque retiré
            try { MultiOnDisksRemoved(removed); } catch { }
            try { ActRemoveDisks(removed); } catch { }
            // Removal takes precedence over detection when both lists are non-empty; if the only
            // removed disks are busy ones and nothing was added, no sound plays.
            if (removed.Count > 0 && !busyRemoved)
                AlertSound.PlayRemoved(() => PlaySound("disconnect"));
            else if (added.Count > 0)
                AlertSound.PlayDetect(() => PlaySound("connect"));

            // While busy, only toasts are shown and the method returns without touching _allDisks
            // or the visible page.
            if (_isBusy)
            {
                // Déconnexion d'un disque impliqué dans l'opération : on vérifie d'abord
                // si le disque revient vraiment avant d'abandonner.
                List<DiskInfo> bos = removed.Where(d => _busyDisks.Contains(d.Number)).ToList();
                // bos holds just the removed disks whose Number is in _busyDisks; other removals
                // fall to the plain warning below.
                if (bos.Count > 0)
                {
                    // reste propre même si le disque n'a pas disparu physiquement (événement fantôme)
                    ShowToast("warning", "Disque indétecté pendant l'opération", "Vérification en cours : si le disque a vraiment été retiré, l'opération s'arrêtera d'elle-même et l'application reviendra à son état normal.", null, null);
                    // The call is not awaited, so this handler returns right after starting the
                    // check.
                    ConfirmLossAsync(bos, current);
                }
                else if (removed.Count > 0)
                    // Déconnexion d'un disque hors opération : avertissement simple.
                    ShowToast("warning", "Disque retiré", DescribeDisks(removed), null, null);
                else if (added.Count > 0)
                    ShowToast("info", "Disque connecté",
                        DescribeDisks(added) + "\nDans la fenêtre « plusieurs disques », utilisez « Ajouter des disques » pour le lancer tout de suite ; sinon il sera disponible à la fin de l'opération.", null, null);
                return;   // pas de rafraîchissement de l'UI pendant une opération
            }

            // _allDisks is replaced before the refresh so the rebuilt page reads the new list.
            _allDisks = current;
            try { ActPurgeAbsent(); } catch { }
            RefreshCurrentView();
            // A removal toast takes precedence: when one event both adds and removes disks, the
            // added ones get no toast, no preselection and no health check.
            if (removed.Count > 0)
            {
                ShowToast("warning", "Disque retiré", DescribeDisks(removed), null, null);
                return;
            }
            if (added.Count > 0)
            {
                // Only the first added disk is considered for preselection, the clone action and
                // the health check; the others appear only in the toast text.
                DiskInfo first = added[0];
                // Protected disks are never preselected and never offered the clone action.
                bool usable = !first.IsProtected;
                bool imgMode = _imagePanel.Visibility == Visibility.Visible && _radioImageDeploy.IsChecked == true;
                if (_clonePanel.Visibility == Visibility.Visible && usable)
                {
                    // préremplir la destination
                    List<DiskInfo> tgts = _cmbTarget.Items.Cast<DiskInfo>().ToList();
                    DiskInfo match = tgts.FirstOrDefault(d => d.Number == first.Number);
                    if (match != null) { _cmbTarget.SelectedItem = match; ShowToast("success", "Disque connecté et sélectionné", DescribeDisks(added) + "\nChoisi automatiquement comme destination.", null, null); }
                    else ShowToast("success", "Disque connecté", DescribeDisks(added), null, null);
                }
                else if (imgMode && usable)
                {
                    // préremplir la cible de déploiement d'image
                    RefreshImageTargetCombo();
                    // The target combo is refreshed explicitly here before searching it, and the
                    // new disk is matched by Number.
                    List<DiskInfo> tgts = _cmbImageTarget.Items.Cast<DiskInfo>().ToList();
                    DiskInfo match = tgts.FirstOrDefault(d => d.Number == first.Number);
                    if (match != null) { _cmbImageTarget.SelectedItem = match; ShowToast("success", "Disque connecté et sélectionné", DescribeDisks(added) + "\nPrêt à recevoir l'image (confirmez pour lancer le déploiement).", null, null); }
                    else ShowToast("success", "Disque connecté", DescribeDisks(added), null, null);
                }
                else if (usable)
                {
                    // Outside the clone and deploy pages the toast carries an action button, which
                    // also stretches its display time from 7 to 14 seconds.
                    ShowToast("success", "Disque connecté", DescribeDisks(added), "Cloner vers ce disque", () => GoCloneWithTarget(first));
                }
                else
                {
                    ShowToast("success", "Disque connecté", DescribeDisks(added), null, null);
                }
                // The health dialog depends only on the setting, so it also opens for protected
                // disks.
                if (_settings.AutoHealthCheck) ShowDiskHealthDialog(first);
            }
        }

        private static string DescribeDisks(List<DiskInfo> disks)
        {
            // One line per disk joined with newlines, for example a single disk gives "Disque 1 —
            // name (size, bus)".
            return string.Join("\n", disks.Select(d => "Disque " + d.Number + " — " + d.DisplayName + " (" + d.SizeFormatted + ", " + d.BusTypeName + ")").ToArray());
        }

        // ---------------------------------------------------------------
        // Actions depuis le bandeau : clonage auto / déploiement d'image
        // ---------------------------------------------------------------
        private static void GoCloneWithTarget(DiskInfo target)
        {
            _navClone.IsChecked = true;   // déclenche ShowClone + RefreshSourceCombo
            // The combo entry is looked up by disk Number; if the disk is not in the target list
            // nothing is selected and the page keeps its default choice.
            DiskInfo match = _cmbTarget.Items.Cast<DiskInfo>().FirstOrDefault(d => d.Number == target.Number);
            if (match != null) _cmbTarget.SelectedItem = match;
        }
        private static void ShowToast(string kind, string title, string text, string actionText = null, Action action = null)
        {
            string color, icon;
            // Any kind other than the three listed, including "info", falls to the default style.
            switch (kind)
            {
                case "success": color = "#2E9E5B"; icon = "\uE710"; break;
                case "warning": color = "#E39B1B"; icon = "\uE711"; break;
                case "error": color = "#D9364A"; icon = "\uE783"; break;
                default: color = "#2E7BE0"; icon = "\uE946"; break;
            }
            _toastIconBg.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            _toastIcon.Text = icon;
            _toastTitle.Text = title;
            _toastText.Text = text;
            // The callback is stored even when null, replacing whatever the previous toast had
            // set.
            _toastActionCallback = action;
            if (!string.IsNullOrEmpty(actionText)) { _toastAction.Content = actionText; _toastAction.Visibility = Visibility.Visible; }
            else _toastAction.Visibility = Visibility.Collapsed;
            _toast.Visibility = Visibility.Visible;
            // The timer is created once and its Tick handler attached once, so repeated toasts
            // never add extra handlers.
            if (_toastTimer == null) { _toastTimer = new DispatcherTimer(); _toastTimer.Tick += delegate { HideToast(); }; }
            // Stopping before restarting gives a new toast its full duration even when one is
            // already showing: 7 s without an action, 14 s with one.
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(string.IsNullOrEmpty(actionText) ? 7 : 14);
            _toastTimer.Start();
        }
        private static void HideToast()
        {
            // DispatcherTimer keeps ticking until stopped, so hiding stops it to avoid further
            // Tick calls.
            if (_toastTimer != null) _toastTimer.Stop();
            _toast.Visibility = Visibility.Collapsed;
        }

        // ---------------------------------------------------------------
        // Pages : vue physique des disques / clonage / effacement
        // ---------------------------------------------------------------
        private static string PartKey(DiskInfo d) { return d.IdentityKey + "|" + d.SerialNumber; }

        private static void BuildDiskTable()
        {
            _diskListContainer.Children.Clear();
            // Each build takes a new token; the background loads it starts compare against it
            // before touching the UI.
            int token = ++_diskTableToken;
            foreach (DiskInfo disk in _allDisks)
            {
                // TryGetValue leaves parts null on a cache miss; a miss on a disk not in
                // _goneDisks builds the group with the third argument true.
                List<PartitionInfo> parts; _partCache.TryGetValue(PartKey(disk), out parts);
                Border holder = new Border();
                holder.Child = BuildDiskGroup(disk, parts, parts == null && !_goneDisks.Contains(disk.Number));
                _diskListContainer.Children.Add(holder);
                // Disks listed in _goneDisks are not reloaded and are drawn from whatever the
                // cache holds.
                if (!_goneDisks.Contains(disk.Number)) LoadPartitionsAsync(disk, holder, token);
            }
        }

        // charge les partitions d'un disque en arriere-plan et remplace le marqueur « chargement »
        private static async void LoadPartitionsAsync(DiskInfo disk, Border holder, int token)
        {
            List<PartitionInfo> parts = null;
            // Enumeration runs on the thread pool; an exception or a null result both become an
            // empty list.
            try { parts = await System.Threading.Tasks.Task.Run(() => PartitionService.GetPartitions(disk.Number, disk.Size)); }
            catch { parts = new List<PartitionInfo>(); }
            if (parts == null) parts = new List<PartitionInfo>();
            // The cache is written before the token check, so even a superseded load feeds the
            // next BuildDiskTable.
            _partCache[PartKey(disk)] = parts;
            // Stops when a newer build has started, since this holder belongs to a discarded
            // table.
            if (token != _diskTableToken) return;     // une rafraichissement plus recent a eu lieu
            // A holder removed by Children.Clear has no parent, so the result is dropped instead
            // of filling a detached element.
            if (holder.Parent == null) return;       // le groupe a deja ete retire
            bool refreshing = _goneDisks.Contains(disk.Number);
            holder.Child = BuildDiskGroup(disk, parts, refreshing);
            // For a disk in _goneDisks the group is rebuilt with the third argument true and
            // EnsureRefreshLoop is called.
            if (refreshing) EnsureRefreshLoop();
        }
        private static Grid NewRowGrid()
        {
            Grid g = new Grid();
            // One column per ColumnWidths entry, so every row built here lines up with the others.
            foreach (GridLength w in ColumnWidths) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
            return g;
        }
        private static TextBlock Cell(string text, bool bold)
        {
            TextBlock t = new TextBlock();
            // Character ellipsis trimming keeps long values inside their column instead of
            // widening the row.
            t.Text = text; t.FontSize = 12.5; t.Margin = new Thickness(14, 9, 6, 9); t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.Foreground = (Brush)_window.FindResource("TextPrimary");
            if (bold) t.FontWeight = FontWeights.SemiBold;
            return t;
        }
    }
}

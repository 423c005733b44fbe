/*
 * Builds the main window at startup. It loads the layout from an embedded XAML resource, fits and
 * scales the window to the primary screen's work area, and wraps the loaded content in a Grid that
 * also holds a busy-status pill. It then looks up named controls into static fields and wires
 * their events; most handlers only pass control to other Program members, and the settings toggles
 * write to _settings and save at once. The navigation toggles keep a single panel checked and fall
 * back to the disk table when none is. A custom title bar handles dragging, double-click maximize
 * and restore-on-drag, and disk hot-plug monitoring starts once the native window handle exists.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO;
using System.Reflection;
using System.Windows.Markup;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Page = System.Windows.Controls.Page;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Color = System.Windows.Media.Color;
using UserControl = System.Windows.Controls.UserControl;

namespace DiskCloner
{
    public static partial class Program
    {
        private static void LoadWindow()
        {
            // Load the window layout from the embedded XAML
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The resource name is the default namespace plus the file name, so renaming or moving
            // MainWindow.xaml changes the name that must be passed here.
            using (Stream stream = assembly.GetManifestResourceStream("DiskCloner.MainWindow.xaml"))
            {
                StartupTrace.Log("Chargement du XAML de la fenetre");
                // The XAML root element must be a Window for this cast to succeed; every later
                // FindName call searches the name scope of the tree built here.
                _window = (Window)XamlReader.Load(stream);
            }
            StartupTrace.Log("XAML charge");

            // Dimensionnement : fenetre contrainte a l ecran utilisable,
            // echelle UI proportionnelle selon l ecran.
            System.Windows.Rect __wa = ScreenFit.PrimaryWorkArea();
            // The ScreenFit calls read the work area first and register the window before the
            // scale and size changes below are applied.
            ScreenFit.MarkDone(_window);
            // The callback gets the new maximized flag and picks one of two glyphs for the
            // maximize button, so the button keeps matching the window state when it changes
            // outside the button itself.
            ScreenFit.ManageMaximize(_window, max =>
            {
                _btnMaximize.Content = max ? "\uE923" : "\uE922";
            });
            // The scale is only applied when it is above 1.001, so a value of 1 or one off by a
            // rounding error leaves the layout and the XAML sizes as they are.
            double __scale = ScreenFit.ScaleFor(__wa);
            if (__scale > 1.001)
            {
                // LayoutTransform, unlike RenderTransform, makes layout reserve the scaled size,
                // so the window sizes are multiplied by the same factor to keep the content from
                // being clipped. With a scale of 1.5, a Width of 1200 becomes 1800 before the
                // clamp below.
                FrameworkElement __content = _window.Content as FrameworkElement;
                if (__content != null) __content.LayoutTransform = new ScaleTransform(__scale, __scale);
                _window.MinWidth *= __scale;
                _window.MinHeight *= __scale;
                _window.Width *= __scale;
                _window.Height *= __scale;
            }
            // If the work area cannot hold even the minimum size, the window is maximized instead,
            // because clamping Width below MinWidth would have no effect.
            if (__wa.Width < _window.MinWidth || __wa.Height < _window.MinHeight)
            {
                _window.WindowState = WindowState.Maximized;
            }
            else
            {
                // The window is clamped to the work area less 16 units, which leaves a small
                // margin. On a work area 1366 wide, a Width of 1500 becomes 1350, while a Width of
                // 1200 stays as it is.
                _window.Width = Math.Min(_window.Width, __wa.Width - 16);
                _window.Height = Math.Min(_window.Height, __wa.Height - 16);
            }

            // On isole le contenu XAML dans une enveloppe pour loger la pastille d'activite.
            UIElement __xamlContent = _window.Content as UIElement;
            // A WPF element can have only one logical parent, so the XAML content is detached from
            // the window before it goes into the shell Grid; adding it while it is still the
            // window's content would throw.
            var __shell = new Grid();
            if (__xamlContent != null)
            {
                _window.Content = null;
                __shell.Children.Add(__xamlContent);
            }
            // The pill is added after the XAML content, so as a later child of the same Grid cell
            // it is drawn on top of the panels.
            __shell.Children.Add(BuildBusyStatusPill());
            _window.Content = __shell;

            // Find controls
            _diskTablePanel = (Grid)_window.FindName("diskTablePanel");
            _homePanel = (ScrollViewer)_window.FindName("homePanel");
            // The card grid is looked up with "as", so the responsive column handler is only
            // attached when the element exists.
            var __homeCards = _window.FindName("homeCards") as System.Windows.Controls.Primitives.UniformGrid;
            if (__homeCards != null)
            {
                _homePanel.SizeChanged += (s, e) =>
                {
                    // At 1000 units of width or more the home cards are laid out in 5 columns,
                    // otherwise in 3; a width of 999.5 still gives 3.
                    __homeCards.Columns = _homePanel.ActualWidth >= 1000 ? 5 : 3;
                };
            }
            _clonePanel = (FrameworkElement)_window.FindName("clonePanel");
            _erasePanel = (FrameworkElement)_window.FindName("erasePanel");
            _imagePanel = (FrameworkElement)_window.FindName("imagePanel");
            _diskListContainer = (StackPanel)_window.FindName("diskListContainer");
            _navHome = (ToggleButton)_window.FindName("navHome");
            _navClone = (ToggleButton)_window.FindName("navClone");
            _navErase = (ToggleButton)_window.FindName("navErase");
            _navImage = (ToggleButton)_window.FindName("navImage");

            // Onglets navigation sante PC (groupe replie)
            _navCareGroup = (Button)_window.FindName("navCareGroup");
            _carePanelGroup = (StackPanel)_window.FindName("carePanelGroup");
            _careChevron = (System.Windows.Shapes.Path)_window.FindName("careChevron");
            _navCareDashboard = (ToggleButton)_window.FindName("navCareDashboard");
            _navCareCleanup = (ToggleButton)_window.FindName("navCareCleanup");
            _navCareStartup = (ToggleButton)_window.FindName("navCareStartup");
            _navCareSecurity = (ToggleButton)_window.FindName("navCareSecurity");
            _navCarePrograms = (ToggleButton)_window.FindName("navCarePrograms");
            _navCareHardware = (ToggleButton)_window.FindName("navCareHardware");
            _careBadgeCleanup = (Border)_window.FindName("careBadgeCleanup");
            _careBadgeCleanupText = (TextBlock)_window.FindName("careBadgeCleanupText");
            _careBadgeStartup = (Border)_window.FindName("careBadgeStartup");
            _careBadgeStartupText = (TextBlock)_window.FindName("careBadgeStartupText");
            _careBadgeSecurity = (Border)_window.FindName("careBadgeSecurity");
            _careBadgeSecurityText = (TextBlock)_window.FindName("careBadgeSecurityText");
            _careBadgePrograms = (Border)_window.FindName("careBadgePrograms");
            _careBadgeProgramsText = (TextBlock)_window.FindName("careBadgeProgramsText");
            _careBadgeHardware = (Border)_window.FindName("careBadgeHardware");
            _careBadgeHardwareText = (TextBlock)_window.FindName("careBadgeHardwareText");
            _pcCarePanel = (Grid)_window.FindName("pcCarePanel");
            _partsPanel = (Grid)_window.FindName("partsPanel");
            _partsHost = (StackPanel)_window.FindName("partsHost");
            _navParts = (ToggleButton)_window.FindName("navParts");
            _navRecovery = (ToggleButton)_window.FindName("navRecovery");
            _recoveryPanel = (Grid)_window.FindName("recoveryPanel");
            _pcCareHost = (StackPanel)_window.FindName("pcCareHost");
            _cardClone = (Button)_window.FindName("cardClone");
            _cardErase = (Button)_window.FindName("cardErase");
            _cardRecovery = (Button)_window.FindName("cardRecovery");
            _cardDiag = (Button)_window.FindName("cardDiag");
            _navDiag = (ToggleButton)_window.FindName("navDiag");
            _diagPanel = (Grid)_window.FindName("diagPanel");
            _cardImage = (Button)_window.FindName("cardImage");
            _cardRestoreImage = (Button)_window.FindName("cardRestoreImage");
            _cardDisks = (Button)_window.FindName("cardDisks");
            _cardShrinkPartition = (Button)_window.FindName("cardShrinkPartition");
            _cardCapturePartition = (Button)_window.FindName("cardCapturePartition");
            _cardSysprep = (Button)_window.FindName("cardSysprep");
            _cardCheckHealth = (Button)_window.FindName("cardCheckHealth");
            _cardConvert = (Button)_window.FindName("cardConvert");
            _cardBsod = (Button)_window.FindName("cardBsod");
            _cardPcCare = (Button)_window.FindName("cardPcCare");

            // Réglages automatiques
            _toggleAutoHealth = (ToggleButton)_window.FindName("toggleAutoHealth");
            // The saved value is applied before the Checked and Unchecked handlers are attached,
            // so the initial state does not write the settings back. Each later change saves at
            // once.
            _toggleAutoHealth.IsChecked = _settings.AutoHealthCheck;
            _toggleAutoHealth.Checked += (s, e) => { _settings.AutoHealthCheck = true; _settings.Save(); };
            _toggleAutoHealth.Unchecked += (s, e) => { _settings.AutoHealthCheck = false; _settings.Save(); };
            var __toggleAutoMax = (ToggleButton)_window.FindName("toggleAutoMaximize");
            // The same order applies here: state first, then the handlers that persist it.
            __toggleAutoMax.IsChecked = _settings.AutoMaximizeWindows;
            __toggleAutoMax.Checked += (s, e) => { _settings.AutoMaximizeWindows = true; _settings.Save(); };
            __toggleAutoMax.Unchecked += (s, e) => { _settings.AutoMaximizeWindows = false; _settings.Save(); };
            var __toggleAutoMerge = (ToggleButton)_window.FindName("toggleAutoMerge");
            __toggleAutoMerge.IsChecked = _settings.AutoMergeRecovery;
            __toggleAutoMerge.Checked += (s, e) => { _settings.AutoMergeRecovery = true; _settings.Save(); };
            __toggleAutoMerge.Unchecked += (s, e) => { _settings.AutoMergeRecovery = false; _settings.Save(); };
            // The saved theme name is resolved and applied while the window is being built, before
            // it is first shown.
            ApplyTheme(FindTheme(_settings.Theme));
            var __btnAppearance = (Button)_window.FindName("btnAppearance");
            __btnAppearance.Click += (s, e) => ShowAppearanceDialog();
            _btnErasePasswordSettings = (Button)_window.FindName("btnErasePasswordSettings");
            _btnErasePasswordSettings.Click += (s, e) => ShowErasePasswordSettingsDialog();
            _btnRefresh = (Button)_window.FindName("btnRefresh");
            InitActivityPanel();
            _btnSoundSettings = (Button)_window.FindName("btnSoundSettings");
            _btnHelp = (Button)_window.FindName("btnHelp");
            _btnAbout = (Button)_window.FindName("btnAbout");
            _btnLicenseInfo = (Button)_window.FindName("btnLicenseInfo");
            _btnHealthCheck = (Button)_window.FindName("btnHealthCheck");
            _btnMinimize = (Button)_window.FindName("btnMinimize");
            _btnMaximize = (Button)_window.FindName("btnMaximize");
            _btnClose = (Button)_window.FindName("btnClose");
            _ribbonBar = (Grid)_window.FindName("ribbonBar");
            _imgTitleIcon = (Image)_window.FindName("imgTitleIcon");

            _cmbSource = (ComboBox)_window.FindName("cmbSource");
            _cmbTarget = (ComboBox)_window.FindName("cmbTarget");
            _txtSourceName = (TextBlock)_window.FindName("txtSourceName");
            _txtSourceBus = (TextBlock)_window.FindName("txtSourceBus");
            _txtSourceStyle = (TextBlock)_window.FindName("txtSourceStyle");
            _txtSourceSize = (TextBlock)_window.FindName("txtSourceSize");
            _txtTargetName = (TextBlock)_window.FindName("txtTargetName");
            _txtTargetBus = (TextBlock)_window.FindName("txtTargetBus");
            _txtTargetStyle = (TextBlock)_window.FindName("txtTargetStyle");
            _txtTargetSize = (TextBlock)_window.FindName("txtTargetSize");
            _chkConfirmClone = (CheckBox)_window.FindName("chkConfirmClone");
            _chkSmartClone = (CheckBox)_window.FindName("chkSmartClone");
            _txtCloneValidation = (TextBlock)_window.FindName("txtCloneValidation");
            _btnClone = (Button)_window.FindName("btnClone");
            _btnCloneCancel = (Button)_window.FindName("btnCloneCancel");
            _btnSystemDiskPeClone = (Button)_window.FindName("btnSystemDiskPeClone");
            // The system-disk clone button gets its own handler, separate from the regular clone
            // button wired further down.
            _btnSystemDiskPeClone.Click += (s, e) => OnCloneSystemDiskClick();
            ((Button)_window.FindName("btnMultiClone")).Click += (s, e) => ShowMultiTargetDialog(false);
            ((Button)_window.FindName("btnMultiDeploy")).Click += (s, e) => ShowMultiTargetDialog(true);
            _cloneProgressPanel = (Border)_window.FindName("cloneProgressPanel");
            _pbClone = (ProgressBar)_window.FindName("pbClone");
            _lblClonePercent = (TextBlock)_window.FindName("lblClonePercent");
            _lblCloneSpeed = (TextBlock)_window.FindName("lblCloneSpeed");
            _lblCloneEta = (TextBlock)_window.FindName("lblCloneEta");
            _lblCloneStatus = (TextBlock)_window.FindName("lblCloneStatus");

            _cmbEraseTarget = (ComboBox)_window.FindName("cmbEraseTarget");
            _txtEraseName = (TextBlock)_window.FindName("txtEraseName");
            _initUninitPanel = (Border)_window.FindName("initUninitPanel");
            _btnInitDisk = (Button)_window.FindName("btnInitDisk");
            _radioQuickWipe = (RadioButton)_window.FindName("radioQuickWipe");
            _radioFullWipe = (RadioButton)_window.FindName("radioFullWipe");
            _chkConfirmErase = (CheckBox)_window.FindName("chkConfirmErase");
            _txtEraseValidation = (TextBlock)_window.FindName("txtEraseValidation");
            _btnErase = (Button)_window.FindName("btnErase");
            _btnEraseCancel = (Button)_window.FindName("btnEraseCancel");
            _eraseProgressPanel = (Border)_window.FindName("eraseProgressPanel");
            _pbErase = (ProgressBar)_window.FindName("pbErase");
            _lblErasePercent = (TextBlock)_window.FindName("lblErasePercent");
            _lblEraseSpeed = (TextBlock)_window.FindName("lblEraseSpeed");
            _lblEraseEta = (TextBlock)_window.FindName("lblEraseEta");
            _lblEraseStatus = (TextBlock)_window.FindName("lblEraseStatus");

            // Image panel controls
            _radioImageCapture = (RadioButton)_window.FindName("radioImageCapture");
            _radioImageDeploy = (RadioButton)_window.FindName("radioImageDeploy");
            _imageCapturePanel = (StackPanel)_window.FindName("imageCapturePanel");
            _imageDeployPanel = (StackPanel)_window.FindName("imageDeployPanel");
            _captureFooter = (StackPanel)_window.FindName("captureFooter");
            _deployFooter = (StackPanel)_window.FindName("deployFooter");
            _cmbImageSource = (ComboBox)_window.FindName("cmbImageSource");
            _txtImageSourceName = (TextBlock)_window.FindName("txtImageSourceName");
            _txtImageSourceBus = (TextBlock)_window.FindName("txtImageSourceBus");
            _txtImageSourceSize = (TextBlock)_window.FindName("txtImageSourceSize");
            _chkSmartCapture = (CheckBox)_window.FindName("chkSmartCapture");
            _chkCompactCapture = (CheckBox)_window.FindName("chkCompactCapture");
            _radioCaptureWhole = (RadioButton)_window.FindName("radioCaptureWhole");
            _radioCapturePartition = (RadioButton)_window.FindName("radioCapturePartition");
            _cmbCapturePartition = (ComboBox)_window.FindName("cmbCapturePartition");
            _txtCapturePath = (TextBox)_window.FindName("txtCapturePath");
            _btnBrowseCapture = (Button)_window.FindName("btnBrowseCapture");
            _txtCaptureValidation = (TextBlock)_window.FindName("txtCaptureValidation");
            _btnCapture = (Button)_window.FindName("btnCapture");
            _btnCaptureCancel = (Button)_window.FindName("btnCaptureCancel");
            _captureProgressPanel = (Border)_window.FindName("captureProgressPanel");
            _pbCapture = (ProgressBar)_window.FindName("pbCapture");
            _lblCapturePercent = (TextBlock)_window.FindName("lblCapturePercent");
            _lblCaptureSpeed = (TextBlock)_window.FindName("lblCaptureSpeed");
            _lblCaptureEta = (TextBlock)_window.FindName("lblCaptureEta");
            _lblCaptureStatus = (TextBlock)_window.FindName("lblCaptureStatus");
            _linkSysprep = (TextBlock)_window.FindName("linkSysprep");
            _linkSysprep.MouseLeftButtonDown += (s, e) => ShowSysprepDialog();
            _txtDeployPath = (TextBox)_window.FindName("txtDeployPath");
            _btnBrowseDeploy = (Button)_window.FindName("btnBrowseDeploy");
            _txtDeployImageInfo = (TextBlock)_window.FindName("txtDeployImageInfo");
            _badgeDeployCount = (Border)_window.FindName("badgeDeployCount");
            _txtDeployCount = (TextBlock)_window.FindName("txtDeployCount");
            _cmbImageTarget = (ComboBox)_window.FindName("cmbImageTarget");
            _txtImageTargetName = (TextBlock)_window.FindName("txtImageTargetName");
            _txtImageTargetBus = (TextBlock)_window.FindName("txtImageTargetBus");
            _txtImageTargetSize = (TextBlock)_window.FindName("txtImageTargetSize");
            _deployPartitionPanel = (StackPanel)_window.FindName("deployPartitionPanel");
            _cmbDeployTargetPartition = (ComboBox)_window.FindName("cmbDeployTargetPartition");
            _chkConfirmDeploy = (CheckBox)_window.FindName("chkConfirmDeploy");
            _chkUnattend = (CheckBox)_window.FindName("chkUnattend");
            _btnUnattendSettings = (Button)_window.FindName("btnUnattendSettings");
            _unattendPanel = (Border)_window.FindName("unattendPanel");
            // Click, unlike Checked, is raised only by user interaction, so setting IsChecked here
            // from the settings does not trigger a save.
            _chkUnattend.IsChecked = _settings.UnattendEnabled;
            _chkUnattend.Click += (s, e) => { _settings.UnattendEnabled = _chkUnattend.IsChecked == true; _settings.Save(); };
            _btnUnattendSettings.Click += (s, e) => ShowUnattendDialog(_window);
            _txtDeployValidation = (TextBlock)_window.FindName("txtDeployValidation");
            _btnDeploy = (Button)_window.FindName("btnDeploy");
            _btnDeployCancel = (Button)_window.FindName("btnDeployCancel");
            _deployProgressPanel = (Border)_window.FindName("deployProgressPanel");
            // InitProgressSteps is called between the deploy progress panel lookup and the lookups
            // of the deploy progress bar and labels.
            InitProgressSteps();
            _pbDeploy = (ProgressBar)_window.FindName("pbDeploy");
            _lblDeployPercent = (TextBlock)_window.FindName("lblDeployPercent");
            _lblDeploySpeed = (TextBlock)_window.FindName("lblDeploySpeed");
            _lblDeployEta = (TextBlock)_window.FindName("lblDeployEta");
            _lblDeployStatus = (TextBlock)_window.FindName("lblDeployStatus");

            // Toast notifications
            _toast = (Border)_window.FindName("toast");
            _toastIconBg = (Border)_window.FindName("toastIconBg");
            _toastIcon = (TextBlock)_window.FindName("toastIcon");
            _toastTitle = (TextBlock)_window.FindName("toastTitle");
            _toastText = (TextBlock)_window.FindName("toastText");
            _toastAction = (Button)_window.FindName("toastAction");
            _toastClose = (Button)_window.FindName("toastClose");

            _toastClose.Click += (s, e) => HideToast();
            // The action button runs the callback registered with the current toast and then hides
            // it.
            _toastAction.Click += (s, e) =>
            {
                // The callback is copied to a local before HideToast, so the action that runs is
                // the one that was shown when the button was clicked, whatever HideToast does to
                // the field.
                Action cb = _toastActionCallback;
                HideToast();
                if (cb != null) cb();
            };

            // Set window icon
            BitmapImage icon = IconData.GetBitmap();
            // The same bitmap is used for the taskbar and window icon and for the custom title bar
            // image.
            _window.Icon = icon;
            _imgTitleIcon.Source = icon;

            // Draggable title bar
            System.Windows.Point? dragFrom = null;
            _ribbonBar.MouseLeftButtonDown += (s, e) =>
            {
                // A double click toggles maximize and restore and returns, so it never starts a
                // drag.
                if (e.ClickCount == 2)
                {
                    ToggleMaximizeRestore();
                    return;
                }
                if (e.ClickCount == 1)
                {
                    // A maximized window, or one that ScreenFit reports as fit-maximized, is not
                    // moved directly. The grab point is stored instead, and MouseMove restores and
                    // moves the window once the cursor has really moved.
                    if (_window.WindowState == WindowState.Maximized || ScreenFit.IsFitMaximized(_window))
                    {
                        // arm a restore-on-drag, remember the grab point
                        dragFrom = e.GetPosition(_window);
                    }
                    else
                    {
                        // DragMove runs the native move loop until the button is released, so a
                        // normal window can be dragged with no further handling.
                        _window.DragMove();
                    }
                }
            };
            _ribbonBar.MouseMove += (s, e) =>
            {
                if (dragFrom == null) return;
                // If the button is released outside the title bar, MouseLeftButtonUp may never
                // reach it, so the armed state is also cleared here; DragMove needs the left
                // button to be down.
                if (e.LeftButton != MouseButtonState.Pressed) { dragFrom = null; return; }
                System.Windows.Point pos = e.GetPosition(_window);
                // Moves of less than 6 units on both axes are ignored, so a slightly shaky click
                // does not restore the window.
                if (Math.Abs(pos.X - dragFrom.Value.X) < 6 && Math.Abs(pos.Y - dragFrom.Value.Y) < 6) return;
                // unmaximize under the cursor, keeping the title bar grabbed, then drag on
                double ratio = dragFrom.Value.X / Math.Max(1.0, _window.ActualWidth);
                // PointToScreen returns device pixels, while Left and Top are in
                // device-independent units, so the point is converted with the display transform
                // when one is available.
                System.Windows.Point screen = _window.PointToScreen(pos);
                PresentationSource src = PresentationSource.FromVisual(_window);
                if (src != null && src.CompositionTarget != null)
                    screen = src.CompositionTarget.TransformFromDevice.Transform(screen);
                // The armed state is cleared before DragMove, because DragMove blocks until the
                // button is released and the drag must not be armed again afterwards.
                dragFrom = null;
                // Both ways of being maximized are undone: the native maximized state, and
                // ScreenFit's fitted size through FitUnmaximize.
                if (_window.WindowState == WindowState.Maximized) _window.WindowState = WindowState.Normal;
                ScreenFit.FitUnmaximize(_window);
                // The glyph is set to the non-maximized one here, because the window is restored
                // in code rather than through the maximize button.
                _btnMaximize.Content = "\uE922";
                // The restored window is placed so that the cursor stays at the same fraction of
                // its width and the same vertical offset inside the title bar, and the drag
                // carries on without a jump.
                _window.Left = screen.X - _window.Width * ratio;
                _window.Top = screen.Y - pos.Y;
                _window.DragMove();
            };
            // Releasing the button without enough movement disarms the drag and leaves the window
            // maximized.
            _ribbonBar.MouseLeftButtonUp += (s, e) => dragFrom = null;

            // Title bar buttons
            _btnMinimize.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            // The maximize button and a double click on the title bar both go through
            // ToggleMaximizeRestore, so they behave the same.
            _btnMaximize.Click += (s, e) => ToggleMaximizeRestore();
            // Close raises the Closing event wired further down, which can stop it while an
            // operation is running.
            _btnClose.Click += (s, e) => _window.Close();

            // Initialize hot-plug monitoring
            _window.SourceInitialized += (s, e) =>
            {
                // The native handle and HwndSource exist only from SourceInitialized onwards, so
                // the rounded corners and the device-change monitoring are set up here and not
                // earlier in this method.
                IntPtr hWnd = new WindowInteropHelper(_window).Handle;

                // Coins arrondis de Windows 11
                NativeMethods.TryRoundCorners(hWnd);
                StartupTrace.Log("Fenetre creee : demarrage de la surveillance des disques");
                // The monitor gets the window's HwndSource and the shared _allDisks collection,
                // and it raises Changed, handled by OnDisksChanged, when disks come or go.
                _monitor = new HotPlugMonitor();
                _monitor.Changed += OnDisksChanged;
                _monitor.Start(HwndSource.FromHwnd(hWnd), _allDisks);
                StartupTrace.Log("Surveillance des disques demarree");
                // The busy watchdog starts only after monitoring is running, at the end of the
                // handle setup.
                StartBusyWatchdog();
            };

            // Navigation toggle handlers (mutual exclusion for clone/erase/image panels)
            _navHome.Checked += (s, e) =>
            {
                // Each nav Checked handler unchecks the other toggles. The Unchecked handlers this
                // triggers show the table only when no nav is checked, and since the new one is
                // already checked they do nothing, so the view switches straight to the new panel.
                _navClone.IsChecked = false;
                _navErase.IsChecked = false;
                _navImage.IsChecked = false;
                _navParts.IsChecked = false;
                UncheckAllCareNav();
                // Home is the only main section that is not gated by the license check.
                ShowHome();
            };
            _navHome.Unchecked += (s, e) =>
            {
                // The disk table is shown only when the user unchecks the active toggle and
                // nothing else remains checked.
                if (!AnyNavChecked())
                    ShowTable();
            };
            _navClone.Checked += (s, e) =>
            {
                // Without a license, the clone toggle is reverted and Home is checked instead, so
                // the user lands on the home screen rather than on an empty state. Erase, Image,
                // Partitions and the care tabs follow the same rule.
                if (!EnsureLicensed()) { _navClone.IsChecked = false; _navHome.IsChecked = true; return; }
                _navHome.IsChecked = false;
                _navErase.IsChecked = false;
                _navImage.IsChecked = false;
                _navParts.IsChecked = false;
                UncheckAllCareNav();
                ShowClone();
            };
            _navClone.Unchecked += (s, e) =>
            {
                if (!AnyNavChecked())
                    ShowTable();
            };
            _navErase.Checked += (s, e) =>
            {
                if (!EnsureLicensed()) { _navErase.IsChecked = false; _navHome.IsChecked = true; return; }
                _navHome.IsChecked = false;
                _navClone.IsChecked = false;
                _navImage.IsChecked = false;
                _navParts.IsChecked = false;
                UncheckAllCareNav();
                ShowErase();
            };
            _navErase.Unchecked += (s, e) =>
            {
                if (!AnyNavChecked())
                    ShowTable();
            };
            _navImage.Checked += (s, e) =>
            {
                // Image has no sub-mode reset here; the card handlers below pick capture or deploy
                // by setting the radio buttons after checking this toggle.
                if (!EnsureLicensed()) { _navImage.IsChecked = false; _navHome.IsChecked = true; return; }
                _navHome.IsChecked = false;
                _navClone.IsChecked = false;
                _navErase.IsChecked = false;
                _navParts.IsChecked = false;
                UncheckAllCareNav();
                ShowImage();
            };
            _navImage.Unchecked += (s, e) =>
            {
                if (!AnyNavChecked())
                    ShowTable();
            };
            _navParts.Checked += (s, e) =>
            {
                if (!EnsureLicensed()) { _navParts.IsChecked = false; _navHome.IsChecked = true; return; }
                _navHome.IsChecked = false;
                _navClone.IsChecked = false;
                _navErase.IsChecked = false;
                _navImage.IsChecked = false;
                UncheckAllCareNav();
                ShowParts();
            };
            _navParts.Unchecked += (s, e) =>
            {
                if (!AnyNavChecked())
                    ShowTable();
            };
            // Recovery and diagnostics navigation are wired by separate methods.
            WireRecoveryNav();
            WireDiagNav();
            // Groupe replie Sante PC + ses onglets internes (exclusion mutuelle)
            _navCareGroup.Click += (s, e) => ToggleCarePanelGroup();
            // Each care tab gets the same handler pair: a license gate, unchecking the five main
            // toggles and the other five care tabs, then showing the PC care panel for its
            // category key.
            Action<ToggleButton, string> wireCareNav = (nav, cat) =>
            {
                nav.Checked += (s, e) =>
                {
                    if (!EnsureLicensed()) { nav.IsChecked = false; _navHome.IsChecked = true; return; }
                    _navHome.IsChecked = false;
                    _navClone.IsChecked = false;
                    _navErase.IsChecked = false;
                    _navImage.IsChecked = false;
                    _navParts.IsChecked = false;
                    // Care tabs are excluded from one another by this loop, which skips the tab
                    // being checked so it does not immediately uncheck itself.
                    foreach (ToggleButton other in new[] { _navCareDashboard, _navCareCleanup, _navCareStartup, _navCareSecurity, _navCarePrograms, _navCareHardware })
                        if (other != nav) other.IsChecked = false;
                    ShowPcCare(cat);
                };
                nav.Unchecked += (s, e) => { if (!AnyNavChecked()) ShowTable(); };
            };
            // The category strings passed here are the keys that ShowPcCare receives for each tab.
            wireCareNav(_navCareDashboard, "dashboard");
            wireCareNav(_navCareCleanup, "cleanup");
            wireCareNav(_navCareStartup, "startup");
            wireCareNav(_navCareSecurity, "security");
            wireCareNav(_navCarePrograms, "programs");
            wireCareNav(_navCareHardware, "hardware");

            // Refresh button
            _btnRefresh.Click += (s, e) => RefreshDisksAsync();

            // Sound settings button
            _btnSoundSettings.Click += (s, e) => ShowSoundSettingsDialog();

            // About button
            _btnAbout.Click += (s, e) => ShowAboutDialog();

            // Help button
            _btnHelp.Click += (s, e) => ShowHelpGuide();

            // F1 = guide
            _window.PreviewKeyDown += (s, ke) =>
            {
                // F1 is caught in PreviewKeyDown, which the window sees before focused controls
                // do, and marking it handled stops a child control from also acting on it.
                if (ke.Key == Key.F1) { ke.Handled = true; ShowHelpGuide(); }
            };

            // License info button
            _btnLicenseInfo.Click += (s, e) => ShowLicenseInfoDialog();

            // Health check button: opens the disk picker
            _btnHealthCheck.Click += (s, e) => ShowDiskHealthPicker();

            // Home card buttons (navigation cards)
            _cardClone.Click += (s, e) => _navClone.IsChecked = true;
            _cardErase.Click += (s, e) => _navErase.IsChecked = true;
            // The recovery card and toggle are null-checked because they are read with direct
            // casts that give null when the name is missing from the layout.
            if (_cardRecovery != null) _cardRecovery.Click += (s, e) =>
            { if (_navRecovery != null) _navRecovery.IsChecked = true; };
            ((Button)_window.FindName("cardPartitions")).Click += (s, e) => _navParts.IsChecked = true;
            _cardImage.Click += (s, e) =>
            {
                // The Image toggle is checked first to show the panel, then the capture radio
                // picks the sub-mode, whose Checked handler switches the visible section and
                // footer.
                _navImage.IsChecked = true;
                _radioImageCapture.IsChecked = true;
            };
            _cardRestoreImage.Click += (s, e) =>
            {
                _navImage.IsChecked = true;
                _radioImageDeploy.IsChecked = true;
            };
            // Unchecking Home with nothing else checked makes its Unchecked handler show the disk
            // table.
            _cardDisks.Click += (s, e) => _navHome.IsChecked = false;
            _cardShrinkPartition.Click += (s, e) => ShowShrinkPartitionPicker();
            _cardCapturePartition.Click += (s, e) =>
            {
                // The order matters here: panel, then capture mode, then partition mode, whose
                // Checked handler shows the partition combo and refreshes its list.
                _navImage.IsChecked = true;
                _radioImageCapture.IsChecked = true;
                _radioCapturePartition.IsChecked = true;
            };
            _cardSysprep.Click += (s, e) => ShowSysprepDialog();
            _cardCheckHealth.Click += (s, e) => ShowDiskHealthPicker();
            _cardConvert.Click += (s, e) => ShowConvertDialog(null);
            _cardBsod.Click += (s, e) => ShowBsodDialog(null);
            ((Button)_window.FindName("cardClearLocks")).Click += BitLockerFixer_Click;
            _cardPcCare.Click += (s, e) =>
            {
                // If the care group is collapsed it is expanded first, so the checked Cleanup tab
                // is visible.
                if (!_carePanelExpanded) ToggleCarePanelGroup(); // affiche les 6 onglets
                _navCareCleanup.IsChecked = true;
            };

            // Animations des cartes d'accueil et entetes des panneaux et dialogues
            try
            {
                // Any exception from the card, panel and dialog animations is swallowed so that
                // startup goes on; the controls already work without them.
                AnimateHomeCards(_window);
                AttachPanelHeroes(_window);
                HookDialogHeroes();
            }
            catch { /* l'animation est optionnelle, les cartes restent fonctionnelles */ }

            // ComboBox change = auto-determine target + update details + validate
            _cmbSource.SelectionChanged += (s, e) => UpdateTargetCombo();
            _cmbTarget.SelectionChanged += (s, e) => UpdateCloneDetails();

            // Checkbox = update validation state
            _chkConfirmClone.Click += (s, e) => UpdateCloneValidation();

            // Clone button
            _btnClone.Click += BtnClone_Click;

            // Cancel button
            _btnCloneCancel.Click += (s, e) =>
            {
                // _cts is one shared cancellation source for clone, erase, capture and deploy, and
                // it is null when none has started. The button is disabled so cancellation is only
                // asked for once.
                if (_cts != null) _cts.Cancel();
                _lblCloneStatus.Text = "Annulation en cours...";
                _btnCloneCancel.IsEnabled = false;
            };

            // Erase combo change
            _cmbEraseTarget.SelectionChanged += (s, e) => UpdateEraseDetails();

            // Erase checkbox
            _chkConfirmErase.Click += (s, e) => UpdateEraseValidation();

            // Erase button
            _btnErase.Click += (s, e) => StartErase();
            // The init button on the uninitialized-disk panel calls MakeEraseTargetVisible.
            _btnInitDisk.Click += (s, e) => MakeEraseTargetVisible();

            // Erase cancel button
            _btnEraseCancel.Click += (s, e) =>
            {
                if (_cts != null) _cts.Cancel();
                _lblEraseStatus.Text = "Annulation en cours...";
                _btnEraseCancel.IsEnabled = false;
            };

            // Image panel radio switching (Capture vs Deploy)
            _radioImageCapture.Checked += (s, e) =>
            {
                _imageCapturePanel.Visibility = Visibility.Visible;
                _imageDeployPanel.Visibility = Visibility.Collapsed;
                _captureFooter.Visibility = Visibility.Visible;
                _deployFooter.Visibility = Visibility.Collapsed;
            };
            _radioImageDeploy.Checked += (s, e) =>
            {
                _imageCapturePanel.Visibility = Visibility.Collapsed;
                _imageDeployPanel.Visibility = Visibility.Visible;
                _captureFooter.Visibility = Visibility.Collapsed;
                _deployFooter.Visibility = Visibility.Visible;
                // The target combo is rebuilt each time deploy mode is chosen, so it shows the
                // current disks.
                RefreshImageTargetCombo();
            };

            // Capture panel
            _cmbImageSource.SelectionChanged += (s, e) => RefreshCapturePartitions();
            _radioCaptureWhole.Checked += (s, e) =>
            {
                // Whole-disk capture hides the partition picker and validates again at once,
                // because the rules for the selection change.
                _cmbCapturePartition.Visibility = Visibility.Collapsed;
                UpdateCaptureValidation();
            };
            _radioCapturePartition.Checked += (s, e) =>
            {
                _cmbCapturePartition.Visibility = Visibility.Visible;
                // Partition mode refreshes the partition list for the current source. The same
                // refresh runs when the source disk changes.
                RefreshCapturePartitions();
            };
            _cmbCapturePartition.SelectionChanged += (s, e) => UpdateCaptureValidation();
            _btnBrowseCapture.Click += OnBrowseCaptureClick;
            _btnCapture.Click += (s, e) => StartCapture();
            _btnCaptureCancel.Click += (s, e) =>
            {
                if (_cts != null) _cts.Cancel();
                _lblCaptureStatus.Text = "Annulation en cours...";
                _btnCaptureCancel.IsEnabled = false;
            };

            // Deploy panel
            _btnBrowseDeploy.Click += OnBrowseDeployClick;
            _cmbImageTarget.SelectionChanged += (s, e) => UpdateImageDeployDetails();
            // Both the target partition and the confirmation box trigger a new deploy validation.
            _cmbDeployTargetPartition.SelectionChanged += (s, e) => UpdateDeployValidation();
            _chkConfirmDeploy.Click += (s, e) => UpdateDeployValidation();
            _btnDeploy.Click += DeployButton_Click;
            _btnDeployCancel.Click += (s, e) =>
            {
                if (_cts != null) _cts.Cancel();
                _lblDeployStatus.Text = "Annulation en cours...";
                _btnDeployCancel.IsEnabled = false;
            };

            // Confirm before exiting if a clone/erase/capture/deploy is running
            _window.Closing += OnWindowClosing;

            // Initial refresh
            StartupTrace.Log("Interface preparee : lecture des disques");
            // Disks are read synchronously before the first view is chosen, so the panels have
            // data when Home is shown.
            RefreshDisks();
            StartupTrace.Log("Disques lus");
            // Checking Home runs its Checked handler, which clears the other toggles and shows the
            // home screen as the first view.
            _navHome.IsChecked = true; // Open on the quick-start home screen
        }
    }
}

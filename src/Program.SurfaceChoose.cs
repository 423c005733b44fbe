/*
 * Builds three groups of WPF screens for the partial Program class: a sound-alert settings dialog,
 * step-by-step progress displays, and the disk-choice stage of the surface-repair page. In the
 * sound dialog, each row hands back a getter through an out parameter, and those getters are read
 * only when Save is clicked; one MediaPlayer serves every preview and is stopped and closed on
 * each way out. The progress helpers insert StepsRow bars into named panels or open StepsWindow
 * windows, and every setter quietly accepts a null row. On the surface page, BuildSurfacePage
 * picks a stage from _sfState. Choosing a disk resets the per-disk fields and starts SfIdentify,
 * which runs the SMART snapshot, the guard check and the error-map lookup on a background task. It
 * then posts the results back through DgPost, which keeps them only if that disk is still
 * selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DiskCloner.Surface;
using Microsoft.Win32;

namespace DiskCloner
{
    public static partial class Program
    {
        // ============ POPUP : sons / alertes sonores ============
        private static void ShowSoundSettingsDialog()
        {
            // MakeToolWindow returns the window and, through out parameters, the body stack and
            // footer panel that the rest of this method fills.
            var dlg = MakeToolWindow("Alertes sonores", 620, 750, out var body, out var foot);
            var mutedBrush = (Brush)_window.FindResource("TextSecondary");
            body.Children.Add(Tb("Chaque technicien choisit ses propres sonneries. Le réglage et les sons "
                + "personnalisés sont enregistrés à côté du programme : ils restent sur cette clé USB, "
                + "même sur un autre ordinateur.", 12.5, FontWeights.Normal, mutedBrush,
                new Thickness(0, 0, 0, 14)));

            // The library list and the current settings are read once here, so the rows reflect
            // the state at the moment the dialog opens.
            var allSounds = SoundLibrary.All();
            var current = SoundLibrary.Settings;
            // One player is shared by every row's preview, so starting a new preview goes through
            // this same object.
            var preview = new System.Windows.Media.MediaPlayer();

            // BuildSoundRow assigns each getter, and the Save handler calls them, so the chosen
            // sound is whatever the row shows when Save is clicked.
            Func<string> getDetect, getErase, getDone, getRemoved, getFailed;
            body.Children.Add(BuildSoundRow("Détection d'un disque branché",
                "Jouée quand l'application détecte un nouveau disque.", AccentHex, allSounds, current.Detect, preview, out getDetect));
            body.Children.Add(BuildSoundRow("Disque retiré (déconnexion)",
                "Jouée quand un disque disparaît : débranché, éjecté ou retiré.", "#7A3FB5", allSounds, current.Removed, preview, out getRemoved));
            body.Children.Add(BuildSoundRow("Échec d'un clonage / déploiement",
                "Jouée tout de suite quand un disque échoue : c'est le signal pour aller "
                + "REMPLACER ce disque.", "#C41E3A", allSounds, current.Failed, preview, out getFailed));
            body.Children.Add(BuildSoundRow("Confirmation avant effacement",
                "Jouée pendant que la fenêtre de confirmation d'effacement est ouverte.", "#D9364A", allSounds, current.Erase, preview, out getErase));
            body.Children.Add(BuildSoundRow("Fin d'une opération réussie",
                "Clonage, image, réduction de partition, réparation… (jamais après un effacement).", "#1E8E3E", allSounds, current.Done, preview, out getDone));

            // --- Volume global ---
            var volBox = new Border { BorderBrush = BrH("#E1E7F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(16, 13, 16, 13), Margin = new Thickness(0, 4, 0, 14) };
            var volStack = new StackPanel();
            var volRow = new Grid();
            volRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            volRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var volLabel = new TextBlock { Text = "Volume des alertes", FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1B2333") };
            Grid.SetColumn(volLabel, 0); volRow.Children.Add(volLabel);
            var volValue = new TextBlock { Text = current.Volume + " %", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = BrH(AccentHex) };
            Grid.SetColumn(volValue, 1); volRow.Children.Add(volValue);
            volStack.Children.Add(volRow);
            // Snapping with a tick frequency of 5 keeps the value on multiples of 5 between 0 and
            // 100; for example, a drag to about 47 lands on 45 or 50.
            var slider = new Slider { Style = (Style)_window.FindResource("LightSlider"), Minimum = 0, Maximum = 100, Value = current.Volume, Margin = new Thickness(0, 10, 0, 0), IsSnapToTickEnabled = true, TickFrequency = 5 };
            slider.ValueChanged += (_s, _e) =>
            {
                // Only the label follows the slider; the volume is stored only when Save builds
                // the new settings.
                volValue.Text = ((int)slider.Value) + " %";
            };
            volStack.Children.Add(slider);
            volBox.Child = volStack;
            body.Children.Add(volBox);

            // --- Ajouter un son personnalisé ---
            var addBtn = MakeFlatButton("+ Ajouter mon propre son (MP3)…", Color.FromRgb(0xEE, 0xF0, 0xF3), Color.FromRgb(0x24, 0x27, 0x2D));
            addBtn.HorizontalAlignment = HorizontalAlignment.Left;
            addBtn.Padding = new Thickness(18, 9, 18, 9);
            addBtn.Margin = new Thickness(0, 0, 0, 10);
            body.Children.Add(addBtn);
            var addNote = Tb("Le fichier est copié à côté du programme (dossier « SonsPersonnalises ») : il sera "
                + "proposé partout où cette clé USB est utilisée.", 11, FontWeights.Normal, mutedBrush,
                new Thickness(0, 0, 0, 4));
            body.Children.Add(addNote);
            addBtn.Click += (_a, _b) =>
            {
                var dialog = new OpenFileDialog { Filter = "Fichier son MP3 (*.mp3)|*.mp3", Title = "Choisir un son personnalisé" };
                // ShowDialog returns a nullable bool, and GetValueOrDefault turns a null result
                // into false, so a cancelled picker exits the handler.
                if (!dialog.ShowDialog(dlg).GetValueOrDefault()) return;
                try
                {
                    // If the copy throws, the catch below shows the message and this dialog stays
                    // open with its current choices.
                    SoundLibrary.AddCustom(dialog.FileName);
                    ShowResultDialog("success", "Son ajouté", "« " + Path.GetFileName(dialog.FileName) + " » a été ajouté à la bibliothèque et "
                        + "copié à côté du programme.\n\nRouvrez cette fenêtre pour le choisir dans les listes.");
                    // The rows were filled from the list read at opening, so the dialog closes and
                    // calls itself again to rebuild them from a fresh list. Choices not yet saved
                    // are lost, because the new dialog reads the stored settings again.
                    dlg.Close();
                    ShowSoundSettingsDialog();
                }
                catch (Exception ex)
                {
                    ShowResultDialog("error", "Ajout impossible", ex.Message);
                }
            };

            var cancelBtn = MakeFlatButton("Fermer", Color.FromRgb(0xEE, 0xF0, 0xF3), Color.FromRgb(0x24, 0x27, 0x2D));
            cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            // Closing through this button saves nothing; only the Save handler calls
            // SoundLibrary.Save.
            cancelBtn.Click += (_a, _b) => { preview.Stop(); preview.Close(); dlg.Close(); };
            foot.Children.Add(cancelBtn);
            var saveBtn = MakeFlatButton("Enregistrer", AccentColor, Colors.White);
            saveBtn.Click += (_a, _b) =>
            {
                var chosen = new SoundSettings
                {
                    Detect = getDetect(),
                    Erase = getErase(),
                    Done = getDone(),
                    Removed = getRemoved(),
                    Failed = getFailed(),
                    Volume = (int)slider.Value
                };
                // The volume comes from the slider's snapped value cast to int, the same number
                // the label shows.
                SoundLibrary.Save(chosen);
                preview.Stop(); preview.Close();
                dlg.Close();
            };
            foot.Children.Add(saveBtn);
            // Closing runs on every way out, including the title bar, so the preview is also
            // stopped when neither button was used; any error from stopping it again is ignored.
            dlg.Closing += (_a, _b) => { try { preview.Stop(); preview.Close(); } catch { } };
            // The dialog is modal. When the add handler reopens it, the new dialog is shown from
            // inside the old one's click handler.
            dlg.ShowDialog();
        }

        // ============ PROGRESSION PAR ÉTAPES ============
        // Insère une barre d'étapes en tête de chacun des panneaux de progression.
        private static void InitProgressSteps()
        {
            // If any AttachSteps call throws, the fields after it are not assigned here; StepsSet
            // accepts a null row, so progress updates still run without a bar.
            try
            {
                _cloneSteps = AttachSteps("cloneProgressPanel", new[] { "Préparation", "Copie des données", "Vérification", "Finalisation" });
                _captureSteps = AttachSteps("captureProgressPanel", new[] { "Préparation", "Copie vers l'image", "Finalisation" });
                _deploySteps = AttachSteps("deployProgressPanel", new[] { "Préparation", "Copie des données", "Vérification", "Finalisation" });
                _eraseSteps = AttachSteps("eraseProgressPanel", new[] { "Préparation", "Effacement", "Finalisation" });
            }
            catch (Exception)
            {
            }
        }

        private static StepsRow AttachSteps(string panelName, string[] names)
        {
            // The result is null when the panel is missing or its child is not a StackPanel, and
            // callers then get a null row.
            var border = _window.FindName(panelName) as Border;
            var stack = border == null ? null : border.Child as StackPanel;
            if (stack == null) return null;
            var row = new StepsRow(names);
            // Inserting at index 0 puts the step bar above the panel's existing content.
            stack.Children.Insert(0, row.Root);
            return row;
        }

        private static void StepsSet(StepsRow row, int current)
        {
            if (row == null) return;
            // Errors from Set are swallowed, so a display problem cannot interrupt the operation
            // that reports progress.
            try { row.Set(current); } catch (Exception) { }
        }

        // Affiche l'avancement d'une étape qui compte des unités : barre + « i sur n ».
        private static void SubStepDone(ProgressBar pb, TextBlock label, int i, int n)
        {
            if (pb == null || label == null || n <= 0) return;
            // The fraction i/n is clamped to 0..1: for i=3 and n=4 the bar gets 0.75, and an
            // overshoot such as i=5 and n=4 stays at 1.
            pb.Value = Math.Max(0, Math.Min(1, (double)i / n));
            label.Text = i + " sur " + n;
        }

        // Progression d'une sous-étape : indique aussi le numéro courant, pour qu'on
        // voie que ce n'est pas figé.
        private static void SubStep(ProgressBar pb, TextBlock label, int i, int n)
        {
            if (pb == null || label == null || n <= 0) return;
            // The bar counts the items before the current one, while the label names the current
            // one: for n=4, i=1 gives 0 and "1 sur 4", and i=4 gives 0.75.
            pb.Value = Math.Max(0, Math.Min(1, (i - 1.0) / n));
            label.Text = i + " sur " + n;
        }

        private static StepsWindow StepsOpen(string title, string subtitle, string[] steps, string note)
        {
            // The overload without an owner passes null, so the window is shown without an owner.
            return StepsOpen(title, subtitle, steps, note, null);
        }

        // Fenêtre d'étapes qui ne s'affiche qu'après showAfterMs, sauf si son affichage a été annulé entre-temps.
        private static StepsWindow StepsOpenDelayed(string title, string subtitle, string[] steps, string note, int showAfterMs)
        {
            try
            {
                // If building fails, the caller still gets a StepsWindow, one that was never built
                // into a window, so later step updates have an object to call.
                return StepsOpenDelayedCore(title, subtitle, steps, note, showAfterMs);
            }
            catch (Exception)
            {
                return new StepsWindow(steps);
            }
        }

        private static StepsWindow StepsOpenDelayedCore(string title, string subtitle, string[] steps, string note, int showAfterMs)
        {
            StackPanel body, foot;
            // The height grows with the content: 150, plus 44 per step, plus 70 when there is a
            // note, plus 120. For example, 4 steps with a note give 150+176+70+120 = 516.
            var win = MakeToolWindow(title, 540, 150 + 44 * steps.Length + (note != null ? 70 : 0) + 120, out body, out foot);
            var sw = new StepsWindow(steps);
            sw.Build(win, body, subtitle ?? "", note);
            // The window is built at once but shown only when the timer fires, so a short
            // operation that sets _cancelShow before then never shows it.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(showAfterMs) };
            timer.Tick += (_a, _b) =>
            {
                // The timer stops on its first tick, so it fires only once.
                timer.Stop();
                if (sw._cancelShow) return;
                try { win.Show(); } catch (Exception) { }
            };
            timer.Start();
            return sw;
        }

        private static StepsWindow StepsOpen(string title, string subtitle, string[] steps, string note, Window owner)
        {
            try
            {
                return StepsOpenCore(title, subtitle, steps, note, owner);
            }
            catch (Exception)
            {
                return new StepsWindow(steps);
            }
        }

        private static StepsWindow StepsOpenCore(string title, string subtitle, string[] steps, string note, Window owner)
        {
            StackPanel body, foot;
            var win = MakeToolWindow(title, 540, 150 + 44 * steps.Length + (note != null ? 70 : 0) + 120, out body, out foot);
            if (owner != null)
            {
                // If setting the owner throws, the window is still shown, just without an owner.
                try { win.Owner = owner; } catch (Exception) { }
            }
            var sw = new StepsWindow(steps);
            sw.Build(win, body, subtitle ?? "", note);
            // Show is not modal, so the caller gets the StepsWindow back at once and drives its
            // steps while working.
            win.Show();
            return sw;
        }

        private static string SfDir()
        {
            // The folder sits under the machine-wide common application data directory, not under
            // a per-user profile.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES", "Surface");
        }

        // ---------- Réparation de surface (DIAGNOSTIC, 4e carte) ----------
        private static void BuildSurfacePage(StackPanel body, DockPanel foot)
        {
            // The tick callback is cleared on every rebuild. States 1 to 4 pick the choose, plan,
            // scanning and running stages, and any other value falls through to the result stage.
            _sfTick = null;
            if (_sfState == 1) { BuildSfChoose(body); return; }
            if (_sfState == 2) { BuildSfPlan(body); return; }
            if (_sfState == 3) { BuildSfScanning(body, foot); return; }
            if (_sfState == 4) { BuildSfRunning(body, foot); return; }
            BuildSfResult(body, foot);
        }

        private static void BuildSfChoose(StackPanel body)
        {
            // The header's refresh action clears the error and both quick-diagnostic caches,
            // reloads the disk list, and rebuilds the page once that finishes.
            body.Children.Add(DgPageHeader(delegate() { _sfError = ""; _dgQuick.Clear(); _dgQuickLoading.Clear(); RefreshDisksAsync(delegate() { BuildDiagPage(); }); }));
            body.Children.Add(DgModeCards());
            body.Children.Add(DgStepper(SfSteps, 0));
            if (_sfError.Length > 0) body.Children.Add(RcNote(_sfError, false));
            StackPanel left, right;
            body.Children.Add(DgTwoColumns(out left, out right));
            // Disques de taille connue, triés par numéro ; disque du PC et NVMe bloqués.
            var list = _allDisks.Where(d => d.Size != 0).OrderBy(d => d.Number).ToList();
            left.Children.Add(DgSectionLabel("Disques durs (SSD, NVMe et cartes sont refusés)"));
            var tiles = new List<FrameworkElement>();
            foreach (var d in list)
            {
                // The click delegate below captures this copy.
                var disk = d;
                var isSel = _sfDisk != null && _sfDisk.Number == d.Number;
                var td = RsTile(d, isSel);
                // A protected disk is refused before the bus check; this code treats bus type 0x11
                // as NVMe, as its message says.
                var blocked = d.IsProtected ? "Disque du PC : jamais touché."
                    : (d.BusType == 0x11 ? "NVMe : réparation de surface refusée." : "");
                // Blocked tiles are disabled; on other tiles, only the selected one shows the
                // identification or refusal note.
                if (blocked.Length > 0)
                {
                    td.Enabled = false;
                    td.Note = blocked;
                }
                else if (isSel && _sfIdentifying) td.Note = "Vérification du disque…";
                else if (isSel && _sfRefusal.Length > 0) { td.Note = _sfRefusal; td.NoteColor = "#C62828"; }
                tiles.Add(DgTile(td, delegate()
                {
                    // While a repair is running, clicking a tile changes nothing.
                    if (_sfRunning) return;
                    _sfDisk = disk;
                    // Every per-disk field is reset, including the typed hard-disk confirmation
                    // and _sfAssumeHdd, so nothing from the previous disk carries over. The
                    // immediate rebuild then shows "Vérification du disque…" on the tile.
                    _sfRefusal = "";
                    _sfPlan = null;
                    _sfMapFile = "";
                    _sfTyped = "";
                    _sfTypedHdd = "";
                    _sfAssumeHdd = false;
                    _sfError = "";
                    SfIdentify(disk);
                    BuildDiagPage();
                }));
            }
            if (list.Count == 0) left.Children.Add(new TextBlock { Text = "Aucun disque détecté.", Foreground = BrH(RcMut), Margin = new Thickness(2, 4, 0, 12) });
            left.Children.Add(DgTileGrid(tiles));
            left.Children.Add(DgHelpBox());
            // The listed disks' facts are passed to the quick-diagnostic loader.
            DgLoadQuick(list.Select(d => new Diag.DiagFacts { Number = d.Number, Size = d.Size, BusType = d.BusType, Model = d.FriendlyName }));
            right.Children.Add(new TextBlock { Text = _sfDisk != null ? ("Réparation de la surface du disque " + _sfDisk.Number) : "Réparation de la surface", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            right.Children.Add(new TextBlock { Text = _sfDisk != null ? (_sfDisk.DisplayName + " · " + _sfDisk.SizeFormatted) : "Choisissez un disque dur.", Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12) });
            right.Children.Add(DgGreenNote("Seuls les secteurs illisibles sont réécrits ; leurs voisins lisibles sont conservés et relus."));
            right.Children.Add(DgGreenNote("SMART avant / après : on voit ce que le disque a réellement fait."));
            // The manual override appears only while the refusal names an unknown disk type and
            // the user has not already confirmed it.
            if (_sfRefusal.Contains("type de ce disque est inconnu") && !_sfAssumeHdd)
            {
                right.Children.Add(new TextBlock { Text = "Si vous êtes SÛR que c'est un disque dur à plateaux (pas un SSD ni une carte), tapez : DISQUE DUR", Foreground = BrH("#C62828"), TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) });
                var tbh = new TextBox { Text = _sfTypedHdd, Margin = new Thickness(0, 6, 0, 8), Padding = new Thickness(8, 6, 8, 6) };
                var okh = DgPanelButton("Confirmer : c'est un disque dur", false);
                // The match is ordinal and uses the trimmed text: " DISQUE DUR " enables the
                // button, while "disque dur" keeps it disabled.
                okh.IsEnabled = string.Equals(_sfTypedHdd.Trim(), "DISQUE DUR", StringComparison.Ordinal);
                tbh.TextChanged += (_a, _b2) => { _sfTypedHdd = tbh.Text; okh.IsEnabled = string.Equals(_sfTypedHdd.Trim(), "DISQUE DUR", StringComparison.Ordinal); };
                // Confirming sets _sfAssumeHdd before identification runs again, and that
                // identification passes the flag to SurfaceGuard.Check.
                okh.Click += (_a, _b2) => { _sfAssumeHdd = true; _sfRefusal = ""; _sfPlan = null; _sfMapFile = ""; SfIdentify(_sfDisk); BuildDiagPage(); };
                right.Children.Add(tbh);
                right.Children.Add(okh);
            }
            {
                var next = DgPanelButton("Voir les secteurs visés", true);
                // Continuing needs a chosen disk, a finished identification, no refusal, and a
                // SMART snapshot.
                next.IsEnabled = _sfDisk != null && !_sfIdentifying && _sfRefusal.Length == 0 && _sfBefore != null;
                next.Click += (_a, _b2) => { _sfState = 2; BuildDiagPage(); };
                right.Children.Add(next);
            }
        }

        private static void SfIdentify(DiskInfo d)
        {
            // _sfBefore is cleared so the continue button stays disabled until the background
            // results arrive.
            _sfIdentifying = true;
            _sfBefore = null;
            // The work runs off the UI thread; results go into locals and reach the shared fields
            // only inside the DgPost callback.
            Task.Factory.StartNew(delegate()
            {
                var rpm = 0;
                string media = "";
                SmartSnap snap = null;
                var refusal = "";
                SurfacePlan plan = null;
                var mapFile = "";
                var phys = 512;
                var err = "";
                try
                {
                    snap = SurfaceWin.Snap(d, out rpm, out media);
                    // The check reads _sfAssumeHdd when the task runs, so a confirmation made just
                    // before identification started is taken into account.
                    refusal = SurfaceGuard.Check(d, rpm, media, _sfAssumeHdd);
                    if (refusal.Length == 0)
                    {
                        // Les secteurs visés viennent d'une carte d'erreurs trouvée pour ce
                        // disque. Sans carte : aucun secteur visé.
                        using (var src = new DiskCloner.Recovery.PhysicalDiskSource((int)d.Number))
                        {
                            // The larger of the logical and physical sector sizes is kept; for
                            // example, a disk with 512-byte logical and 4096-byte physical sectors
                            // gives 4096. If an exception comes first, the default of 512 is kept.
                            phys = Math.Max(src.SectorSize, src.Identity.PhysicalSectorSize);
                            List<DiskCloner.Recovery.MapRange> errs;
                            // A plan is built only when a map file is found and its error ranges
                            // come back non-null; otherwise the plan stays null and mapFile stays
                            // empty, meaning no sectors are targeted.
                            var found = SurfaceGuard.FindSourceMap(RsDir(), src, out errs);
                            if (found != null && errs != null)
                            {
                                mapFile = found;
                                plan = SurfacePlan.FromErrorRanges(errs, src.SectorSize, src.Length, "carte");
                                plan.Identity = src.Identity;
                            }
                        }
                    }
                }
                catch (Exception ex) { err = ex.Message; }
                DgPost(delegate()
                {
                    // If another disk was selected in the meantime, these results are dropped.
                    if (_sfDisk == null || _sfDisk.Number != d.Number) return;
                    _sfIdentifying = false;
                    _sfRpm = rpm;
                    _sfMedia = media;
                    _sfPhys = phys;
                    // A failed snapshot is replaced by an empty one, so _sfBefore is no longer
                    // null; an error still fills _sfRefusal, which keeps the continue button
                    // disabled.
                    _sfBefore = snap != null ? snap : new SmartSnap();
                    _sfPlan = plan;
                    _sfMapFile = mapFile;
                    _sfRefusal = err.Length > 0 ? ("Le disque n'a pas pu être vérifié : " + err) : refusal;
                    // The page is rebuilt only if it is still on the choose stage with diagnostic
                    // mode 4 active.
                    if (_sfState == 1 && _dgMode == 4) BuildDiagPage();
                });
            });
        }
    }
}

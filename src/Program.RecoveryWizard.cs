/*
 * Builds a read-only file and partition recovery wizard, the Programs and Hardware tabs of the
 * PC-care section, and the shared rows of the security list. The static fields _rcState, _rcCase,
 * _rcDisk, _rcImgSource and _rcImagePath hold the wizard's whole state. Every click only changes
 * those fields and calls BuildRecoveryPage, which throws the panel away and redraws the step that
 * _rcState selects. WireRecoveryNav links the recovery nav button to the other nav buttons so that
 * only one mode is checked at a time. The destination step runs a fixed chain of checks before it
 * enables the start button. The two tab builders each store their controls in a small context
 * object whose click handler runs the analysis.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SysWindow = System.Windows.Window;

namespace DiskCloner
{
    public static partial class Program
    {
        private static Border BuildSecRow(SecCheck c)
        {
            // Maps the check status to a colour and a glyph. Any status other than bad, warn or
            // ok, including info, falls through to the grey value and the "i" glyph.
            string color = c.Status == "bad" ? "#D9364A"
                : c.Status == "warn" ? "#B26A00"
                : c.Status == "ok" ? "#1E8E3E"
                : "#8B95A8";
            string glyph = c.Status == "bad" ? "✕"
                : c.Status == "warn" ? "!"
                : c.Status == "ok" ? "✓"
                : "i";
            // The advice is appended after an arrow only when it is non-empty, so a check with no
            // advice shows just its detail text.
            string detail = c.Detail + (c.Advice.Length > 0 ? "  →  " + c.Advice : "");
            // The final flag is true only for the ok and info statuses, so bad, warn and unknown
            // statuses pass false.
            return PcCareRow(glyph, color, c.Title, detail, "", "", "", null, c.Status == "ok" || c.Status == "info");
        }

        private static void BuildPcCareProgramsTab(StackPanel host, Brush textPrimary, Brush textSecondary)
        {
            // The context object keeps the controls built here so that the Analyser click handler
            // can reach them later. First throws if no tab has the key "programs".
            var ctx = new ProgramsTabContext();
            var tab = PcCareTabs.First(t => t.Key == "programs");
            ctx.AnalyzeBtn = PcCareSolidBtn("Analyser", tab.ColorHex);
            host.Children.Add(PcCareHeader(tab.Icon, tab.ColorHex, tab.Name, tab.Subtitle, ctx.AnalyzeBtn));
            // The hero panel hands back its busy setter through the out parameter straight into
            // the context. A null hero is simply not added to the page.
            var hero = MakeHero("programs", out ctx.SetHeroBusy);
            if (hero != null) host.Children.Add(hero);
            ctx.StatRow = new StackPanel();
            host.Children.Add(ctx.StatRow);
            ctx.StatusText = Tb("Cliquez sur « Analyser » pour lancer une analyse réelle de ce PC.",
                12, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 10));
            host.Children.Add(ctx.StatusText);
            ctx.ResultHost = new StackPanel();
            host.Children.Add(ctx.ResultHost);
            // The handler is wired last, once every control it will use has been stored in the
            // context.
            ctx.AnalyzeBtn.Click += ctx.OnAnalyzeClick;
        }

        private static void BuildPcCareHardwareTab(StackPanel host, Brush textPrimary, Brush textSecondary)
        {
            // Follows the same layout as the Programs tab, but the context's click handler calls
            // AnalyzeHardware.
            var ctx = new HardwareTabContext();
            var tab = PcCareTabs.First(t => t.Key == "hardware");
            ctx.AnalyzeBtn = PcCareSolidBtn("Analyser", tab.ColorHex);
            host.Children.Add(PcCareHeader(tab.Icon, tab.ColorHex, tab.Name, tab.Subtitle, ctx.AnalyzeBtn));
            var hero = MakeHero("hardware", out ctx.SetHeroBusy);
            if (hero != null) host.Children.Add(hero);
            ctx.StatRow = new StackPanel();
            host.Children.Add(ctx.StatRow);
            ctx.StatusText = Tb("Cliquez sur « Analyser » (le rapport de batterie prend quelques secondes — outil officiel de Windows).",
                12, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 10));
            host.Children.Add(ctx.StatusText);
            ctx.ResultHost = new StackPanel();
            host.Children.Add(ctx.ResultHost);
            ctx.AnalyzeBtn.Click += ctx.OnAnalyzeClick;
        }

        private static void WireRecoveryNav()
        {
            // Does nothing if the recovery nav button or its panel was never created.
            if (_navRecovery == null || _recoveryPanel == null) return;
            var others = new[] { _navHome, _navClone, _navErase, _navImage,
                _navParts, _navCareDashboard, _navCareCleanup, _navCareStartup,
                _navCareSecurity, _navCarePrograms, _navCareHardware, _navDiag };
            _navRecovery.Checked += (s, e) =>
            {
                // Without a licence the click is undone and Home is checked instead. Unchecking
                // recovery here also fires the Unchecked handler below.
                if (!EnsureLicensed()) { _navRecovery.IsChecked = false; _navHome.IsChecked = true; return; }
                // Only Checked is wired on the other buttons, so unchecking them here never runs
                // their handlers.
                foreach (var b in others) if (b != null) b.IsChecked = false;
                ShowRecovery();
            };
            _navRecovery.Unchecked += (s, e) =>
            {
                _recoveryPanel.Visibility = Visibility.Collapsed;
                // Falls back to the disk table only when no other nav button is checked. This
                // keeps the table from appearing over the mode the user just switched to.
                if (!AnyNavChecked()) ShowTable();
            };
            // eviter que deux modes soient coches en meme temps
            foreach (var b in others)
                if (b != null) b.Checked += (s, e) => _navRecovery.IsChecked = false;
        }

        /// <summary>Affiche le panneau « Récupération (lecture seule) ».</summary>
        private static void ShowRecovery()
        {
            _homePanel.Visibility = Visibility.Collapsed;
            _diskTablePanel.Visibility = Visibility.Collapsed;
            _clonePanel.Visibility = Visibility.Collapsed;
            _erasePanel.Visibility = Visibility.Collapsed;
            _imagePanel.Visibility = Visibility.Collapsed;
            _pcCarePanel.Visibility = Visibility.Collapsed;
            _partsPanel.Visibility = Visibility.Collapsed;
            // Every other main panel is collapsed first, so only the recovery panel stays visible.
            _recoveryPanel.Visibility = Visibility.Visible;
            // Un acquisition toujours en cours (ou a peine finie) redonne la page
            // de progression : on ne doit jamais relancer une seconde acquisition.
            if (_rcState < 3 && (_rcRunning || _rcResult != null)) _rcState = 3;
            // For example, returning to the page at state 1 while an acquisition runs moves it to
            // state 3 before the rebuild, so the page shows progress.
            BuildRecoveryPage();
        }

        // ===================== Récupération & suppression de fichiers =====================
        // Assistant en 4 situations. Tout ce qui écrit ne va JAMAIS sur le disque analysé.
        //
        // 1 choix du disque · 2 destination · 3 progression image
        // · 4 analyse · 6 partitions perdues · sinon tri des résultats.

        /// <summary>(Re)construit tout le panneau selon l’état courant.</summary>
        private static void BuildRecoveryPage()
        {
            _recoveryPanel.Children.Clear();
            // The progress callback is reset on every rebuild. It stays null unless the step built
            // below assigns it again.
            _rcOnProgress = null;

            var shell = new Grid();
            // The star row lets the scrolling body take all remaining height, while the auto row
            // keeps the footer at its natural height at the bottom.
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var body = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            scroll.Content = body;
            shell.Children.Add(scroll);

            var foot = new Border
            {
                Background = Brushes.White,
                BorderBrush = BrH(RcLine),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 12, 24, 12)
            };
            Grid.SetRow(foot, 1);
            shell.Children.Add(foot);
            _recoveryPanel.Children.Add(shell);

            // With LastChildFill off, the read-only badge docks left by default and the buttons
            // docked right stay against the right edge.
            var footDock = new DockPanel { LastChildFill = false };
            foot.Child = footDock;
            footDock.Children.Add(RcReadOnlyBadge());

            // States 1, 2, 3, 4 and 6 each fill the shared body and footer. Any other value counts
            // as the results view.
            if (_rcState == 1) BuildRcChoose(body, footDock);
            else if (_rcState == 2) BuildRcDestination(body, footDock);
            else if (_rcState == 3) BuildRcProgress(body, footDock);
            else if (_rcState == 4) BuildRcScanning(body, footDock);
            else if (_rcState == 6) BuildRcPartitions(body, footDock);
            else
            {
                // The results view clears the shell that was just built and lays out the panel
                // itself.
                _recoveryPanel.Children.Clear();
                BuildRcResults();
            }
        }

        /// <summary>État 1 — choix du disque et de la situation.</summary>
        private static void BuildRcChoose(StackPanel body, DockPanel foot)
        {
            body.Children.Add(RcTitle("Que s’est-il passé ?",
                "Choisissez le disque à secourir, puis la situation. Le disque n’est jamais modifié : lecture seule."));

            var two = new Grid();
            // Two columns split the width about 1.35 to 1 with a fixed 16-pixel gap. The disk list
            // sits on the left and the situation cards on the right.
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.Children.Add(two);

            var left = new StackPanel();
            var listCard = RcCard(left, new Thickness(0));
            left.Children.Add(RcSection("Disques détectés"));
            if (_allDisks.Count == 0)
                left.Children.Add(new TextBlock
                {
                    Text = "Aucun disque détecté. Branchez le disque puis cliquez sur Actualiser.",
                    Foreground = BrH(RcMut), Margin = new Thickness(14, 4, 14, 14), TextWrapping = TextWrapping.Wrap
                });
            foreach (var d in _allDisks)
            {
                // This copy is the value the row's click handler captures.
                var disk = d;
                // A disk is matched by its Number, so a rebuilt disk list still highlights the
                // chosen disk.
                bool sel = _rcDisk != null && _rcDisk.Number == d.Number;
                var or = new Grid
                {
                    Background = sel ? BrH(AccentLightHex) : Brushes.Transparent,
                    Cursor = Cursors.Hand
                };
                or.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
                or.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                or.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The selected row gets a 4-pixel accent strip in column 0.
                if (sel) or.Children.Add(new Border { Background = BrH(AccentHex) });

                var info = new StackPanel { Margin = new Thickness(12, 11, 12, 11) };
                info.Children.Add(new TextBlock
                {
                    Text = "Disque " + d.Number + " · " + d.DisplayName + " · " + d.SizeFormatted,
                    FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                info.Children.Add(new TextBlock
                {
                    Text = d.BusTypeName + (d.IsOffline ? " · hors ligne" : ""),
                    FontSize = 12, Foreground = BrH(RcMut)
                });
                Grid.SetColumn(info, 1);
                or.Children.Add(info);

                // Protected, system and boot disks can still be selected, but they get a warning
                // pill. Their action buttons are disabled further down.
                if (d.IsProtected || d.IsSystem || d.IsBoot)
                {
                    var pill = RcPill("Disque système actif", "#C8283F", "#FDECEF");
                    Grid.SetColumn(pill, 2);
                    or.Children.Add(pill);
                }
                // Picking a disk drops any chosen image, so the disk and the image are never both
                // the source.
                or.MouseLeftButtonUp += (s, e) => { _rcDisk = disk; _rcImgSource = null; BuildRecoveryPage(); };
                left.Children.Add(or);
                left.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
            }
            two.Children.Add(listCard);

            // -------- source : le disque OU une image deja existante ----------
            left.Children.Add(RcSection("Images de disque"));
            // A chosen image is shown by file name and folder. The folder line also notes when a
            // rescue map with the ".carte.txt" suffix lies next to the image.
            if (_rcImgSource != null)
            {
                var pickRow = new Grid { Background = BrH(AccentLightHex) };
                pickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
                pickRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                pickRow.Children.Add(new Border { Background = BrH(AccentHex) });
                var pinfo = new StackPanel { Margin = new Thickness(12, 11, 12, 11) };
                pinfo.Children.Add(new TextBlock { Text = System.IO.Path.GetFileName(_rcImgSource),
                    FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
                pinfo.Children.Add(new TextBlock {
                    Text = System.IO.Path.GetDirectoryName(_rcImgSource)
                        + (System.IO.File.Exists(_rcImgSource + RcMapSuffixName())
                            ? " · carte de sauvetage trouvée" : ""),
                    FontSize = 12, Foreground = BrH(RcMut),
                    TextTrimming = TextTrimming.CharacterEllipsis });
                Grid.SetColumn(pinfo, 1);
                pickRow.Children.Add(pinfo);
                left.Children.Add(pickRow);
            }
            var pickImg = RcButton("Ouvrir une image…", false);
            pickImg.HorizontalAlignment = HorizontalAlignment.Left;
            pickImg.Margin = new Thickness(14, 4, 14, 14);
            pickImg.Click += (s, e) =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Image de disque à analyser",
                    Filter = "Images de disque (*.img;*.dd;*.raw)|*.img;*.dd;*.raw|Tous les fichiers|*.*"
                };
                // ShowDialog returns a nullable bool, so only an explicit OK counts.
                if (dlg.ShowDialog(_window) == true)
                {
                    // Opening an image clears the disk and switches to situation 2, the search for
                    // deleted files.
                    _rcImgSource = dlg.FileName;
                    _rcDisk = null;
                    _rcCase = 2;
                    BuildRecoveryPage();
                }
            };
            left.Children.Add(pickImg);

            var right = new StackPanel();
            Grid.SetColumn(right, 2);
            var failing = RcSituation("1", "#1D5BD8", "Le disque lâche",
                "Lenteurs, bruits, erreurs : sauvetage d’abord vers une image.", true,
                _rcCase == 1);
            var deleted = RcSituation("2", "#1E8E3E", "J’ai supprimé des fichiers",
                "Corbeille vidée, fichiers effacés sur un volume NTFS, exFAT ou FAT encore lisible.", true,
                _rcCase == 2);

            // chaque carte choisit un « case » (situation)
            failing.Cursor = Cursors.Hand;
            deleted.Cursor = Cursors.Hand;
            // Each card only sets _rcCase and redraws, and the redraw highlights the card whose
            // number matches.
            failing.MouseLeftButtonUp += (s, e) => { _rcCase = 1; BuildRecoveryPage(); };
            deleted.MouseLeftButtonUp += (s, e) => { _rcCase = 2; BuildRecoveryPage(); };
            right.Children.Add(failing);
            right.Children.Add(deleted);

            var partitions = RcSituation("3", "#B45309", "Une partition a disparu",
                "Table de partitions effacée, disque « non alloué » ou devenu RAW : on retrouve les anciennes partitions.",
                true, _rcCase == 3);
            partitions.Cursor = Cursors.Hand;
            partitions.MouseLeftButtonUp += (s, e) => { _rcCase = 3; BuildRecoveryPage(); };
            right.Children.Add(partitions);

            var deep = RcSituation("4", "#6D4BD8", "Disque formaté ou très abîmé",
                "Recherche des fichiers par leur contenu : photos, documents, vidéos, archives.", true,
                _rcCase == 4);
            deep.Cursor = Cursors.Hand;
            deep.MouseLeftButtonUp += (s, e) => { _rcCase = 4; BuildRecoveryPage(); };
            right.Children.Add(deep);
            two.Children.Add(right);

            // The system-disk warning comes first in the chain below, so it replaces any situation
            // note.
            bool isSystem = _rcDisk != null && (_rcDisk.IsProtected || _rcDisk.IsSystem || _rcDisk.IsBoot);
            if (isSystem)
                right.Children.Add(RcNote(
                    "Ce disque est celui de Windows en cours d’utilisation : il change en permanence. "
                    + "Pour le secourir, démarrez l’ordinateur sur un autre support, ou branchez ce disque sur un autre PC.", false));
            else if (_rcCase == 1)
                right.Children.Add(RcNote(
                    "Le sauvetage copie le disque vers une image sur un autre disque, en sautant d’abord les zones difficiles. "
                    + "Les fichiers seront ensuite recherchés dans l’image, sans user davantage le disque.", true));
            else if (_rcCase == 3)
                right.Children.Add(RcNote(
                    "Le disque est parcouru en entier pour retrouver le secteur de démarrage de chaque ancienne "
                    + "partition (NTFS, exFAT, FAT) : la position et la taille viennent du secteur lui-même. "
                    + "Chaque partition est présentée avec ses preuves ; vous choisissez celle à explorer. "
                    + "La table de partitions du disque n’est jamais réécrite.", true));
            else if (_rcCase == 4)
                right.Children.Add(RcNote(
                    "Le disque est parcouru en entier pour reconnaître chaque fichier à sa structure (photo, PDF, Word, "
                    + "Excel, vidéo…). Les noms et dossiers d’origine sont perdus : les fichiers reçoivent un nom généré. "
                    + "Plus le disque est grand, plus l’analyse est longue.", true));
            else
                right.Children.Add(RcNote(
                    "Recherche des fichiers supprimés en lecture seule. Si le disque fait des bruits, ralentit ou se déconnecte, "
                    + "créez d’abord une image de sauvetage (situation 1) et analysez l’image.", true));

            if (_rcCase == 1)
            {
                var next = RcButton("Créer une image de sauvetage", true);
                // Situation 1 needs a real non-system disk. An opened image is not enough, because
                // the next step images a disk.
                next.IsEnabled = _rcDisk != null && !isSystem;
                // Moving to step 2 forgets the earlier destination and error, so the destination
                // page starts empty.
                next.Click += (s, e) => { _rcState = 2; _rcImagePath = null; _rcError = null; BuildRecoveryPage(); };
                DockPanel.SetDock(next, Dock.Right);
                foot.Children.Add(next);
            }
            else
            {
                var btn = RcButton(_rcCase == 4 ? "Rechercher par contenu"
                    : _rcCase == 3 ? "Rechercher les partitions"
                    : "Rechercher mes fichiers", true);
                // The search can run either on a non-system disk or on an opened image file.
                btn.IsEnabled = (_rcDisk != null && !isSystem) || _rcImgSource != null;
                btn.Click += (s, e) =>
                {
                    // Situation 3 runs the partition search. Situations 2 and 4 both go through
                    // RcStartScan.
                    if (_rcCase == 3) RcStartPartitionScan();
                    else RcStartScan();
                };
                DockPanel.SetDock(btn, Dock.Right);
                foot.Children.Add(btn);
            }
        }

        /// <summary>État 2 — choix de la destination, toujours vérifiée.</summary>
        private static void BuildRcDestination(StackPanel body, DockPanel foot)
        {
            body.Children.Add(RcTitle("Où enregistrer l’image de sauvetage ?",
                "L’image doit se trouver sur un AUTRE disque physique que la source. Disk Cloner le vérifie lui-même."));

            var card = new StackPanel();
            var box = RcCard(card, new Thickness(18));
            box.MaxWidth = 860;
            box.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(box);

            // This step relies on _rcDisk being set, which the enabled rule in step 1 ensures.
            card.Children.Add(RcKv("Source",
                "Disque " + _rcDisk.Number + " · " + _rcDisk.DisplayName + " · " + _rcDisk.SizeFormatted));
            card.Children.Add(RcKv("Image", _rcImagePath ?? "aucun emplacement choisi"));

            var pick = RcButton("Choisir l’emplacement…", false);
            pick.HorizontalAlignment = HorizontalAlignment.Left;
            pick.Margin = new Thickness(0, 10, 0, 12);
            pick.Click += (s, e) =>
            {
                // The overwrite prompt is off because the checks below decide what an existing
                // file means: a resume or a refusal.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Emplacement de l’image de sauvetage",
                    Filter = "Image disque brute (*.img)|*.img",
                    FileName = "Sauvetage_Disque" + _rcDisk.Number + "_" + DateTime.Now.ToString("yyyyMMdd") + ".img",
                    OverwritePrompt = false
                };
                if (dlg.ShowDialog(_window) == true)
                {
                    _rcImagePath = dlg.FileName;
                    BuildRecoveryPage();
                }
            };
            card.Children.Add(pick);

            // The start button is enabled only when the whole check chain below ends in its final
            // branch.
            bool ok = false;
            if (_rcError != null) card.Children.Add(RcNote(_rcError, false));
            if (_rcImagePath != null)
            {
                DiskCloner.Recovery.GuardResult g;
                // The guard checks the source disk number against the folder that will hold the
                // image, and its verdict comes back in g.
                DiskCloner.Recovery.RecoveryDestinationGuard.Verify(
                    (int)_rcDisk.Number, null, Path.GetDirectoryName(_rcImagePath),
                    new DiskCloner.Recovery.WindowsDiskResolver(), out g);
                // A map file next to the image means an earlier rescue can be resumed.
                bool resume = File.Exists(_rcImagePath + ".carte.txt");
                // The first failing check wins, in this order: guard refusal, existing image
                // without a map, map without an image, FAT32 size limit, free space. An existing
                // image with its map passes as a resume.
                if (!g.Allowed)
                    card.Children.Add(RcNote("Destination refusée. " + g.Reason, false));
                else if (File.Exists(_rcImagePath) && !resume)
                    card.Children.Add(RcNote(
                        "Ce fichier existe déjà et ne sera jamais écrasé : choisissez un autre nom ou un autre dossier "
                        + "(ou supprimez-le vous-même s’il vient d’un sauvetage interrompu avant son premier point de contrôle).", false));
                else if (resume && !File.Exists(_rcImagePath))
                    card.Children.Add(RcNote(
                        "Une carte de sauvetage existe à cet endroit, mais l’image qui lui correspond est absente : "
                        + "la reprise est impossible. Supprimez le fichier « " + Path.GetFileName(_rcImagePath)
                        + RcMapSuffixName() + " » pour recommencer de zéro, ou choisissez un autre nom.", false));
                else if (RcFat32TooSmall(_rcImagePath, (long)_rcDisk.Size))
                    card.Children.Add(RcNote(
                        "Le disque de destination est formaté en FAT32 : un fichier y est limité à 4 Go, "
                        + "et cette image en fera " + _rcDisk.SizeFormatted + ". Choisissez un disque formaté en NTFS ou exFAT.",
                        false));
                else if (!resume && !RcEnoughSpace(_rcImagePath, (long)_rcDisk.Size))
                    card.Children.Add(RcNote(
                        "Espace insuffisant : il faut au moins " + _rcDisk.SizeFormatted
                        + " de libre sur le disque de destination.", false));
                else
                {
                    ok = true;
                    card.Children.Add(RcNote(
                        resume
                            ? "Un sauvetage interrompu existe à cet endroit : il sera REPRIS là où il s’était arrêté, "
                              + "sans relire ce qui est déjà sauvé."
                            : "Destination vérifiée : elle se trouve sur un autre disque physique que la source.",
                        true));
                }
            }

            // The box starts from _rcFragile and writes back to it, so the choice survives the
            // rebuild after picking a location.
            var fragileBox = new CheckBox
            {
                Content = "Disque fragile (bruits, lenteurs, déconnexions) : lecture prudente",
                IsChecked = _rcFragile,
                Margin = new Thickness(0, 12, 0, 0),
                Foreground = BrH(RcInk)
            };
            fragileBox.Checked += (s, e) => _rcFragile = true;
            fragileBox.Unchecked += (s, e) => _rcFragile = false;
            card.Children.Add(fragileBox);

            var go = RcButton("Démarrer le sauvetage", true);
            go.IsEnabled = ok;
            // Clicking the start button only calls RcStart. All checking happened when the page
            // was built.
            go.Click += (s, e) => RcStart();
            DockPanel.SetDock(go, Dock.Right);
            foot.Children.Add(go);

            // Both buttons dock right in the order they are added, so Démarrer ends up at the far
            // right with Retour just to its left.
            var back = RcButton("Retour", false);
            back.Margin = new Thickness(0, 0, 10, 0);
            back.Click += (s, e) => { _rcState = 1; BuildRecoveryPage(); };
            DockPanel.SetDock(back, Dock.Right);
            foot.Children.Add(back);
        }

        /// <summary>Nom du fichier de reprise « image.carte.txt ».</summary>
        private static string RcMapSuffixName()
        {
            // The map file name is the full image path plus this suffix. For example, D:\x.img has
            // the map D:\x.img.carte.txt.
            return ".carte.txt";
        }

        /// <summary>FAT32 ne stocke QUE 32 bits de longueur : 4 gibioctets
        /// moins un octet. Une image plus grosse s'arrêterait net au milieu
        /// SANS message d'erreur — on l'interdit donc en amont.</summary>
        private static bool RcFat32TooSmall(string imagePath, long need)
        {
            try
            {
                // The volume is found from the root of the full image path, so a relative path is
                // first resolved against the current directory.
                var drive = new System.IO.DriveInfo(
                    System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(imagePath)));
                // For example, a 500 GB disk bound for a FAT32 volume returns true, while a 2 GB
                // disk or an NTFS volume returns false.
                return need >= 4294967295L
                       && string.Equals(drive.DriveFormat, "FAT32",
                               StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Place libre réelle sur le volume (pas seulement Free).</summary>
        private static bool RcEnoughSpace(string imagePath, long need)
        {
            try
            {
                var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(
                    System.IO.Path.GetFullPath(imagePath)));
                // AvailableFreeSpace is the space the current user may use, which can be less than
                // the volume's total free space when quotas apply.
                return drive.AvailableFreeSpace >= need;
            }
            catch (Exception) { return false; }
        }

        private sealed partial class ProgramsTabContext
        {
            /// <summary>
            /// These fields are filled in by BuildPcCareProgramsTab before the click handler is
            /// wired, and the handler hands all of them to the scan.
            /// </summary>
            public Button AnalyzeBtn;
            public Action<bool> SetHeroBusy;
            public StackPanel StatRow;
            public TextBlock StatusText;
            public StackPanel ResultHost;

            public void OnAnalyzeClick(object sender, RoutedEventArgs e)
            {
                // Passes the stored button, hero setter and panels to the shared virus and
                // programs scan.
                RunVirusAndProgramsScan(AnalyzeBtn, SetHeroBusy, StatRow, StatusText, ResultHost);
            }
        }

        private sealed partial class HardwareTabContext
        {
            /// <summary>
            /// These fields are filled in by BuildPcCareHardwareTab in the same order as the
            /// Programs tab.
            /// </summary>
            public Button AnalyzeBtn;
            public Action<bool> SetHeroBusy;
            public StackPanel StatRow;
            public TextBlock StatusText;
            public StackPanel ResultHost;

            public void OnAnalyzeClick(object sender, RoutedEventArgs e)
            {
                // The click runs AnalyzeHardware with no arguments.
                AnalyzeHardware();
            }
        }
    }
}

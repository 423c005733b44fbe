/*
 * Handles drives that Windows does not see. Each handled drive is recorded in an in-memory day
 * list and appended to a CSV file, and the file builds the SSD protocol page and the day's list
 * page. Both logging paths (TsLogCurrent and the protocol page's button) build a TriLogEntry from
 * shared static state (_tsVerdict, _tsArrival, _tsBios, _tsIdle, _tsNoise, _tsTried), call
 * TsLoadLog, then TsAppend, and redraw with BuildDiagPage. The pages are not updated in place:
 * most clicks change static state and rebuild the page, while the countdown refreshes through the
 * _tsTick delegate. The file also delays a technician welcome until the main window has rendered,
 * and lists the eight welcome actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DiskCloner.Tri;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Ajoute le disque traité à la journée et à son fichier CSV de secours.
        /// </summary>
        private static bool TsAppend(TriLogEntry e)
        {
            // The entry joins _tsLog before the write is tried, so a failed disk write still
            // leaves it in the list for the session. The return value only says whether the CSV
            // line was written.
            _tsLog.Add(e);
            try
            {
                // Creating a folder that already exists does nothing, so this runs on every
                // append.
                Directory.CreateDirectory(TsDir());
                // The header goes in only when the file is new, so each CSV gets one header row
                // followed by one CRLF-terminated line per entry.
                bool fresh = !File.Exists(TsLogPath());
                // The text is written as UTF-8 with a byte-order mark.
                File.AppendAllText(
                    TsLogPath(),
                    (fresh ? TriLog.CsvHeader + "\r\n" : "") + TriLog.CsvLine(e) + "\r\n",
                    new System.Text.UTF8Encoding(true));
                return true;
            }
            catch (IOException ex)
            {
                // Only I/O and access errors are caught and shown as a toast; any other exception
                // reaches the caller.
                ShowToast("error", "Disque non enregistré sur le disque dur", ex.Message + " Il reste dans la liste jusqu'à la fermeture du logiciel.");
            }
            catch (UnauthorizedAccessException ex)
            {
                ShowToast("error", "Disque non enregistré sur le disque dur", ex.Message + " Il reste dans la liste jusqu'à la fermeture du logiciel.");
            }
            // Reached only after one of the two caught errors, in which case the caller shows no
            // success toast.
            return false;
        }

        /// <summary>
        /// Logs the drive under the current verdict and does nothing while no verdict exists. TsArm
        /// and BuildDiagPage run after the append whether or not the CSV write succeeded.
        /// </summary>
        private static void TsLogCurrent()
        {
            // The field is copied into a local so that the null check and all later reads use the
            // same verdict object.
            TriVerdict v = _tsVerdict;
            if (v == null) return;
            // Both logging paths call TsLoadLog before TsAppend.
            TsLoadLog();
            // The device from TsBridge is preferred. Otherwise the first newly arrived device is
            // used, and dev stays null when none arrived.
            TriDevice dev = TsBridge() ?? _tsArrival.NewDevices.FirstOrDefault();
            // The name is chosen in this order: the disk name seen on arrival, then the device
            // name, then its InstanceId when that name is empty, then a fixed placeholder. For
            // example, an empty DiskName and a device with an empty Name give its InstanceId.
            string name = _tsArrival.DiskName.Length > 0 ? _tsArrival.DiskName
                        : (dev != null ? (dev.Name.Length > 0 ? dev.Name : dev.InstanceId) : "Aucun appareil détecté");
            // A noise answer of "claque" replaces the verdict title with the laboratory verdict
            // and forces the level to "bad". An empty category becomes "analyse incomplète".
            TriLogEntry entry = new TriLogEntry
            {
                Time = DateTime.Now,
                Device = name,
                Adapter = v.Adapter,
                BreakLevel = v.BreakLevel,
                Category = v.Category.Length > 0 ? v.Category : "analyse incomplète",
                Verdict = _tsNoise == "claque" ? "Laboratoire (claquement)" : v.Title,
                Tried = String.Join(" + ", _tsTried.ToArray()),
                Noise = _tsNoise,
                Bios = _tsBios,
                Level = _tsNoise == "claque" ? "bad" : v.Level
            };
            // The toast number is _tsLog.Count after the add, so the new entry counts itself. On
            // failure, TsAppend has already shown its own error toast.
            bool saved = TsAppend(entry);
            if (saved)
                ShowToast("success", "Disque enregistré", "N° " + _tsLog.Count + " : " + entry.Device);
            TsArm();
            BuildDiagPage();
        }

        /// <summary>
        /// Builds the SSD checklist in the left column and the capability list with the log button
        /// in the right column. Steps 1, 2, 4 and 5 get a check mark from state read at build time;
        /// step 3 is always shown unchecked.
        /// </summary>
        private static void BuildTsProtocol(StackPanel body)
        {
            StackPanel left, right;
            body.Children.Add(DgTwoColumns(out left, out right));

            StackPanel a = new StackPanel();
            left.Children.Add(RcCard(a, new Thickness(0)));
            a.Children.Add(RcSection("Un SSD n'a ni moteur ni têtes : invisible, c'est l'adaptateur, l'alimentation ou son contrôleur"));

            // 1. adaptateur USB reconnu
            TriVerdict v = _tsVerdict;
            // This is empty when there is no verdict or no bridge, and an empty result leaves step
            // 1 unchecked and shows the instructions instead.
            string compat = v != null && v.Bridge != null ? UsbIds.Compatibility(v.Bridge) : "";
            TsStep(a, "1", compat.Length > 0, "Identifier l'adaptateur USB utilisé",
                compat.Length > 0 ? compat : "Branchez le disque dans l'onglet « Écoute » : le logiciel lit l'identifiant de l'adaptateur et dit s'il accepte ce type de SSD. Une puce inconnue n'est jamais déclarée incompatible.", null);
            // 2. test sans adaptateur
            TsStepAnswer(a, "2", "Test direct, sans adaptateur USB",
                "NVMe : dans un emplacement M.2 de la carte mère (ou une carte PCIe M.2). SSD 2,5″ : sur un port SATA du PC (câble de données + alimentation du PC). Les adaptateurs USB sont la cause n°1 de disques « invisibles ». Regardez le BIOS.");
            // 3. alimentation
            TsStep(a, "3", false, "Alimentation suffisante",
                "Un SSD NVMe peut tirer 2 à 3 A : un port USB seul ne suffit pas toujours (le disque disparaît ou ne démarre pas). Essayez un boîtier avec alimentation ou un hub alimenté.", null);
            // 4. chronomètre
            StackPanel timerBlock = new StackPanel();
            // t0 is taken once at build time, so step 4's check mark only changes on the next
            // rebuild. The tick keeps the text and the bar live in between.
            DateTime t0 = DateTime.Now;
            TextBlock timerText = new TextBlock { FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1D5BD8"), Margin = new Thickness(0, 4, 0, 4) };
            Grid bar = new Grid { Height = 10, Margin = new Thickness(0, 0, 0, 6) };
            // The progress bar is two star columns whose ratio is the elapsed fraction. Adding
            // 0.0001 keeps neither column at zero stars.
            ColumnDefinition c1 = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            ColumnDefinition c2 = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            bar.ColumnDefinitions.Add(c1); bar.ColumnDefinitions.Add(c2);
            Border back2 = new Border { Background = BrH("#EEF1F6"), BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) };
            // The background border spans both columns. The fill border stays in column 0, so its
            // width follows c1.
            Grid.SetColumnSpan(back2, 2);
            bar.Children.Add(back2);
            bar.Children.Add(new Border { Background = BrH("#1D5BD8"), CornerRadius = new CornerRadius(5) });
            TextBlock timerNote = new TextBlock { FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap };
            timerBlock.Children.Add(timerText);
            timerBlock.Children.Add(bar);
            timerBlock.Children.Add(timerNote);
            Button timerBtn = RcButton(_tsIdle.Running ? "Recommencer le chronomètre" : "Démarrer les 30 minutes sous tension", false);
            timerBtn.HorizontalAlignment = HorizontalAlignment.Left;
            timerBtn.Margin = new Thickness(0, 8, 0, 0);
            // Restarts the countdown from now and clears _tsIdleDone so the end-of-countdown toast
            // can fire again on this run.
            timerBtn.Click += delegate { _tsIdle.Start(DateTime.Now); _tsIdleDone = false; BuildDiagPage(); };
            timerBlock.Children.Add(timerBtn);
            TsStep(a, "4", _tsIdle.Done(t0), "Laisser le contrôleur redémarrer (sous tension, sans écriture)",
                "Un SSD en protection répond parfois après 20 à 30 minutes sous tension seule (le contrôleur reconstruit ses tables). Le logiciel garde le chronomètre et surveille l'apparition dans l'onglet « Écoute ». Cette méthode fait revenir certains SSD, pas tous.", timerBlock);
            // tick mis à jour par le minuteur principal
            _tsTick = delegate
            {
                DateTime now = DateTime.Now;
                TimeSpan remaining = _tsIdle.Remaining(now);
                // Minutes come from the truncated total and seconds from the seconds component.
                // For example, 29 min 5.7 s left shows "29:05".
                timerText.Text = ((int)remaining.TotalMinutes).ToString("00") + ":" + remaining.Seconds.ToString("00");
                double f = _tsIdle.Fraction(now);
                // With f = 0.25, the columns get about 25 and 75 stars, so the fill covers a
                // quarter of the bar.
                c1.Width = new GridLength(f * 100 + 0.0001, GridUnitType.Star);
                c2.Width = new GridLength((1 - f) * 100 + 0.0001, GridUnitType.Star);
                // Messages are picked in priority order: stopped, then a disk has appeared, then
                // time is up, then monitoring in progress.
                timerNote.Text = !_tsIdle.Running ? "Chronomètre arrêté."
                               : (_tsArrival.DiskAppeared ? "Un disque est apparu : voir l'onglet « Écoute »."
                               : (_tsIdle.Done(now) ? "Temps écoulé : si le disque n'est toujours pas détecté, passez au verdict."
                               : "Surveillance en cours (onglet « Écoute » : l'écoute continue pendant ce chronomètre)."));
                // _tsIdleDone latches so the toast fires once per run. The start button and the
                // log button clear it.
                if (_tsIdle.Done(now) && !_tsIdleDone)
                {
                    _tsIdleDone = true;
                    ShowToast("warning", "Chronomètre terminé", "30 minutes sous tension écoulées.");
                }
            };
            // Runs once right away so the text and bar are filled before the first timer tick.
            _tsTick();
            // 5. verdict
            string verdict = _tsBios == "non vu" && _tsIdle.Done(DateTime.Now)
                ? "Non vu dans le BIOS après le test direct et 30 minutes sous tension : le contrôleur ou la mémoire du SSD est hors service. Seuls des outils de laboratoire (reprogrammation du contrôleur, lecture directe des puces) peuvent aller plus loin."
                : _tsBios == "vu"
                ? "Vu dans le BIOS : le SSD est vivant, donc l'adaptateur USB (ou son alimentation) est probablement en cause. Branchez le SSD directement dans le PC d'atelier : il doit apparaître dans Windows ; confirmez-le dans l'onglet « Écoute »."
                : "Répondez à l'étape 2 et laissez passer le chronomètre pour obtenir le verdict.";
            // The step is ticked as soon as any BIOS answer exists, even while the text is still
            // the prompt.
            TsStep(a, "5", _tsBios.Length > 0, "Verdict", verdict, null);

            right.Children.Add(new TextBlock { Text = "Ce que le logiciel sait faire ici", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), Margin = new Thickness(0, 0, 0, 8) });
            right.Children.Add(DgBulletList(new string[]
            {
                "Reconnaît la puce de l'adaptateur et dit si elle accepte ce type de SSD.",
                "Chronomètre l'attente sous tension et prévient dès que Windows voit quelque chose.",
                "Si le disque apparaît : lit son état et enchaîne avec le clone de sauvetage.",
                "Enregistre adaptateur, essais et résultat dans la liste du jour."
            }));
            right.Children.Add(RcNote("Réponse « Non vu dans le BIOS » pour tous les adaptateurs : ce n'est plus un problème de logiciel.", true));
            Button logBtn = DgPanelButton("Enregistrer ce disque dans la liste du jour", true);
            // The button is enabled only after a BIOS answer. Answering rebuilds the page, so this
            // state is current.
            logBtn.IsEnabled = _tsBios.Length > 0;
            logBtn.Click += delegate
            {
                // Category, verdict and level come from the BIOS answer, not the verdict title:
                // "non vu" gives "bad" and "vu" gives "warn". v is the verdict captured when the
                // page was built.
                TriLogEntry entry = new TriLogEntry
                {
                    Time = DateTime.Now,
                    Device = (_tsArrival.DiskName.Length > 0 ? _tsArrival.DiskName : "SSD / NVMe non détecté"),
                    Adapter = v != null ? v.Adapter : "",
                    BreakLevel = v != null ? v.BreakLevel : 0,
                    Category = _tsBios == "non vu" ? "SSD : non vu dans le BIOS" : "SSD : adaptateur en cause",
                    Verdict = _tsBios == "non vu" ? "Laboratoire (contrôleur / mémoire)" : "Adaptateur USB probablement en cause",
                    Tried = "test direct" + (_tsIdle.Done(DateTime.Now) ? " + 30 min sous tension" : ""),
                    Noise = "SSD",
                    Bios = _tsBios,
                    Level = (_tsBios == "non vu" ? "bad" : "warn")
                };
                TsLoadLog();
                bool saved = TsAppend(entry);
                // Answer and countdown are reset even when the save failed, so the next drive
                // starts from a blank step 2 and step 4.
                _tsBios = "";
                _tsIdle.Reset();
                _tsIdleDone = false;
                if (saved)
                    ShowToast("success", "Disque enregistré", entry.Verdict);
                BuildDiagPage();
            };
            right.Children.Add(logBtn);
        }

        /// <summary>
        /// Adds a separator line and a two-column row. On the left is a 28-pixel round badge
        /// showing the step number, or a green check mark when done; on the right are the title,
        /// the text and an optional extra element.
        /// </summary>
        private static void TsStep(StackPanel card, string n, bool done, string title, string text, FrameworkElement extra)
        {
            card.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
            Grid g = new Grid { Margin = new Thickness(16, 11, 16, 11) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border o = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = BrH(done ? "#1E8E3E" : "#EAF1FD"),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = done ? "✓" : n, FontWeight = FontWeights.Bold, FontSize = 12,
                    Foreground = (done ? (Brush)Brushes.White : (Brush)BrH("#1D5BD8")),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            g.Children.Add(o);
            StackPanel rr = new StackPanel();
            Grid.SetColumn(rr, 1);
            rr.Children.Add(new TextBlock { Text = n + " · " + title, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap });
            rr.Children.Add(new TextBlock { Text = text, FontSize = 12.5, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
            if (extra != null) rr.Children.Add(extra);
            g.Children.Add(rr);
            card.Children.Add(g);
        }

        private static void TsStepAnswer(StackPanel card, string n, string title, string text)
        {
            WrapPanel opts = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Two chips, one per BIOS answer; the chip matching _tsBios is highlighted green for
            // "vu" or red for "non vu".
            foreach (string opt in new string[] { "vu", "non vu" })
            {
                // The local copy lets each click handler capture its own answer string.
                string o = opt;
                bool on = _tsBios == o;
                Border b = new Border
                {
                    Background = (on ? (o == "vu" ? BrH("#E7F5EC") : BrH("#FDECEC")) : (Brush)Brushes.White),
                    BorderBrush = (on ? (o == "vu" ? BrH("#1E8E3E") : BrH("#C62828")) : (Brush)BrH(RcLine)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand,
                    Child = new TextBlock { Text = o == "vu" ? "Vu dans le BIOS" : "Non vu dans le BIOS", FontWeight = FontWeights.SemiBold, FontSize = 12, Foreground = BrH(on ? (o == "vu" ? "#1E8E3E" : "#C62828") : RcInk) }
                };
                // A click stores the answer and rebuilds the page. Clicking again does not clear
                // it; only the log button empties _tsBios.
                b.MouseLeftButtonUp += delegate { _tsBios = o; BuildDiagPage(); };
                opts.Children.Add(b);
            }
            // The step is marked done once either answer is chosen, and the chips sit under the
            // text as the extra element.
            TsStep(card, n, _tsBios.Length > 0, title, text, opts);
        }

        /// <summary>
        /// Builds the title with the date in RcCulture and the entry count. An empty list shows a
        /// note and returns before the stats, the list and the export button.
        /// </summary>
        private static void BuildTsLog(StackPanel body)
        {
            body.Children.Add(RcTitle("Tri de la journée", DateTime.Now.ToString("d MMMM yyyy", RcCulture) + " · " + _tsLog.Count + " disque(s) passé(s)"));
            if (_tsLog.Count == 0)
            {
                body.Children.Add(RcNote("Aucun disque enregistré aujourd'hui. Dans l'onglet « Écoute », cliquez sur « Enregistrer et passer au disque suivant » après chaque disque.", true));
                return;
            }
            // stats
            StackPanel sc = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            body.Children.Add(RcCard(sc, new Thickness(0)));
            sc.Children.Add(RcSection("Tendances (où les disques cassent)"));
            // One row per pair from TriLog.Stats, in the order it returns them, with the count
            // docked right.
            foreach (KeyValuePair<string, int> kv in TriLog.Stats(_tsLog))
            {
                DockPanel dp = new DockPanel { Margin = new Thickness(16, 5, 16, 5) };
                TextBlock cnt = new TextBlock { Text = kv.Value.ToString(), FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) };
                DockPanel.SetDock(cnt, Dock.Right);
                dp.Children.Add(cnt);
                dp.Children.Add(new TextBlock { Text = kv.Key, Foreground = BrH(RcMut) });
                sc.Children.Add(dp);
            }
            // liste
            StackPanel lc = new StackPanel();
            body.Children.Add(RcCard(lc, new Thickness(0)));
            lc.Children.Add(RcSection("Disques"));
            // Newest first. OrderByDescending yields a sorted sequence and leaves _tsLog in
            // insertion order.
            foreach (TriLogEntry e in _tsLog.OrderByDescending(x => x.Time))
            {
                lc.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                DockPanel r = new DockPanel { Margin = new Thickness(16, 8, 16, 8) };
                // Only "ok", "bad" and "warn" map to a chip style; any other level gets the empty
                // style.
                Border b = DgChip(e.Verdict, e.Level == "ok" ? "ok" : (e.Level == "bad" ? "bad" : (e.Level == "warn" ? "warn" : "")));
                b.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(b, Dock.Right);
                r.Children.Add(b);
                StackPanel mid = new StackPanel();
                mid.Children.Add(new TextBlock { Text = e.Time.ToString("HH:mm") + " · " + e.Device, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextTrimming = TextTrimming.CharacterEllipsis });
                // Each empty optional field is skipped together with its separator, so no dangling
                // " · " appears.
                mid.Children.Add(new TextBlock { Text = e.Category + (e.Adapter.Length > 0 ? " · " + e.Adapter : "") + (e.Tried.Length > 0 ? " · essais : " + e.Tried : "") + (e.Noise.Length > 0 ? " · " + e.Noise : "") + (e.Bios.Length > 0 ? " · BIOS " + e.Bios : ""), FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
                r.Children.Add(mid);
                lc.Children.Add(r);
            }

            Button exp = DgPanelButton("Exporter la liste (HTML imprimable)", true);
            exp.HorizontalAlignment = HorizontalAlignment.Left;
            exp.Margin = new Thickness(0, 12, 0, 0);
            exp.Click += delegate
            {
                try
                {
                    Directory.CreateDirectory(DgReportDir());
                    // The name has minute precision, and WriteAllText overwrites, so a second
                    // export within the same minute replaces the first.
                    string p = Path.Combine(DgReportDir(), "Tri-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".html");
                    File.WriteAllText(p, TriLog.Html(_tsLog, Environment.MachineName, DgLogoUri()), new System.Text.UTF8Encoding(true));
                    // With UseShellExecute, the HTML file opens in whatever application the shell
                    // associates with it.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // These four exception types become a toast. Anything else is rethrown with a
                    // bare throw, which keeps the original stack trace.
                    if (ex is IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
                    {
                        ShowToast("error", "Liste non exportée", ex.Message);
                    }
                    else
                    {
                        throw;
                    }
                }
            };
            body.Children.Add(exp);
        }

        /// <summary>
        /// Does nothing without a technician first name or a main window; otherwise it attaches a
        /// one-shot handler to ContentRendered.
        /// </summary>
        private static void HookTechWelcome()
        {
            string lastName;
            string firstName = OnlineLicense.TechFirstName(out lastName);
            if (string.IsNullOrEmpty(firstName) || _window == null) return;
            // L'ecran d'accueil attend que la fenetre principale soit affichee :
            // l'application ne devient utilisable qu'apres l'affichage.
            EventHandler whenShown = null;
            // whenShown is declared as null first so that the delegate can refer to itself when
            // unsubscribing.
            whenShown = delegate
            {
                // Unsubscribing first makes the welcome run only once, even if ContentRendered
                // fires again.
                _window.ContentRendered -= whenShown;
                try
                {
                    ShowTechWelcome(firstName, lastName);
                }
                catch (Exception ex)
                {
                    // L'accueil ne doit jamais empecher le logiciel de se lancer.
                    StartupTrace.Log("Accueil technicien indisponible : " + ex.Message);
                    // A failed welcome is logged and closed here, so the exception never reaches
                    // startup.
                    CloseTechWelcome();
                }
            };
            _window.ContentRendered += whenShown;
        }

        /// <summary>
        /// Les 8 actions de l'accueil : sert aussi bien a construire les tuiles (avec
        /// leur logo vectoriel) qu'a lancer l'action. Le parcours est le meme que dans
        /// les menus de la barre laterale.
        /// </summary>
        private static WelcomeOp[] WelcomeOps()
        {
            // Eight entries in tile order. Each Open either checks a sidebar navigation item or
            // opens a dialog; the maintenance entry first expands its collapsed group and then
            // checks its dashboard item.
            return new WelcomeOp[]
            {
                new WelcomeOp { Title = "Cloner un disque", Desc = "Copier un disque sur un autre, secteur par secteur.",
                    Color = "#1D5BD8", Icon = WGroup(WR(3, 6, 11, 12, 2), WP("M14 12h6M17 9v6")),
                    Open = delegate { _navClone.IsChecked = true; } },
                new WelcomeOp { Title = "Copie multiple", Desc = "Copier un même disque vers plusieurs disques à la fois.",
                    Color = "#0E8FB8", Icon = WGroup(WR(3, 4, 8, 6, 1.5), WR(13, 4, 8, 6, 1.5), WR(8, 14, 8, 6, 1.5), WP("M12 11v4m-2-2 2 2 2-2")),
                    Open = delegate { ShowMultiTargetDialog(false); } },
                new WelcomeOp { Title = "Créer une image", Desc = "Sauvegarder un disque ou une partition dans un fichier.",
                    Color = "#6D4BD8", Icon = WGroup(WR(3, 5, 18, 14, 2), WP("M3 16l5-5 4 4 3-3 4 4"), WC(16, 9, 1.5)),
                    Open = delegate { _navImage.IsChecked = true; _radioImageCapture.IsChecked = true; } },
                new WelcomeOp { Title = "Restaurer une image", Desc = "Déployer une image déjà créée, en série si besoin.",
                    Color = "#9333EA", Icon = WGroup(WP("M8 17v-6h12"), WP("M16 7V5H4v6h2"), WP("M18 21V9h-10v12h10Z")),
                    Open = delegate { _navImage.IsChecked = true; _radioImageDeploy.IsChecked = true; } },
                new WelcomeOp { Title = "Effacer un disque", Desc = "Supprimer les données avant réutilisation ou rebut.",
                    Color = "#D92D50", Icon = WGroup(WP("M4 7h16M9 7V5h6v2M8 7l1 13h6l1-13M10 11v6m4-6v6"), WP("M10 3h4l2 4H8l2-4Z")),
                    Open = delegate { _navErase.IsChecked = true; } },
                new WelcomeOp { Title = "Santé du disque", Desc = "Analyse SMART, test de surface et rapport PDF.",
                    Color = "#16A34A", Icon = WGroup(WP("M20.8 4.6a5.5 5.5 0 0 0-7.8 0L12 5.6l-1-1a5.5 5.5 0 0 0-7.8 7.8l1 1L12 21l7.8-7.6 1-1a5.5 5.5 0 0 0 0-7.8Z")),
                    Open = delegate { ShowDiskHealthPicker(); } },
                new WelcomeOp { Title = "Partitions", Desc = "Déplacer C:, étendre, convertir MBR ⇄ GPT.",
                    Color = "#D97706", Icon = WGroup(WC(12, 12, 9), WP("M12 12 8 8m4 4 4 4m-4-4V3m0 9h8.4")),
                    Open = delegate { _navParts.IsChecked = true; } },
                new WelcomeOp { Title = "Entretien du PC", Desc = "Démarrage, programmes, sécurité et matériel.",
                    Color = "#0F8A7E", Icon = WGroup(WP("M14.7 6.3a1 1 0 0 0 0 1.4l1.6 1.6a1 1 0 0 0 1.4 0l3.77-3.77a6 6 0 0 1-7.94 7.94l-6.91 6.91a2.12 2.12 0 0 1-3-3l6.91-6.91a6 6 0 0 1 7.94-7.94l-3.76 3.76Z")),
                    Open = delegate { if (!_carePanelExpanded) ToggleCarePanelGroup(); _navCareDashboard.IsChecked = true; } }
            };
        }
    }
}

/*
 * Builds the modal dialog that diagnoses and repairs Windows stop-code crashes from the main
 * dashboard, and holds the timer-driven listener that compares device and disk snapshots against a
 * baseline. In the dialog, analysis runs on a worker task, and results come back through the
 * window dispatcher to RenderBsod. RenderBsod fills a map of check boxes keyed by fix id, and the
 * repair button reads that map to run BsodRepair.Apply or ApplyOnline. The dialog's lambdas share
 * captured locals (mount, target, current, fixChecks), and the mount is released before each new
 * analysis and when the dialog closes. The listener arms a baseline first, then polls every 1.5 s,
 * and a generation counter makes results from a superseded capture get dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DiskCloner.Diag;
using DiskCloner.Tri;

namespace DiskCloner {
    public static partial class Program {

    /// <summary>Réparation BSOD depuis le tableau de bord principal (cloneur) - ne change pas de mode d'affichage.</summary>
    static void ShowBsodDialog(DiskInfo preselect) {
        // Nothing is built without a licence or while another operation holds _isBusy, so no
        // second dialog can start work alongside a running job.
        if (!EnsureLicensed()) return;
        if (_isBusy) return;

        // These themed brushes are resolved once and handed to RenderBsod and to the code search,
        // so rendered results use the same palette as the dialog text.
        Brush textPrimary = (Brush)_window.FindResource("TextPrimary");
        Brush textSecondary = (Brush)_window.FindResource("TextSecondary");
        Brush muted = (Brush)_window.FindResource("TextMuted");

        // MakeToolWindow hands back the content panel and the button bar through out parameters,
        // and every control below is added to one of the two.
        Window dlg = MakeToolWindow("Réparation des écrans bleus (BSOD)", 800, 780, out StackPanel content, out StackPanel buttonBar);
        content.Children.Add(Tb("Analyse les écrans bleus enregistrés par Windows (codes d'arrêt), explique la cause probable et répare : démarrage, pilotes de stockage, fichiers système, disque, mises à jour inachevées, registre… Fonctionne sur un disque Windows branché sur cet ordinateur ou sur ce PC.",
            12.5, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 14)));

        content.Children.Add(Tb("WINDOWS À RÉPARER", 11, FontWeights.Bold, muted, new Thickness(0, 0, 0, 6)));
        ComboBox combo = new ComboBox { Style = (Style)_window.FindResource("LightCombo"), Height = 38, DisplayMemberPath = "Label", Margin = new Thickness(0, 0, 0, 10) };
        List<BsodTargetItem> targets = new List<BsodTargetItem>();
        // Protected disks are left out, and the rest are listed by disk number, giving labels such
        // as "Disque 2 — name (size)"; each item keeps its DiskInfo for the analysis.
        foreach (DiskInfo d in _allDisks.Where(x => !x.IsProtected).OrderBy(x => x.Number))
            targets.Add(new BsodTargetItem { Label = "Disque " + d.Number + " — " + d.DisplayName + " (" + d.SizeFormatted + ")", Disk = d });
        // The online entry is inserted at index 0 after the disk loop, so targets[0] is the
        // running PC, which is the default selection and the fallback when a preselected disk is
        // not listed.
        targets.Insert(0, new BsodTargetItem { Label = "Ce PC (le Windows en cours d'exécution)", Online = true });
        foreach (BsodTargetItem ti in targets) combo.Items.Add(ti);
        content.Children.Add(combo);

        // Réparation automatique complète (une case à cocher + un bouton central)
        Border autoBox = new Border { Background = BrH("#E9F7EF"), BorderBrush = BrH("#BFE3CB"), BorderThickness = new Thickness(1),
                                      CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 16, 14), Margin = new Thickness(0, 0, 0, 14) };
        StackPanel autoInner = new StackPanel();
        autoInner.Children.Add(Tb("Réparation automatique complète", 14, FontWeights.Bold, BrH("#1E8E3E"), new Thickness(0, 0, 0, 0)));
        autoInner.Children.Add(Tb("Un seul clic : l'application scanne le Windows du disque, applique d'elle-même toutes les réparations sûres (hibernation en attente, pilotes de stockage, démarrage, disque, fichiers système…), vérifie le démarrage avant et après, puis enregistre un rapport PDF à remettre au client.",
            12.5, FontWeights.Normal, BrH("#1B2333"), new Thickness(0, 4, 0, 10)));
        CheckBox chkAdv = new CheckBox { Style = (Style)_window.FindResource("LightCheck"),
                                          Content = "Inclure les réparations avancées (mises à jour inachevées, restauration du registre)",
                                          Margin = new Thickness(0, 0, 0, 10) };
        autoInner.Children.Add(chkAdv);
        Button autoBtn = MakeFlatButton("Lancer la réparation automatique", Color.FromRgb(30, 142, 62), Colors.White);
        autoBtn.HorizontalAlignment = HorizontalAlignment.Left;
        autoBtn.Padding = new Thickness(26, 10, 26, 10);
        autoInner.Children.Add(autoBtn);
        // Tableau de bord animé pendant le scan : afficheur 7 segments + compteur FPS
        FrameworkElement scanHero = BuildScanHero("", "#1E8E3E", out Action<bool> setScan);
        Grid autoGrid = new Grid();
        autoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        autoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The animated hero takes the auto-width column 0 (it gets no SetColumn call), and the
        // text with its button fills the star-width column 1.
        Grid.SetColumn(autoInner, 1);
        autoGrid.Children.Add(scanHero);
        autoGrid.Children.Add(autoInner);
        autoBox.Child = autoGrid;
        // This replaces the flat background set in the initializer with a horizontal gradient,
        // because angle 0 runs the gradient left to right.
        autoBox.Background = new LinearGradientBrush(Color.FromRgb(233, 247, 239), Color.FromRgb(227, 241, 253), 0);
        EntranceAnim(autoBox, 0.10);
        content.Children.Add(autoBox);

        Button analyzeBtn = MakeFlatButton("Analyser", AccentColor, Colors.White);
        analyzeBtn.HorizontalAlignment = HorizontalAlignment.Left;
        analyzeBtn.Padding = new Thickness(26, 9, 26, 9);
        analyzeBtn.Margin = new Thickness(0, 0, 0, 14);
        content.Children.Add(analyzeBtn);

        TextBlock statusText = Tb("", 12.5, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 10));
        content.Children.Add(statusText);
        StackPanel resultHost = new StackPanel();
        content.Children.Add(resultHost);

        // Recherche d'un code d'erreur applicable (table locale : pilotes, codes STOP, fichiers système...)
        content.Children.Add(Tb("CHERCHER UN CODE D'ERREUR", 11, FontWeights.Bold, muted, new Thickness(0, 12, 0, 6)));
        Grid searchBar = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        searchBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBox searchBox = new TextBox { Height = 38, FontSize = 14, Padding = new Thickness(10, 8, 10, 6),
                                          BorderBrush = BrH("#D5DBE6"), FontFamily = new FontFamily("Consolas"),
                                          VerticalContentAlignment = VerticalAlignment.Center,
                                          ToolTip = "Ex. : 0x0000007B, 1A, INACCESSIBLE_BOOT_DEVICE, 0xC000021A" };
        Button searchBtn = MakeFlatButton("Rechercher", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
        searchBtn.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(searchBtn, 1);
        searchBar.Children.Add(searchBox);
        searchBar.Children.Add(searchBtn);
        content.Children.Add(searchBar);
        StackPanel searchHost = new StackPanel();
        content.Children.Add(searchHost);

        TextBox logBox = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
                                       Height = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                       TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
                                       Margin = new Thickness(0, 10, 0, 0), Background = BrH("#F7F9FC"), BorderBrush = BrH("#E1E7F0") };
        content.Children.Add(logBox);

        // Every log message from analysis, repair, search and the interactive tools goes through
        // this one delegate, so they all land in the same box.
        Action<string> logLine = line => BsodLog(logBox, line);

        Button closeBtn = MakeFlatButton("Fermer", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
        closeBtn.Margin = new Thickness(0, 0, 10, 0);
        // Any exception raised while closing is swallowed, so the Close button cannot throw out of
        // its handler.
        closeBtn.Click += (s, e) => { try { dlg.Close(); } catch { } };
        Button repairBtn = MakeFlatButton("Réparer la sélection", Color.FromRgb(30, 142, 62), Colors.White);
        // The repair button stays disabled until an analysis proposes at least one fix that is
        // both recommended and automatic.
        repairBtn.IsEnabled = false;
        buttonBar.Children.Add(closeBtn);
        buttonBar.Children.Add(repairBtn);

        // Etat local de CETTE boîte de dialogue : "sortie système" = le disque Windows lui-même
        string mount = null;
        // mount holds the path of the mounted Windows, or null; target and current hold the latest
        // analysis; fixChecks maps fix ids to the check boxes RenderBsod creates.
        BsodAnalysis target = null, current = null;
        Dictionary<string, CheckBox> fixChecks = new Dictionary<string, CheckBox>();
        // mount is passed by ref, so BsodUnmount works on the captured variable that the other
        // lambdas also read and write.
        dlg.Closed += (s, e) => BsodUnmount(ref mount);

        // The system disk is the first disk flagged IsSystem, otherwise the first flagged IsBoot,
        // and null when neither flag is set on any disk.
        Func<DiskInfo> systemDisk = () => _allDisks.FirstOrDefault(x => x.IsSystem) ?? _allDisks.FirstOrDefault(x => x.IsBoot);
        // Outils interactifs (pilotes, mises à jour, santé du disque) et réparation automatique : fenêtre BsodRepairContext
        BsodRepairContext ctx = new BsodRepairContext { dlg = dlg, statusText = statusText, logLine = logLine, systemDisk = systemDisk,
            combo = combo, chkAdv = chkAdv, autoBtn = autoBtn, setScan = setScan, analyzeBtn = analyzeBtn, repairBtn = repairBtn,
            closeBtn = closeBtn, resultHost = resultHost };
        Action<string> openInteractive = null;
        // Routes the "Ouvrir…" buttons of non-automatic fixes by id: a few ids are handled here,
        // and every other id goes to the shared repair context.
        openInteractive = fixId => {
            // It does nothing before a first successful analysis, because every branch needs the
            // analysed Windows.
            if (target == null) return;
            if (fixId == "relink_boot") { BsodRelinkDialog(target, systemDisk(), logLine); return; }
            if (fixId == "clean_hdd_boot") { BsodQuickHelp(fixId); return; }   // fiche explicative partagée
            // If Safemode.cmd is missing at the mount root, the Windows is treated as already
            // running, and the user is told to use MSCONFIG instead.
            if (fixId == "safe_mode") {
                BsodMountIfNeeded(ref mount, target, logLine);
                if (mount == null) return;
                string local = Path.Combine(mount, "Safemode.cmd");
                if (!File.Exists(local)) { MessageBox.Show(dlg, "C'est un Windows déjà démarré : redémarrez-le vous-même par MSCONFIG (onglet Démarrage → Démarrage sécurisé)."); return; }
                // The script is copied to this PC's desktop, overwriting any earlier copy; a
                // failed copy is ignored, and the flag strip and the message still run.
                try { File.Copy(local, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Bouton_secours_demarrage_sans_echec.cmd"), true); } catch { }
                BsodStripSafemodeFlag(mount, target.WinDir, logLine);
                MessageBox.Show(dlg, "Un bouton « secours démarrage sans échecs » a été copié sur le Bureau de CE PC : en double-cliquant dessus, Windows redémarre directement en mode sans échec réseau. Au prochain démarrage normal, l'ordinateur revient à la normale tout seul.", "Démarrage sécurisé");
                logLine("Bouton de secours copié sur le Bureau de ce PC.");
                return;
            }
            if (fixId == "memory") { BsodQuickHelp(fixId); return; }
            // ctx only holds values it was given, so the analysed target and the combo selection
            // are copied in just before each call; otherwise it would act on stale or null data.
            ctx.target = target.Target; ctx.current = combo.SelectedItem as BsodTargetItem;
            ctx.OpenInteractive(fixId);
        };

        Action analyzeTarget = () => {
            if (combo.SelectedItem == null) return;
            // The previous Windows is unmounted first, so picking another disk does not leave the
            // earlier mount in place.
            BsodUnmount(ref mount);
            ((Button)closeBtn).Content = "Fermer";
            analyzeBtn.IsEnabled = false; repairBtn.IsEnabled = false;
            statusText.Text = "Analyse en cours…"; resultHost.Children.Clear();
            logLine("Analyse…");
            BsodTargetItem t = (BsodTargetItem)combo.SelectedItem;
            // phys is null for the online entry, and BsodPickWindows receives that null to mean
            // the running PC.
            DiskInfo phys = t.Disk;
            // The scan runs off the UI thread. Dispatcher.Invoke is synchronous, so the worker
            // waits each time a status line or the final result is applied.
            Task.Factory.StartNew(() => {
                try {
                    // mount is passed by ref from the worker, so the mount that BsodPickWindows
                    // makes is stored in the captured local and released later by close or
                    // re-analysis.
                    string win = BsodPickWindows(phys, ref mount, m => _window.Dispatcher.Invoke(new Action(() => statusText.Text = "Analyse : " + m)));
                    BsodAnalysis an = BsodRepair.Analyze(win);
                    _window.Dispatcher.Invoke(new Action(() => {
                        // target and current are set together; repairRun prefers target and falls
                        // back to current.
                        current = target = an;
                        statusText.Text = "Analyse terminée.";
                        RenderBsod(resultHost, an, fixChecks, openInteractive, textPrimary, muted);
                        analyzeBtn.IsEnabled = true;
                        // Example: if every proposed fix is manual, or none is recommended, any is
                        // false, so repair stays disabled and the status points to the list
                        // instead.
                        bool any = an.Fixes.Exists(f => f.Recommended && f.Automatic);
                        repairBtn.IsEnabled = any;
                        if (!any) statusText.Text = "Aucune réparation automatique proposée — voir les recommandations dans la liste.";
                    }));
                } catch (Exception ex) {
                    // On failure the mount is released and only Analyse is re-enabled; repair
                    // stays disabled, and the earlier results were already cleared.
                    _window.Dispatcher.Invoke(new Action(() => { BsodUnmount(ref mount); statusText.Text = "Erreur : " + ex.Message; analyzeBtn.IsEnabled = true; }));
                }
            });
        };
        // Earlier code-search results are cleared, so only the new analysis cards remain under the
        // dialog.
        analyzeBtn.Click += (s, e) => { searchHost.Children.Clear(); analyzeTarget(); };

        /// <summary>Exécute les réparations automatiques retenues sur le Windows en cours (disque ou PC), puis
        /// s'arrête avec des instructions claires : nettoyage (MSCONFIG), éteindre, sauvegarder.</summary>
        Func<int, List<string>, bool> repairRun = (mode, ids) => {
            // The most recent analysis is used, and null means nothing has been analysed yet.
            BsodAnalysis t2 = target ?? current;
            // Mode 2 on an online analysis skips BsodAnalysisOk. For any other case BsodAnalysisOk
            // decides and may replace t2 through ref. A false return means no repair was started.
            bool ok = t2 != null && mode == 2 && t2.Online;
            if (!ok) ok = BsodAnalysisOk(ref t2, mode, ids);
            if (!ok) return false;
            analyzeBtn.IsEnabled = false; repairBtn.IsEnabled = false;
            statusText.Text = "Réparation en cours… ne touchez rien et attendez la fin.";
            logLine("--- Réparation ---");
            // A separate local is captured by the worker, so later changes to t2 or target do not
            // reach the running repair.
            BsodAnalysis tgt = t2;
            Task.Factory.StartNew(() => {
                string msg = null, err = null;
                try {
                    // An offline Windows on a disk goes through Apply and Reverify, while the
                    // running PC goes through ApplyOnline and ReverifyOnline.
                    if (!tgt.Online) {
                        List<BsodFixResult> results = BsodRepair.Apply(tgt, ids, m => _window.Dispatcher.Invoke(new Action(() => statusText.Text = m)));
                        foreach (BsodFixResult rr in results)
                            logLine((rr.Success ? "REUSSI : " : "ECHEC : ") + rr.FixId + " — " + rr.Message);
                        // bootFixed counts successful fixes and only chooses which next-step text
                        // is shown; a failed fix still counts as attempted.
                        int bootFixed = results.Count(x => x.Success);
                        bool anyAttempted = results.Count > 0;
                        // Re-verification runs after the fixes and before the message is built.
                        BsodRepair.Reverify(tgt);
                        // An empty result list means no requested fix applied to this Windows, and
                        // the dialog then explains where to look next.
                        if (!anyAttempted) {
                            msg = "Aucune réparation automatique ne s'applique ici.\n\nTout a déjà été vérifié par l'application et le démarrage est correct : le problème se situe soit dans les pilotes matériels (mises à jour — voir la piste détaillée), soit au niveau du matériel lui-même. "
                                + "Pour comparer le disque à un ordinateur qui fonctionne, quittez ce mode (« Fermer » remontera le disque) puis utilisez le menu principal « Réparer le Windows d'un disque » : il compare le disque et votre ordinateur, et prépare un rapport complet à remettre au client. "
                                + "Sans lancement réussi, il faut se tourner vers un réparateur informatique." + BsodRapportSuffixe();
                        } else {
                            msg = "Réparations appliquées sur le Windows de ce PC.\n\nPROCHAINE ÉTAPE OBLIGATOIRE : redémarrez — le démarrage normal est rétabli automatiquement. "
                                + "(Votre outil de clonage est toujours ouvert, ça ne l'empêche pas.)\n\nLes pilotes de stockage et les composants système ont été réinstallés après les réparations, alors ne redémarrez pas avant d'avoir lu ce message.\n\n"
                                + (bootFixed > 0
                                    ? "Après redémarrage normal (menu incité à ce qu'il voit Windows) :\n"
                                      + "1. Relancez l'application : Analyser — puis vérifiez que le démarrage automatique apparaît vert (état « Démarrage OK »).\n"
                                      + "2. Re-testez un lancement de Windows 10 (menu du clone au prochain démarrage) et indiquez le résultat dans le PDF.\n\n"
                                    : "Si DESSUS redémarre en boucle malgré tout :\n"
                                      + "1. Relancez l'application : Analyser — puis Réparer la sélection (corrige le boot sorti automatiquement en l'absence de lancement réussi).\n"
                                      + "2. Attendez la fin totale (plusieurs minutes), redémarrez normalement.\n"
                                      + "3. Si Windows démarre mais qu'il manque des pilotes de périphérique (Wi-Fi, affichage…), lancez le menu principal « Réparer le Windows d'un disque » : il compare le disque à un ordinateur qui fonctionne et installe les manquants.\n"
                                      + "4. Sinon, confier le disque à un réparateur informatique avec le rapport PDF.\n\n")
                                + "Pour finir (client pressé ou bon réflexe) :\n"
                                + "1. Démarrage ➜ tapez « Configuration du système » ➜ onglet Démarrage ➜ DÉCOCHEZ tout ce qui est coché (mode sans échec, démarrage forcé, console de débogage, etc.) ➜ OK.\n"
                                + "2. Cliquez « Éteindre » ci-dessous (confirmez), puis retirez le câble SATA de ce disque si c'est lui qu'on dépannait (pas un disque client en boîtier USB).\n"
                                + "3. Remettez-le dans le boîtier, sortez le fichier PDF du rapport (lien ci-dessous sans le fermer, ou le Bureau), puis faites un essai de démarrage (bouton de secours démarrage sans échecs si bouclage) et indiquez le résultat dans le PDF d'abord.\n\n"
                                + "Dans les deux cas : incitez le client à faire une sauvegarde (images universelles Macrium/AOMEI/Active Disk Image compatibles ssd/hdd/usb) le plus tard possible, car redémarrer n'enlève pas le besoin d'une sauvegarde." + BsodRapportSuffixe();
                        }
                    } else {
                        // Progress strings from the online repair replace the status line through
                        // the dispatcher, as in the offline branch.
                        List<BsodFixResult> results = BsodRepair.ApplyOnline(tgt, ids, m => _window.Dispatcher.Invoke(new Action(() => statusText.Text = m)));
                        foreach (BsodFixResult rr in results)
                            logLine((rr.Success ? "REUSSI : " : "ECHEC : ") + rr.FixId + " — " + rr.Message);
                        // The running PC is re-checked after the online fixes, before the closing
                        // message is chosen.
                        BsodRepair.ReverifyOnline(tgt);
                        bool anyAttempted = results.Count > 0;
                        if (!anyAttempted) {
                            msg = "Aucune réparation automatique ne s'applique à ce PC.\n\nmstpsv et NletSvc sont déjà signés par Microsoft (drapeau SHA1 seulement — rien à forcer), NgcPop/GeoInfoServices sont déjà désactivés, et le Référentiel des composants fonctionne déjà correctement. "
                                + "Cet état est sûrement normal sur ce PC ; le passage par CHKDSK et SIU a juste levé de fausses alertes. "
                                + "Conseil : ne cliquez jamais sur SIU seul ni sur « chkdsk /r » sans « /f » — ça téléphone le disque et donne une fausse image propre, alors que votre disque local n'a jamais frôlé le disque. "
                                + "Forcez plutôt les journaux du disque dans le Rapport (bouton mis à jour + message de la case indiquant si erreurs à la base). Ce PC n'a pas besoin d'une sauvegarde." + BsodRapportSuffixe();
                        } else {
                            msg = "Réparation appliquée sur ce PC.\n\n"
                                + "PROCHAINE ÉTAPE : Démarrage ➜ redémarrer.\n"
                                + "Un résultat de scan est prévu après le prochain démarrage complet de Windows (laissez affichée le temps complet du scan en arrière-plan, ne coupez pas l'alimentation, annoncez une panne d'électricité) ➜ ouvrez « Vérification du disque » et répondez « C » pour planifier la vérification (« y ») ➜ redémarrez.\n"
                                + "Si Windows démarre normalement après ça : c'est réussi. Continuez votre travail (les pilotes de stockage et le référentiel des composants ont été réinstallés, soyez rassurant).\n"
                                + "Si Windows se met à renvoyer vers l'état précédent (boucle de démarrage, avec un retour de deux semaines) : votre compte continue quand même à marcher. "
                                + "Faites retomber Windows avec fsutil dirty query c: suivi de fsutil dirty clear c: (Démarrage ➜ écrivez fsutil ➜ exécuter en administrateur) pour retrouver votre ordinateur le temps de la réparation. "
                                + "Confiez ensuite le disque à l'atelier pour dévérouillage.\n"
                                + "Pour finir si besoin : démarrez l'outil depuis un autre support (clé USB ou CD bootable), ouvrez « Outils » ➜ « Pour venir en réparation d'un disque d'autrui » et, une fois la sélection finie, un contrôle du disque sera planifié automatiquement — vérifiez les résultats dans l'observateur d'événements (id 25 = résultat, id 10 = début de lancement)." + BsodRapportSuffixe();
                        }
                    }
                } catch (Exception ex) {
                    // err is set only here, so the finally block can tell a failure from a normal
                    // end.
                    err = ex.Message;
                    msg = "Erreur : " + ex.Message;
                } finally {
                    // The finally block posts once, on success or on error: it re-enables both
                    // buttons, offers a place for the PDF report, then shows the message.
                    _window.Dispatcher.Invoke(new Action(() => {
                        statusText.Text = err != null ? "Erreur : " + err : "Réparations finies.";
                        analyzeBtn.IsEnabled = true; repairBtn.IsEnabled = true;
                        // Demander aussitôt l'endroit du rapport PDF (pas d'obligation d'utiliser le bouton vert)
                        BsodOfferSavePath(tgt, logLine);
                        MessageBox.Show(dlg, msg, "Réparation");
                    }));
                }
            });
            // true only means the repair task was started; the outcome is reported later by the
            // message box.
            return true;
        };
        // The one-click automatic repair is run by the shared context, which was given the
        // controls and callbacks at creation.
        autoBtn.Click += (s, e) => ctx.AutoRepair();

        repairBtn.Click += (s, e) => {
            List<string> ids = new List<string>();
            // IsChecked is a nullable bool, so only boxes explicitly checked are collected; ids
            // come from the map that RenderBsod filled for the latest analysis.
            foreach (KeyValuePair<string, CheckBox> kv in fixChecks) if (kv.Value.IsChecked == true) ids.Add(kv.Key);
            if (ids.Count == 0) { MessageBox.Show(dlg, "Cochez au moins une réparation."); return; }
            if (MessageBox.Show(dlg, "Appliquer les réparations retenues ?\n\nLe Windows du disque sera corrigé ; chaque modification est vérifiée et relue en toute sécurité.", "Réparation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // Mode 0 marks a repair started from this button, so repairRun always checks it with
            // BsodAnalysisOk.
            repairRun(0, ids);
        };
        searchBtn.Click += (s, e) => {
            resultHost.Children.Clear();
            // Analysis cards are cleared before search results appear. repairRun is passed so a
            // search result can start a repair through the same path.
            BsodSearchCode(searchBox.Text, target, mount, logLine, searchHost, textPrimary, muted, openInteractive, repairRun);
        };
        searchBox.KeyDown += (s, e) => {
            // Enter raises the button's Click event, so the keyboard and the mouse run the same
            // search handler.
            if (e.Key == Key.Enter) { searchBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); e.Handled = true; }
        };

        if (preselect != null) {
            // The preselected disk is matched by disk number among the disk entries. Example: a
            // preselected protected disk is not in the list, so the running PC is selected.
            BsodTargetItem found = targets.FirstOrDefault(ti => !ti.Online && ti.Disk != null && ti.Disk.Number == preselect.Number) ?? targets[0];
            combo.SelectedItem = found;
        } else combo.SelectedItem = targets[0];

        // Setting the selection does not start an analysis; ShowDialog blocks until the user
        // closes the window, and closing triggers the unmount.
        dlg.ShowDialog();
    }

    static void RenderBsod(StackPanel host, BsodAnalysis an, Dictionary<string, CheckBox> checks, Action<string> openInteractive,
                           Brush textPrimary, Brush muted) {
        // Both the panel and the check-box map are cleared, so the repair button cannot read boxes
        // left from an earlier analysis.
        host.Children.Clear();
        checks.Clear();
        Border sum = new Border { Background = BrH("#E8F1FD"), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 11, 16, 11), Margin = new Thickness(0, 0, 0, 10) };
        StackPanel sp = new StackPanel();
        sp.Children.Add(Tb("Résultat de l'analyse", 13.5, FontWeights.SemiBold, BrH(AccentHex), new Thickness(0)));
        // The version line appears only when the analysis reports a non-empty version.
        if (an.WindowsVersion.Length > 0)
            sp.Children.Add(Tb("Windows " + an.WindowsVersion, 12, FontWeights.Normal, muted, new Thickness(0, 2, 0, 4)));
        // Findings are joined with one bullet per line; with no findings, a lone bullet is shown.
        sp.Children.Add(Tb("• " + string.Join("\n• ", an.Findings.ToArray()), 12.5, FontWeights.Normal, textPrimary, new Thickness(0, 2, 0, 0)));
        sum.Child = sp;
        host.Children.Add(sum);

        if (an.Dumps.Count > 0) {
            host.Children.Add(Tb("CODES D'ARRÊT ENREGISTRÉS", 11, FontWeights.Bold, muted, new Thickness(0, 4, 0, 6)));
            // Cards are deduplicated by stop code. Example: dumps 0x7B, 0x7B, 0x1A give two cards,
            // each built from the first dump with that code.
            HashSet<uint> shown = new HashSet<uint>();
            foreach (DumpInfo d in an.Dumps) {
                if (!shown.Add(d.Code)) continue;
                // Codes missing from the catalog still get a card from BsodCatalog.Unknown.
                BsodInfo ci = BsodCatalog.Get(d.Code) ?? BsodCatalog.Unknown(d.Code);
                host.Children.Add(BuildBsodCard(ci, d));
            }
        }

        host.Children.Add(Tb("RÉPARATIONS PROPOSÉES", 11, FontWeights.Bold, muted, new Thickness(0, 8, 0, 6)));
        foreach (FixItem f in an.Fixes) {
            Border box = new Border { BorderBrush = f.Recommended ? BrH("#9CC4F2") : BrH("#E1E7F0"), BorderThickness = new Thickness(1),
                                      CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8),
                                      Background = f.Recommended ? BrH("#F3F8FF") : Brushes.White };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel info = new StackPanel { Orientation = Orientation.Vertical };
            StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Only automatic fixes get a check box in the map. It starts checked when the fix is
            // recommended and not risky, so risky fixes must be ticked by hand.
            if (f.Automatic) {
                CheckBox cb = new CheckBox { Style = (Style)_window.FindResource("LightCheck"), IsChecked = f.Recommended && !f.Risky };
                checks[f.Id] = cb;
                titleRow.Children.Add(cb);
                titleRow.Children.Add(new TextBlock { Text = f.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = textPrimary, Margin = new Thickness(10, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 470 });
            } else {
                titleRow.Children.Add(new TextBlock { Text = f.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = textPrimary, TextWrapping = TextWrapping.Wrap, MaxWidth = 500 });
            }
            if (f.Recommended) titleRow.Children.Add(Pill("Recommandé", AccentHex, "#DCEAFB"));
            if (f.Risky) titleRow.Children.Add(Pill("Avancé", "#C77700", "#FFF0D9"));
            info.Children.Add(titleRow);
            // The 30-pixel indent lines the detail up under the title text, past the check box;
            // manual fixes have no box and no indent.
            info.Children.Add(Tb(f.Detail, 12, FontWeights.Normal, muted, new Thickness(f.Automatic ? 30 : 0, 3, 0, 0)));
            if (f.Recommended && f.Reason.Length > 0)
                info.Children.Add(Tb("Pourquoi : " + f.Reason, 11.5, FontWeights.Normal, BrH(AccentHex), new Thickness(f.Automatic ? 30 : 0, 3, 0, 0)));
            g.Children.Add(info);

            // A manual fix gets a button that hands its id to openInteractive; fid is a
            // per-iteration copy, so each button keeps its own id.
            if (!f.Automatic) {
                string fid = f.Id;
                Button opb = MakeFlatButton(fid == "memory" ? "Voir le conseil" : "Ouvrir…", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
                opb.Padding = new Thickness(16, 7, 16, 7); opb.FontSize = 12.5;
                opb.VerticalAlignment = VerticalAlignment.Center;
                opb.Click += (s, e) => openInteractive(fid);
                Grid.SetColumn(opb, 1);
                g.Children.Add(opb);
            }
            box.Child = g;
            host.Children.Add(box);
        }
    }

        /// <summary>
        /// Data for this listener lives under the machine-wide application data folder, not under a
        /// user profile.
        /// </summary>
        static string TsDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES", "Tri");
        /// <summary>
        /// There is one CSV per local day, named after the current date in yyyy-MM-dd form.
        /// </summary>
        static string TsLogPath() => Path.Combine(TsDir(), "tri-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv");
        /// <summary>
        /// The log is read once per day and cached in _tsLog; after the date changes, the next call
        /// reloads it.
        /// </summary>
        static void TsLoadLog() {
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            if (_tsLog != null && _tsLogDay == day) return;
            _tsLogDay = day; _tsLog = new List<TriLogEntry>();
            // Lines that TriLog.ParseLine cannot read are skipped; an IO or access error keeps
            // whatever entries were read before it.
            try { if (File.Exists(TsLogPath())) foreach (string line in File.ReadAllLines(TsLogPath(), Encoding.UTF8)) { TriLogEntry e = TriLog.ParseLine(line); if (e != null) _tsLog.Add(e); } }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Stops listening and clears the baseline flag. Bumping the generation drops any capture
        /// still running.
        /// </summary>
        static void TsStop() {
            _tsListening = false;
            _tsBaseReady = false;
            _tsGen++;                                   // les rapports de la capture en vol deviennent obsoletes
            // The timer keeps running while the _tsIdle stopwatch is active, so the 30-minute
            // notice can still fire after listening stops.
            if (_tsTimer != null && !_tsIdle.Running) _tsTimer.Stop();
        }

        static void TsEnsureListening() {
            // The timer and its handler are created only once; later calls just restart it or
            // re-arm the baseline.
            if (_tsTimer == null) {
                _tsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                _tsTimer.Tick += (s, e) => {
                    // The end-of-wait toast is shown once per countdown, because _tsIdleDone is
                    // set before the toast.
                    if (_tsIdle.Running && !_tsIdleDone && _tsIdle.Done(DateTime.Now)) {
                        _tsIdleDone = true;
                        ShowToast("warning", "Chronomètre terminé",
                            "30 minutes sous tension écoulées : regardez si le disque est apparu.", null, null);
                    }
                    // Listening stops as soon as the diagnostic panel is hidden or leaves mode 3.
                    if (_diagPanel.Visibility != Visibility.Visible || _dgMode != 3) { TsStop(); return; }
                    // A tick after a stop arms a new baseline and returns, so polling only resumes
                    // on later ticks once TsArm has set _tsBaseReady.
                    if (!_tsListening) { _tsListening = true; TsArm(); return; }      // pose d'une base valide d'abord
                    TsPoll();
                    // The tick callback refreshes the stopwatch and log view while no final state
                    // is held, or while view 2 is shown.
                    if (!_tsFinal || _tsView == 2) { if (_tsTick != null) _tsTick(); }  // chrono + etat durable du journal
                };
            }
            // Resuming always takes a fresh baseline, so devices plugged in while listening was
            // off count as already present.
            if (!_tsListening) { _tsListening = true; TsArm(); }   // base fraiche a la reprise de l'ecoute
            if (!_tsTimer.IsEnabled) _tsTimer.Start();
        }

        // ---- (Re)pose de la base de comparaison -------------------------------------------------------- //
        // Capture TOUS les appareils et disques. Tout ce qui n'y figure pas au
        // premier relevé est, par construction, une vraie nouveauté.
        static void TsArm() {
            // Starting a new generation makes any older capture or poll drop its result, and all
            // state from the previous arrival is reset before the capture.
            int gen = ++_tsGen;
            _tsBaseReady = false;
            _tsFinal = false; _tsVerdict = null;
            _tsArrival = new TriArrival(); _tsDisk = null; _tsCollecting = false; _tsCollectFailed = false; _tsEverSeen = false; _tsRecollects = 0; _tsCollectNote = "";
            _tsFirstSeen = DateTime.MinValue;
            _tsTried.Clear(); _tsNoise = ""; _tsBios = ""; _tsActionNote = "";
            _tsArmedAt = DateTime.Now; _tsLastChange = DateTime.Now;
            Task.Factory.StartNew(() => {
                List<TriDevice> devs = null; List<DiagFacts> disks = null;
                // Any exception leaves devs null, which the posted handler treats as Windows not
                // answering.
                try { devs = TriWin.Devices(); disks = DiagCollector.ListDisks(); } catch (Exception) { devs = null; }
                DgPost(() => {
                    // A newer arm or a stop since this capture started makes the result stale, so
                    // it is dropped.
                    if (gen != _tsGen) return;
                    if (devs == null || disks == null) {
                        // Windows n'a pas repondu (capture rendue nulle) : ne pas armer sur du vide, reessayer
                        _tsActionNote = "Windows n'a pas répondu à la lecture de ses appareils : nouvel essai dans quelques secondes.";
                        if (_tsTick != null) _tsTick();
                        // Clearing _tsListening makes the next timer tick call TsArm again, which
                        // gives the retry a few seconds later.
                        _tsListening = false;
                        return;
                    }
                    _tsBaseDevs = devs;
                    // Disks are compared by composite key rather than by object, so a disk is new
                    // only if no baseline disk has the same number, size, model and serial.
                    _tsBaseDisks = new HashSet<string>(disks.Select(x => TsDiskKey(x)));
                    _tsBaseReady = true;
                    // The wait time and last-change time restart from the moment the baseline
                    // became usable, not from when arming began.
                    _tsArmedAt = DateTime.Now; _tsLastChange = DateTime.Now;
                    if (_tsTick != null) _tsTick();
                });
            });
        }

        /// <summary>
        /// Example key: "2|500107862016|model|serial"; a disk that changes number or reports a
        /// different size counts as a different disk.
        /// </summary>
        static string TsDiskKey(DiagFacts d) => d.Number + "|" + d.Size + "|" + d.Model + "|" + d.Serial;

        // ---- Surveillance ------------------------------------------------------------------------------ //
        // Le PnP est lu en arriere-plan et publie sur le thread principal ; une capture d'une generation
        // depassee est ignoree.
        static void TsPoll() {
            // _tsPolling keeps polls from overlapping, and no poll runs before a baseline exists
            // or when the panel is not showing mode 3.
            if (_tsPolling || !_tsBaseReady || _diagPanel.Visibility != Visibility.Visible || _dgMode != 3) return;
            if (_tsFinal) {
                // Once a final verdict exists, polling continues only when its BreakLevel is
                // between 1 and 3 inclusive.
                if (_tsVerdict == null || _tsVerdict.BreakLevel < 1 || _tsVerdict.BreakLevel > 3) return;
            }
            _tsPolling = true;
            int gen = _tsGen;
            Task.Factory.StartNew(() => {
                List<TriDevice> devs = null; List<DiagFacts> disks = null;
                try { devs = TriWin.Devices(); disks = DiagCollector.ListDisks(); } catch (Exception) { devs = null; }
                // The busy flag is cleared whatever happens, but the snapshot is applied only when
                // it is complete and from the current generation.
                DgPost(() => { _tsPolling = false; if (gen == _tsGen && devs != null && disks != null) TsOnSnapshot(devs, disks); });
            });
        }

        static void TsOnSnapshot(List<TriDevice> devs, List<DiagFacts> disks) {
            // Retraits : ce qui a disparu de ce monde depuis la base n'est jamais une apparition.
            HashSet<string> nowIds = new HashSet<string>(devs.Select(d => d.InstanceId), StringComparer.OrdinalIgnoreCase);
            // Devices and disks that have vanished are pruned from the baseline, so if they come
            // back later they count as new arrivals.
            _tsBaseDevs = _tsBaseDevs.Where(d => nowIds.Contains(d.InstanceId)).ToList();
            HashSet<string> nowKeys = new HashSet<string>(disks.Select(x => TsDiskKey(x)));
            _tsBaseDisks.RemoveWhere(k => !nowKeys.Contains(k));

            // newDevs holds the devices that TriDiff.New reports as absent from the pruned
            // baseline.
            List<TriDevice> newDevs = TriDiff.New(_tsBaseDevs, devs);
            // Fresh disks are sorted by descending disk number, so freshDisks[0] is the
            // highest-numbered new disk, and it alone is reported.
            List<DiagFacts> freshDisks = disks.Where(x => !_tsBaseDisks.Contains(TsDiskKey(x)))
                                              .OrderByDescending(x => x.Number).ToList();

            bool any = newDevs.Count > 0 || freshDisks.Count > 0;
            // Example: one new device was already known, and now a disk appears where none was
            // seen before; DiskAppeared differs, so changed is true.
            bool changed = newDevs.Count != _tsArrival.NewDevices.Count
                        || freshDisks.Count > 0 != _tsArrival.DiskAppeared
                        || (freshDisks.Count > 0 && freshDisks[0].Size != _tsArrival.DiskSize);
            // With equal counts, devices are compared pairwise by position, and a different id or
            // error code at any index counts as a change.
            if (!changed) for (int i = 0; i < newDevs.Count && i < _tsArrival.NewDevices.Count; i++)
                if (newDevs[i].ErrorCode != _tsArrival.NewDevices[i].ErrorCode || newDevs[i].InstanceId != _tsArrival.NewDevices[i].InstanceId) changed = true;

            // Un etat durable reste intact tant qu'il n'y a pas de changement reel
            if (_tsFinal && !changed) return;
            // A held final state is kept until a real change; that change clears the collected
            // disk and probe flags so the new situation is evaluated from scratch.
            if (_tsFinal) {
                if (changed) { _tsFinal = false; _tsDisk = null; _tsCollecting = false; _tsCollectFailed = false; _tsRecollects = 0; _tsArrival.ProbeAttempted = false; _tsArrival.PartitionsKnown = false; _tsArrival.LettersKnown = false; }
            }

            if (changed) {
                _tsLastChange = DateTime.Now;
                // The first-seen time is recorded only at the first change that shows something
                // new, and is kept afterwards.
                if (_tsFirstSeen == DateTime.MinValue) { if (any) _tsFirstSeen = DateTime.Now; }
            }
            if (any) _tsEverSeen = true;

            // SeenThenLost is true when something appeared earlier in this baseline and nothing
            // new is visible now.
            _tsArrival.SeenThenLost = _tsEverSeen && !any;
            _tsArrival.NewDevices = newDevs;
            // The wait is measured from when the baseline became ready, in whole seconds.
            _tsArrival.WaitedSeconds = (int)(DateTime.Now - _tsArmedAt).TotalSeconds;

            if (freshDisks.Count > 0) {
                DiagFacts d = freshDisks[0];
                _tsArrival.DiskAppeared = true; _tsArrival.DiskSize = d.Size; _tsArrival.DiskName = d.Model; _tsArrival.DiskOffline = d.IsOffline;
                // The disk is collected only if it reports a non-zero size, no collection is
                // running or done, none has failed, and the retry time has passed.
                if (d.Size > 0 && !_tsCollecting && _tsDisk == null && !_tsCollectFailed && DateTime.Now >= _tsNextCollectAt) TsCollectDisk(d.Number);
            } else { _tsArrival.DiskAppeared = false; _tsArrival.DiskSize = 0; }

            // TsEvaluate runs after each applied snapshot, unless a held final state saw no
            // change.
            TsEvaluate();
        }
    }
}

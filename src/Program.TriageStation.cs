/*
 * Runs the triage station page, which watches what Windows sees after the operator plugs in a
 * disk, reads that disk once in the background and turns the result into a level-by-level verdict
 * with tips and repair actions. TsCollectDisk fills the shared _tsArrival record and calls
 * TsEvaluate, which recomputes the verdict through TriEngine and decides when the analysis is
 * final. BuildTriPage and BuildTsListen draw the page and store a refresh delegate in _tsTick, so
 * later evaluations update the live view without rebuilding it. TsAction runs a repair off the UI
 * thread, bumps _tsGen so any collection still running is ignored, then resets the state so the
 * analysis starts over. Background work always comes back to the UI thread through DgPost before
 * it touches the shared _ts fields.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media.Effects;
using DiskCloner.Diag;
using DiskCloner.Tri;

namespace DiskCloner
{
    public static partial class Program
    {
        // ===== Arrivée réelle : une seule collecte, lancée quand le disque est VU =====
        static void TsCollectDisk(uint number)
        {
            // Marks a read as in progress so TsEvaluate treats its verdict as provisional, and no
            // "nothing found" conclusion is drawn until the read ends.
            _tsCollecting = true;
            // Takes a snapshot of the generation counter. TsAction increments _tsGen, so a read
            // started before an action can be recognised as stale when its result comes back.
            int gen = _tsGen;
            // The disk read and the drive-letter query can block, so they run on a worker task.
            // Everything they produce is handed back to the UI thread in one go.
            Task.Factory.StartNew(delegate()
            {
                // col, letter and err are filled on the worker and read by the posted delegate. A
                // null col means failure, whether Collect returned nothing or something threw.
                DiagCollector.Collected col = null;
                // Nullable on purpose: null means the letter question was never answered, which is
                // different from false, meaning no letter was assigned.
                bool? letter = null;
                string err = "";
                try
                {
                    // No progress callbacks and no cancellation. The read runs to completion, and
                    // _tsGen decides afterwards whether its result still counts.
                    col = DiagCollector.Collect(number, null, null, System.Threading.CancellationToken.None);
                    // Windows a-t-il donné une lettre à CE DISQUE ?
                    if (col != null && col.Target != null) letter = TriWin.AnyLetter(number, col.Target.Size);
                }
                catch (Exception ex) { col = null; err = ex.Message; }
                // Back on the UI thread, this is the only place the collection result is copied
                // into the shared state.
                DgPost(delegate()
                {
                    // A newer generation means an action has restarted the analysis since this
                    // read began. The result is dropped without touching any state.
                    if (gen != _tsGen) return;                 // l'analyse a été relancée : résultat périmé
                    _tsCollecting = false;
                    if (col == null || col.Target == null)
                    {
                        // Recorded so TsEvaluate can conclude after 6 s of quiet and replace the
                        // verdict detail with this note.
                        _tsCollectFailed = true;
                        // An empty err means no exception was thrown: Collect returned no target,
                        // which is reported as the disk vanishing during the read.
                        _tsCollectNote = err.Length > 0 ? err : "le disque a disparu pendant la lecture";
                        // Refreshes the quiet timer so the 6-second wait for a failed read counts
                        // from now.
                        _tsLastChange = DateTime.Now;
                        TsEvaluate();
                        return;
                    }
                    // Keeps the facts for later steps: the diagnostic button, letter assignment
                    // and the rule that break levels above 3 need a disk read before concluding.
                    _tsDisk = col.Target;
                    DiagFacts f = col.Target;
                    _tsArrival.ProbeAttempted = f.ProbeAttempted;
                    _tsArrival.ProbeTotal = f.Samples.Count;
                    // Counts the probe samples that failed. For example, 5 samples with 1 failure
                    // gives ProbeTotal 5, ProbeBad 1 and ProbeOk false.
                    _tsArrival.ProbeBad = f.Samples.Count(delegate(DiagSample x) { return !x.Ok; });
                    // A probe counts as good only when at least one sample was taken and none
                    // failed. With zero samples it is never good.
                    _tsArrival.ProbeOk = f.Samples.Count > 0 && _tsArrival.ProbeBad == 0;
                    // Zero samples is read as the disk not being openable at all, whatever the
                    // reason.
                    _tsArrival.ProbeOpenFailed = f.Samples.Count == 0;
                    _tsArrival.ProbeNote = f.ProbeError;
                    _tsArrival.PartitionsKnown = f.PartitionsKnown;
                    _tsArrival.Partitions = f.PartitionCount;
                    // Any partition without a readable file system sets this flag. The exact count
                    // is not kept.
                    _tsArrival.HasUnreadableFs = f.RawPartitionCount > 0;
                    // LettersKnown is true only when the letter query ran. AnyLetter stays false
                    // when the answer is unknown.
                    _tsArrival.LettersKnown = letter.HasValue;
                    _tsArrival.AnyLetter = letter.HasValue && letter.Value;
                    _tsArrival.DiskOffline = f.IsOffline;
                    // Each new result resets the quiet timer that the conclusion rules measure
                    // against.
                    _tsLastChange = DateTime.Now;
                    TsEvaluate();
                });
            });
        }

        /// <summary>
        /// Recomputes the verdict from _tsArrival and decides, through the quiet and elapsed
        /// timers, whether it is final. It is called again after each collection and action, and
        /// _tsFinal is only ever set here, never cleared.
        /// </summary>
        static void TsEvaluate()
        {
            // The verdict is rebuilt from scratch on each call. Its Title, Detail and Category may
            // then be overwritten below.
            _tsVerdict = TriEngine.Evaluate(_tsArrival);
            // A device counts as seen if any new device was listed or a disk appeared. This splits
            // the rules into the nothing-arrived path and the device path.
            bool gotDevice = _tsArrival.NewDevices.Count > 0 || _tsArrival.DiskAppeared;
            // Seconds since the last state change. For example, a change at 10:00:00 evaluated at
            // 10:00:09 gives quietSec 9.
            double quietSec = (DateTime.Now - _tsLastChange).TotalSeconds;
            // Stays 0 until something has been seen, so the 45-second ceiling further down cannot
            // apply before a first arrival.
            double elapsedSec = _tsFirstSeen == DateTime.MinValue ? 0 : (DateTime.Now - _tsFirstSeen).TotalSeconds;

            // Pendant une collecte, le verdict est provisoire : "rien trouvé" n'est
            // vrai qu'une fois l'analyse TERMINÉE.
            bool collecting = _tsCollecting;

            // Une rupture identifiée conclut après un silence : 15 s aux niveaux 2 et 3, 8 s sinon.
            int bl = _tsVerdict.BreakLevel;
            // For example, a break at level 2 needs 15 s of quiet before concluding, and a break
            // at level 4 needs only 8 s.
            double idleNeed = bl >= 2 && bl <= 3 ? 15 : 8;

            // Une rupture aux niveaux 5 ou 6 peut venir d'une lecture faite trop tôt :
            // le disque est relu deux secondes plus tard, deux fois au plus.
            if (!_tsFinal && !collecting
                && (_tsVerdict.BreakLevel == 5
                    || _tsVerdict.BreakLevel == 6)
                && _tsRecollects < 2
                && _tsDisk != null
                && quietSec >= 4)
            {
                // Caps re-reads at two. The next collection starts from a cleared counter only
                // after TsAction resets it.
                _tsRecollects++;
                // Clearing the disk drops the current facts. It also stops this block from firing
                // again until a new read brings back a disk.
                _tsDisk = null;
                // Schedules the next read 2 seconds from now, and the timer reset below delays any
                // conclusion until then.
                _tsNextCollectAt = DateTime.Now.AddSeconds(2);
                _tsLastChange = DateTime.Now;
            }
            // No device at all: the only way to conclude is to wait, either for the full 30 s or
            // for 12 s of quiet if a disk came and went.
            if (!gotDevice)
            {
                // Rien n'est apparu : on conclut après 30 s d'attente, ou après 12 s de calme
                // si un disque est apparu puis a disparu.
                bool conclusive = _tsArrival.SeenThenLost ? (quietSec >= 12) : (_tsArrival.WaitedSeconds >= 30);
                // _tsFinal is never cleared here, so once reached it stays set until TsAction or a
                // re-arm resets it.
                if (conclusive) _tsFinal = true;
            }
            else if (!collecting && _tsVerdict.BreakLevel == 0 && _tsVerdict.Level == "ok")
                _tsFinal = true;
            else
            {
                // Rupture identifiée et silence observé : on conclut tout de suite.
                if (!collecting && bl > 0 && quietSec >= idleNeed &&
                    (_tsDisk != null || bl <= 3)) _tsFinal = true;
                else if (!collecting && _tsCollectFailed && quietSec >= 6) _tsFinal = true;        // collecte impossible
                else if (elapsedSec >= 45 && !collecting) _tsFinal = true;     // plafond absolu raisonnable
            }

            // Un verdict "info" final n'est pas un constat : il devient "analyse incomplète".
            if (_tsFinal && _tsVerdict.Level == "info")
            {
                // Only an "info" verdict gets rewritten. Its level is left as is, so the toast
                // below still shows a warning style for it.
                _tsVerdict.Title = "Analyse incomplète";
                // The collection failure note is used when a read failed. Otherwise a generic
                // message says some levels were not checked.
                _tsVerdict.Detail = _tsCollectFailed
                    ? "La lecture de contrôle n'a pas pu être faite : " + _tsCollectNote + "."
                    : "Certains niveaux n'ont pas pu être contrôlés.";
                _tsVerdict.Category = "analyse incomplète";
            }

            // Alerte de fin d'analyse : on prévient SANS téléporter l'opérateur.
            // Aucune alerte ne change de page sans une action explicite de sa part.
            bool onPageNow = _diagPanel.Visibility == Visibility.Visible && _dgMode == 3;
            // Raises the toast only when the operator is not already on the triage page
            // (diagnostic panel visible in mode 3). The "Voir" action switches there only when
            // clicked.
            if (_tsFinal && !onPageNow)
                ShowToast(_tsVerdict.Level == "ok" ? "success" : "warning", "Poste de tri",
                    _tsVerdict.Title, "Voir", delegate()
                    {
                        // Mode 3 selects the triage station inside the diagnostic page, and
                        // checking the navigation entry keeps the menu in step with it.
                        _dgMode = 3;
                        _navDiag.IsChecked = true;
                        // The rebuild goes through the diagnostic page, which draws the mode cards
                        // and the triage tabs itself.
                        BuildDiagPage();
                    });

            // Analyse finie : la page est reconstruite. Sinon seule l'écoute se
            // rafraîchit, sans reconstruire la page.
            if (_tsFinal && onPageNow) BuildDiagPage();
            else if (_tsTick != null && onPageNow) _tsTick();
        }

        // ============================================================
        // ===== v2 : poste de tri ======================================
        // ============================================================
        /// <summary>Poste de tri : ordre de test, verdicts écrits, protocole SSD/NVMe.</summary>
        static void BuildTriPage(StackPanel body, DockPanel foot)
        {
            // Clears the previous refresh delegate first, so TsEvaluate never calls into controls
            // from a page that is no longer shown. Only the listen tab sets it again.
            _tsTick = null;
            // The log is loaded before the tabs are built, because the third tab label shows how
            // many entries it holds.
            TsLoadLog();
            TsEnsureListening();
            // The header's refresh action re-arms the listening before rebuilding, which restarts
            // the analysis from nothing.
            body.Children.Add(DgPageHeader(delegate() { TsArm(); BuildDiagPage(); }));
            body.Children.Add(DgModeCards());

            // Onglets du poste de tri : écoute branchement · protocole SSD/NVMe · liste du jour.
            WrapPanel tabs = new WrapPanel();
            tabs.Margin = new Thickness(0, 0, 0, 12);
            // The tab label for the daily list is computed once per build, so its count only
            // changes when the page is rebuilt.
            string[] tabNames = { "Écoute du branchement", "Protocole SSD / NVMe", "Liste du jour (" + _tsLog.Count + ")" };
            for (int i = 0; i < 3; i++)
            {
                // Tabs are numbered from 1. Declaring view inside the loop gives each click
                // handler its own value.
                int view = i + 1;
                bool sel = _tsView == view;
                Border b = new Border();
                b.CornerRadius = new CornerRadius(14);
                b.Padding = new Thickness(14, 5, 14, 5);
                b.Margin = new Thickness(0, 0, 8, 0);
                b.BorderThickness = new Thickness(1);
                b.Cursor = Cursors.Hand;
                b.Background = sel ? BrH("#1D5BD8") : Brushes.White;
                b.BorderBrush = sel ? BrH("#1D5BD8") : BrH(RcLine);
                TextBlock t = new TextBlock();
                t.Text = tabNames[i];
                t.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
                t.Foreground = sel ? Brushes.White : BrH(RcMut);
                b.Child = t;
                // A click only stores the chosen tab and rebuilds the whole page. The content is
                // picked by the _tsView branch further down.
                b.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs ev) { _tsView = view; BuildDiagPage(); };
                tabs.Children.Add(b);
            }
            body.Children.Add(tabs);

            // Any value other than 1 or 2 falls through to the daily list.
            if (_tsView == 1) BuildTsListen(body);
            else if (_tsView == 2) BuildTsProtocol(body);
            else BuildTsLog(body);
        }

        /// <summary>Une ligne de l'échelle de cause : pastille numérotée / ✓ / ✕ + titre + détail + état en clair.</summary>
        static FrameworkElement TsLevelRow(TriLevel l, bool last)
        {
            // Green for Ok, red for Bad, and a pale grey for every other state.
            string dotColor = l.State == TriState.Ok ? "#1E8E3E" : l.State == TriState.Bad ? "#C62828" : "#C9D3E2";
            Grid row = new Grid();
            row.Margin = new Thickness(16, 10, 16, 10);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Border dot = new Border();
            dot.Width = 28; dot.Height = 28; dot.CornerRadius = new CornerRadius(14);
            dot.Background = BrH(dotColor);
            dot.HorizontalAlignment = HorizontalAlignment.Left;
            TextBlock dotTx = new TextBlock();
            // A level that has not been decided shows its number instead of a check or cross.
            dotTx.Text = l.State == TriState.Ok ? "✓" : (l.State == TriState.Bad ? "✕" : l.N.ToString());
            // Only a waiting level gets muted text. On the coloured Ok and Bad dots the text is
            // white.
            dotTx.Foreground = l.State == TriState.Wait ? BrH(RcMut) : Brushes.White;
            dotTx.FontWeight = FontWeights.Bold;
            dotTx.FontSize = 12;
            dotTx.HorizontalAlignment = HorizontalAlignment.Center;
            dotTx.VerticalAlignment = VerticalAlignment.Center;
            dot.Child = dotTx;
            row.Children.Add(dot);
            StackPanel st = new StackPanel();
            Grid.SetColumn(st, 1);
            TextBlock t = new TextBlock();
            t.Text = l.Title;
            t.FontWeight = FontWeights.SemiBold;
            t.Foreground = BrH(RcInk);
            t.TextWrapping = TextWrapping.Wrap;
            st.Children.Add(t);
            TextBlock d = new TextBlock();
            // An empty detail on a waiting level becomes "Pas encore testé". On a decided level it
            // stays blank.
            d.Text = l.Detail.Length > 0 ? l.Detail : (l.State == TriState.Wait ? "Pas encore testé" : "");
            d.FontSize = 12;
            d.Foreground = BrH(RcMut);
            d.TextWrapping = TextWrapping.Wrap;
            st.Children.Add(d);
            row.Children.Add(st);
            // The chip label and its style key follow the same three-way split as the dot. Waiting
            // levels get a dash and an empty style.
            Border chip = DgChip(l.State == TriState.Ok ? "OK" : (l.State == TriState.Bad ? "Casse ici" : "—"),
                l.State == TriState.Ok ? "ok" : (l.State == TriState.Bad ? "bad" : ""));
            chip.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chip, 2);
            row.Children.Add(chip);
            return row;
        }

        // ----- Onglet écoute du branchement : état en direct + échelle + verdict ---------
        /// <summary>Onglet écoute : état en direct, échelle des niveaux et verdict. Le
        /// rafraîchissement passe par _tsTick, SANS reconstruire la page.</summary>
        static void BuildTsListen(StackPanel body)
        {
            // left and right are filled by DgTwoColumns: the live card and the level ladder go on
            // the left, the verdict on the right.
            StackPanel left, right;
            Grid head = new Grid();
            head.Margin = new Thickness(0, 0, 0, 0);
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border ico = new Border();
            ico.Width = 48; ico.Height = 48; ico.CornerRadius = new CornerRadius(24);
            ico.Background = BrH("#EAF1FD");
            ico.HorizontalAlignment = HorizontalAlignment.Left;
            ico.Child = DgIcon(DgIcoRadar, 24, "#1D5BD8");
            head.Children.Add(ico);
            StackPanel texts = new StackPanel();
            texts.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(texts, 1);
            TextBlock liveTitle = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap };
            TextBlock liveSub = new TextBlock { Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap };
            texts.Children.Add(liveTitle);
            texts.Children.Add(liveSub);
            head.Children.Add(texts);
            Border live = new Border { Background = Brushes.White, BorderBrush = BrH("#1D5BD8"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 0, 0, 14), Child = head };
            body.Children.Add(DgTwoColumns(out left, out right));
            left.Children.Add(live);
            StackPanel ladder = new StackPanel();
            left.Children.Add(RcCard(ladder, new Thickness(0)));
            StackPanel verdictHost = new StackPanel();
            right.Children.Add(verdictHost);

            // The delegate captures the live title, subtitle, ladder and verdict host, and
            // rewrites them in place. TsEvaluate calls it through _tsTick.
            Action tick = delegate()
            {
                // Until the "before" snapshot of Windows is ready, every other state is hidden
                // behind a preparation message.
                bool ready = _tsBaseReady;
                // Secondes écoulées depuis l'armement de l'écoute.
                int elapsed = (int)(DateTime.Now - _tsArmedAt).TotalSeconds;
                TriVerdict v = _tsVerdict;
                // Same device test as in TsEvaluate, so the live text and the conclusion rules
                // agree on what "something arrived" means.
                bool gotDevice = _tsArrival.NewDevices.Count > 0 || _tsArrival.DiskAppeared;

                if (!ready)
                {
                    liveTitle.Text = "Préparation de l'écoute…";
                    liveSub.Text = "Lecture de ce que Windows voit avant le branchement.";
                }
                else if (_tsFinal && v != null)
                {
                    liveTitle.Text = v.Title;
                    // Shows the adapter name when the verdict has one. Otherwise the text depends
                    // on whether any device arrived.
                    liveSub.Text = v.Adapter.Length > 0 ? "Adaptateur : " + v.Adapter
                        : (gotDevice ? "Analyse terminée." : "Aucun appareil nouveau pendant " + _tsArrival.WaitedSeconds + " s.");
                }
                else if (!gotDevice)
                {
                    liveTitle.Text = "En attente d'un branchement… " + elapsed + " s";
                    liveSub.Text = "Branchez le disque maintenant. S'il est déjà branché, débranchez-le puis rebranchez-le : "
                                 + "seul ce qui apparaît APRÈS le début de l'écoute est analysé. Windows est observé en direct, rien n'est modifié.";
                }
                else
                {
                    // The elapsed time counts from the first arrival, not from arming, so it lines
                    // up with the 45-second ceiling.
                    liveTitle.Text = "Un appareil vient d'être branché : analyse en cours (" + (int)(DateTime.Now - _tsFirstSeen).TotalSeconds + " s)";
                    liveSub.Text = _tsArrival.NewDevices.Count + " appareil(s) nouveau(x)" + (_tsArrival.DiskAppeared ? " · un disque est apparu" : "");
                }

                // The ladder is cleared and rebuilt in full on every tick, because levels can move
                // between states.
                ladder.Children.Clear();
                ladder.Children.Add(RcSection("Ce que Windows a vu, niveau par niveau"));
                List<TriLevel> levels;
                // With no verdict yet, the engine is run on an empty arrival only to get the level
                // numbers and titles, which are all shown as waiting.
                if (v == null) levels = TriEngine.Evaluate(new TriArrival { WaitedSeconds = 0 }).Levels.Select(delegate(TriLevel x) { return new TriLevel { N = x.N, Title = x.Title, State = TriState.Wait }; }).ToList();
                else levels = v.Levels.Select(delegate(TriLevel x) { return new TriLevel { N = x.N, Title = x.Title, Detail = (x.State == TriState.Bad && !_tsFinal) ? "En cours…" : x.Detail, State = (x.State == TriState.Bad && !_tsFinal) ? TriState.Wait : x.State }; }).ToList();
                for (int i = 0; i < levels.Count; i++)
                {
                    // A thin separator goes between rows, never above the first one.
                    if (i > 0) ladder.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                    ladder.Children.Add(TsLevelRow(levels[i], i == levels.Count - 1));
                }
                // Panel verdict: rebuilt in place
                TsBuildVerdictPanel(verdictHost);
            };
            // Published so TsEvaluate can refresh this tab without a full rebuild, and cleared
            // again by BuildTriPage on the next page build.
            _tsTick = tick;
            // The first call fills the controls right away, so the tab is never shown blank.
            tick();
        }

        /// <summary>Reconstruit sur place le verdict, les conseils et les actions dans
        /// <paramref name="host"/>, sans relancer l'écoute.</summary>
        static void TsBuildVerdictPanel(StackPanel host)
        {
            // The host is cleared first, because this is called again on noise selection and on
            // every tick.
            host.Children.Clear();
            TriVerdict v = _tsVerdict;
            host.Children.Add(new TextBlock { Text = _tsFinal ? "Verdict" : "Verdict en cours", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            host.Children.Add(new TextBlock { Text = "Rien n'est modifié sans votre accord.", Foreground = BrH(RcMut), Margin = new Thickness(0, 2, 0, 10) });

            // Shows only the listening hint while there is no verdict, or while nothing has
            // arrived and the analysis is not final.
            if (v == null || (!_tsFinal && _tsArrival.NewDevices.Count == 0 && !_tsArrival.DiskAppeared))
            {
                host.Children.Add(RcNote("En écoute : branchez le disque. Si rien n'apparaît après 30 secondes, le logiciel le dit avec la preuve.", true));
                return;
            }
            // The text, background and border colours are chosen by the same level key. Any level
            // other than ok, bad or warn gets neutral greys.
            string fg = v.Level == "ok" ? "#145C28" : (v.Level == "bad" ? "#8E1B1B" : (v.Level == "warn" ? "#7A3E06" : "#34415C"));
            string bg = v.Level == "ok" ? "#E7F5EC" : (v.Level == "bad" ? "#FDECEC" : (v.Level == "warn" ? "#FEF3E2" : "#EEF1F6"));
            string bd = v.Level == "ok" ? "#1E8E3E" : (v.Level == "bad" ? "#C62828" : (v.Level == "warn" ? "#B45309" : RcSoft));
            StackPanel vp = new StackPanel();
            vp.Children.Add(new TextBlock { Text = v.Title, FontWeight = FontWeights.Bold, FontSize = 14.5, Foreground = BrH(fg), TextWrapping = TextWrapping.Wrap });
            vp.Children.Add(new TextBlock { Text = v.Detail, Foreground = BrH(fg), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            host.Children.Add(new Border { Background = BrH(bg), BorderBrush = BrH(bd), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 10), Child = vp });
            // While the analysis is still running, only the provisional verdict is shown. Tips,
            // actions and the logging buttons wait for a final verdict.
            if (!_tsFinal)
            {
                host.Children.Add(new TextBlock { Text = "L'analyse continue : le verdict peut encore changer pendant quelques secondes.", FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
                return;
            }

            // Tips are numbered from 1 in the order the verdict lists them.
            int i = 0;
            foreach (string tip in v.Tips)
            {
                i++;
                Grid tg = new Grid();
                tg.Margin = new Thickness(0, 4, 0, 4);
                tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Border nm = new Border();
                nm.Width = 20; nm.Height = 20; nm.CornerRadius = new CornerRadius(10); nm.Background = BrH("#EAF1FD"); nm.HorizontalAlignment = HorizontalAlignment.Left; nm.VerticalAlignment = VerticalAlignment.Top;
                TextBlock n = new TextBlock();
                n.Text = i.ToString(); n.FontSize = 11; n.FontWeight = FontWeights.Bold; n.Foreground = BrH("#1D5BD8"); n.HorizontalAlignment = HorizontalAlignment.Center; n.VerticalAlignment = VerticalAlignment.Center;
                nm.Child = n;
                tg.Children.Add(nm);
                TextBlock tb = new TextBlock();
                tb.Text = tip; tb.TextWrapping = TextWrapping.Wrap; tb.FontSize = 12.5; tb.Foreground = BrH(RcInk);
                Grid.SetColumn(tb, 1);
                tg.Children.Add(tb);
                host.Children.Add(tg);
            }

            // Actions proposées par le verdict.
            if (_tsActionNote.Length > 0) host.Children.Add(RcNote(_tsActionNote, true));
            foreach (string act in v.Actions)
            {
                string ca = act;
                // Each action name is matched literally. A name outside these four adds no button.
                if (ca == "rescan")
                {
                    Button rs = DgPanelButton("Relancer la détection de Windows", false);
                    // Action buttons are disabled while another action runs, which matches the
                    // guard in TsAction.
                    rs.IsEnabled = !_tsActing;
                    rs.Click += delegate(object s, RoutedEventArgs ev) { TsAction("rescan"); };
                    host.Children.Add(rs);
                }
                else if (ca == "restart-device")
                {
                    // The restart button appears only when a bridge device was identified among
                    // the new devices, and it is labelled with its name or, failing that, its
                    // instance ID.
                    DiskCloner.Tri.TriDevice b = TsBridge();
                    if (b != null)
                    {
                        Button rd = DgPanelButton("Redémarrer « " + (b.Name.Length > 0 ? b.Name : b.InstanceId) + " »", false);
                        rd.IsEnabled = !_tsActing;
                        rd.Click += delegate(object s, RoutedEventArgs ev) { TsAction("restart-device"); };
                        host.Children.Add(rd);
                    }
                }
                else if (ca == "assign-letter" && _tsDisk != null)
                {
                    Button an = DgPanelButton("Attribuer une lettre libre", true);
                    an.IsEnabled = !_tsActing;
                    an.Click += delegate(object s, RoutedEventArgs ev) { TsAction("assign-letter"); };
                    host.Children.Add(an);
                }
                else if (ca == "diagnostic" && _tsDisk != null)
                {
                    Button bt = DgPanelButton("Ouvrir le diagnostic de ce disque", true);
                    bt.Click += delegate(object s, RoutedEventArgs ev)
                    {
                        // Le diagnostic ne part que sur un disque revérifié juste avant : sinon il
                        // pourrait concerner un autre disque que celui du verdict.
                        DiagFacts selFacts = _tsDisk;
                        string nowId;
                        // SameDisk is checked at the moment of the click. If it fails, the note is
                        // shown and nothing switches.
                        if (selFacts == null || !DiagCollector.SameDisk(selFacts, out nowId))
                        {
                            _tsActionNote = "✕ Le disque a changé depuis la lecture : rebranchez-le et recommencez.";
                            BuildDiagPage();
                            return;
                        }
                        // Switches to the diagnostic mode with this disk selected. The diagnostic
                        // state is moved only if no diagnostic is running, and the list is
                        // reloaded.
                        _dgMode = 0; _dgSel = selFacts.Number; if (!_dgWorking) _dgState = 1;
                        _dgList = null; DgLoadList();
                        BuildDiagPage();
                    };
                    host.Children.Add(bt);
                }
            }

            // Bruit du disque (aide au tri).
            host.Children.Add(new TextBlock { Text = "Le disque (aide au tri)", FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = BrH(RcSoft), Margin = new Thickness(0, 12, 0, 4) });
            WrapPanel noPanel = new WrapPanel();
            string[] noises = { "silence", "tourne", "claque", "SSD" };
            for (int n = 0; n < noises.Length; n++)
            {
                // Each chip captures its own label, so its click handler stores the right noise.
                string no = noises[n];
                bool ns = _tsNoise == no;
                Border nb = new Border();
                nb.Background = ns ? BrH("#1D5BD8") : Brushes.White;
                nb.BorderBrush = ns ? BrH("#1D5BD8") : BrH(RcLine);
                nb.BorderThickness = new Thickness(1);
                nb.CornerRadius = new CornerRadius(8);
                nb.Padding = new Thickness(10, 4, 10, 4);
                nb.Margin = new Thickness(0, 0, 6, 6);
                nb.Cursor = Cursors.Hand;
                TextBlock nt = new TextBlock();
                nt.Text = no;
                nt.FontSize = 12;
                nt.FontWeight = FontWeights.SemiBold;
                nt.Foreground = ns ? Brushes.White : BrH(RcInk);
                nb.Child = nt;
                // Picking a noise rebuilds only this panel, not the whole page, so the listening
                // state is left alone.
                nb.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e2) { _tsNoise = no; TsBuildVerdictPanel(host); };
                noPanel.Children.Add(nb);
            }
            host.Children.Add(noPanel);
            // Only the "claque" noise adds a warning. The chosen noise is also kept in _tsNoise
            // for other code to read.
            if (_tsNoise == "claque") host.Children.Add(RcNote("Un disque qui claque a des têtes ou un moteur défaillants : arrêter, ne pas réessayer, laboratoire de récupération.", false));

            Button done = DgPanelButton("Enregistrer et passer au disque suivant", true);
            done.Click += delegate(object s, RoutedEventArgs ev) { TsLogCurrent(); };
            host.Children.Add(done);
            Button retry = DgPanelButton("Réessayer (rebrancher)", false);
            // Retrying re-arms the listening and rebuilds, so the operator has to unplug and plug
            // the disk in again.
            retry.Click += delegate(object s, RoutedEventArgs ev) { TsArm(); BuildDiagPage(); };
            host.Children.Add(retry);
        }

        /// <summary>Boîtier retenu parmi les appareils nouveaux, ou null s'il n'y en a pas.</summary>
        static DiskCloner.Tri.TriDevice TsBridge()
        {
            // The choice of bridge is left to TriEngine.PickBridge. Both the restart button and
            // the restart action use this same pick.
            return TriEngine.PickBridge(_tsArrival.NewDevices);
        }

        /// <summary>Lance une action proposée (détection, redémarrage du boîtier, lettre)
        /// hors du fil de l'interface, puis relance l'analyse.</summary>
        static void TsAction(string act)
        {
            // Reads the verdict once. With no verdict, or while another action runs, the call does
            // nothing.
            TriVerdict v = _tsVerdict;
            if (v == null || _tsActing) return;
            // The bridge and the disk are captured before the task starts, so the worker acts on
            // what was shown when the operator clicked.
            DiskCloner.Tri.TriDevice usb = TsBridge();
            DiagFacts disk = _tsDisk;
            // The restart check is done on the UI thread, and on failure the page is rebuilt with
            // a note, without starting any work.
            if (act == "restart-device" && usb == null)
            {
                _tsActionNote = "✕ Aucun boîtier de disque identifié : rien à redémarrer.";
                BuildDiagPage();
                return;
            }
            _tsActing = true;
            // Bumping the generation makes TsCollectDisk drop any read still in flight, because
            // its result describes the state before the action.
            _tsGen++;
            _tsActionNote = "Action en cours…";
            // Refreshes the listen tab straight away, so the buttons show as disabled and the
            // pending note appears without a rebuild.
            if (_tsTick != null) _tsTick();

            Task.Factory.StartNew(delegate()
            {
                string note = "";
                bool ok = true;
                try
                {
                    // The letter check runs first and may set ok to false. The letter branch below
                    // then runs only when ok is still true.
                    if (act == "assign-letter")
                    {
                        // Une lettre ne va QUE sur le disque sur lequel l'analyse a porté. Si
                        // le disque a changé ou est parti, l'action est refusée.
                        string why;
                        // The captured disk facts are compared with the disk as it is now. Any
                        // mismatch refuses the action before anything is changed.
                        if (disk == null || !DiagCollector.SameDisk(disk, out why))
                        {
                            ok = false;
                            note = disk == null ? "Disque inconnu." : "Le disque a changé depuis la lecture : action refusée, rien n'a été modifié. Rebranchez-le et recommencez.";
                        }
                    }
                    if (act == "rescan")
                    {
                        int rc; string rt;
                        // Runs the diskpart "rescan" script. Success needs both a true return and
                        // exit code 0, so a script that ran but reported an error counts as a
                        // failure.
                        ok = DiagFixer.RunDiskpart("rescan\r\n", out rc, out rt) && rc == 0;
                        note = ok ? "Détection relancée : Windows relit ses disques."
                            : "La détection n'a pas pu être relancée (diskpart code " + rc + ").";
                    }
                    else if (act == "restart-device")
                    {
                        // The Pnp restart receives the bridge's instance ID plus a label for the
                        // note. Its return value becomes ok.
                        ok = DiagFixer.Pnp("/restart-device", usb.InstanceId,
                            "Redémarrage de « " + (usb.Name.Length > 0 ? usb.Name : usb.InstanceId) + " »",
                            out note);
                    }
                    else if (act == "assign-letter" && ok)
                    {
                        // The note is whatever TriWin.AssignLetters returns, and ok stays true
                        // unless it throws.
                        note = TriWin.AssignLetters(disk.Number, disk.Size);
                    }
                }
                catch (Exception ex) { ok = false; note = ex.Message; }

                // The result is applied on the UI thread, where the analysis is reset whatever the
                // outcome.
                DgPost(delegate()
                {
                    _tsActing = false;
                    // The label is chosen from the action name only: any action other than rescan
                    // or restart is recorded as a letter assignment.
                    _tsTried.Add(act == "rescan" ? "détection relancée" : (act == "restart-device" ? "périphérique redémarré" : "lettre attribuée"));
                    _tsActionNote = (ok ? "✓ " : "✕ ") + note;
                    // Reprend l'analyse : l'action change ce que Windows voit.
                    _tsFinal = false;
                    _tsDisk = null;
                    _tsCollecting = false;
                    _tsCollectFailed = false;
                    _tsRecollects = 0;
                    // The list of new devices is kept while DiskAppeared is cleared, so the device
                    // path of TsEvaluate still applies and a fresh disk read is needed.
                    List<DiskCloner.Tri.TriDevice> keep = _tsArrival.NewDevices;
                    _tsArrival = new TriArrival { NewDevices = keep, DiskAppeared = false };
                    _tsLastChange = DateTime.Now;
                    // If devices are kept, the 45-second ceiling restarts from now. With none,
                    // elapsed time goes back to 0.
                    _tsFirstSeen = keep.Count > 0 ? DateTime.Now : DateTime.MinValue;
                    _tsArmedAt = DateTime.Now;
                    // Rebuilding shows the action note and re-enables the buttons, because
                    // _tsActing is now false.
                    BuildDiagPage();
                });
            });
        }
    }
}

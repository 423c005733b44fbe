/*
 * Handles the end of a disk diagnosis, draws the result page and runs the automatic corrections.
 * DgStartFix applies the chosen fixes on a background task and passes each step's outcome to
 * DgPost, which adds it to the shared report. It then restarts the analysis with afterFix set, and
 * DgAnalyzed receives that reread. DgAnalyzed checks that the disk's size and model have not
 * changed, analyses the collected data, and either opens a new report or stores the result as the
 * report's "after" state. BuildDgResult and its helper builders redraw the page from the shared
 * fields _dgRes, _dgRep and _dgState. _dgWorking and _isBusy keep a second fix or analysis from
 * starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DiskCloner.Diag;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Callback for both a first analysis and the reread after corrections (afterFix). It
        /// always clears _dgWorking first, then picks the next page state: 1 on cancel or error, 3
        /// for a fresh result, 5 after corrections.
        /// </summary>
        private static void DgAnalyzed(DiskCloner.Diag.DiagCollector.Collected col, string err, bool cancelled, bool afterFix)
        {
            _dgWorking = false;
            // A cancel only returns early when this is not a reread. After corrections, a cancel
            // falls through to the error and result checks below, so the fix report is still
            // handled.
            if (cancelled && !afterFix) { _dgState = 1; BuildDiagPage(); return; }
            if (err != null || col == null)
            {
                _dgMsg = err ?? "L’analyse n’a pas pu aboutir.";
                // After a failed reread, the disk list is cleared and reloaded, so the choice page
                // does not show data from before the writes.
                if (afterFix)
                {
                    _dgMsg = "La relecture après correction a échoué : " + _dgMsg;
                    _dgState = 1;
                    _dgList = null;
                    DgLoadList();
                }
                else { _dgState = 1; }
                BuildDiagPage(); return;
            }
            if (afterFix && _dgRes != null)
            {
                ulong ns = col.Target.Size; string nm = col.Target.Model;
                // Identity check for a reread: a known size (non-zero) or known model that differs
                // means another disk may now hold this number. Example: before, Size 500107862016;
                // after, Size 0. Both are not equal, so the reread is rejected. An unknown size or
                // an empty model skips that half of the test.
                if ((_dgRes.Facts.Size > 0UL && ns != _dgRes.Facts.Size) || (!string.IsNullOrEmpty(_dgRes.Facts.Model) && !string.Equals(nm, _dgRes.Facts.Model, StringComparison.Ordinal)))
                {
                    if (_dgRep != null)
                    {
                        // The report is kept and saved with a failure entry, so the actions
                        // already done are not lost.
                        _dgRep.Actions.Add(new DiagAction { Text = "Relecture impossible : le numéro du disque a changé pendant les corrections.", Ok = false });
                        DgSaveReportCopy(_dgRep);
                    }
                    _dgMsg = "Le numéro du disque a changé pendant les corrections : relancez une analyse pour constater le résultat. Le rapport des actions a été enregistré dans le dossier Rapports.";
                    _dgState = 1; _dgList = null; DgLoadList(); BuildDiagPage(); return;
                }
            }
            // Col.Target and col.All are analysed together. The result becomes _dgRes on both
            // paths below.
            DiskCloner.Diag.DiagResult res = DiskCloner.Diag.DiagEngine.Analyze(col.Target, col.All);
            if (afterFix && _dgRep != null)
            {
                _dgRep.After = res;
                // Runs only after After is set, because DgMarkIneffective needs both Before and
                // After.
                DgMarkIneffective(_dgRep);
                _dgState = 5;
                DgSaveReportCopy(_dgRep);
            }
            else
            {
                // A fresh analysis replaces the whole report. Any actions from an earlier run are
                // dropped, and orphan devices are analysed only here, not on the reread.
                _dgRep = new DiagReportData { Machine = Environment.MachineName, Before = res };
                _dgRep.Orphans = DiskCloner.Diag.DiagEngine.AnalyzeOrphans(col.Orphans);
                _dgState = 3;
            }
            _dgRes = res; BuildDiagPage();
            // The toast appears only if the diagnosis panel is hidden. Its "Voir" action brings
            // the user back by checking the diagnosis navigation item.
            if (_diagPanel.Visibility != Visibility.Visible)
                ShowToast("success", "Analyse du disque terminée", res.Verdict.Title, "Voir", delegate { _navDiag.IsChecked = true; });
        }

        // Après correction, un effet non mesuré reste annoncé à tort : on le signale.
        private static void DgMarkIneffective(DiagReportData rep)
        {
            if (rep.After == null || rep.Before == null) return;
            foreach (DiskCloner.Diag.DiagAction a in rep.Actions)
            {
                // Only successful actions that carry a finding Id in Tag are checked. Failures and
                // untagged entries, such as the stop or error notes, keep their text.
                if (!a.Ok || a.Tag.Length == 0) continue;
                DiskCloner.Diag.DiagFinding b = rep.After.Findings.FirstOrDefault(delegate(DiskCloner.Diag.DiagFinding x)
                {
                    return x.Id == a.Tag && (x.State == DiskCloner.Diag.DiagState.ToDo || x.State == DiskCloner.Diag.DiagState.Fixable || x.State == DiskCloner.Diag.DiagState.Failed);
                });
                // Tag A3 is left out of this downgrade even when its finding is still open.
                if (b != null && a.Tag != "A3") { a.Ok = false; a.Text += " : sans effet constaté à la relecture"; }
            }
        }

        #region Résultat (et report après correction)

        /// <summary>
        /// When done is true, the page shows the report's After result if there is one, otherwise
        /// the current _dgRes. Without a result or a report it falls back to state 1 and the choice
        /// page.
        /// </summary>
        private static void BuildDgResult(StackPanel body, DockPanel foot, bool done)
        {
            DiskCloner.Diag.DiagResult res = (done && _dgRep != null && _dgRep.After != null) ? _dgRep.After : _dgRes;
            if (res == null || _dgRep == null) { _dgState = 1; BuildDgChoose(body, foot); return; }
            DiskCloner.Diag.DiagFacts d = res.Facts;

            body.Children.Add(RcTitle(done ? "Intervention terminée" : "Pourquoi ce disque n’apparaît pas ?",
                done ? ("Disque " + d.Number + " · " + d.Model) : "Lecture seule pendant l’analyse. Rien n’est modifié sans votre accord."));

            // Pastilles : type de support.
            WrapPanel kinds = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Highlights the pill whose first column equals d.KindName exactly. A kind name that
            // matches no row leaves all five pills plain. The second column is only the displayed
            // text.
            string cur = d.KindName;
            string[,] opts = new string[,] { { "HDD", "HDD" }, { "SSD", "SSD" }, { "NVMe", "NVMe" }, { "Boîtier USB / clé", "Boîtier USB" }, { "Carte mémoire", "Carte SD / clé" } };
            // The bound 5 matches the number of rows in opts. Adding a media type means changing
            // both.
            for (int i = 0; i < 5; i++)
            {
                bool sel = opts[i, 0] == cur;
                kinds.Children.Add(new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(11, 3, 11, 3), Margin = new Thickness(0, 0, 8, 0), BorderThickness = new Thickness(1),
                    Background = sel ? BrH("#1D5BD8") : Brushes.White, BorderBrush = sel ? BrH("#1D5BD8") : BrH(RcLine),
                    Child = new TextBlock { Text = opts[i, 1], FontSize = 12, FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal, Foreground = sel ? Brushes.White : BrH(RcMut) } });
            }
            body.Children.Add(kinds);
            body.Children.Add(DgDiskCard(d));

            if (done)
            {
                body.Children.Add(DgVerdictBox(res.Verdict));
                body.Children.Add(DgSummaryCard());
                StackPanel listHost = new StackPanel(); Border lb = RcCard(listHost, new Thickness(0));
                lb.Margin = new Thickness(0, 12, 0, 0);
                listHost.Children.Add(RcSection("Constats après les corrections"));
                AddFindingRows(listHost, res.Findings);
                body.Children.Add(lb);
            }
            else
            {
                // Orphans are shown only on the first-result page. Orphans must be a non-null list
                // here, because Count is read directly.
                if (_dgRep.Orphans.Count > 0)
                {
                    StackPanel oh = new StackPanel(); Border ob = RcCard(oh, new Thickness(0));
                    ob.Margin = new Thickness(0, 0, 0, 12);
                    oh.Children.Add(RcSection("Périphériques de stockage détectés mais sans disque"));
                    AddFindingRows(oh, _dgRep.Orphans);
                    body.Children.Add(ob);
                }
                StackPanel host = new StackPanel();
                body.Children.Add(RcCard(host, new Thickness(0)));
                AddFindingRows(host, res.Findings);
                body.Children.Add(DgVerdictBox(res.Verdict));
            }

            if (done)
            {
                Button bClose = RcButton("Terminer", false); bClose.Click += delegate { DgReset(); }; DgFootButton(foot, bClose, true);
                Button bReport = RcButton("Ouvrir le rapport", true); bReport.Click += delegate { DgOpenReport(); }; DgFootButton(foot, bReport, true);
            }
            else
            {
                // The fix button shows the count of fixable findings and is hidden when there are
                // none. It is disabled while _isBusy is set, but still drawn.
                int fixable = res.FixableCount();
                Button bNew = RcButton("Nouvelle analyse", false); bNew.Click += delegate { DgReset(); }; DgFootButton(foot, bNew, true);
                if (fixable > 0)
                {
                    Button bFix = RcButton("Corriger automatiquement (" + fixable + ")", true);
                    bFix.IsEnabled = !_isBusy; bFix.Click += delegate { DgStartFix(); }; DgFootButton(foot, bFix, true);
                }
                Button bReport = RcButton("Ouvrir le rapport", false); bReport.Click += delegate { DgOpenReport(); }; DgFootButton(foot, bReport, true);
                DiskCloner.Diag.DiagFacts f = res.Facts;
                // The disk is looked up by number in _allDisks, because recovery needs a DiskInfo
                // and not DiagFacts.
                DiskInfo di = _allDisks.FirstOrDefault(delegate(DiskInfo x) { return x.Number == f.Number; });
                // The rescue copy is offered only for a known, non-zero size and a verdict that is
                // neither Physical nor Healthy.
                if (di != null && f.Size > 0UL && res.Verdict.Level != DiagVerdictLevel.Physical
                    && res.Verdict.Level != DiagVerdictLevel.Healthy)
                {
                    Button bRecover = RcButton("Copier d’abord ce disque", false);
                    bRecover.Click += delegate { DgOpenRecovery(di); };
                    DgFootButton(foot, bRecover, true);
                }
            }
        }

        #endregion

        #region Composants partagés diag

        // Clone de sauvetage pour le disque actuellement diagnostiqué.
        private static void DgOpenRecovery(DiskInfo srcInfo)
        {
            // Only one rescue clone can run at a time. A second request only shows a warning and
            // changes no state.
            if (_rsRunning)
            { ShowToast("warning", "Clone de sauvetage déjà en cours", "Terminez ou arrêtez-le avant d’en lancer un autre.", null, null); return; }
            // Switches the diagnosis page to mode 1 and resets destination, error and estimate
            // before the size estimate starts. BuildDiagPage then shows the rescue view for
            // srcInfo.
            _dgMode = 1;
            _rsState = 1;
            _rsSrc = srcInfo;
            _rsDst = null;
            _rsError = "";
            _rsEstimate = "";
            RsEstimateAsync(srcInfo);
            BuildDiagPage();
        }

        private static FrameworkElement DgDiskCard(DiskCloner.Diag.DiagFacts f)
        {
            DockPanel dp = new DockPanel();
            // Offline wins over an unknown size: an offline disk with Size 0 shows "Hors ligne",
            // not "Capacité inconnue". The three strings here and the colours below follow the
            // same order of tests.
            string dk = f.IsOffline ? "Hors ligne" : (f.Size == 0UL ? "Capacité inconnue" : "En ligne");
            string dfg = f.IsOffline ? "#B45309" : (f.Size == 0UL ? "#C62828" : "#1E8E3E");
            string dbg = f.IsOffline ? "#FEF3E2" : (f.Size == 0UL ? "#FDECEC" : "#E7F5EC");
            Border st = RcPill(dk, dfg, dbg); st.Margin = new Thickness(0);
            DockPanel.SetDock(st, Dock.Right); dp.Children.Add(st);
            StackPanel mid = new StackPanel();
            // An empty model is replaced by a placeholder, so the line never shows a bare
            // separator.
            mid.Children.Add(new TextBlock { Text = "Disque " + f.Number + " · " + (f.Model.Length > 0 ? f.Model : "Disque inconnu") + " · " + f.BusName, FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = BrH(RcInk) });
            mid.Children.Add(new TextBlock { Text = (f.Size > 0UL ? DiskCloner.Diag.DiagEngine.Sz(f.Size) : "capacité non fournie") + " · " + DiskCloner.Diag.DiagReportData.DescribeState(f), FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
            dp.Children.Add(mid);
            Border fb = RcCard(dp, new Thickness(14, 10, 14, 10)); fb.Margin = new Thickness(0, 0, 0, 12);
            return fb;
        }

        /// <summary>
        /// Adds a one-pixel separator only between rows, never before the first one. An empty list
        /// adds nothing at all.
        /// </summary>
        private static void AddFindingRows(StackPanel host, List<DiskCloner.Diag.DiagFinding> items)
        {
            bool first = true;
            foreach (DiskCloner.Diag.DiagFinding fd in items)
            {
                if (!first) host.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                first = false;
                host.Children.Add(DgFindingRow(fd));
            }
        }

        /// <summary>
        /// Maps a finding state to text colour, background and glyph. Any state not listed, such as
        /// Info, gets the muted default.
        /// </summary>
        private static void DgStateColors(DiskCloner.Diag.DiagState s, out string fg, out string bg, out string glyph)
        {
            switch (s)
            {
                case DiskCloner.Diag.DiagState.Ok: fg = "#1E8E3E"; bg = "#E7F5EC"; glyph = "✓"; break;
                case DiskCloner.Diag.DiagState.Fixable: fg = "#1D5BD8"; bg = "#EAF1FD"; glyph = "↻"; break;
                case DiskCloner.Diag.DiagState.ToDo: fg = "#B45309"; bg = "#FEF3E2"; glyph = "!"; break;
                case DiskCloner.Diag.DiagState.Failed: fg = "#C62828"; bg = "#FDECEC"; glyph = "✕"; break;
                default: fg = RcMut; bg = "#EEF1F6"; glyph = "i"; break;
            }
        }

        /// <summary>
        /// Three columns: a fixed 30-pixel glyph circle, the wrapping title and detail, and an
        /// auto-sized state pill on the right.
        /// </summary>
        private static FrameworkElement DgFindingRow(DiskCloner.Diag.DiagFinding f)
        {
            string fg, bg, glyph;
            DgStateColors(f.State, out fg, out bg, out glyph);
            Grid g = new Grid { Margin = new Thickness(14, 9, 14, 9) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = BrH(fg), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0),
                Child = new TextBlock { Text = glyph, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
            StackPanel txt = new StackPanel { };
            Grid.SetColumn(txt, 1);
            txt.Children.Add(new TextBlock { Text = f.Title, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap });
            // The detail line is added only when it is non-empty, so title-only findings stay
            // compact.
            if (f.Detail.Length > 0) txt.Children.Add(new TextBlock { Text = f.Detail, FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) });
            g.Children.Add(txt);
            Border pill = RcPill(DiskCloner.Diag.DiagReportData.StateLabel(f.State), fg, bg);
            pill.Margin = new Thickness(10, 0, 0, 0); pill.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(pill, 2); g.Children.Add(pill);
            return g;
        }

        /// <summary>
        /// Same colour scheme as the finding states. Any verdict level not listed falls back to
        /// neutral grey with the RcSoft border.
        /// </summary>
        private static FrameworkElement DgVerdictBox(DiskCloner.Diag.DiagVerdict v)
        {
            string fg, bg, bd;
            switch (v.Level)
            {
                case DiskCloner.Diag.DiagVerdictLevel.Healthy: fg = "#145C28"; bg = "#E7F5EC"; bd = "#1E8E3E"; break;
                case DiskCloner.Diag.DiagVerdictLevel.Fixable: fg = "#163C7A"; bg = "#EAF1FD"; bd = "#1D5BD8"; break;
                case DiskCloner.Diag.DiagVerdictLevel.DataLikely: fg = "#7A3E06"; bg = "#FEF3E2"; bd = "#B45309"; break;
                case DiskCloner.Diag.DiagVerdictLevel.Physical: fg = "#8E1B1B"; bg = "#FDECEC"; bd = "#C62828"; break;
                default: fg = "#34415C"; bg = "#EEF1F6"; bd = RcSoft; break;
            }
            StackPanel sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = v.Title, FontWeight = FontWeights.Bold, FontSize = 15, Foreground = BrH(fg), TextWrapping = TextWrapping.Wrap });
            sp.Children.Add(new TextBlock { Text = v.Detail, Foreground = BrH(fg), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            return new Border { Background = BrH(bg), BorderBrush = BrH(bd), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 12, 0, 0), Child = sp };
        }

        /// <summary>
        /// Reads _dgRep directly and expects both the report and its Before result to exist.
        /// BuildDgResult calls this only on the done path, after it has checked _dgRep.
        /// </summary>
        private static FrameworkElement DgSummaryCard()
        {
            StackPanel sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "Rapport d’intervention", FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = BrH(RcInk), Margin = new Thickness(0, 0, 0, 8) });
            DiskCloner.Diag.DiagReportData r = _dgRep;
            sp.Children.Add(RcKv("Avant", DiskCloner.Diag.DiagReportData.DescribeState(r.Before.Facts)));
            // Lists every Before finding that is not Ok or Info as "Id Title". The summary
            // therefore shows problems as first found, not as they were after corrections.
            string[] probs = r.Before.Findings.Where(delegate(DiskCloner.Diag.DiagFinding x) { return x.State != DiskCloner.Diag.DiagState.Ok && x.State != DiskCloner.Diag.DiagState.Info; }).Select(delegate(DiskCloner.Diag.DiagFinding x) { return x.Id + " " + x.Title; }).ToArray();
            sp.Children.Add(RcKv("Pannes trouvées", probs.Length > 0 ? string.Join(" · ", probs) : "aucune"));
            // Each action is stamped with its time. Failed ones carry the ÉCHEC marker, including
            // those marked ineffective by DgMarkIneffective.
            string[] acts = r.Actions.Select(delegate(DiskCloner.Diag.DiagAction a) { return a.Time.ToString("HH:mm:ss") + (a.Ok ? " " : " ÉCHEC ") + a.Text; }).ToArray();
            sp.Children.Add(RcKv("Actions faites", acts.Length > 0 ? string.Join("\n", acts) : "aucune"));
            if (r.After != null) sp.Children.Add(RcKv("Après", DiskCloner.Diag.DiagReportData.DescribeState(r.After.Facts)));
            sp.Children.Add(RcKv("Recommandation", r.Last.Verdict.Detail));
            sp.Children.Add(new TextBlock { Text = "Un exemplaire du rapport est conservé automatiquement dans : " + DgReportDir(), FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            Border b = RcCard(sp, new Thickness(16, 14, 16, 12)); b.Margin = new Thickness(0, 12, 0, 0);
            return b;
        }

        #endregion

        #region Corrections

        private static void DgStartFix()
        {
            // Does nothing while a fix or analysis is running, or before a result and report
            // exist.
            if (_dgWorking || _isBusy || _dgRes == null || _dgRep == null) return;
            DiskCloner.Diag.DiagFacts f = _dgRes.Facts;
            // Protected disks are refused before any finding is considered.
            if (f.IsProtected)
            { ShowToast("warning", "Disque système", "Aucune correction n’est faite sur le disque système.", null, null); return; }
            // Sorts the fixable findings by DgFixOrder. OrderBy is stable, so findings with the
            // same rank keep their analysis order.
            List<DiskCloner.Diag.DiagFinding> todo = _dgRes.Findings.Where(delegate(DiskCloner.Diag.DiagFinding x) { return x.IsFixable; }).OrderBy(delegate(DiskCloner.Diag.DiagFinding x) { return DgFixOrder(x.FixKind); }).ToList();
            if (todo.Count == 0) return;
            // Objet de la confirmation : intitulé des actions qui écrivent réellement.
            List<DiskCloner.Diag.DiagFinding> risk = todo.Where(delegate(DiskCloner.Diag.DiagFinding x) { return x.NeedsConfirm; }).ToList();
            if (risk.Count > 0)
            {
                string ask = "Cette correction écrit sur le disque " + f.Number + " (" + f.Model + ") :\n\n";
                foreach (DiskCloner.Diag.DiagFinding x in risk) ask += "• " + x.Title + "\n  " + x.Detail + "\n\n";
                ask += "Les fichiers ne sont pas touchés, mais c’est une écriture. Continuer ?";
                // No is the default button. Declining drops only the findings that need
                // confirmation, so the non-writing fixes still run.
                if (MessageBox.Show(_window, ask, "Disk Cloner", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                    todo = todo.Where(delegate(DiskCloner.Diag.DiagFinding x) { return !x.NeedsConfirm; }).ToList();
                // If every fixable finding needed confirmation and the user declined, nothing is
                // left to run and no state changes.
                if (todo.Count == 0) return;
            }
            // The flags are set before the task starts, so a second click, or any other action
            // checked against _isBusy, is blocked at once.
            _dgWorking = true; _isBusy = true; _dgState = 4;
            _dgFixLabels = todo.Select(delegate(DiskCloner.Diag.DiagFinding x) { return DgFixLabel(x); }).ToList();
            _dgFixLabels.Add("Relecture par Windows et contrôle final");
            _dgFixIdx = 0;
            BuildDiagPage();
            // Local copy of the report, so the worker keeps adding actions to this report even if
            // _dgRep is replaced while it runs.
            DiskCloner.Diag.DiagReportData rep = _dgRep;

            System.Threading.Tasks.Task.Factory.StartNew(delegate
            {
                try
                {
                    for (int i = 0; i < todo.Count; i++)
                    {
                        // Copies the loop index, so each posted delegate keeps its own value and
                        // not the loop's final count.
                        int idx = i;
                        DiskCloner.Diag.DiagFinding fn = todo[i];
                        DgPost(delegate { _dgFixIdx = idx; if (_dgTick != null) _dgTick(); });
                        string why;
                        // Disk identity is checked again before every write. A mismatch records
                        // why, and the break skips all remaining fixes.
                        if (!DiskCloner.Diag.DiagCollector.SameDisk(f, out why))
                        {
                            // L'identité du disque a changé en cours d'essai : plus aucune écriture.
                            DiskCloner.Diag.DiagAction stop = new DiskCloner.Diag.DiagAction { Text = "Corrections arrêtées : " + why + ". Rien d'autre n'a été modifié.", Ok = false };
                            DgPost(delegate { rep.Actions.Add(stop); });
                            break;
                        }
                        DiskCloner.Diag.DiagFixOutcome o = DiskCloner.Diag.DiagFixer.Apply(fn, f);
                        // Tag keeps the finding Id, so DgMarkIneffective can match this action
                        // with the reread result.
                        DiskCloner.Diag.DiagAction act = new DiskCloner.Diag.DiagAction { Text = o.Text, Ok = o.Ok, Tag = fn.Id };
                        DgPost(delegate { rep.Actions.Add(act); });
                        // Short pauses between fixes and before the reread give each step time on
                        // screen. The longer wait lets the system settle before the disk is read
                        // again.
                        System.Threading.Thread.Sleep(600);
                    }
                    DgPost(delegate { _dgFixIdx = todo.Count; if (_dgTick != null) _dgTick(); });
                    System.Threading.Thread.Sleep(2500);
                }
                catch (Exception ex)
                {
                    // An unexpected exception ends the remaining fixes but is recorded as a failed
                    // action, so it appears in the report.
                    string why = ex.Message;
                    DgPost(delegate { rep.Actions.Add(new DiskCloner.Diag.DiagAction { Text = "Erreur inattendue pendant les corrections : " + why, Ok = false }); });
                }
                // Runs on every path, whether normal end, identity stop or exception. It clears
                // both busy flags and starts the reread with afterFix true, which ends in
                // DgAnalyzed.
                DgPost(delegate { _isBusy = false; _dgWorking = false; DgStartAnalyze(f.Number, true); });
            });
        }

        // Ordre d'essai : le redémarrage du périphérique passe avant l'attribution d'une
        // nouvelle signature ; les changements réversibles (en ligne, lecture seule) en dernier.
        private static int DgFixOrder(string kind)
        {
            // Lower numbers run first. Example: the kinds online, restartdevice and readonly sort
            // as restartdevice (1), online (3), readonly (4). Unknown kinds share rank 4.
            switch (kind)
            {
                case "restartdevice": return 1;
                case "enabledevice": return 1;
                case "newsignature": return 2;
                case "online": return 3;
                default: return 4;
            }
        }

        private static string DgFixLabel(DiskCloner.Diag.DiagFinding f)
        {
            // Progress label for each fix kind. An unknown kind shows the finding's own title.
            switch (f.FixKind)
            {
                case "online": return "Mise en ligne du disque";
                case "readonly": return "Levée de la lecture seule";
                case "newsignature": return "Attribution d’une nouvelle signature";
                case "restartdevice": return "Redémarrage du périphérique";
                case "enabledevice": return "Réactivation du périphérique";
                default: return f.Title;
            }
        }

        #endregion
    }
}

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DiskCloner.Surface;

namespace DiskCloner
{
    public static partial class Program
    {
        // ---------- Réparation de surface : état de la page (DIAGNOSTIC, 4e carte) ----------
        private static DiskInfo _sfDisk;
        private static SurfacePlan _sfPlan;
        private static SmartSnap _sfBefore;
        private static SurfaceProgress _sfProg;
        private static SurfaceSummary _sfSum;
        private static bool _sfIdentifying, _sfAssumeHdd, _sfRunning, _sfUserPause;
        private static int _sfRpm;
        private static CancellationTokenSource _sfCts;
        // Rafraîchit la page affichée à chaque avancement (analyse ou réparation).
        private static Action _sfTick;

        // Étape 2 : secteurs visés (carte trouvée ou analyse), SMART avant, lancement.
        private static void BuildSfPlan(StackPanel body)
        {
            if (_sfDisk == null) { _sfState = 1; BuildSfChoose(body); return; }
            body.Children.Add(RcTitle("Secteurs visés · disque " + _sfDisk.Number, _sfDisk.DisplayName + " · " + _sfDisk.SizeFormatted
                + (_sfRpm > 0 ? " · " + _sfRpm + " tr/min" : "") + (_sfMedia.Length > 0 ? " · " + _sfMedia : "")));
            body.Children.Add(DgStepper(SfSteps, 1));
            if (_sfError.Length > 0) body.Children.Add(RcNote(_sfError, false));
            StackPanel left, right;
            body.Children.Add(DgTwoColumns(out left, out right));

            StackPanel card = new StackPanel();
            left.Children.Add(RcCard(card, new Thickness(0)));
            card.Children.Add(RcSection("Ce qui sera réécrit"));
            Action<string, string> ln = (k, val) =>
            {
                card.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                DockPanel dp = new DockPanel { Margin = new Thickness(16, 7, 16, 7) };
                TextBlock tv = new TextBlock { Text = val, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) };
                DockPanel.SetDock(tv, Dock.Right);
                dp.Children.Add(tv);
                dp.Children.Add(new TextBlock { Text = k, Foreground = BrH(RcMut) });
                card.Children.Add(dp);
            };
            if (_sfPlan != null)
            {
                ln("Origine", _sfPlan.Origin == "carte" ? "carte de sauvetage (" + Path.GetFileName(_sfMapFile) + ")" : "analyse de surface");
                ln("Zones illisibles", _sfPlan.Ranges.Count.ToString());
                ln("Total visé", SurfaceJudge.Mo(_sfPlan.TotalBytes));
                ln("Secteur physique", _sfPhys + " octets");
            }
            else
            {
                card.Children.Add(new TextBlock { Text = "Aucune carte d'erreurs pour ce disque : lancez l'analyse de surface (lecture seule) pour trouver les secteurs illisibles.",
                    Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 8, 16, 12) });
            }
            SmartSnap b = _sfBefore;
            ln("Secteurs en attente (197)", b != null && b.HavePending ? b.Pending.ToString() : "relevé indisponible");
            ln("Secteurs réalloués (5)", b != null && b.HaveRealloc ? b.Realloc.ToString() : "relevé indisponible");
            ln("Santé estimée", b != null && b.Score.HasValue ? b.Score.Value + " %" : "non disponible");

            bool canRepair = _sfPlan != null && _sfPlan.Ranges.Count > 0;
            right.Children.Add(new TextBlock { Text = canRepair ? "Réparer la surface" : "Analyser la surface", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            right.Children.Add(new TextBlock
            {
                Text = canRepair ? "Chaque secteur illisible est réécrit puis relu ; un secteur qui se lit de nouveau n'est pas touché."
                    : _sfPlan != null ? "L'analyse n'a trouvé aucun secteur illisible : rien à réparer."
                    : "L'analyse lit tout le disque, sans rien écrire. Elle peut être arrêtée et reprend à l'endroit exact.",
                Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12)
            });
            if (canRepair)
            {
                right.Children.Add(DgGreenNote("Les données lisibles ne sont jamais réécrites."));
                right.Children.Add(RcNote("Le contenu des secteurs illisibles est perdu : ils sont réécrits avec des zéros. Tapez RÉPARER pour confirmer.", true));
                TextBox typed = new TextBox { Text = _sfTyped, Margin = new Thickness(0, 6, 0, 8), Padding = new Thickness(8, 6, 8, 6) };
                Button go = DgPanelButton("Lancer la réparation (" + SurfaceJudge.Mo(_sfPlan.TotalBytes) + ")", true);
                go.IsEnabled = !_isBusy && string.Equals(_sfTyped.Trim(), "RÉPARER", StringComparison.Ordinal);
                typed.TextChanged += (s, e) => { _sfTyped = typed.Text; go.IsEnabled = !_isBusy && string.Equals(_sfTyped.Trim(), "RÉPARER", StringComparison.Ordinal); };
                go.Click += (s, e) => SfStartRepair();
                right.Children.Add(typed);
                right.Children.Add(go);
            }
            Button scan = DgPanelButton(_sfPlan == null ? "Analyser la surface (lecture seule)" : "Analyser de nouveau", !canRepair && _sfPlan == null);
            scan.IsEnabled = !_isBusy;
            scan.Click += (s, e) => SfStartScan();
            right.Children.Add(scan);
            Button back = DgPanelButton("Choisir un autre disque", false);
            back.Click += (s, e) => { _sfState = 1; _sfError = ""; BuildDiagPage(); };
            right.Children.Add(back);
        }

        // Étape 2 bis : analyse de surface en cours (lecture seule).
        private static void BuildSfScanning(StackPanel body, DockPanel foot)
        {
            body.Children.Add(RcTitle("Analyse de la surface · disque " + (_sfDisk == null ? "" : _sfDisk.Number.ToString()), "Lecture seule : rien n'est écrit pendant l'analyse."));
            body.Children.Add(DgStepper(SfSteps, 1));
            TextBlock big = new TextBlock { FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1D5BD8"), Margin = new Thickness(0, 4, 0, 2) };
            TextBlock what = new TextBlock { Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(big);
            body.Children.Add(what);
            ColumnDefinition c1, c2;
            body.Children.Add(SfBar(out c1, out c2));
            body.Children.Add(RcNote("Les zones difficiles sont relues plusieurs fois, dans les deux sens. L'analyse s'arrête d'elle-même si le disque chauffe trop.", true));
            _sfTick = delegate
            {
                big.Text = _sfScanFrac >= 0 ? Math.Floor(_sfScanFrac * 100).ToString("0") + " %" : "Préparation…";
                what.Text = _sfUserPause ? "En pause." : (_sfScanText.Length > 0 ? _sfScanText : "Ouverture du disque…");
                SfSetBar(c1, c2, _sfScanFrac);
            };
            _sfTick();
            SfFootButtons(foot, "Enregistrement de la carte…");
        }

        // Étape 3 : réparation en cours.
        private static void BuildSfRunning(StackPanel body, DockPanel foot)
        {
            body.Children.Add(RcTitle("Réparation de la surface · disque " + (_sfDisk == null ? "" : _sfDisk.Number.ToString()), "Ne débranchez pas le disque."));
            body.Children.Add(DgStepper(SfSteps, 2));
            TextBlock big = new TextBlock { FontSize = 30, FontWeight = FontWeights.SemiBold, Foreground = BrH("#1D5BD8"), Margin = new Thickness(0, 4, 0, 4) };
            TextBlock what = new TextBlock { Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(big);
            body.Children.Add(what);
            ColumnDefinition c1, c2;
            body.Children.Add(SfBar(out c1, out c2));
            TextBlock temp = new TextBlock { Foreground = BrH(RcMut), FontSize = 12, Margin = new Thickness(0, 0, 0, 8) };
            body.Children.Add(temp);
            body.Children.Add(RcNote("Seuls les secteurs illisibles sont réécrits, puis relus. La réparation se met en pause d'elle-même si le disque chauffe trop.", true));
            _sfTick = delegate
            {
                SurfaceProgress p = _sfProg;
                double frac = p != null && p.TotalBytes > 0 ? (double)p.DoneBytes / p.TotalBytes : -1;
                big.Text = frac >= 0 ? Math.Floor(frac * 100).ToString("0") + " %" : "Préparation…";
                what.Text = p == null ? "Relevé SMART et mise hors ligne du disque…"
                    : (_sfUserPause ? "En pause. " : p.PauseReason.Length > 0 ? "⏸ " + p.PauseReason + " · " : "")
                      + SurfaceJudge.Mo(p.DoneBytes) + " sur " + SurfaceJudge.Mo(p.TotalBytes) + " · réécrits : " + SurfaceJudge.Mo(p.RewrittenBytes)
                      + " · résistent : " + SurfaceJudge.Mo(p.ResistingBytes) + " · de nouveau lisibles : " + SurfaceJudge.Mo(p.ReadableBytes);
                temp.Text = "Température : " + _sfTempText;
                SfSetBar(c1, c2, frac);
            };
            _sfTick();
            SfFootButtons(foot, "Arrêt en cours…");
        }

        private static Grid SfBar(out ColumnDefinition c1, out ColumnDefinition c2)
        {
            Grid bar = new Grid { Height = 12, Margin = new Thickness(0, 0, 0, 14) };
            c1 = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            c2 = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            bar.ColumnDefinitions.Add(c1);
            bar.ColumnDefinitions.Add(c2);
            Border track = new Border { Background = BrH("#EEF1F6"), BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            bar.Children.Add(new Border { Background = BrH("#1D5BD8"), CornerRadius = new CornerRadius(6) });
            return bar;
        }

        private static void SfSetBar(ColumnDefinition c1, ColumnDefinition c2, double frac)
        {
            double f = Math.Max(0, Math.Min(1, frac));
            c1.Width = new GridLength(f * 100 + 0.0001, GridUnitType.Star);
            c2.Width = new GridLength((1 - f) * 100 + 0.0001, GridUnitType.Star);
        }

        // Arrêter / Pause, communs à l'analyse et à la réparation.
        private static void SfFootButtons(DockPanel foot, string stopping)
        {
            Button stop = RcButton("Arrêter", false);
            stop.Click += (s, e) =>
            {
                if (_sfCts != null) _sfCts.Cancel();
                stop.IsEnabled = false;
                stop.Content = stopping;
            };
            DgFootButton(foot, stop, true);
            Button pause = RcButton(_sfUserPause ? "Reprendre" : "Pause", false);
            pause.Click += (s, e) => { _sfUserPause = !_sfUserPause; BuildDiagPage(); };
            DgFootButton(foot, pause, true);
        }

        // Analyse de surface (lecture seule) : SurfaceScanJob, puis retour aux secteurs visés.
        private static void SfStartScan()
        {
            if (_sfDisk == null || _sfRunning) return;
            if (_isBusy) { ShowToast("warning", "Opération en cours", "Attendez la fin de l'opération en cours."); return; }
            DiskInfo d = _sfDisk;
            _isBusy = true;
            _busyDisks.Clear();
            _busyDisks.Add(d.Number);
            NativeMethods.PreventSleep(true);
            _sfRunning = true;
            _sfUserPause = false;
            _sfError = "";
            _sfScanFrac = -1;
            _sfScanText = "";
            _sfCts = new CancellationTokenSource();
            _cts = _sfCts;
            _sfState = 3;
            CancellationToken tok = _sfCts.Token;
            BuildDiagPage();
            Task.Factory.StartNew(new SurfaceScanJob { d = d, tok = tok }.Run, TaskCreationOptions.LongRunning);
        }

        // Réparation : SurfaceRepairJob (SMART avant, hors ligne, réécriture, SMART après), puis SfFinished.
        private static void SfStartRepair()
        {
            if (_sfDisk == null || _sfPlan == null || _sfPlan.Ranges.Count == 0 || _sfRunning) return;
            if (_isBusy) { ShowToast("warning", "Opération en cours", "Attendez la fin de l'opération en cours."); return; }
            DiskInfo d = _sfDisk;
            SurfaceRepairJob job = new SurfaceRepairJob { d = d };
            DiskInfo found = DiskService.GetDisks().Find(job.IsSameDisk);
            if (found == null)
            {
                _sfError = "Le disque " + d.Number + " n'est plus présent : réparation refusée, rien n'a été écrit.";
                BuildDiagPage();
                return;
            }
            _isBusy = true;
            _busyDisks.Clear();
            _busyDisks.Add(d.Number);
            NativeMethods.PreventSleep(true);
            _sfRunning = true;
            _sfUserPause = false;
            _sfError = "";
            _sfProg = null;
            _sfTempText = "non annoncée";
            _sfReportPath = "";
            _sfCts = new CancellationTokenSource();
            _cts = _sfCts;
            _sfState = 4;
            job.plan = _sfPlan; job.tok = _sfCts.Token; job.phys = _sfPhys; job.wasOnline = !found.IsOffline;
            job.sum = new SurfaceSummary { Disk = d, Started = DateTime.Now };
            BuildDiagPage();
            Task.Factory.StartNew(job.Run, TaskCreationOptions.LongRunning);
        }

        // Fin de la réparation : verdict (SurfaceJudge), rapport PDF, page de résultat.
        private static void SfFinished(SurfaceSummary sum, SurfaceResult res, string fatal, SmartSnap before, SmartSnap after)
        {
            _sfRunning = false;
            _sfTick = null;
            NativeMethods.PreventSleep(false);
            _busyDisks.Clear();
            _isBusy = false;
            if (ReferenceEquals(_cts, _sfCts)) _cts = null;
            sum.Ended = DateTime.Now;
            sum.Before = before;
            sum.After = after;
            sum.Result = res ?? new SurfaceResult { StopReason = fatal ?? "" };
            if (fatal != null) sum.Note = "Erreur : " + fatal + (sum.Note.Length > 0 ? " " + sum.Note : "");
            sum.Verdict = SurfaceJudge.Judge(sum.Result, before, after);
            _sfSum = sum;
            _sfState = 5;
            try
            {
                SfSaveReport(sum);
            }
            catch (Exception ex)
            {
                _sfReportPath = "";
                sum.Note = (sum.Note.Length > 0 ? sum.Note + " " : "") + "Le rapport n'a pas pu être enregistré : " + ex.Message;
            }
            RefreshDisksAsync(null);
            if (_diagPanel.Visibility == Visibility.Visible && _dgMode == 4)
            {
                BuildDiagPage();
                return;
            }
            ShowToast(sum.Verdict.Level == "ok" ? "success" : "warning", "Réparation de surface terminée", sum.Verdict.Title, "Voir", () =>
            {
                _dgMode = 4;
                _navDiag.IsChecked = true;
                BuildDiagPage();
            });
        }

        // Rapport PDF de la réparation (dossier des rapports du diagnostic).
        private static void SfSaveReport(SurfaceSummary sum)
        {
            SurfaceVerdict v = sum.Verdict;
            SurfaceResult rs = sum.Result;
            PdfReport r = new PdfReport();
            r.HeaderBar("Réparation de surface du disque " + sum.Disk.Number, "Disk Cloner BellaLix.ca  -  généré le " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            r.Heading("Résumé");
            r.KeyValue("Disque", "Disque " + sum.Disk.Number + " - " + sum.Disk.DisplayName + " (" + sum.Disk.SizeFormatted + ")");
            r.KeyValue("Verdict", v.Title);
            r.KeyValue("Détail", v.Detail);
            r.KeyValue("Usage conseillé", v.Usage);
            r.KeyValue("Durée", DiskCloner.Rescue.RescueReportData.Dur(sum.Ended - sum.Started));
            if (sum.Note.Length > 0) r.KeyValue("Note", sum.Note);
            r.Heading("Secteurs visés");
            r.KeyValue("Réécrits et relus", SurfaceJudge.Mo(rs.RewrittenBytes));
            r.KeyValue("Résistent", SurfaceJudge.Mo(rs.ResistingBytes));
            r.KeyValue("De nouveau lisibles (non touchés)", SurfaceJudge.Mo(rs.ReadableBytes));
            r.Heading("Relevé SMART avant / après");
            bool sm = sum.Before != null && sum.After != null && sum.Before.Available && sum.After.Available;
            r.KeyValue("Secteurs en attente (197)", sm && sum.Before.HavePending && sum.After.HavePending ? sum.Before.Pending + " -> " + sum.After.Pending : "relevé indisponible");
            r.KeyValue("Secteurs réalloués (5)", sm && sum.Before.HaveRealloc && sum.After.HaveRealloc ? sum.Before.Realloc + " -> " + sum.After.Realloc : "relevé indisponible");
            r.KeyValue("Santé estimée", sm && sum.Before.Score.HasValue && sum.After.Score.HasValue ? sum.Before.Score.Value + " % -> " + sum.After.Score.Value + " %" : "non disponible");
            if (v.Advice.Count > 0)
            {
                r.Heading("Conseils");
                foreach (string a in v.Advice) r.Finding(0.78, 0.47, 0, a, "", "");
            }
            r.Footer("Disk Cloner BellaLix.ca - réparation de surface");
            Directory.CreateDirectory(DgReportDir());
            _sfReportPath = Path.Combine(DgReportDir(), "Surface-Disque" + sum.Disk.Number + "-" + sum.Started.ToString("yyyy-MM-dd-HHmm") + ".pdf");
            File.WriteAllBytes(_sfReportPath, r.ToBytes());
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // Extension de la partition système : simulation demandée dans la boîte, fermeture de
        // l'application à confirmer pendant l'opération, manifeste WinRE à resynchroniser.
        private static bool _sim;
        private static bool _exitConfirmAllowed;
        private static bool _extendPendingSync;

        // Fenêtre de progression de l'extension (ShowExtendProgress) : étapes (mêmes étapes que
        // SystemExtend.Run), jauge, libellés et bouton « Fermer ».
        private static StepsRow _modeExtend;
        private static ProgressBar _pbExtend;
        private static TextBlock _lblExtendPercent;
        private static TextBlock _lblExtendStatus;
        private static TextBlock _lblExtendSpeed;
        private static TextBlock _lblExtendEta;
        private static Button _btnExtendSysAction;
        private static long _extendLogStart;

        private static readonly string[] ExtendStepNames =
        {
            "Contrôles préalables (WinRE)", "Libération de l'espace", "Extension de Windows", "Recréation de la récupération"
        };

        // Étape de SystemExtend.Run qu'annonce une ligne de son journal ; -1 si elle n'en change pas.
        private static int SysExtendStepOf(string line)
        {
            if (line == null) return -1;
            if (line.StartsWith("copie de sécurité de Winre.wim", StringComparison.Ordinal)) return 1;
            if (line.StartsWith("Resize partition", StringComparison.Ordinal)) return 2;
            if (line.StartsWith("taille après agrandissement", StringComparison.Ordinal)) return 3;
            return -1;
        }

        // Fenêtre de progression de l'extension système : étapes, jauge, état, détail, temps écoulé.
        // Le bouton « Fermer » n'est rendu actif qu'à la fin de l'opération.
        private static void ShowExtendProgress(DiskInfo disk, string logPath)
        {
            StackPanel body, foot;
            Window win = MakeToolWindow("Extension de la partition système", 620, 430, out body, out foot);
            body.Children.Add(Tb("Disque " + disk.Number + "  ·  " + disk.DisplayName, 13.5, FontWeights.Bold, BrH("#1B2333"), new Thickness(0, 0, 0, 12)));
            _modeExtend = new StepsRow(ExtendStepNames);
            body.Children.Add(_modeExtend.Root);

            Grid line = new Grid { Margin = new Thickness(0, 4, 0, 6) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _pbExtend = new ProgressBar { Height = 12, Minimum = 0, Maximum = 100, VerticalAlignment = VerticalAlignment.Center };
            line.Children.Add(_pbExtend);
            _lblExtendPercent = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_lblExtendPercent, 1);
            line.Children.Add(_lblExtendPercent);
            body.Children.Add(line);

            _lblExtendStatus = Tb("", 13, FontWeights.SemiBold, BrH("#1B2333"), new Thickness(0, 6, 0, 4));
            _lblExtendSpeed = Tb("", 12, FontWeights.Normal, BrH("#5B6478"), new Thickness(0, 0, 0, 4));
            _lblExtendEta = Tb("", 12, FontWeights.Normal, BrH("#5B6478"), new Thickness(0));
            body.Children.Add(_lblExtendStatus);
            body.Children.Add(_lblExtendSpeed);
            body.Children.Add(_lblExtendEta);

            _btnExtendSysAction = MakeFlatButton("Fermer", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            _btnExtendSysAction.Click += delegate { win.Close(); };
            foot.Children.Add(_btnExtendSysAction);
            win.Closing += (s, e) => { if (!_btnExtendSysAction.IsEnabled) e.Cancel = true; };

            try { _extendLogStart = File.Exists(logPath) ? new FileInfo(logPath).Length : 0; } catch { _extendLogStart = 0; }
            win.Show();
        }

        // Remet une barre d'étapes à l'état « rien de commencé ».
        private static void StepsReset(StepsRow row)
        {
            StepsSet(row, -1);
        }

        // Point d'étape périodique pendant l'extension : temps écoulé, jauge (si Windows donne des
        // tailles), et les lignes que SystemExtend.Run a ajoutées au journal depuis le départ.
        private static void ExtendProgressUI(PartitionSizeInfo info, string logPath, DateTime t0)
        {
            TimeSpan t = DateTime.UtcNow - t0;
            _lblExtendEta.Text = "Temps écoulé : " + (t.TotalMinutes >= 1 ? (int)t.TotalMinutes + " min " + t.Seconds.ToString("00") + " s" : t.Seconds + " s");
            if (info != null && info.Max > 0)
            {
                double pct = Math.Min(100, info.Current * 100.0 / info.Max);
                _pbExtend.IsIndeterminate = false;
                _pbExtend.Value = pct;
                _lblExtendPercent.Text = Math.Floor(pct) + " %";
            }
            else
            {
                _pbExtend.IsIndeterminate = true;
            }

            List<string> lines = new List<string>();
            try
            {
                using (FileStream fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length > _extendLogStart) fs.Seek(_extendLogStart, SeekOrigin.Begin);
                    using (StreamReader r = new StreamReader(fs, Encoding.UTF8))
                    {
                        string l;
                        while ((l = r.ReadLine()) != null) if (l.Length > 0) lines.Add(l);
                    }
                }
            }
            catch
            {
                return;
            }
            if (lines.Count == 0) return;
            int step = 0;
            foreach (string l in lines) step = Math.Max(step, SysExtendStepOf(l));
            StepsSet(_modeExtend, step);
            _lblExtendSpeed.Text = lines[lines.Count - 1];
        }

        // Étapes effectivement franchies d'après le journal final de SystemExtend.Run ; toutes sont
        // cochées quand WinRE a été réactivé en fin de procédure.
        private static void ExtendStepsApply(List<string> log)
        {
            int step = 0;
            bool recreated = false;
            foreach (string l in log)
            {
                step = Math.Max(step, SysExtendStepOf(l));
                if (step == 3 && (l.StartsWith("reagentc.exe /enable → code 0", StringComparison.Ordinal) || l.StartsWith("simulation : reagentc.exe /enable", StringComparison.Ordinal)))
                    recreated = true;
            }
            StepsSet(_modeExtend, recreated ? ExtendStepNames.Length : step);
            _pbExtend.IsIndeterminate = false;
            if (log.Count > 0) _lblExtendSpeed.Text = log[log.Count - 1];
        }

        // Compteur des opérations en cours : l'application est occupée tant qu'il en reste une,
        // et le PC ne se met pas en veille pendant ce temps.
        private static void SetBusy(bool on)
        {
            _busyCount = Math.Max(0, _busyCount + (on ? 1 : -1));
            _isBusy = _busyCount > 0;
            NativeMethods.PreventSleep(_isBusy);
        }

        // Fenêtre d'étapes de l'extension système (Program.13) : le détail suit le journal de
        // SystemExtend.Run, et l'étape avance avec lui.
        private sealed class StepsView
        {
            private readonly StepsWindow _w;
            private int _cur;

            private StepsView(StepsWindow w) { _w = w; }

            public static implicit operator StepsView(StepsWindow w) { return new StepsView(w); }

            public void Step(int i, string detail, double inner)
            {
                _cur = i;
                _w.Step(i, detail, inner);
            }

            public void UpdateDetail(string detail, double inner)
            {
                int s = SysExtendStepOf(detail);
                if (s > _cur) _cur = s;
                _w.Step(_cur, detail, inner);
            }

            public void Finish() { _w.Finish(); }

            public void Close() { _w.Close(); }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        // Outil « Retirer le cadenas » déjà ouvert.
        private static bool _blBusy;

        // Suivi du déchiffrement lancé par BitLockerFixer_Click : une ligne par volume (barre,
        // pourcentage, état), relue toutes les BlPollMs millisecondes jusqu'à ce qu'aucun
        // volume ne porte plus de cadenas. Windows continue le déchiffrement si on la ferme.
        private static Window BuildBitLockerProgressWindow(List<BlVolume> volumes)
        {
            StackPanel body, footer;
            Window dlg = MakeToolWindow("Retrait du cadenas BitLocker", 540, 460, out body, out footer);
            Brush secondary = (Brush)_window.FindResource("TextSecondary");
            Color green = GreenDark;
            TextBlock intro = Tb("Le déchiffrement se poursuit en arrière-plan : vous pouvez fermer cette fenêtre, Windows le termine seul. Vos fichiers ne sont pas modifiés.",
                12.5, FontWeights.Normal, secondary, new Thickness(0, 0, 0, 16));
            body.Children.Add(intro);

            var rows = new List<BlRow>();
            foreach (BlVolume v in volumes)
            {
                BlRow r = MakeDecryptRow(v);
                body.Children.Add(r.Frame);
                rows.Add(r);
            }

            var close = MakeFlatButton("Fermer", AccentColor, Colors.White);
            close.Click += delegate { dlg.Close(); };
            footer.Children.Add(close);

            bool polling = false;
            Func<Task> poll = async delegate
            {
                if (polling) return;
                polling = true;
                try
                {
                    string[] letters = rows.Where(x => !x.Finished).Select(x => x.Vol.Letter).ToArray();
                    BlVolume[] now = await Task.Run(() => letters.Select(l => BitLockerFixer.Backend.Query(l)).ToArray());
                    for (int i = 0; i < letters.Length; i++)
                    {
                        BlRow r = rows.First(x => x.Vol.Letter == letters[i]);
                        BlVolume v = now[i];
                        if (v == null)
                        {
                            r.Finished = true;
                            r.Gone = true;
                            r.State.Text = "Disque débranché";
                            r.State.Foreground = (Brush)_window.FindResource("DangerRed");
                            continue;
                        }
                        // Conversion 0 = plus chiffré ; sinon Percent = part encore chiffrée.
                        double p = v.Conversion == 0 ? (v.HasProtectors ? 0 : 100) : Math.Max(0, Math.Min(100, 100 - v.Percent));
                        if (r.Pct0 < 0) { r.Pct0 = p; r.T0 = DateTime.UtcNow; }
                        double dt = (DateTime.UtcNow - r.T0).TotalSeconds;
                        string eta = v.Decrypting && dt >= 20 && p - r.Pct0 >= 0.5 && p < 100
                            ? " · reste environ " + FormatDuration(dt * (100 - p) / (p - r.Pct0)) : "";
                        r.Pct.Text = Math.Round(p).ToString("0") + " %";
                        r.Done.Width = new GridLength(Math.Max(0.0001, p), GridUnitType.Star);
                        r.Rest.Width = new GridLength(Math.Max(0.0001, 100 - p), GridUnitType.Star);
                        if (!v.NeedsWork)
                        {
                            r.Finished = true;
                            r.State.Text = "Terminé : plus de cadenas";
                            r.State.Foreground = new SolidColorBrush(green);
                            r.Fill.Background = new SolidColorBrush(green);
                        }
                        else
                        {
                            r.State.Text = v.Decrypting ? "Déchiffrement en cours…" + eta
                                : (v.Conversion == 5 ? "En pause — reprise automatique" : "En préparation…");
                        }
                    }
                    if (rows.All(x => x.Finished))
                    {
                        intro.Text = rows.Any(x => x.Gone)
                            ? "Terminé (un disque a été débranché avant la fin)."
                            : "Terminé : le cadenas et le point d'exclamation ont disparu.";
                        intro.Foreground = new SolidColorBrush(green);
                        BitLockerFixer.RefreshExplorerIcons();
                    }
                }
                catch { }
                finally { polling = false; }
            };

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(BlPollMs) };
            timer.Tick += async delegate
            {
                await poll();
                if (rows.All(x => x.Finished)) timer.Stop();
            };
            dlg.Loaded += async delegate { timer.Start(); await poll(); };
            dlg.Closed += delegate { timer.Stop(); };
            return dlg;
        }
    }
}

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
                    await BlPollRows(rows);
                    if (rows.All(x => x.Finished))
                    {
                        intro.Text = rows.Any(x => x.Gone)
                            ? "Terminé (un disque a été débranché avant la fin)."
                            : "Terminé : le cadenas et le point d'exclamation ont disparu.";
                        intro.Foreground = new SolidColorBrush(GreenDark);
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

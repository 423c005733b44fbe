using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // Choix avant d'étendre Windows sur tout le disque : état actuel et état prévu, en
        // gardant la partition de récupération (1) ou en la fusionnant dans Windows (2).
        // Rend 0 si l'opérateur annule.
        private static int ShowMaximizeDialog(DiskInfo disk, MaximizePlan keep, MaximizePlan merge, int preferMode)
        {
            StackPanel body, footer;
            Window dlg = MakeToolWindow("Étendre sur tout le disque", 640, 640, out body, out footer);
            Brush secondary = (Brush)_window.FindResource("TextSecondary");
            Brush primaryText = (Brush)_window.FindResource("TextPrimary");

            body.Children.Add(Tb("Disque " + disk.Number + " — " + disk.DisplayName + " (" + disk.SizeFormatted + ")",
                14, FontWeights.SemiBold, primaryText, new Thickness(0, 0, 0, 12)));
            body.Children.Add(Tb("Aujourd'hui", 12.5, FontWeights.SemiBold, secondary, new Thickness(0, 0, 0, 6)));
            FrameworkElement before = BuildDiskBar(BeforeSegments(merge), 46);
            before.Margin = new Thickness(0, 0, 0, 16);
            body.Children.Add(before);

            bool hasRecovery = merge.ToRemove.Count > 0;
            RadioButton optKeep = null, optMerge = null;
            if (hasRecovery)
            {
                optKeep = new RadioButton
                {
                    Content = "Garder la partition de récupération (déplacée en fin de disque)",
                    FontSize = 13, Margin = new Thickness(0, 0, 0, 6), IsEnabled = keep.Applicable, GroupName = "maxmode"
                };
                body.Children.Add(optKeep);
                if (keep.Applicable)
                {
                    FrameworkElement keepBar = BuildDiskBar(AfterSegments(keep, false), 40);
                    keepBar.Margin = new Thickness(22, 0, 0, 14);
                    body.Children.Add(keepBar);
                }
                else
                {
                    body.Children.Add(Tb(keep.Reason, 12, FontWeights.Normal, secondary, new Thickness(22, 0, 0, 14)));
                }
                optMerge = new RadioButton
                {
                    Content = "Supprimer la partition de récupération et ajouter sa place à Windows",
                    FontSize = 13, Margin = new Thickness(0, 0, 0, 6), GroupName = "maxmode"
                };
                body.Children.Add(optMerge);
                FrameworkElement mergeBar = BuildDiskBar(AfterSegments(merge, true), 40);
                mergeBar.Margin = new Thickness(22, 0, 0, 10);
                body.Children.Add(mergeBar);
                if (preferMode == 2 || !keep.Applicable) optMerge.IsChecked = true;
                else optKeep.IsChecked = true;
                body.Children.Add(Tb("La partition de récupération sert à « Réinitialiser ce PC ». Sans elle, Windows reste réparable avec une clé d'installation.",
                    12, FontWeights.Normal, secondary, new Thickness(0, 4, 0, 0)));
            }
            else
            {
                body.Children.Add(Tb("Après", 12.5, FontWeights.SemiBold, secondary, new Thickness(0, 0, 0, 6)));
                body.Children.Add(BuildDiskBar(AfterSegments(merge, true), 46));
            }

            int mode = 0;
            var cancel = MakeFlatButton("Annuler", Color.FromRgb(0xEE, 0xF0, 0xF3), Color.FromRgb(0x24, 0x27, 0x2D));
            cancel.Margin = new Thickness(0, 0, 10, 0);
            cancel.Click += delegate { dlg.Close(); };
            footer.Children.Add(cancel);
            var ok = MakeFlatButton("Étendre Windows", AccentColor, Colors.White);
            ok.Click += delegate
            {
                mode = (hasRecovery && optMerge.IsChecked == true) ? 2 : 1;
                dlg.Close();
            };
            footer.Children.Add(ok);
            dlg.ShowDialog();
            return mode;
        }

        // Petite fenêtre d'avancement de DiskMaximizer.Run ; Update peut être appelé depuis
        // n'importe quel fil.
        private static MaximizeProgressWin ShowMaximizeProgress(string title)
        {
            StackPanel body, footer;
            Window win = MakeToolWindow(title, 480, 240, out body, out footer);
            var phase = Tb("Préparation…", 13, FontWeights.SemiBold, (Brush)_window.FindResource("TextPrimary"), new Thickness(0, 0, 0, 10));
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 10, IsIndeterminate = true };
            body.Children.Add(phase);
            body.Children.Add(bar);
            var pw = new MaximizeProgressWin { Win = win };
            pw.Update = delegate(string text, double fraction)
            {
                win.Dispatcher.BeginInvoke((Action)delegate
                {
                    phase.Text = text;
                    bar.IsIndeterminate = fraction < 0;
                    if (fraction >= 0) bar.Value = Math.Min(1, fraction);
                });
            };
            win.Show();
            return pw;
        }
    }
}

namespace DiskCloner
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    // Palette et petites pièces des boîtes « sombres » (BitLocker, partage, extension système).
    public static partial class Program
    {
        static readonly Color GreenDark = Color.FromRgb(30, 142, 62);
        static readonly Color CyanDark = Color.FromRgb(29, 91, 216);
        static readonly Color OrangeDec = Color.FromRgb(199, 119, 0);

        static readonly Brush TextPrimary = Frozen(Color.FromRgb(27, 35, 51));
        static readonly Brush TextSecondary = Frozen(Color.FromRgb(91, 100, 120));
        static readonly Brush BgPanel = Frozen(Colors.White);
        static readonly Brush BgCard = Frozen(Color.FromRgb(247, 249, 252));
        static readonly Brush LineBrush = Frozen(Color.FromRgb(225, 231, 240));
        static readonly CornerRadius CrLg = new CornerRadius(14);
        static readonly CornerRadius CrMd = new CornerRadius(10);

        // Dossier de l'application (outils livrés à côté de l'exécutable, journaux).
        static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // Petit bouton discret de barre de titre (« Fermer »).
        static Button MiniButton(string text)
        {
            var b = new Button
            {
                Content = text, FontSize = 12, Padding = new Thickness(12, 4, 12, 4),
                Background = BgCard, Foreground = TextSecondary, BorderBrush = LineBrush, BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center
            };
            return b;
        }

        // Erreur d'un gestionnaire d'interface : notée au journal et signalée sans fermer l'application.
        internal static void ReportUiError(Exception ex)
        {
            StartupTrace.Log("Erreur d'interface : " + ex);
            try { ShowResultDialog("error", "Action impossible", ex.Message); } catch { }
        }

        // Ajoute le compte rendu d'une opération au rapport des opérations (Documents\DiskClonerES).
        static void AppendToReport(string title, List<string> log, bool ok)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DiskClonerES");
                Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                sb.AppendLine("==== " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "  " + title + " : " + (ok ? "réussi" : "échec") + " ====");
                if (log != null) foreach (string l in log) sb.AppendLine(l);
                sb.AppendLine();
                File.AppendAllText(Path.Combine(dir, "rapport-operations.txt"), sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) { StartupTrace.Log("Rapport non écrit : " + ex.Message); }
        }

        // Une ligne de la réparation BitLocker : lecteur, état, jauge, pourcentage.
        static BlRow MakeDecryptRow(BlVolume v)
        {
            var r = new BlRow { Vol = v };
            var frame = new Border { Background = BgCard, BorderBrush = LineBrush, BorderThickness = new Thickness(1), CornerRadius = CrMd, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8) };
            var col = new StackPanel();
            var head = new DockPanel();
            r.Pct = new TextBlock { Text = "0 %", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(CyanDark) };
            DockPanel.SetDock(r.Pct, Dock.Right);
            head.Children.Add(r.Pct);
            head.Children.Add(new TextBlock { Text = v.FriendlyCode(false), FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = TextPrimary });
            col.Children.Add(head);
            var bar = new Grid { Height = 10, Margin = new Thickness(0, 8, 0, 6) };
            r.Done = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            r.Rest = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            bar.ColumnDefinitions.Add(r.Done);
            bar.ColumnDefinitions.Add(r.Rest);
            var track = new Border { Background = LineBrush, CornerRadius = new CornerRadius(5) };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            r.Fill = new Border { Background = new SolidColorBrush(CyanDark), CornerRadius = new CornerRadius(5) };
            bar.Children.Add(r.Fill);
            col.Children.Add(bar);
            r.State = new TextBlock { Text = "En préparation…", FontSize = 12, Foreground = TextSecondary, TextWrapping = TextWrapping.Wrap };
            col.Children.Add(r.State);
            frame.Child = col;
            r.Frame = frame;
            return r;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // Écran d'accueil du technicien, posé par-dessus la fenêtre principale.
        private static Grid _techWelcome;

        /// <summary>
        /// Accueil nominatif : les 8 actions de WelcomeOps en tuiles. Un clic ferme l'accueil
        /// et ouvre l'action ; « Continuer » ferme l'accueil seul.
        /// </summary>
        private static void ShowTechWelcome(string firstName, string lastName)
        {
            CloseTechWelcome();
            Grid host = _window.Content as Grid;
            if (host == null)
            {
                UIElement old = (UIElement)_window.Content;
                _window.Content = null;
                host = new Grid();
                host.Children.Add(old);
                _window.Content = host;
            }

            StackPanel card = new StackPanel();
            card.Children.Add(new TextBlock { Text = "Bonjour " + firstName + " !", FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            card.Children.Add(new TextBlock
            {
                Text = "Technicien : " + (firstName + " " + (lastName ?? "")).Trim() + " · que voulez-vous faire ?",
                Foreground = BrH(RcMut), FontSize = 13.5, Margin = new Thickness(0, 4, 0, 18)
            });
            UniformGrid tiles = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, -12, 0) };
            foreach (WelcomeOp op in WelcomeOps())
            {
                WelcomeOp o = op;
                StackPanel sp = new StackPanel();
                Border ico = new Border
                {
                    Width = 44, Height = 44, CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Left,
                    Background = BrH(o.Color), Margin = new Thickness(0, 0, 0, 10),
                    Child = new System.Windows.Shapes.Path
                    {
                        Data = o.Icon, Stroke = Brushes.White, StrokeThickness = 1.8, Width = 24, Height = 24, Stretch = Stretch.Uniform,
                        StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    }
                };
                sp.Children.Add(ico);
                sp.Children.Add(new TextBlock { Text = o.Title, FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = BrH(RcInk) });
                sp.Children.Add(new TextBlock { Text = o.Desc, FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
                Border tile = new Border
                {
                    Child = sp, Background = Brushes.White, BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 12, 12),
                    Cursor = Cursors.Hand
                };
                tile.MouseEnter += delegate { tile.BorderBrush = BrH(o.Color); };
                tile.MouseLeave += delegate { tile.BorderBrush = BrH(RcLine); };
                tile.MouseLeftButtonUp += delegate
                {
                    CloseTechWelcome();
                    o.Open();
                };
                tiles.Children.Add(tile);
            }
            card.Children.Add(tiles);
            Button skip = RcButton("Continuer vers l'accueil", false);
            skip.HorizontalAlignment = HorizontalAlignment.Right;
            skip.Margin = new Thickness(0, 6, 0, 0);
            skip.Click += delegate { CloseTechWelcome(); };
            card.Children.Add(skip);

            Grid overlay = new Grid { Background = BrH("#F3F6FB") };
            overlay.Children.Add(new Border
            {
                Child = card, MaxWidth = 980, Margin = new Thickness(40),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetRowSpan(overlay, Math.Max(1, host.RowDefinitions.Count));
            Grid.SetColumnSpan(overlay, Math.Max(1, host.ColumnDefinitions.Count));
            Panel.SetZIndex(overlay, 1000);
            host.Children.Add(overlay);
            _techWelcome = overlay;
        }

        private static void CloseTechWelcome()
        {
            if (_techWelcome == null) return;
            Panel parent = _techWelcome.Parent as Panel;
            if (parent != null) parent.Children.Remove(_techWelcome);
            _techWelcome = null;
        }

        // ---- Icônes vectorielles des tuiles (repère 24 × 24) ----

        private static Geometry WGroup(params Geometry[] parts)
        {
            GeometryGroup g = new GeometryGroup();
            foreach (Geometry p in parts) g.Children.Add(p);
            g.Freeze();
            return g;
        }

        private static Geometry WP(string data)
        {
            return Geometry.Parse(data);
        }

        private static Geometry WR(double x, double y, double w, double h, double r)
        {
            return new RectangleGeometry(new Rect(x, y, w, h), r, r);
        }

        private static Geometry WC(double cx, double cy, double r)
        {
            return new EllipseGeometry(new Point(cx, cy), r, r);
        }

        /// <summary>Choix du disque à contrôler, puis le bilan de santé (SMART) de ce disque.</summary>
        private static void ShowDiskHealthPicker()
        {
            List<DiskInfo> disks = _allDisks.Where(d => d.Size > 0).OrderBy(d => d.Number).ToList();
            if (disks.Count == 0)
            {
                ShowToast("warning", "Aucun disque détecté", "Branchez le disque, puis actualisez la liste des disques.", null, null);
                return;
            }
            List<int> pick = PickFromList("Santé du disque", "Choisissez le disque à contrôler (lecture seule : rien n'est écrit).",
                disks.Select(d => "Disque " + d.Number + " · " + d.DisplayName).ToList(),
                disks.Select(d => d.SizeFormatted + " · " + d.BusTypeName + (d.IsProtected ? " · disque du PC" : "")).ToList(),
                false, "Contrôler");
            if (pick == null || pick.Count == 0) return;
            ShowDiskHealthDialog(disks[pick[0]]);
        }
    }
}

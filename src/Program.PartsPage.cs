using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32.SafeHandles;
using DiskCloner.Recovery;

namespace DiskCloner
{
    public static partial class Program
    {
        // Page Partitions : hôte retrouvé dans la fenêtre (partsHost) et jeton de l'affichage en cours
        // (une analyse plus ancienne qui se termine après un changement de disque est ignorée).
        private static StackPanel _partsHost;
        private static int _partsToken;

        // Source de partitions de remplacement (rendu de la page hors Windows, tests) ; null = lecture réelle.
        internal static Func<DiskInfo, Task<List<PartitionInfo>>> PartsProviderForTest;

        // Choix d'un autre disque dans la liste déroulante de la page.
        private static void SelectPartDisk(uint number)
        {
            if (number == _partsDiskNumber) return;
            _partsDiskNumber = number;
            RenderPartsLayout();
        }

        // Capacité réelle du disque lue par le pilote (IOCTL_DISK_GET_LENGTH_INFO) : la taille
        // annoncée par WMI peut être arrondie. 0 si le disque ne peut pas être ouvert.
        private static long CapacityHintBytes(DiskInfo d)
        {
            if (PartsProviderForTest != null) return 0;
            try
            {
                using (SafeFileHandle h = NativeMethods.OpenRaw(@"\\.\PhysicalDrive" + d.Number, true, false))
                {
                    return RecoveryNative.DiskLength(h);
                }
            }
            catch
            {
                return 0;
            }
        }

        // Pastille de la légende de la barre du disque (mêmes couleurs que BuildDiskBar).
        private static FrameworkElement LegendDot(string kind, string label)
        {
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 4) };
            Rectangle dot = new Rectangle { Width = 12, Height = 12, RadiusX = 3, RadiusY = 3, VerticalAlignment = VerticalAlignment.Center };
            if (kind == "free")
            {
                dot.Fill = BrH("#F3F6FB");
                dot.Stroke = BrH("#9DB3D1");
                dot.StrokeDashArray = new DoubleCollection(new double[] { 2, 2 });
                dot.StrokeThickness = 1;
            }
            else
            {
                dot.Fill = BrH(SegColor(kind));
            }
            sp.Children.Add(dot);
            sp.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = BrH("#5B6478"), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        // Liste des partitions du disque de la page, avec leurs actions : étendre (OnExtendClick choisit
        // l'extension directe, la procédure système ou la réorganisation), réduire, formater, supprimer.
        private static FrameworkElement BuildPartActions(DiskInfo disk, List<PartitionInfo> parts, Brush textPrimary, Brush textSecondary)
        {
            StackPanel list = new StackPanel();
            list.Children.Add(Tb("PARTITIONS", 11, FontWeights.Bold, (Brush)_window.FindResource("TextMuted"), new Thickness(0, 0, 0, 8)));
            foreach (PartitionInfo p in parts.Where(x => !x.IsUnallocated).OrderBy(x => x.Offset))
            {
                PartitionInfo part = p;
                Grid row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                info.Children.Add(Tb("Partition " + part.PartitionNumber + (string.IsNullOrEmpty(part.DriveLetter) ? "" : " (" + part.DriveLetter + ":)") + "  ·  " + part.TypeLabel,
                    13, FontWeights.SemiBold, textPrimary, new Thickness(0)));
                info.Children.Add(Tb(part.FileSystemFormatted + "  ·  " + part.SizeFormatted + (part.UsedBytes > 0 ? "  ·  " + part.UsedFormatted + " utilisés" : ""),
                    11.5, FontWeights.Normal, textSecondary, new Thickness(0, 2, 0, 0)));
                row.Children.Add(info);

                StackPanel acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Button extend = PartActionButton("Étendre", false);
                extend.Click += delegate { OnExtendClick(disk, part); };
                Button shrink = PartActionButton("Réduire", false);
                shrink.Click += delegate { OnShrinkPartitionClick(disk, part); };
                Button format = PartActionButton("Formater", false);
                format.Click += delegate { OnFormatPartitionClick(disk, part); };
                Button delete = PartActionButton("Supprimer", true);
                delete.Click += delegate { OnDeletePartitionClick(disk, part); };
                acts.Children.Add(extend);
                acts.Children.Add(shrink);
                acts.Children.Add(format);
                acts.Children.Add(delete);
                Grid.SetColumn(acts, 1);
                row.Children.Add(acts);
                list.Children.Add(row);
            }
            return list;
        }

        private static Button PartActionButton(string text, bool danger)
        {
            Button b = danger
                ? MakeFlatButton(text, ((SolidColorBrush)_window.FindResource("DangerRed")).Color, Colors.White)
                : MakeFlatButton(text, Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            b.Padding = new Thickness(12, 5, 12, 5);
            b.FontSize = 12;
            b.Margin = new Thickness(6, 0, 0, 0);
            return b;
        }

        // Contenu d'un bouton de carte : le pictogramme tracé à partir de son chemin (géométrie 20x20).
        private static FrameworkElement getSimpleIconString(string geometry, bool primary, Brush ink)
        {
            return new Path
            {
                Data = Geometry.Parse(geometry),
                Stroke = primary ? Brushes.White : ink,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 20, Height = 20,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }
}

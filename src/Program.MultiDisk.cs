using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DiskCloner
{
    public static partial class Program
    {
        // ===== COPIE MULTIPLE — ÉTAT, CARTES ET PRÉPARATION DES DISQUES =====

        // Dossier des captures d'écran (--render) : fenêtre remplie de faux disques, aucune opération matérielle.
        private static string _multiPreviewDir;
        // Pas de relecture des disques ni de préparation (aperçus) : la sélection est prise telle quelle.
        private static bool _multiSkipPrep;
        // Fenêtre « plusieurs disques » en cours d'ouverture (double clic).
        private static bool _multiOpening;
        // Série en cours (fenêtre ouverte) : débranchements, fermeture de l'application.
        private static MultiCtx _activeMulti;
        // Reprise de la main après une erreur grave : annule la série et rend la fenêtre.
        private static Action _multiRecover;

        // Icônes 24×24 des badges.
        private const string IconDisk = "M3,6 L21,6 L21,18 L3,18 Z M6.5,14.5 L12,14.5 M16.5,14.5 L17.5,14.5";
        private const string IconImage = "M6,3 L14,3 L19,8 L19,21 L6,21 Z M14,3 L14,8 L19,8 M9,17 L12,13.5 L14,15.5 L16,17";
        private const string IconArrow = "M4,12 L20,12 M14,6 L20,12 L14,18";
        private const string IconWarn = "M12,3 L22,20 L2,20 Z M12,9.5 L12,14 M12,16.8 L12,17.2";

        /// <summary>Pastille ronde colorée portant une icône.</summary>
        private static Border MkIconBadge(string iconData, string fgHex, string bgHex, double size)
        {
            System.Windows.Shapes.Path p = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(iconData),
                Stroke = BrH(fgHex),
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.Uniform,
                Width = size * 0.5,
                Height = size * 0.5
            };
            return new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = BrH(bgHex),
                VerticalAlignment = VerticalAlignment.Center,
                Child = p
            };
        }

        /// <summary>Puce de texte (bus, état d'une ligne) : Border dont l'enfant est le TextBlock.</summary>
        private static Border MkChip(string text, string fgHex, string bgHex, Thickness margin)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(9, 2, 9, 3),
                Margin = margin,
                Background = BrH(bgHex),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = BrH(fgHex) }
            };
        }

        /// <summary>Couleurs de la puce du bus : texte renvoyé, fond en sortie.</summary>
        private static string BusChipColors(DiskInfo d, out string bg)
        {
            switch (d.BusType)
            {
                case 7: bg = "#FFF1D6"; return "#9A5B00";      // USB
                case 17: bg = AccentLightHex; return AccentHex; // NVMe
                case 11: bg = "#E4F5EA"; return "#1E8E3E";     // SATA
                default: bg = "#EEF0F3"; return "#5A6578";
            }
        }

        /// <summary>Ligne de détail d'un disque : taille, bus, table, numéro de série.</summary>
        private static string DiskSubtitle(DiskInfo d)
        {
            string serial = d.SerialNumber == null ? "" : d.SerialNumber.Trim();
            return d.SizeFormatted + "  ·  " + d.BusTypeName + "  ·  " + d.PartitionStyleName
                + (serial.Length > 0 ? "  ·  N° " + serial : "");
        }

        /// <summary>Note d'un disque cible plus petit que la source (réduction temporaire de la source).</summary>
        private static string SmallerDiskNote(DiskInfo source, DiskInfo target)
        {
            return "Plus petit que la source (" + target.SizeFormatted + " contre " + source.SizeFormatted
                + ") : la partition Windows de la source sera réduite temporairement, si ses données tiennent sur ce disque.";
        }

        /// <summary>État affiché d'une ligne : « idle », « run », « done », « warn » ou « fail ».</summary>
        private static void SetRowState(MultiRow r, string kind, string text)
        {
            if (r.Chip == null || (r.LastKind == kind && r.LastText == text)) return;
            r.LastKind = kind;
            r.LastText = text;
            string fg, bg;
            switch (kind)
            {
                case "run": fg = AccentHex; bg = AccentLightHex; break;
                case "done": fg = "#1E8E3E"; bg = "#E4F5EA"; break;
                case "warn": fg = "#9A5B00"; bg = "#FFF1D6"; break;
                case "fail": fg = "#C41E3A"; bg = "#FDECEF"; break;
                default: fg = "#5A6578"; bg = "#EEF0F3"; break;
            }
            r.Chip.Background = BrH(bg);
            r.ChipText.Foreground = BrH(fg);
            r.ChipText.Text = text;
        }

        /// <summary>Capture PNG d'une fenêtre ou d'un élément déjà mis en page (aperçus --render).</summary>
        private static void RenderToPng(FrameworkElement element, string path)
        {
            element.UpdateLayout();
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)(element.ActualWidth * 2), (int)(element.ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
            bmp.Render(element);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream fs = new FileStream(path, FileMode.Create))
                enc.Save(fs);
        }

        /// <summary>Prépare un disque cible à l'écriture (lecture seule levée, puis hors ligne) ; "" s'il est prêt, sinon la raison.</summary>
        private static string PrepareTargetDisk(MultiCtx c, uint number)
        {
            DiskInfo now = DriveUtils.GetDiskByNumber(number);
            if (now == null || now.IsProtected)
                return "le disque ne peut pas être utilisé (disque disparu ou disque Windows).";
            if (!c.Deploy && c.Source != null && number == c.Source.Number)
                return "c'est le disque source.";
            string err = DiskService.EnsureWritable(number);
            return err.Length > 0 ? err : new CloneSession { offNum = number }.TakeOffline();
        }

        /// <summary>Rend un disque préparé mais non lancé : remis en ligne ; "" si c'est fait, sinon la raison.</summary>
        private static string ReleaseTargetDisk(MultiCtx c, uint number)
        {
            try
            {
                DiskService.SetOffline(number, false);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>Une opération en attente obtient sa place : elle passe « en cours ».</summary>
        private static void ActStart(ActivityItem a, CloneProgressState progress)
        {
            if (a == null) return;
            a.State = ActState.Running;
            a.Started = DateTime.Now;
            a.Progress = progress;
            a.QueuePos = 0;
            ActRender();
        }

        /// <summary>Texte d'avancement d'une opération (finalisation…).</summary>
        private static void ActNote(ActivityItem a, string note)
        {
            if (a == null) return;
            a.Detail = note;
            if (a.Card != null) ActUpdateLive(a);
        }

        /// <summary>Retire une opération du panneau d'activité (ligne relancée sur un autre disque).</summary>
        private static void ActRemoveItem(ActivityItem a)
        {
            if (a == null) return;
            _acts.Remove(a);
            ActRender();
        }
    }
}

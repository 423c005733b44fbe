/*
 * Builds the partition-choice step of the file recovery page, draws a proportional map of the
 * found partitions, starts the background file scan, and turns scanned file candidates into
 * display rows. Shared static fields such as _rcParts, _rcPartSel, _rcState and _rcScanSrc hold
 * the state. Click handlers change those fields and then call BuildRecoveryPage to redraw the
 * whole page. RcStartScan resets the scan fields, switches to state 4 and runs RecoveryScanJob on
 * the thread pool. The job's status and percentage callbacks are posted back to the UI thread
 * through the window dispatcher. RcMakeItem relies on RcExt and RcApplyStatus to fill each RcItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiskCloner.Recovery;

namespace DiskCloner
{
    // ==================== RÉCUPÉRATION DE FICHIERS ====================
    public static partial class Program
    {
        // ---- Étape « Partitions » ----
        private static void BuildRcPartitions(StackPanel body, DockPanel foot)
        {
            // Counts the confirmed candidates; when there are none, the subtitle switches from an
            // invitation to choose to a warning to read the proofs first.
            int proven = 0;
            foreach (var p in _rcParts) if (p.Confidence == PartitionConfidence.Confirmed) proven++;
            // Keeps the text before the first '|' of the current table description, e.g. "GPT|…"
            // gives "GPT"; with no '|' or a leading '|', "inconnue" is shown.
            string curTab = _rcCurTable.IndexOf('|') > 0 ? _rcCurTable.Substring(0, _rcCurTable.IndexOf('|')) : "inconnue";

            // The plural is used only above one, so zero and one candidates both get the singular
            // wording.
            body.Children.Add(RcTitle(_rcParts.Count + (_rcParts.Count > 1 ? " partitions retrouvées" : " partition retrouvée"),
                _rcPartDisk + " · table actuelle : " + curTab + ". " + (proven > 0
                    ? "Choisissez celle à explorer."
                    : "Aucune n’est confirmée : lisez les preuves avant de choisir.")));

            // Carte du disque et barre de taille (longueur inconnue = pas de carte)
            long total = _rcScanSrc != null ? _rcScanSrc.Length : 0;
            // The map and scale need a known positive source length; a missing source or zero
            // length skips both.
            if (total > 0)
            {
                body.Children.Add(RcDiskMap(total));

                // The size text is added first and the "0" is inserted before it and docked left,
                // so the size block is the last child that fills the rest and sits at the right
                // end.
                DockPanel scale = new DockPanel { Margin = new Thickness(2, 3, 2, 14) };
                scale.Children.Add(new TextBlock { Text = RcSize(total), FontSize = 11.5, Foreground = BrH(RcSoft), HorizontalAlignment = HorizontalAlignment.Right });
                TextBlock zero = new TextBlock { Text = "0", FontSize = 11.5, Foreground = BrH(RcSoft) };
                DockPanel.SetDock(zero, Dock.Left);
                scale.Children.Insert(0, zero);
                body.Children.Add(scale);
            }

            for (int i = 0; i < _rcParts.Count; i++)
            {
                // The for-loop variable is a single variable shared by all iterations, so the
                // click lambda needs this per-iteration copy; otherwise every card would select
                // the final index.
                int idx = i;
                PartitionCandidate p = _rcParts[i];
                bool sel = (i == _rcPartSel);

                Grid row = new Grid();
                // The three columns hold a fixed 58-pixel icon, the stretching details and an
                // auto-sized confidence badge.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Border icon = new Border
                {
                    Width = 46, Height = 46, CornerRadius = new CornerRadius(10), Background = BrH(RcFsColor(p.FileSystem)),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = p.FileSystem.StartsWith("FAT") ? p.FileSystem : p.FileSystem,
                        FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    }
                };
                row.Children.Add(icon);

                StackPanel info = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
                Grid.SetColumn(info, 1);
                StackPanel head = new StackPanel { Orientation = Orientation.Horizontal };
                // A non-empty label is shown in quotes; otherwise the file system name stands in,
                // followed by the size.
                head.Children.Add(new TextBlock
                {
                    Text = (p.Label.Length > 0 ? "« " + p.Label + " »" : "Volume " + p.FileSystem) + " · " + RcSize(p.Length),
                    FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk)
                });
                info.Children.Add(head);
                // The element count is appended only when positive and is formatted with group
                // separators in RcCulture.
                info.Children.Add(new TextBlock
                {
                    Text = "Début à " + RcSize(p.Offset) + " · fin à " + RcSize(p.End) + (p.Elements > 0 ? " · " + p.Elements.ToString("N0", RcCulture) + " éléments dans la table des fichiers" : ""),
                    FontSize = 12, Foreground = BrH(RcMut), Margin = new Thickness(0, 1, 0, 6)
                });

                // Preuves
                WrapPanel proofs = new WrapPanel();
                // Each proof becomes a chip, green with a tick when Ok and grey with a cross
                // otherwise.
                foreach (PartitionProof pr in p.Proofs)
                {
                    proofs.Children.Add(new Border
                    {
                        Background = BrH(pr.Ok ? "#E7F5EC" : "#EEF1F6"), CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4),
                        Child = new TextBlock { Text = (pr.Ok ? "✓ " : "✕ ") + pr.Text, FontSize = 11.5, Foreground = BrH(pr.Ok ? "#1E8E3E" : RcMut) }
                    });
                }
                info.Children.Add(proofs);
                if (p.BootIsBackup)
                    info.Children.Add(new TextBlock { Text = "Le secteur de démarrage principal est détruit : la position est déduite de la copie de secours.", FontSize = 12, Foreground = BrH("#B45309"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                if (p.InCurrentTable)
                    info.Children.Add(new TextBlock { Text = "Cette partition figure déjà dans la table de partitions actuelle du disque.", FontSize = 12, Foreground = BrH(RcMut), Margin = new Thickness(0, 2, 0, 0) });
                if (!p.Explorable)
                    info.Children.Add(new TextBlock { Text = "Ses fichiers ne peuvent pas être lus pour l’instant : le système de fichiers ne s’ouvre pas à cet endroit.", FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                // Overlaps holds indices into _rcParts, shown 1-based to match the "Partition n°"
                // numbering on the cards.
                if (p.Overlaps.Count > 0)
                {
                    List<string> names = new List<string>();
                    foreach (int o in p.Overlaps) names.Add("n° " + (o + 1) + " (" + _rcParts[o].FileSystem + ", " + RcSize(_rcParts[o].Length) + ")");
                    info.Children.Add(new TextBlock
                    {
                        Text = "⚠ Chevauche la partition " + string.Join(", ", names.ToArray()) + " : ce peut être l’ancienne taille avant un redimensionnement. Une seule des deux peut être la bonne.",
                        FontSize = 12, Foreground = BrH("#B45309"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
                    });
                }
                row.Children.Add(info);

                // Badge de confiance à droite
                StackPanel right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
                Grid.SetColumn(right, 2);
                // Any confidence other than Confirmed is shown as "Probable".
                bool pr2 = p.Confidence == PartitionConfidence.Confirmed;
                right.Children.Add(new Border
                {
                    Background = BrH(pr2 ? "#E7F5EC" : "#FEF3E2"), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = HorizontalAlignment.Right,
                    Child = new TextBlock { Text = pr2 ? "✓ Confirmée" : "? Probable", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = BrH(pr2 ? "#1E8E3E" : "#B45309") }
                });
                // Shows how many proofs passed out of all proofs, with the plural above one.
                right.Children.Add(new TextBlock { Text = p.ProofsOk + " preuve" + (p.ProofsOk > 1 ? "s" : "") + " sur " + p.Proofs.Count, FontSize = 11.5, Foreground = BrH(RcMut), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) });
                right.Children.Add(new TextBlock { Text = "Partition n° " + (i + 1), FontSize = 11.5, Foreground = BrH(RcSoft), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0) });
                row.Children.Add(right);

                Border card = new Border
                {
                    Child = row, Padding = new Thickness(16, 14, 16, 10), Margin = new Thickness(0, 0, 0, 10),
                    CornerRadius = new CornerRadius(10), Background = sel ? BrH(AccentLightHex) : Brushes.White,
                    BorderBrush = BrH(sel ? AccentHex : RcLine), BorderThickness = new Thickness(sel ? 2 : 1), Cursor = Cursors.Hand
                };
                // Clicking a card only records the index and rebuilds the page, which redraws the
                // selection highlight on the card and the map.
                card.MouseLeftButtonUp += (s, ev) => { _rcPartSel = idx; BuildRecoveryPage(); };
                body.Children.Add(card);
            }

            body.Children.Add(RcNote("Le disque n’est jamais modifié : la table de partitions n’est pas réécrite. Les fichiers de la partition choisie sont lus directement, en lecture seule, puis copiés vers un autre disque.", true));

            // Math.Min keeps the chosen index at or below the last candidate when the stored
            // selection is larger.
            PartitionCandidate chosen = _rcParts[Math.Min(_rcPartSel, _rcParts.Count - 1)];
            Button next = RcButton("Explorer la partition n° " + (_rcPartSel + 1), true);
            // The explore button is disabled when the chosen file system cannot be opened.
            next.IsEnabled = chosen.Explorable;
            next.Click += (s, ev) => RcExplorePartition(chosen);
            // Both buttons dock right, so the first one added sits rightmost and "Retour" lands to
            // its left.
            DockPanel.SetDock(next, Dock.Right);
            foot.Children.Add(next);
            Button back = RcButton("Retour", false);
            back.Margin = new Thickness(0, 0, 10, 0);
            // Going back closes the scan source before returning to state 1, so the disk is not
            // left open.
            back.Click += (s, ev) => { RcCloseSource(); _rcState = 1; BuildRecoveryPage(); };
            DockPanel.SetDock(back, Dock.Right);
            foot.Children.Add(back);
        }

        // Carte du disque : les confirmées d'abord en bande haute, celles qui en chevauchent une autre en bande basse.
        private static FrameworkElement RcDiskMap(long total)
        {
            // Indices are ordered by Confidence value, then by start offset, so the lane packing
            // below handles them in that priority.
            List<int> order = new List<int>();
            for (int i = 0; i < _rcParts.Count; i++) order.Add(i);
            order.Sort(delegate(int a, int b) { int c = _rcParts[a].Confidence.CompareTo(_rcParts[b].Confidence); return c != 0 ? c : _rcParts[a].Offset.CompareTo(_rcParts[b].Offset); });
            List<int> lane1 = new List<int>(), lane2 = new List<int>();
            foreach (int i in order)
            {
                // Greedy two-lane packing: for A 0–100, B 50–150 and C 80–120, A goes to lane 1, B
                // to lane 2, and C clashes in both and is left off the map.
                if (!Clashes(lane1, i)) lane1.Add(i); else if (!Clashes(lane2, i)) lane2.Add(i);
            }
            StackPanel s = new StackPanel();
            // The first lane is 46 high and gets text labels; the second lane is 16 high, below
            // the 30 threshold in RcMapLane, so it shows blocks only.
            s.Children.Add(RcMapLane(lane1, total, 46));
            if (lane2.Count > 0) { FrameworkElement l2 = RcMapLane(lane2, total, 16); l2.Margin = new Thickness(0, 4, 0, 0); s.Children.Add(l2); }
            return s;
        }
        /// <summary>
        /// Half-open interval test: two candidates clash only if each starts before the other ends,
        /// so touching ranges where End equals the next Offset do not clash.
        /// </summary>
        private static bool Clashes(List<int> lane, int i)
        {
            foreach (int j in lane)
                if (_rcParts[i].Offset < _rcParts[j].End && _rcParts[j].Offset < _rcParts[i].End)
                    return true;
            return false;
        }
        private static FrameworkElement RcMapLane(List<int> idxs, long total, double h)
        {
            // Sorts the given list in place by offset so the columns run left to right.
            idxs.Sort(delegate(int a, int b) { return _rcParts[a].Offset.CompareTo(_rcParts[b].Offset); });
            Grid g = new Grid { Height = h, Background = BrH("#EEF1F6") };
            // A minimum width of a seventieth of the disk keeps tiny partitions visible and
            // clickable.
            long minW = Math.Max(1, total / 70);
            long cur = 0;
            int col = 0;
            foreach (int idx in idxs)
            {
                PartitionCandidate p = _rcParts[idx];
                // A block widened to the minimum can push cur past the next offset, so the next
                // block starts at cur. With total 700 and minW 10, a size-1 partition at 100 ends
                // at 110, and one starting at 105 is drawn from 110.
                long start = Math.Max(p.Offset, cur);
                long w = Math.Max(p.End - start, minW);
                // A gap before the block becomes an empty star column, and col skips it so the
                // block gets its own column.
                if (start > cur) { g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(start - cur, GridUnitType.Star) }); col++; }
                // Star widths are raw byte counts, so each column's share of the bar is
                // proportional to its bytes.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
                bool pr = p.Confidence == PartitionConfidence.Confirmed;
                Border b = new Border
                {
                    Background = BrH(pr ? RcFsColor(p.FileSystem) : "#9AA7BD"),
                    BorderBrush = idx == _rcPartSel ? BrH(RcInk) : Brushes.White,
                    BorderThickness = new Thickness(idx == _rcPartSel ? 3 : 1), Cursor = Cursors.Hand,
                    ToolTip = "Partition n° " + (idx + 1) + " · " + p.FileSystem + " · " + RcSize(p.Length) + " · début à " + RcSize(p.Offset)
                };
                // Only lanes at least 30 high get a text label, trimmed with an ellipsis when the
                // block is narrow.
                if (h >= 30) b.Child = new TextBlock { Text = p.FileSystem + " · " + RcSize(p.Length), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0, 4, 0) };
                b.MouseLeftButtonUp += (s, ev) => { _rcPartSel = idx; BuildRecoveryPage(); };
                Grid.SetColumn(b, col);
                g.Children.Add(b);
                col++;
                cur = start + w;
            }
            // The trailing gap up to the disk length keeps the proportions relative to the whole
            // disk; no column is added when cur already reaches or passes total.
            if (cur < total) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(total - cur, GridUnitType.Star) });
            // ClipToBounds stops the square child blocks from drawing past the rounded corners.
            return new Border { CornerRadius = new CornerRadius(8), BorderBrush = BrH(RcLine), BorderThickness = new Thickness(1), Child = g, ClipToBounds = true };
        }

        // ---- Scan des fichiers ----

        // 0 = Images, 1 = Images PNG, 2 = PDF, 3 = Word, 4 = Excel, 5 = PowerPoint, 6 = Audio et Vidéos, 7 = Autres.
        private static int RcKindIndex(string kind)
        {
            // Maps a detected kind to one of the eight counters in _rcKinds; any unlisted kind
            // lands in slot 7.
            switch (kind)
            {
                case "JPEG": case "GIF": case "BMP": case "HEIC": case "AVIF": case "CR2": case "CR3": case "NEF":
                case "ARW": case "DNG": case "ORF": case "TIFF": case "WEBP":
                    return 0;
                case "PNG": return 1;
                case "PDF": return 2;
                case "Word": return 3;
                case "Excel": return 4;
                case "PowerPoint": return 5;
                case "MP4": case "MOV": case "3GP": case "AVI": case "MKV": case "WEBM": case "TS": case "MTS":
                    return 6;
                default: return 7;
            }
        }

        private static void RcStartScan()
        {
            // A new scan is refused while a scan, a run or an export is already in progress.
            if (_rcScanning || _rcRunning || _rcExporting) return;
            RcCloseSource();
            _rcResult = null;
            _rcCancelled = false;
            _rcNoPartition = false;
            _rcWarning = "";
            // Small files start hidden only in case 4, the same case that enables carving below.
            _rcHideSmall = (_rcCase == 4);
            _rcSmallApplied = false;
            _rcVols.Clear();
            _rcItems.Clear();
            _rcScanError = null;
            _rcExportMsg = null;
            _rcScanStatus = "Ouverture de la source…";
            string img = _rcImgSource;
            // -1 marks that no disk is selected, the case where the source is an image file.
            int disk = _rcDisk != null ? (int)_rcDisk.Number : -1;
            _rcScanName = img != null ? Path.GetFileName(img) : "Disque " + disk + " · " + _rcDisk.DisplayName;
            bool carving = (_rcCase == 4);   // « j'avais formaté » : on cherche les fichiers eux-mêmes
            // The percentage starts at -1, before the job reports any value.
            _rcPct = -1;
            _rcDone = 0;
            _rcTotal = 0;
            _rcUnread = 0;
            _rcKinds = new int[8];
            _rcLastFound = null;
            _rcLastFoundKind = -1;
            _rcT0 = DateTime.UtcNow;
            _rcScanning = true;
            _isBusy = true;
            // The scanning state is set before BuildRecoveryPage so the page redraws as the
            // progress view.
            _rcState = 4;
            // A fresh token source is created for each scan, and its token is handed to the job so
            // the scan can be cancelled.
            _rcScanCts = new CancellationTokenSource();
            CancellationToken token = _rcScanCts.Token;
            BuildRecoveryPage();

            // These callbacks run on the worker thread; BeginInvoke posts the field update and the
            // tick to the UI thread without waiting for it.
            Action<string> status = delegate(string t)
            {
                _window.Dispatcher.BeginInvoke(new Action(delegate { _rcScanStatus = t; if (_rcScanTick != null) _rcScanTick(); }));
            };
            Action<double> pct = delegate(double v)
            {
                _window.Dispatcher.BeginInvoke(new Action(delegate { _rcPct = v; if (_rcScanTick != null) _rcScanTick(); }));
            };
            // La recherche elle-même (volumes NTFS, exFAT, FAT, ext ou contenu) : RecoveryScanJob, qui publie la liste.
            Task.Run(new Action(new RecoveryScanJob { img = img, disk = disk, carving = carving, token = token, status = status, pct = pct }.Run));
        }

        private static string RcDuration(double sec)
        {
            // Rounds up and clamps negatives to zero: 75 gives "1 min 15 s" and 3725.2 gives 3726,
            // shown as "1 h 02 min".
            long s = (long)Math.Ceiling(Math.Max(0, sec));
            if (s < 60) return s + " s";
            if (s < 3600) return (s / 60) + " min " + (s % 60).ToString("00") + " s";
            return (s / 3600) + " h " + ((s % 3600) / 60).ToString("00") + " min";
        }

        // Pastille de vérification d'un fichier (statut technique → libellé montrable).
        private static void RcApplyStatus(RcItem it)
        {
            string label, fg, bg;
            // Maps the content status to a label and colours; any status other than the four
            // listed is shown as inaccessible.
            switch (it.Cand.Entry.Content)
            {
                case ContentStatus.Complete:
                    label = "✓ Vérifié"; fg = "#1E8E3E"; bg = "#E7F5EC"; break;
                case ContentStatus.Partial:
                    label = "! Partiel"; fg = "#B45309"; bg = "#FEF3E2"; break;
                case ContentStatus.EncryptionRequired:
                    label = "🔒 Déchiffrement requis"; fg = "#6D4BD8"; bg = "#F1ECFC"; break;
                case ContentStatus.Hypothesis:
                    label = "? Non vérifiable"; fg = RcMut; bg = "#EEF1F6"; break;
                default:
                    label = "✕ Contenu inaccessible"; fg = "#C8283F"; bg = "#FDECEF"; break;
            }
            // The colours are stored as brushes through RcFrozen.
            it.StatusText = label; it.StatusFg = RcFrozen(fg); it.StatusBg = RcFrozen(bg);
        }

        private static string RcExt(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // "photo.jpg" gives ".jpg", and ".bashrc" gives ".bashrc" because index 0 is allowed.
            // A trailing dot, no dot, or a backslash after the dot (a dot in a folder name) gives
            // "".
            int i = name.LastIndexOf('.');
            return (i >= 0 && i != name.Length - 1 && name.IndexOf('\\', i) < 0) ? name.Substring(i) : "";
        }

        // La source d'analyse ne doit pas traîner : elle peut tenir le disque verrouillé et
        // bloquerait la suite du travail (formatage). On la ferme dès que les fichiers sont lus.
        private static void RcCloseSource()
        {
            if (_rcScanSrc != null)
            {
                // Errors during disposal are ignored, and the field is nulled so repeated calls do
                // nothing.
                try { _rcScanSrc.Dispose(); } catch (Exception) { }
                _rcScanSrc = null;
            }
        }

        private static RcItem RcMakeItem(FsCandidate c)
        {
            RecoveredEntry e = c.Entry;
            RcItem it = new RcItem { Cand = c, Name = c.Name, Size = c.Size };
            string p = e.OriginalPath;
            // With an original path, the folder is its parent, e.g. "\Docs\a.txt" gives "\Docs",
            // while "\a.txt" or a path without backslash gives "\". Without a path, the export
            // hint with a leading backslash is used, or "(orphelins)" when there is no hint.
            it.Folder = p == null ? (c.ExportFolderHint != null ? "\\" + c.ExportFolderHint : "(orphelins)")
                : (p.LastIndexOf('\\') > 0 ? p.Substring(0, p.LastIndexOf('\\')) : "\\");
            it.SizeText = RcSize(it.Size);
            string ext = RcExt(c.Name).TrimStart('.').ToUpperInvariant();
            // Only extensions of one to six characters are shown in the type column; anything else
            // falls back to "Fichier".
            it.TypeText = ext.Length > 0 && ext.Length <= 6 ? "Fichier " + ext : "Fichier";
            // DateTime.MinValue means no known modification time, shown as a dash.
            it.DateText = c.Modified > DateTime.MinValue ? c.Modified.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "—";
            RcApplyStatus(it);
            it.Exportable = c.Exportable;
            // Only files whose content is complete or cannot be verified start preselected.
            it.Selected = e.Content == ContentStatus.Complete || e.Content == ContentStatus.Hypothesis;
            return it;
        }
    }
}

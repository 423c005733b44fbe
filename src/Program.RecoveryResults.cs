using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        #region Recovery page · fichiers trouvés (dossiers, filtres, aperçu, récupération)

        // Aperçu d'une image : elle est lue en entier depuis la source, jusqu'à cette taille.
        private const long RcPreviewMaxBytes = 24L * 1024L * 1024L;

        /// <summary>État 5 — fichiers trouvés : dossiers d'origine, filtres, liste à cocher, aperçu,
        /// puis récupération des fichiers cochés vers un autre disque (RecoveryResultsView.OnExport).</summary>
        private static void BuildRcResults()
        {
            var v = new RecoveryResultsView();
            v.folder = "";
            v.toParts = _rcCase == 3 && _rcParts.Count > 0;
            v.foundLabel = _rcCase == 4 ? " fichiers reconnus par leur contenu"
                : v.toParts ? " fichiers dans la partition"
                : " fichiers retrouvés";
            v.counter = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // dossier -> sous-dossiers, pour remplir l'arborescence à l'ouverture de chaque dossier
            var children = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
            children[""] = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RcItem it in _rcItems)
            {
                if (it.Size < RcSmallBytes) v.smallCount++;
                if (it.Folder == "(orphelins)")
                {
                    RcCountFolder(v.counter, "(orphelins)");
                    continue;
                }
                string parent = "";
                for (int i = it.Folder.IndexOf('\\', 1); ; i = it.Folder.IndexOf('\\', i + 1))
                {
                    string path = i < 0 ? it.Folder : it.Folder.Substring(0, i);
                    if (path.Length > 1)
                    {
                        RcCountFolder(v.counter, path);
                        if (!children.ContainsKey(path)) children[path] = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                        children[parent].Add(path);
                        parent = path;
                    }
                    if (i < 0) break;
                }
            }

            var shell = new Grid();
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _recoveryPanel.Children.Add(shell);

            // ---- En-tête : nombre de fichiers, source, messages
            var head = new StackPanel { Margin = new Thickness(24, 20, 24, 10) };
            shell.Children.Add(head);
            v.titleLine = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) };
            v.smallNote = new TextBlock { FontSize = 12.5, Foreground = BrH(RcMut), Margin = new Thickness(12, 0, 0, 3), VerticalAlignment = VerticalAlignment.Bottom };
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(v.titleLine);
            titleRow.Children.Add(v.smallNote);
            head.Children.Add(titleRow);
            head.Children.Add(new TextBlock
            {
                Text = _rcScanName + (_rcVols.Count > 0 ? " · " + string.Join(", ", _rcVols.ToArray()) : ""),
                Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 8)
            });
            if (_rcCancelled && _rcScanStatus.Length > 0) head.Children.Add(RcNote(_rcScanStatus, false));
            if (_rcScanError != null) head.Children.Add(RcNote(_rcScanError, false));
            if (_rcWarning.Length > 0) head.Children.Add(RcNote(_rcWarning, true));
            v.msg = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
            if (_rcExportMsg != null)
            {
                v.msg.Text = (_rcExportOk ? "✓ " : "⚠ ") + _rcExportMsg;
                v.msg.Foreground = BrH(_rcExportOk ? "#1E8E3E" : "#B45309");
            }
            head.Children.Add(v.msg);

            // ---- Filtres : recherche, état, petits fichiers
            var filters = new DockPanel { LastChildFill = false };
            var searchHost = new Grid { Width = 300 };
            v.search = new TextBox { Padding = new Thickness(8, 5, 8, 5), VerticalContentAlignment = VerticalAlignment.Center };
            v.searchHint = new TextBlock
            {
                Text = "Rechercher un nom de fichier…", Foreground = BrH(RcSoft), IsHitTestVisible = false,
                Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            searchHost.Children.Add(v.search);
            searchHost.Children.Add(v.searchHint);
            DockPanel.SetDock(searchHost, Dock.Left);
            filters.Children.Add(searchHost);
            v.statusBox = new ComboBox { Width = 260, Margin = new Thickness(10, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
            v.statusBox.Items.Add("Tous les états");
            v.statusBox.Items.Add("Vérifiés seulement");
            v.statusBox.Items.Add("À vérifier (partiels, non vérifiables…)");
            v.statusBox.SelectedIndex = 0;
            DockPanel.SetDock(v.statusBox, Dock.Left);
            filters.Children.Add(v.statusBox);
            v.hideSmall = new CheckBox
            {
                Content = "Masquer les petits fichiers (moins de " + RcSize(RcSmallBytes) + ")",
                IsChecked = _rcHideSmall, Foreground = BrH(RcInk),
                Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(v.hideSmall, Dock.Left);
            filters.Children.Add(v.hideSmall);
            head.Children.Add(filters);

            // ---- Dossiers | liste | aperçu
            var main = new Grid { Margin = new Thickness(24, 4, 24, 14) };
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            Grid.SetRow(main, 1);
            shell.Children.Add(main);

            v.tree = new TreeView { BorderThickness = new Thickness(0), Margin = new Thickness(4) };
            var root = new TreeViewItem { Tag = "", IsExpanded = true };
            v.SetNodeHeader(root, "💽", "Tous les fichiers");
            RcAddFolderNodes(v, root, children, "");
            v.tree.Items.Add(root);
            if (v.counter.ContainsKey("(orphelins)"))
            {
                var orphans = new TreeViewItem { Tag = "(orphelins)" };
                v.SetNodeHeader(orphans, "❔", "Dossier d’origine perdu");
                v.tree.Items.Add(orphans);
            }
            main.Children.Add(RcCard(v.tree, new Thickness(0)));

            v.listView = new ListView { BorderThickness = new Thickness(0), SelectionMode = SelectionMode.Single };
            var grid = new GridView();
            var chk = new FrameworkElementFactory(typeof(CheckBox));
            chk.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Selected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            chk.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.Columns.Add(new GridViewColumn { Width = 34, CellTemplate = new DataTemplate { VisualTree = chk } });
            grid.Columns.Add(new GridViewColumn { Header = "Nom", Width = 230, DisplayMemberBinding = new Binding("Name") });
            grid.Columns.Add(new GridViewColumn { Header = "Dossier", Width = 170, DisplayMemberBinding = new Binding("Folder") });
            grid.Columns.Add(new GridViewColumn { Header = "Taille", Width = 80, DisplayMemberBinding = new Binding("SizeText") });
            grid.Columns.Add(new GridViewColumn { Header = "Type", Width = 90, DisplayMemberBinding = new Binding("TypeText") });
            grid.Columns.Add(new GridViewColumn { Header = "Modifié le", Width = 120, DisplayMemberBinding = new Binding("DateText") });
            var pill = new FrameworkElementFactory(typeof(Border));
            pill.SetBinding(Border.BackgroundProperty, new Binding("StatusBg"));
            pill.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            pill.SetValue(Border.PaddingProperty, new Thickness(8, 1, 8, 1));
            pill.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            var pillText = new FrameworkElementFactory(typeof(TextBlock));
            pillText.SetBinding(TextBlock.TextProperty, new Binding("StatusText"));
            pillText.SetBinding(TextBlock.ForegroundProperty, new Binding("StatusFg"));
            pillText.SetValue(TextBlock.FontSizeProperty, 11.5);
            pillText.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            pill.AppendChild(pillText);
            grid.Columns.Add(new GridViewColumn { Header = "État", Width = 170, CellTemplate = new DataTemplate { VisualTree = pill } });
            v.listView.View = grid;
            Border listCard = RcCard(v.listView, new Thickness(0));
            Grid.SetColumn(listCard, 2);
            main.Children.Add(listCard);

            var tabs = new TabControl { BorderThickness = new Thickness(0) };
            v.previewTab = new TabItem { Header = "Aperçu", Content = RcPreviewHint("Cliquez sur un fichier de la liste pour le voir avant de le récupérer.") };
            v.propertiesTab = new TabItem { Header = "Propriétés", Content = RcPreviewHint("Nom, dossier, taille et dates du fichier choisi.") };
            v.provenanceTab = new TabItem { Header = "Provenance", Content = RcPreviewHint("D’où vient le fichier choisi et ce qui a été vérifié.") };
            tabs.Items.Add(v.previewTab);
            tabs.Items.Add(v.propertiesTab);
            tabs.Items.Add(v.provenanceTab);
            Border tabCard = RcCard(tabs, new Thickness(6));
            Grid.SetColumn(tabCard, 4);
            main.Children.Add(tabCard);

            // ---- Pied : sélection, récupération, retour
            var foot = new Border
            {
                Background = Brushes.White, BorderBrush = BrH(RcLine), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 12, 24, 12)
            };
            Grid.SetRow(foot, 2);
            shell.Children.Add(foot);
            var footDock = new DockPanel { LastChildFill = false };
            foot.Child = footDock;
            footDock.Children.Add(RcReadOnlyBadge());
            v.selText = new TextBlock { Foreground = BrH(RcInk), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            DockPanel.SetDock(v.selText, Dock.Left);
            footDock.Children.Add(v.selText);
            v.exportBtn = RcButton("Récupérer les fichiers cochés…", true);
            DockPanel.SetDock(v.exportBtn, Dock.Right);
            footDock.Children.Add(v.exportBtn);
            Button back = RcButton(v.toParts ? "Autre partition" : "Retour", false);
            back.Margin = new Thickness(0, 0, 10, 0);
            back.IsEnabled = !_rcExporting;
            DockPanel.SetDock(back, Dock.Right);
            footDock.Children.Add(back);

            // ---- Branchements de la page
            v.refreshSel = v.RefreshSelection;
            v.untickSmall = v.UntickSmall;
            v.updateSmallNote = v.UpdateSmallNote;
            v.applyFilter = v.ApplyFilter;
            // Masquage des petits fichiers demandé au départ (recherche par contenu) : ils sont décochés une seule fois.
            if (_rcHideSmall && !_rcSmallApplied)
            {
                v.untickSmall();
                _rcSmallApplied = true;
            }
            foreach (RcItem it in _rcItems)
            {
                it.ResetHandlers();
                it.PropertyChanged += v.OnItemPropertyChanged;
            }
            v.search.TextChanged += v.OnSearchTextChanged;
            v.search.TextChanged += v.OnSearchChanged;
            v.statusBox.SelectionChanged += v.OnStatusChanged;
            v.hideSmall.Checked += v.OnHideSmallChecked;
            v.hideSmall.Unchecked += v.OnHideSmallUnchecked;
            v.tree.SelectedItemChanged += v.OnTreeSelectionChanged;
            v.listView.SelectionChanged += v.OnItemSelected;
            v.exportBtn.Click += v.OnExport;
            back.Click += v.OnBack;
            v.updateSmallNote();
            v.applyFilter();
            v.refreshSel();

            // Récupération en cours : sa progression recouvre la page (sauf si elle a été réduite).
            if (_rcExporting && !_rcExpMinimized)
            {
                FrameworkElement overlay = BuildRcExportOverlay();
                Grid.SetRowSpan(overlay, 3);
                shell.Children.Add(overlay);
            }
        }

        private static void RcCountFolder(Dictionary<string, int> counter, string folder)
        {
            int n;
            counter.TryGetValue(folder, out n);
            counter[folder] = n + 1;
        }

        // Les sous-dossiers d'un dossier de l'arborescence ne sont créés qu'à son ouverture.
        private static void RcAddFolderNodes(RecoveryResultsView v, TreeViewItem node, Dictionary<string, SortedSet<string>> children, string path)
        {
            foreach (string sub in children[path])
            {
                var n = new TreeViewItem { Tag = sub };
                v.SetNodeHeader(n, "📁", sub.Substring(sub.LastIndexOf('\\') + 1));
                if (children[sub].Count > 0)
                {
                    n.Items.Add(new TreeViewItem());
                    string p = sub;
                    RoutedEventHandler fill = null;
                    fill = (s, e) =>
                    {
                        if (e.OriginalSource != n) return;
                        n.Expanded -= fill;
                        n.Items.Clear();
                        RcAddFolderNodes(v, n, children, p);
                    };
                    n.Expanded += fill;
                }
                node.Items.Add(n);
            }
        }

        private static FrameworkElement RcPreviewHint(string text)
        {
            return new TextBlock { Text = text, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
        }

        private static bool RcPreviewIsImage(string name)
        {
            switch (RcExt(name).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": case ".jpe": case ".jfif": case ".png": case ".gif": case ".bmp":
                case ".tif": case ".tiff": case ".ico": case ".wdp": case ".jxr":
                    return true;
                default: return false;
            }
        }

        private static bool RcPreviewIsText(string name)
        {
            switch (RcExt(name).ToLowerInvariant())
            {
                case ".txt": case ".csv": case ".log": case ".ini": case ".xml": case ".htm": case ".html":
                case ".json": case ".md": case ".cfg": case ".bat": case ".cmd": case ".ps1": case ".reg": case ".srt":
                    return true;
                default: return false;
            }
        }

        /// <summary>Onglet « Aperçu » : le début du fichier (texte) ou l'image, lu en arrière-plan depuis la source.</summary>
        private static FrameworkElement RcPreview(RcItem it)
        {
            DiskCloner.Recovery.FsCandidate c = it.Cand;
            var view = new RcPreviewView { body = new StackPanel(), wantImage = RcPreviewIsImage(c.Name) };
            var host = new StackPanel { Margin = new Thickness(12) };
            host.Children.Add(new TextBlock { Text = it.Name, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 8) });
            host.Children.Add(view.body);
            _rcPreviewSeq++;   // l'aperçu précédent, s'il est encore en lecture, est abandonné
            if (!it.Exportable || _rcScanSrc == null)
            {
                view.body.Children.Add(RcNote("Pas d’aperçu : le contenu de ce fichier n’a pas été localisé sur le support.", false));
                return host;
            }
            if (!view.wantImage && !RcPreviewIsText(c.Name))
            {
                view.body.Children.Add(RcNote("Pas d’aperçu pour ce type de fichier. Il sera récupéré tel quel : ouvrez-le ensuite avec son logiciel habituel.", true));
                return host;
            }
            if (view.wantImage && c.Size > RcPreviewMaxBytes)
            {
                view.body.Children.Add(RcNote("Image trop grande pour l’aperçu (" + RcSize(c.Size) + ") : récupérez-la pour l’ouvrir.", true));
                return host;
            }
            view.body.Children.Add(new TextBlock { Text = "Lecture du contenu sur le support…", FontSize = 12, Foreground = BrH(RcMut) });
            var bar = new Grid { Height = 8, Margin = new Thickness(0, 6, 0, 0) };
            var cDone = new ColumnDefinition { Width = new GridLength(0.0001, GridUnitType.Star) };
            var cRest = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            bar.ColumnDefinitions.Add(cDone);
            bar.ColumnDefinitions.Add(cRest);
            var track = new Border { Background = BrH("#EEF1F6"), CornerRadius = new CornerRadius(4) };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            bar.Children.Add(new Border { Background = BrH("#1D5BD8"), CornerRadius = new CornerRadius(4) });
            view.body.Children.Add(bar);
            var job = new RcPreviewJob
            {
                view = view, seq = _rcPreviewSeq, src = _rcScanSrc, cand = c,
                size = Math.Min(Math.Max(0L, c.Size), RcPreviewMaxBytes), cDone = cDone, cRest = cRest
            };
            Task.Run(new Action(job.Load));
            return host;
        }

        /// <summary>Onglet « Propriétés » : ce que le système de fichiers (ou la recherche par contenu) dit du fichier.</summary>
        private static FrameworkElement RcProperties(RcItem it)
        {
            DiskCloner.Recovery.FsCandidate c = it.Cand;
            DiskCloner.Recovery.RecoveredEntry e = c.Entry;
            string meta;
            switch (e.Metadata)
            {
                case DiskCloner.Recovery.MetadataStatus.Proven: meta = "Nom et dossier d’origine retrouvés"; break;
                case DiskCloner.Recovery.MetadataStatus.Orphan: meta = "Nom retrouvé, dossier d’origine perdu"; break;
                case DiskCloner.Recovery.MetadataStatus.Generated: meta = "Nom généré : le nom d’origine est inconnu"; break;
                case DiskCloner.Recovery.MetadataStatus.Hypothesis: meta = "Nom reconstitué, non vérifiable"; break;
                default: meta = "Inconnu"; break;
            }
            var s = new StackPanel { Margin = new Thickness(12) };
            s.Children.Add(RcKvSmall("Nom", it.Name));
            s.Children.Add(RcKvSmall("Dossier", it.Folder));
            s.Children.Add(RcKvSmall("Taille", it.SizeText + " (" + Math.Max(0L, c.Size).ToString("N0", RcCulture) + " octets)"));
            s.Children.Add(RcKvSmall("Type", it.TypeText));
            s.Children.Add(RcKvSmall("Modifié le", it.DateText));
            s.Children.Add(RcKvSmall("Créé le", c.Created > DateTime.MinValue ? c.Created.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "—"));
            s.Children.Add(RcKvSmall("Système", e.FsVariant.Length > 0 ? e.FsVariant : c.FileSystem));
            s.Children.Add(RcKvSmall("Fichier", c.Deleted ? "Supprimé" : "Présent"));
            s.Children.Add(RcKvSmall("Nom d’origine", meta));
            s.Children.Add(RcKvSmall("Contenu", it.StatusText));
            return new ScrollViewer { Content = s, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>Onglet « Provenance » : origine du contenu, preuves de vérification, emplacement et zones illisibles.</summary>
        private static FrameworkElement RcProvenance(RcItem it)
        {
            DiskCloner.Recovery.RecoveredEntry e = it.Cand.Entry;
            var s = new StackPanel { Margin = new Thickness(12) };
            s.Children.Add(new TextBlock { Text = e.Provenance.Length > 0 ? e.Provenance : "Origine non précisée.", Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            if (e.ValidationEvidence.Count > 0)
            {
                s.Children.Add(new TextBlock { Text = "Vérifications", FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk), Margin = new Thickness(0, 0, 0, 4) });
                foreach (string ev in e.ValidationEvidence)
                    s.Children.Add(new TextBlock { Text = "• " + ev, FontSize = 12.5, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) });
            }
            s.Children.Add(RcKvSmall("Emplacement", RcLocation(it.Cand)));
            if (e.UnknownRanges.Count > 0)
            {
                long unread = 0;
                foreach (DiskCloner.Recovery.ByteRange r in e.UnknownRanges) unread += r.Length;
                s.Children.Add(RcNote(RcSize(unread) + " de ce fichier n’ont pas pu être lus : ces zones sont remplies de zéros dans la copie et notées dans le rapport.", false));
            }
            return new ScrollViewer { Content = s, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        #endregion
    }
}

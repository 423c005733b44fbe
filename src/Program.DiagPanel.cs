using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DiskCloner.Diag;
using DiskCloner.Tri;

namespace DiskCloner
{
    public static partial class Program
    {
        // ===== Panneau Diagnostiquer : 0 disque invisible · 1 clone de sauvetage · 2 réparer une copie
        //       · 3 poste de tri · 4 surface d'un disque dur =====

        // Disque invisible (mode 0) : 1 choix · 2 analyse · 3 constats · 4 corrections · 5 terminé.
        private static List<DiagFacts> _dgList;
        private static bool _dgListLoading;
        private static string _dgMsg = "";
        private static DiagReportData _dgRep;
        private static DiagResult _dgRes;
        private static bool _dgWorking;
        private static int _dgFixIdx;
        private static Action _dgTick;
        private static CancellationTokenSource _dgCts;
        private static int _dgStep = -1, _dgSubDone, _dgSubTotal;
        private static uint _dgNumber;

        // Clone de sauvetage (mode 1).
        private static DiskInfo _rsSrc, _rsDst;
        private static bool _rsRunning;
        private static volatile bool _rsUserPause;
        private static int _rsStep;
        private static CancellationTokenSource _rsCts;
        private static DiskCloner.Recovery.AcquisitionProgress _rsLast;
        private static Action<DiskCloner.Recovery.AcquisitionProgress> _rsOnProgress;
        private static DiskCloner.Rescue.RescueReportData _rsRep;

        // Réparation d'une copie (mode 2).
        private static long _rpCloned;
        private static CancellationTokenSource _rpCts;
        private static StackPanel _rpPlanPanel;

        // Poste de tri (mode 3).
        private static bool _tsActing, _tsBaseReady, _tsCollectFailed, _tsCollecting, _tsEverSeen, _tsFinal;
        private static bool _tsIdleDone, _tsListening, _tsPolling;
        private static DateTime _tsArmedAt = DateTime.Now, _tsLastChange = DateTime.Now;
        private static DiagFacts _tsDisk;
        private static int _tsGen, _tsRecollects;
        private static List<TriLogEntry> _tsLog;
        private static Action _tsTick;
        private static DispatcherTimer _tsTimer;
        private static TriVerdict _tsVerdict;

        // Espace non alloué en dessous duquel une partition ou un gain ne compte pas (64 Mo).
        internal const ulong ExtendMinGain = 64UL * 1024 * 1024;

        private static readonly string[] DgSteps = { "Choisir le disque", "Analyse", "Constats", "Corrections", "Rapport" };

        // Icône « radar » de l'écoute du poste de tri (24 × 24, tracé).
        private const string DgIcoRadar = "M12,3 A9,9 0 1 0 21,12 M12,7 A5,5 0 1 0 17,12 M12,12 L19,5 M12,11 A1,1 0 1 0 12.01,11";

        /// <summary>Exécute sur le fil de l'interface (depuis un fil de fond).</summary>
        private static void DgPost(Action a)
        {
            _window.Dispatcher.BeginInvoke(a);
        }

        /// <summary>(Re)construit tout le panneau Diagnostiquer selon le mode et l'état courants.</summary>
        private static void BuildDiagPage()
        {
            if (_diagPanel == null) return;
            _diagPanel.Children.Clear();
            _rsOnProgress = null;
            _dgTick = null;

            Grid shell = new Grid();
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            StackPanel body = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            scroll.Content = body;
            shell.Children.Add(scroll);
            Border footBox = new Border
            {
                Background = Brushes.White,
                BorderBrush = BrH(RcLine),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 12, 24, 12)
            };
            Grid.SetRow(footBox, 1);
            shell.Children.Add(footBox);
            DockPanel foot = new DockPanel { LastChildFill = false };
            footBox.Child = foot;
            _diagPanel.Children.Add(shell);

            if (_dgMode == 1) BuildRescuePage(body, foot);
            else if (_dgMode == 2) BuildRepairPage(body, foot);
            else if (_dgMode == 3) BuildTriPage(body, foot);
            else if (_dgMode == 4) BuildSurfacePage(body, foot);
            else if (_dgState == 2) BuildDgAnalyzing(body, foot);
            else if (_dgState == 3) BuildDgResult(body, foot, false);
            else if (_dgState == 4) BuildDgFixing(body);
            else if (_dgState == 5) BuildDgResult(body, foot, true);
            else BuildDgChoose(body, foot);
            footBox.Visibility = foot.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------- Kit commun des pages ----------

        /// <summary>En-tête du panneau : titre et bouton « Actualiser ».</summary>
        private static FrameworkElement DgPageHeader(Action refresh)
        {
            DockPanel dp = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            Button r = RcButton("Actualiser", false);
            r.VerticalAlignment = VerticalAlignment.Top;
            r.Click += delegate { refresh(); };
            DockPanel.SetDock(r, Dock.Right);
            dp.Children.Add(r);
            FrameworkElement t = RcTitle("Diagnostiquer", "Disques invisibles, abîmés ou à trier : choisissez ce que vous voulez faire.");
            t.Margin = new Thickness(0);
            dp.Children.Add(t);
            return dp;
        }

        /// <summary>Les cinq cartes de mode ; un clic change de mode sans arrêter ce qui tourne.</summary>
        private static FrameworkElement DgModeCards()
        {
            string[,] modes =
            {
                { "Disque invisible", "Pourquoi ce disque n’apparaît pas ?", "#1D5BD8" },
                { "Clone de sauvetage", "Copier un disque abîmé avant tout.", "#C8283F" },
                { "Réparer une copie", "Réparer la copie, jamais l’original.", "#1E8E3E" },
                { "Poste de tri", "Brancher, écouter, trier les disques.", "#0E7490" },
                { "Surface (disque dur)", "Réécrire les secteurs illisibles.", "#B45309" }
            };
            System.Windows.Controls.Primitives.UniformGrid g = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5, Margin = new Thickness(0, 0, -8, 14) };
            for (int i = 0; i < 5; i++)
            {
                int mode = i;
                bool sel = _dgMode == i;
                bool busy = (i == 1 && _rsRunning) || (i == 2 && _rpRunning) || (i == 0 && _dgWorking);
                StackPanel sp = new StackPanel();
                DockPanel top = new DockPanel();
                if (busy)
                {
                    Border chip = DgChip("En cours", "blue");
                    DockPanel.SetDock(chip, Dock.Right);
                    top.Children.Add(chip);
                }
                top.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = BrH(modes[i, 2]), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
                sp.Children.Add(top);
                sp.Children.Add(new TextBlock { Text = modes[i, 0], FontWeight = FontWeights.SemiBold, Foreground = BrH(sel ? "#1D5BD8" : RcInk), Margin = new Thickness(0, 6, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis });
                sp.Children.Add(new TextBlock { Text = modes[i, 1], FontSize = 11.5, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
                Border card = new Border
                {
                    Child = sp,
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 8, 0),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(sel ? 1.5 : 1),
                    BorderBrush = BrH(sel ? "#1D5BD8" : RcLine),
                    Background = sel ? BrH("#EAF1FD") : Brushes.White,
                    Cursor = Cursors.Hand
                };
                card.MouseLeftButtonUp += delegate
                {
                    if (_dgMode == mode) return;
                    _dgMode = mode;
                    BuildDiagPage();
                };
                g.Children.Add(card);
            }
            return g;
        }

        /// <summary>Bandeau d'étapes : les précédentes cochées, la courante en bleu.</summary>
        private static FrameworkElement DgStepper(string[] steps, int current)
        {
            StepsRow row = new StepsRow(steps);
            row.Set(current);
            return row.Root;
        }

        private static TextBlock DgSectionLabel(string text)
        {
            return new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = BrH(RcSoft), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 8) };
        }

        /// <summary>Pastille d'état : ok (vert), bad (rouge), warn (orange), blue (bleu), sinon gris.</summary>
        private static Border DgChip(string text, string kind)
        {
            string fg, bg;
            switch (kind)
            {
                case "ok": fg = "#1E8E3E"; bg = "#E7F5EC"; break;
                case "bad": fg = "#C62828"; bg = "#FDECEC"; break;
                case "warn": fg = "#B45309"; bg = "#FEF3E2"; break;
                case "blue": fg = "#1D5BD8"; bg = "#EAF1FD"; break;
                default: fg = RcMut; bg = "#EEF1F6"; break;
            }
            Border b = RcPill(text, fg, bg);
            b.Margin = new Thickness(8, 0, 0, 0);
            return b;
        }

        /// <summary>Bouton du pied de page, aligné à droite ; dotGap : espace avec le bouton voisin.</summary>
        private static void DgFootButton(DockPanel foot, Button b, bool dotGap)
        {
            if (dotGap && foot.Children.OfType<Button>().Any()) b.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(b, Dock.Right);
            foot.Children.Add(b);
        }

        /// <summary>Icône vectorielle tracée (repère 24 × 24).</summary>
        private static FrameworkElement DgIcon(string path, double size, string hex)
        {
            System.Windows.Shapes.Path p = Pth(path, hex, null, 1.8);
            p.Stretch = Stretch.Uniform;
            p.Width = size;
            p.Height = size;
            p.HorizontalAlignment = HorizontalAlignment.Center;
            p.VerticalAlignment = VerticalAlignment.Center;
            return p;
        }

        /// <summary>Tracé de l'icône d'un disque selon son bus (USB, NVMe, carte) et son support.</summary>
        private static string DgDiskIcon(ushort busType, string media)
        {
            if (busType == 17) return "M4,8 L20,8 L20,16 L4,16 Z M7,11 L10,11 L10,13 L7,13 Z M13,11 L16,11 L16,13 L13,13 Z M20,11 L22,11 M20,13 L22,13";
            if (busType == 12) return "M7,3 L15,3 L19,7 L19,21 L7,21 Z M10,6 L10,9 M13,6 L13,9 M16,8 L16,10";
            if (busType == 7) return "M8,3 L16,3 L16,9 L8,9 Z M6,9 L18,9 L18,21 L6,21 Z M10,5 L10,7 M14,5 L14,7";
            if ((media ?? "").StartsWith("SSD", StringComparison.OrdinalIgnoreCase)) return "M3,5 L21,5 L21,19 L3,19 Z M7,9 L17,9 M7,12 L17,12 M7,15 L12,15";
            return "M3,4 L21,4 L21,20 L3,20 Z M12,7 A4,4 0 1 0 12.01,7 Z M7,17 L11,17";
        }

        private static string DgQuickKey(uint number, ulong size, string model)
        {
            return number + "|" + size + "|" + (model ?? "");
        }

        /// <summary>Indice rapide déjà lu pour ce disque, ou null tant qu'il n'est pas connu.</summary>
        private static DiagQuick DgQuickOf(uint number, ulong size, string model)
        {
            DiagQuick q;
            return _dgQuick.TryGetValue(DgQuickKey(number, size, model), out q) ? q : null;
        }

        /// <summary>Lit en arrière-plan l'indice rapide (partitions, espace utilisé, santé) des disques pas encore lus.</summary>
        private static void DgLoadQuick(IEnumerable<DiagFacts> disks)
        {
            foreach (DiagFacts f in disks)
            {
                string key = DgQuickKey(f.Number, f.Size, f.Model);
                if (f.Size == 0 || _dgQuick.ContainsKey(key) || _dgQuickLoading.Contains(key)) continue;
                _dgQuickLoading.Add(key);
                uint number = f.Number; ulong size = f.Size; ushort bus = f.BusType;
                Task.Factory.StartNew(delegate
                {
                    DiagQuick q;
                    try { q = DiagCollector.Quick(number, size, bus); }
                    catch (Exception) { q = new DiagQuick(); }
                    DgPost(delegate
                    {
                        if (!_dgQuickLoading.Contains(key)) return;      // « Actualiser » entre-temps
                        _dgQuick[key] = q;
                        bool all = _dgQuickLoading.All(k => _dgQuick.ContainsKey(k));
                        if (all && _diagPanel.Visibility == Visibility.Visible) BuildDiagPage();
                    });
                });
            }
        }

        /// <summary>Case disque cliquable du sélecteur.</summary>
        private static FrameworkElement DgTile(DgTileData t, Action click)
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border ico = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = BrH(t.Selected ? "#1D5BD8" : "#EAF1FD"),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = DgIcon(t.Icon, 18, t.Selected ? "#FFFFFF" : "#1D5BD8")
            };
            g.Children.Add(ico);
            StackPanel sp = new StackPanel();
            Grid.SetColumn(sp, 1);
            DockPanel top = new DockPanel();
            if (t.Pill.Length > 0)
            {
                Border pill = DgChip(t.Pill, t.PillKind);
                DockPanel.SetDock(pill, Dock.Right);
                top.Children.Add(pill);
            }
            top.Children.Add(new TextBlock { Text = "Disque " + t.Number, FontWeight = FontWeights.Bold, Foreground = BrH(RcInk) });
            sp.Children.Add(top);
            sp.Children.Add(new TextBlock { Text = t.Name.Length > 0 ? t.Name : "Disque sans nom", Foreground = BrH(RcInk), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 1) });
            List<string> facts = new List<string>();
            facts.Add(t.NoSize || t.Size == 0 ? "taille inconnue" : DiagEngine.Sz(t.Size));
            if (t.Bus.Length > 0) facts.Add(t.Bus);
            if (t.Style.Length > 0) facts.Add(t.Style);
            if (t.Media.Length > 0) facts.Add(t.Media);
            if (t.System) facts.Add("disque du PC");
            if (t.Offline) facts.Add("hors ligne");
            if (t.ReadOnly) facts.Add("lecture seule");
            if (t.Sub.Length > 0) facts.Add(t.Sub);
            sp.Children.Add(new TextBlock { Text = string.Join(" · ", facts.ToArray()), FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
            if (t.Quick != null)
            {
                List<string> q = new List<string>();
                if (t.Quick.PartKnown) q.Add(t.Quick.Parts + " partition(s)");
                if (t.Quick.UsedKnown) q.Add(DiagEngine.Sz(t.Quick.Used) + " utilisés");
                if (t.Quick.HealthText.Length > 0) q.Add(t.Quick.HealthText);
                if (q.Count > 0)
                    sp.Children.Add(new TextBlock
                    {
                        Text = string.Join(" · ", q.ToArray()), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                        Foreground = BrH(t.Quick.HealthLevel == 3 ? "#C62828" : t.Quick.HealthLevel == 2 ? "#B45309" : RcMut)
                    });
                if (t.Quick.UsedKnown && t.Size > 0)
                {
                    double f = t.Quick.UsedFraction(t.Size);
                    Grid bar = new Grid { Height = 5, Margin = new Thickness(0, 4, 0, 0) };
                    bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(f * 100 + 0.0001, GridUnitType.Star) });
                    bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((1 - f) * 100 + 0.0001, GridUnitType.Star) });
                    Border track = new Border { Background = BrH("#EEF1F6"), CornerRadius = new CornerRadius(3) };
                    Grid.SetColumnSpan(track, 2);
                    bar.Children.Add(track);
                    bar.Children.Add(new Border { Background = BrH("#4C83E6"), CornerRadius = new CornerRadius(3) });
                    sp.Children.Add(bar);
                }
            }
            if (t.Note.Length > 0)
                sp.Children.Add(new TextBlock { Text = t.Note, FontSize = 12, Foreground = BrH(t.NoteColor), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            g.Children.Add(sp);
            Border card = new Border
            {
                Child = g,
                Width = 268,
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 10, 10),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(t.Selected ? 1.5 : 1),
                BorderBrush = BrH(t.Selected ? "#1D5BD8" : RcLine),
                Background = t.Selected ? BrH("#EAF1FD") : Brushes.White,
                Opacity = t.Enabled ? 1.0 : 0.6,
                Cursor = t.Enabled ? Cursors.Hand : Cursors.Arrow
            };
            if (t.Enabled && click != null) card.MouseLeftButtonUp += delegate { click(); };
            return card;
        }

        private static FrameworkElement DgTileGrid(List<FrameworkElement> tiles)
        {
            WrapPanel w = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (FrameworkElement t in tiles) w.Children.Add(t);
            return w;
        }

        // ---------- Rapports ----------

        /// <summary>Dossier des rapports d'intervention (Documents\PelvoLio\Rapports).</summary>
        private static string DgReportDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PelvoLio", "Rapports");
        }

        /// <summary>Logo intégré, en URI « data: » pour les rapports HTML autonomes ; vide s'il manque.</summary>
        private static string DgLogoUri()
        {
            using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("DiskCloner.logo.png"))
            {
                if (s == null) return "";
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>Enregistre le rapport d'intervention (texte et HTML) dans DgReportDir ; renvoie le chemin du HTML.</summary>
        private static string DgSaveReportCopy(DiagReportData rep)
        {
            try
            {
                Directory.CreateDirectory(DgReportDir());
                string stem = Path.Combine(DgReportDir(), DiagReportData.FileStem(rep));
                File.WriteAllText(stem + ".txt", rep.ToText(), new UTF8Encoding(true));
                File.WriteAllText(stem + ".html", rep.ToHtml(DgLogoUri()), new UTF8Encoding(true));
                return stem + ".html";
            }
            catch (Exception ex)
            {
                if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw;
                _dgMsg = "Le rapport n’a pas pu être enregistré : " + ex.Message;
                return "";
            }
        }

        private static void DgOpenReport()
        {
            if (_dgRep == null) return;
            string path = DgSaveReportCopy(_dgRep);
            if (path.Length == 0) { ShowToast("error", "Rapport non enregistré", _dgMsg, null, null); return; }
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                if (!(ex is System.ComponentModel.Win32Exception) && !(ex is InvalidOperationException)) throw;
                ShowToast("error", "Rapport non ouvert", ex.Message, null, null);
            }
        }

        // ---------- Mode 0 : pourquoi ce disque n'apparaît pas ----------

        /// <summary>Relit en arrière-plan tous les disques que Windows connaît, même hors ligne ou sans taille.</summary>
        private static void DgLoadList()
        {
            if (_dgListLoading) return;
            _dgListLoading = true;
            Task.Factory.StartNew(delegate
            {
                List<DiagFacts> list;
                string err = null;
                try { list = DiagCollector.ListDisks(); }
                catch (Exception ex) { list = new List<DiagFacts>(); err = ex.Message; }
                DgPost(delegate
                {
                    _dgListLoading = false;
                    _dgList = list;
                    if (err != null) _dgMsg = "Windows n’a pas donné la liste des disques : " + err;
                    if (_diagPanel.Visibility == Visibility.Visible && _dgMode == 0 && _dgState == 1) BuildDiagPage();
                });
            });
        }

        private static void DgReset()
        {
            _dgState = 1;
            _dgRes = null;
            _dgRep = null;
            _dgMsg = "";
            _dgList = null;
            DgLoadList();
            BuildDiagPage();
        }

        private static void BuildDgChoose(StackPanel body, DockPanel foot)
        {
            body.Children.Add(DgPageHeader(delegate
            {
                _dgMsg = ""; _dgQuick.Clear(); _dgQuickLoading.Clear();
                _dgList = null; DgLoadList();
                RefreshDisksAsync(delegate { BuildDiagPage(); });
            }));
            body.Children.Add(DgModeCards());
            body.Children.Add(DgStepper(DgSteps, 0));
            if (_dgMsg.Length > 0) body.Children.Add(RcNote(_dgMsg, false));

            StackPanel left, right;
            body.Children.Add(DgTwoColumns(out left, out right));
            left.Children.Add(DgSectionLabel("Disques vus par Windows (même hors ligne ou sans taille)"));
            DiagFacts sel = null;
            if (_dgList == null)
            {
                left.Children.Add(new TextBlock { Text = "Lecture des disques…", Foreground = BrH(RcMut), Margin = new Thickness(2, 4, 0, 12) });
                DgLoadList();
            }
            else
            {
                List<FrameworkElement> tiles = new List<FrameworkElement>();
                foreach (DiagFacts f in _dgList)
                {
                    DiagFacts disk = f;
                    bool isSel = _dgSel == f.Number;
                    if (isSel) sel = f;
                    DgTileData t = new DgTileData();
                    t.Number = f.Number; t.Name = f.Model; t.Size = f.Size; t.NoSize = f.Size == 0;
                    t.System = f.IsProtected; t.Offline = f.IsOffline; t.ReadOnly = f.IsReadOnly;
                    t.Bus = f.BusName; t.Icon = DgDiskIcon(f.BusType, f.MediaType);
                    t.Style = f.PartitionStyle == 2 ? "GPT" : f.PartitionStyle == 1 ? "MBR" : "Non initialisé";
                    t.Quick = DgQuickOf(f.Number, f.Size, f.Model);
                    t.Selected = isSel;
                    if (f.IsOffline || f.Size == 0 || f.IsReadOnly || f.PartitionStyle == 0) { t.Pill = "À analyser"; t.PillKind = "warn"; }
                    if (f.IsProtected) t.Note = "Disque du PC : analysé en lecture seule, jamais corrigé.";
                    tiles.Add(DgTile(t, delegate
                    {
                        if (_dgWorking) return;
                        _dgSel = disk.Number; _dgMsg = "";
                        BuildDiagPage();
                    }));
                }
                if (_dgList.Count == 0)
                    left.Children.Add(new TextBlock { Text = "Aucun disque vu par Windows. Branchez le disque, puis utilisez le poste de tri pour savoir où il casse.", Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 0, 12) });
                left.Children.Add(DgTileGrid(tiles));
                DgLoadQuick(_dgList);
            }
            left.Children.Add(DgHelpBox());

            right.Children.Add(new TextBlock { Text = sel != null ? "Analyse du disque " + sel.Number : "Pourquoi ce disque n’apparaît pas ?", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            right.Children.Add(new TextBlock { Text = sel != null ? (sel.Model.Length > 0 ? sel.Model : "Disque inconnu") + " · " + DiagReportData.DescribeState(sel) : "Choisissez le disque qui n’apparaît pas dans l’Explorateur.", Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12) });
            right.Children.Add(DgGreenNote("Lecture seule pendant l’analyse : rien n’est modifié."));
            right.Children.Add(DgGreenNote("Chaque constat est montré avec sa preuve."));
            right.Children.Add(DgGreenNote("Une correction n’est faite qu’avec votre accord, puis relue."));
            Button go = DgPanelButton(sel != null ? "Analyser le disque " + sel.Number : "Analyser le disque", true);
            go.IsEnabled = sel != null && !_dgWorking;
            go.Click += delegate { if (sel != null) DgStartAnalyze(sel.Number, false); };
            right.Children.Add(go);
        }

        /// <summary>Recueille en lecture seule les faits du disque, puis les interprète (DgAnalyzed).</summary>
        private static void DgStartAnalyze(uint number, bool afterFix)
        {
            if (_dgWorking) return;
            _dgWorking = true;
            _dgNumber = number;
            _dgStep = -1; _dgSubDone = 0; _dgSubTotal = 0;
            _dgMsg = "";
            if (!afterFix) _dgState = 2;
            _dgCts = new CancellationTokenSource();
            CancellationToken tok = _dgCts.Token;
            BuildDiagPage();
            Task.Factory.StartNew(delegate
            {
                DiagCollector.Collected col = null;
                string err = null;
                try
                {
                    col = DiagCollector.Collect(number,
                        delegate(int i, string name) { DgPost(delegate { _dgStep = i; _dgSubDone = 0; _dgSubTotal = 0; if (_dgTick != null) _dgTick(); }); },
                        delegate(int done, int total) { DgPost(delegate { _dgSubDone = done; _dgSubTotal = total; if (_dgTick != null) _dgTick(); }); },
                        tok);
                }
                catch (Exception ex) { err = ex.Message; }
                bool cancelled = tok.IsCancellationRequested;
                DgPost(delegate { DgAnalyzed(cancelled ? null : col, err, cancelled, afterFix); });
            });
        }

        // État 2 : analyse en cours, étape par étape, annulable.
        private static void BuildDgAnalyzing(StackPanel body, DockPanel foot)
        {
            body.Children.Add(RcTitle("Analyse du disque " + _dgNumber, "Lecture seule : rien n’est modifié pendant l’analyse."));
            body.Children.Add(DgStepper(DgSteps, 1));
            StackPanel list = new StackPanel();
            body.Children.Add(RcCard(list, new Thickness(0)));
            List<Border> dots = new List<Border>();
            List<TextBlock> tags = new List<TextBlock>();
            for (int i = 0; i < DiagCollector.StepNames.Length; i++)
            {
                if (i > 0) list.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                Border dot; TextBlock tag;
                list.Children.Add(DgStepRow(DiagCollector.StepNames[i], out dot, out tag));
                dots.Add(dot); tags.Add(tag);
            }
            TextBlock note = new TextBlock { Foreground = BrH(RcMut), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
            body.Children.Add(note);
            body.Children.Add(RcNote("La lecture de contrôle s’arrête d’elle-même sur un disque trop lent : elle ne s’acharne jamais.", true));
            _dgTick = delegate
            {
                DgSetDots(dots, tags, _dgStep);
                note.Text = _dgStep == 4 && _dgSubTotal > 0 ? "Lecture de contrôle : zone " + _dgSubDone + " sur " + _dgSubTotal : "";
            };
            _dgTick();
            Button stop = RcButton("Arrêter", false);
            stop.Click += delegate { if (_dgCts != null) _dgCts.Cancel(); stop.IsEnabled = false; };
            DgFootButton(foot, stop, true);
        }

        // État 4 : corrections en cours, puis relecture.
        private static void BuildDgFixing(StackPanel body)
        {
            body.Children.Add(RcTitle("Corrections en cours", "Disque " + (_dgRes != null ? _dgRes.Facts.Number.ToString() : "") + " · ne débranchez pas le disque."));
            body.Children.Add(DgStepper(DgSteps, 3));
            StackPanel list = new StackPanel();
            body.Children.Add(RcCard(list, new Thickness(0)));
            List<Border> dots = new List<Border>();
            List<TextBlock> tags = new List<TextBlock>();
            for (int i = 0; i < _dgFixLabels.Count; i++)
            {
                if (i > 0) list.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                Border dot; TextBlock tag;
                list.Children.Add(DgStepRow(_dgFixLabels[i], out dot, out tag));
                dots.Add(dot); tags.Add(tag);
            }
            _dgTick = delegate { DgSetDots(dots, tags, _dgFixIdx); };
            _dgTick();
        }

        private static FrameworkElement DgStepRow(string name, out Border dot, out TextBlock tag)
        {
            Grid row = new Grid { Margin = new Thickness(14, 9, 14, 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dot = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            row.Children.Add(dot);
            TextBlock t = new TextBlock { Text = name, Foreground = BrH(RcInk), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(t, 1);
            row.Children.Add(t);
            tag = new TextBlock { FontSize = 12, Foreground = BrH(RcMut) };
            Grid.SetColumn(tag, 2);
            row.Children.Add(tag);
            return row;
        }

        private static void DgSetDots(List<Border> dots, List<TextBlock> tags, int current)
        {
            for (int i = 0; i < dots.Count; i++)
            {
                bool done = i < current, cur = i == current;
                dots[i].Background = BrH(done ? "#1E8E3E" : cur ? "#1D5BD8" : "#C9D3E2");
                ((TextBlock)dots[i].Child).Text = done ? "✓" : (i + 1).ToString();
                tags[i].Text = done ? "fait" : cur ? "en cours" : "";
            }
        }
    }
}

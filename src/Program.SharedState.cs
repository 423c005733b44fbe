/*
 * Shared static state for the partial Program class: app settings, capture and deploy image paths,
 * disk and partition caches, and the working state of the screens (cloning, disk choice, PC Care,
 * recovery, repair, disk sorting). It also holds the fixed lookup tables and small holder classes
 * those screens fill in. The only code here is field initializers and a few property getters.
 * AppSettings.Load runs when the Program type is first initialized, so an exception thrown there
 * would surface as a TypeInitializationException. Most fields are plain mutable statics with no
 * locking of their own, and several tables are parallel arrays read by the same index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DiskCloner.Diag;
using DiskCloner.Recovery;
using DiskCloner.Repair;
using DiskCloner.Tri;

namespace DiskCloner {
    public static partial class Program {
        /// <summary>
        /// Starts empty rather than null, so string comparisons and displays work before any PC
        /// Care tab is chosen.
        /// </summary>
        private static string _pcCareCurrent = "";

        // Reglages de l'application, persistes d'une session a l'autre.
        private static AppSettings _settings = AppSettings.Load();

        // L'image de la CAPTURE courante et l'image du DEPLOIEMENT courant.
        private static string _captureImagePath = "";
        /// <summary>
        /// Kept apart from _captureImagePath so choosing an image for one flow leaves the other
        /// flow's choice untouched.
        /// </summary>
        private static string _deployImagePath = "";

        // Cle de l'image a laquelle appartient le compteur _deployedCountForImage.
        private static string _lastImageTargetKey = "";
        /// <summary>
        /// Defaults to 0. It only makes sense together with _lastImageTargetKey, since a count is
        /// tied to one image key.
        /// </summary>
        private static int _deployedCountForImage;
        // Disques occupes par un clonage en cours.
        private static readonly HashSet<uint> _busyDisks = new HashSet<uint>();
        /// <summary>
        /// Empty string as the start value, so a first comparison with a real key never matches.
        /// </summary>
        private static string _lastPairKey = "";
        // Cache des informations calculees en arriere-plan
        private static List<DiskInfo> _allDisks = new List<DiskInfo>();
        /// <summary>
        /// Partition lists kept by string key, so a disk's layout can be read again without a new
        /// scan.
        /// </summary>
        private static readonly Dictionary<string, List<PartitionInfo>> _partCache = new Dictionary<string, List<PartitionInfo>>();
        /// <summary>
        /// Keys whose partition load is pending. Because it is a set, adding a key that is already
        /// present leaves a single entry.
        /// </summary>
        private static readonly HashSet<string> _partLoading = new HashSet<string>();
        // Six largeurs communes, appliquées à toutes les lignes de tous les
        // disques.
        private static readonly GridLength[] ColumnWidths = new GridLength[] {
            new GridLength(1.5, GridUnitType.Star), new GridLength(1, GridUnitType.Star),
            new GridLength(1, GridUnitType.Star), new GridLength(1.1, GridUnitType.Star),
            new GridLength(1.6, GridUnitType.Star), new GridLength(2.8, GridUnitType.Star) };

        // État de santé déjà lu.
        private static readonly Dictionary<string, KeyValuePair<DateTime, DiskDiagnostics>> _healthCache = new Dictionary<string, KeyValuePair<DateTime, DiskDiagnostics>>();
        /// <summary>
        /// Diagnostic reads still in progress, stored as Task objects keyed the same way as
        /// _healthCache. Dictionary is not safe for concurrent writes, so any access from pool
        /// threads has to be serialized.
        /// </summary>
        private static readonly Dictionary<string, Task<DiskDiagnostics>> _healthRunning = new Dictionary<string, Task<DiskDiagnostics>>();
        /// <summary>
        /// A private bare object declared next to the two health maps, usable only as a monitor
        /// token.
        /// </summary>
        private static readonly object _healthLock = new object();
        private static List<string> _sysprepOldAccounts = new List<string>();
        private static string _unattendPassword = "";
        // Journal d'activite
        private static readonly List<ActivityItem> _acts = new List<ActivityItem>();

        // Une ligne = un disque : barre, pourcentage, libelle d'etat.
        private sealed class BlRow {
            /// <summary>
            /// The volume that this row displays.
            /// </summary>
            public BlVolume Vol;
            public TextBlock Pct, State;
            public Border Fill;
            public Border Frame;
            public ColumnDefinition Done, Rest;
            public bool Finished, Gone;
            public DateTime T0;
            /// <summary>
            /// -1 lies outside the 0–100 percent range, so it marks a row that has not yet recorded
            /// a starting percentage.
            /// </summary>
            public double Pct0 = -1;
        }
        /// <summary>
        /// Internal and not readonly, so other code in the assembly can change it at run time. 1500
        /// ms is 1.5 s, or 40 ticks a minute.
        /// </summary>
        internal static int BlPollMs = 1500;

        // ===== Vue « choix des disques » : Mode / Source / Destination + disques =====
        private static int _dgState = 1;
        /// <summary>
        /// Disk numbers are uint, and a long holds every uint value (up to 4294967295) plus -1.
        /// That lets -1 mean "no disk selected" without colliding with a real number.
        /// </summary>
        private static long _dgSel = -1;
        private static List<string> _dgFixLabels = new List<string>();
        /// <summary>
        /// Quick diagnostic results kept by string key. _dgQuickLoading below marks the keys whose
        /// result is still pending.
        /// </summary>
        private static readonly Dictionary<string, DiagQuick> _dgQuick = new Dictionary<string, DiagQuick>();
        private static readonly HashSet<string> _dgQuickLoading = new HashSet<string>();

        /// <summary>
        /// Disk numbers in a set, so recording the same disk twice has no extra effect.
        /// </summary>
        private static readonly HashSet<uint> _goneDisks = new HashSet<uint>();
        /// <summary>
        /// A per-disk failure counter. A missing key reads as no entry at all, not as zero, so the
        /// caller has to check TryGetValue or ContainsKey.
        /// </summary>
        private static readonly Dictionary<uint, int> _probeFails = new Dictionary<uint, int>();

        /// <summary>
        /// WeakReference does not keep its target alive. Once an element is collected its Target
        /// becomes null, so each reader must check it before use, and dead entries stay in the list
        /// until removed.
        /// </summary>
        private static readonly List<WeakReference> _heroes = new List<WeakReference>();

        /// <summary>
        /// Unlike _heroes, these lists hold strong references, so their elements stay alive while
        /// they are listed.
        /// </summary>
        private static readonly List<Border> _mainHeroes = new List<Border>();
        private static readonly List<Grid> _mainSlots = new List<Grid>();

        /// <summary>
        /// uint.MaxValue (4294967295) is the largest uint, so it stands for "no disk" rather than a
        /// real disk number.
        /// </summary>
        private static uint _partsDiskNumber = uint.MaxValue;

        // ============ PC CARE ============

        private sealed class PcCareTabInfo {
            public string Key;
            public string Name;
            public string Icon;
            public string ColorHex;
            public string Subtitle;
        }

        private static readonly PcCareTabInfo[] PcCareTabs = new PcCareTabInfo[] {
            new PcCareTabInfo { Key="dashboard", Name="Tableau de bord", Icon="📊", ColorHex="#1565C0",
                Subtitle="Une seule vue sur les cinq catégories." },
            new PcCareTabInfo { Key="cleanup", Name="Nettoyage", Icon="🧹", ColorHex="#1565C0",
                Subtitle="Fichiers temporaires, caches, corbeille — mesurés, jamais devinés." },
            new PcCareTabInfo { Key="startup", Name="Démarrage", Icon="🚀", ColorHex="#2563EB",
                Subtitle="Ce qui se lance avec Windows, et le temps de démarrage réel." },
            new PcCareTabInfo { Key="security", Name="Sécurité", Icon="🛡\uFE0F", ColorHex="#1E8E3E",
                Subtitle="Lecture seule : rien n'est modifié sans vous." },
            new PcCareTabInfo { Key="programs", Name="Programmes", Icon="🗑\uFE0F", ColorHex="#D9364A",
                Subtitle="Programmes installés et résidus possibles après désinstallation." },
            new PcCareTabInfo { Key="hardware", Name="Matériel", Icon="🔧", ColorHex="#7C3AED",
                Subtitle="Batterie, fiabilité Windows, mémoire vive." }
        };

        // Dashboard : les details par categories restent dans leurs onglets.
        private static readonly Dictionary<string, string> _careSummary
            = new Dictionary<string, string>();

        // Le niveau de chaque carte.
        private static readonly Dictionary<string, string> _careSummaryKind
            = new Dictionary<string, string>();

        // ============ Recovery ============
        private static bool _rcFragile = true;
        /// <summary>
        /// Both state fields start at 1, not at 0.
        /// </summary>
        private static int _rcState = 1;
        private static int _rcCase = 1;
        /// <summary>
        /// GetCultureInfo returns a cached, read-only culture. Formatting with it uses
        /// French-Canadian conventions whatever the user's system culture is, so 1234.5 with "N1"
        /// comes out space-grouped with a decimal comma, as 1 234,5.
        /// </summary>
        private static readonly System.Globalization.CultureInfo RcCulture
            = System.Globalization.CultureInfo.GetCultureInfo("fr-CA");
        private static string _rcExpDestText = "";
        private static readonly List<PartitionCandidate> _rcParts = new List<PartitionCandidate>();
        private static string _rcCurTable = "";
        private static string _rcPartDisk = "";
        /// <summary>
        /// RcPartBadge, RcPartLabel and RcPartColor are read by the same index, so all three must
        /// keep four entries in the same order. Index 3 pairs the "?" badge with the backup-copy
        /// label and the slate colour.
        /// </summary>
        private static readonly string[] RcPartBadge = { "NTFS", "exFAT", "FAT", "?" };
        private static readonly string[] RcPartLabel = { "Volumes NTFS", "Volumes exFAT",
            "Volumes FAT", "Copies de secours" };
        private static readonly string[] RcPartColor = { "#1D5BD8", "#0E7490", "#B45309", "#64748B" };
        private static readonly List<string> _rcVols = new List<string>();
        private static readonly List<RcItem> _rcItems = new List<RcItem>();
        private static string _rcScanName = "", _rcScanStatus = "";
        /// <summary>
        /// A negative start value, distinct from any real progress reading.
        /// </summary>
        private static double _rcPct = -1;
        /// <summary>
        /// One counter for each of the eight indexes shared by RcKindBadge, RcKindLabel and
        /// RcKindColor. It is not readonly, so the whole array can be replaced, for example by a
        /// fresh new int[8].
        /// </summary>
        private static int[] _rcKinds = new int[8];
        /// <summary>
        /// -1 is outside the valid kind indexes 0–7, so it means no kind has been found yet.
        /// </summary>
        private static int _rcLastFoundKind = -1;
        /// <summary>
        /// Each of the three kind tables has eight entries. Index 7 pairs the ZIP badge with the
        /// label "Autres", and index 0 pairs JPG with "Photos".
        /// </summary>
        private static readonly string[] RcKindBadge = { "JPG", "PNG", "PDF", "DOC", "XLS",
            "PPT", "MP4", "ZIP" };
        private static readonly string[] RcKindLabel = { "Photos", "Images PNG", "PDF", "Word",
            "Excel", "PowerPoint", "Vidéos", "Autres" };
        private static readonly string[] RcKindColor = { "#1D5BD8", "#0E7490", "#C8283F", "#2B579A",
            "#1E7145", "#B7472A", "#6D28D9", "#64748B" };
        private static string _rcWarning = "";
        /// <summary>
        /// Starts true, so no failure is reported before any export has been tried.
        /// </summary>
        private static bool _rcExportOk = true;

        /// <summary>
        /// Holds flags plus two free-space amounts as ulong, which cannot hold negative values. Why
        /// defaults to "" so it is never null unless something sets it that way.
        /// </summary>
        internal sealed class ExtendAnalysis {
            public bool CanExtendDirectly, CanMaximize, FreeBeforeOnly;
            public ulong FreeAfter, FreeBefore;
            public string Why = "";
        }

        /// <summary>
        /// Brush instances kept by string key.
        /// </summary>
        private static readonly Dictionary<string, Brush> _rcBrushes = new Dictionary<string, Brush>();

        // ===== Reparation guidee =====
        private static int _rpState = 1;
        private static string _rpMapFile = "", _rpError = "", _rpPhase = "", _rpScanText = "";
        /// <summary>
        /// A negative start value, set apart from any real scan progress.
        /// </summary>
        private static double _rpScanFrac = -1;
        private static readonly List<string> _rpStepNames = new List<string>();
        private static string _rpStepNote = "", _rpReportPath = "";
        /// <summary>
        /// A set of RepairAction values, so an action is either present or absent, and adding it
        /// twice changes nothing.
        /// </summary>
        private static readonly HashSet<RepairAction> _rpOff = new HashSet<RepairAction>();
        /// <summary>
        /// Five step names, at indexes 0–4.
        /// </summary>
        private static readonly string[] RpSteps = { "Choisir la copie", "Constats", "Plan", "Réparation", "Rapport" };

        private static int _rsState = 1;
        /// <summary>
        /// All three options start switched on.
        /// </summary>
        private static bool _rsFragile = true, _rsThermal = true, _rsNewSig = true;
        private static string _rsEstimate = "", _rsError = "", _rsNote = "", _rsReportPath = "";
        /// <summary>
        /// The text shown until a temperature value replaces it.
        /// </summary>
        private static string _rsTempText = "non annoncée";
        /// <summary>
        /// Five step names for this flow, at indexes 0–4.
        /// </summary>
        private static readonly string[] RsStepNames = { "Préparation", "Passe rapide", "Zones difficiles", "Contrôle", "Finalisation" };

        private static int _sfState = 1, _sfPhys = 512;
        private static string _sfMedia = "", _sfRefusal = "";
        private static string _sfMapFile = "", _sfTyped = "", _sfTypedHdd = "";
        private static double _sfScanFrac = -1;
        private static string _sfScanText = "", _sfError = "", _sfReportPath = "";
        private static string _sfTempText = "non annoncée";
        /// <summary>
        /// Four step names, one fewer than RpSteps and RsStepNames.
        /// </summary>
        private static readonly string[] SfSteps = { "Choisir le disque", "Secteurs visés", "Réparation", "Résultat" };

        /// <summary>
        /// Mutable, unlike the readonly tables. #1565C0 is the same colour as the first two PC Care
        /// tabs and the NavBar of "signature-clair". The themes that set Accent and AccentLight
        /// carry their own pair.
        /// </summary>
        internal static string AccentHex = "#1565C0", AccentLightHex = "#E6F0FB";

        // =====================================================================
        //  THEMES
        // =====================================================================

        internal static readonly List<AppTheme> Themes = new List<AppTheme> {
            new AppTheme { Id = "signature", Name = "Signature", Sub = "Bleu vif · par défaut",
                Window = "#F3F6FB", Sidebar = "#174A92", NavText = "#DCE8FA", NavHover = "#215AA8",
                NavActiveBg = "#FFFFFF", NavActiveText = "#0F4C9E", NavSection = "#9FC2EE",
                NavDivider = "#2B63B3", NavBar = "#38BDF8",
                NavPal = new[] { "#7DC0FF", "#5EE6D0", "#5EE6A0", "#C4B2FF", "#FF8FA0", "#FFC04D", "#5ED0FF" } },
            new AppTheme { Id = "signature-clair", Name = "Signature clair", Sub = "Pastilles colorées",
                Window = "#F3F6FB", Sidebar = "#F7F8FA", NavText = "#2F3745", NavHover = "#EEF2F7",
                NavActiveBg = "#E3EEFD", NavActiveText = "#0F4C9E", NavSection = "#8A94A6",
                NavDivider = "#E2E5EA", NavBar = "#1565C0", ChipIcons = true },
            new AppTheme { Id = "ciel", Name = "Ciel", Sub = "Bleu clair, aéré",
                Window = "#F7FAFF", Sidebar = "#EAF3FF", NavText = "#23406A", NavHover = "#DCEBFC",
                NavActiveBg = "#FFFFFF", NavActiveText = "#0F4C9E", NavSection = "#6B87AE",
                NavDivider = "#CFE0F5", NavBar = "#1E7BF0",
                Accent = "#1E7BF0", AccentLight = "#E3EFFE", RibbonA = "#3B8DF0", RibbonB = "#1457B8",
                GradA = "#3B8DF0", GradB = "#1E6FD9", PrimaryFace = "#1E4FA0", PrimaryBase = "#123A78",
                NavPal = new[] { "#1E7BF0", "#22C7E8", "#2CC38B", "#7C6CF2", "#E5484D", "#F5A524", "#0EA5C6" },
                CardPal = new[] { "#1E7BF0", "#22C7E8", "#2CC38B", "#7C6CF2", "#E5484D", "#F5A524", "#0EA5C6" } },
            new AppTheme { Id = "menthe", Name = "Menthe", Sub = "Turquoise frais",
                Window = "#F4F8F7", Sidebar = "#FFFFFF", NavText = "#2B4A4A", NavHover = "#F0F8F7",
                NavActiveBg = "#E2F6F3", NavActiveText = "#0B7F78", NavSection = "#6A8583",
                NavDivider = "#DCE9E7", NavBar = "#0FA3A3",
                Accent = "#0FA3A3", AccentLight = "#DDF3F1", RibbonA = "#14B8B8", RibbonB = "#0A6F73",
                GradA = "#14B8B8", GradB = "#0B8A8A", PrimaryFace = "#0B6E70", PrimaryBase = "#064548",
                NavPal = new[] { "#0FA3A3", "#3B82F6", "#84CC16", "#F59E0B", "#E5484D", "#F59E0B", "#0EA5A5" },
                CardPal = new[] { "#0FA3A3", "#3B82F6", "#6FAE12", "#F59E0B", "#E5484D", "#F59E0B", "#0EA5A5" } },
            new AppTheme { Id = "lavande", Name = "Lavande", Sub = "Violet doux",
                Window = "#FAF9FF", Sidebar = "#F3F1FF", NavText = "#3B3566", NavHover = "#E9E6FF",
                NavActiveBg = "#6D5DF6", NavActiveText = "#FFFFFF", NavSection = "#7C779F",
                NavDivider = "#E1DDFA", NavBar = "#6D5DF6",
                Accent = "#6D5DF6", AccentLight = "#ECE9FF", RibbonA = "#7C6BF8", RibbonB = "#4A3DD6",
                GradA = "#7C6BF8", GradB = "#5B4AE0", PrimaryFace = "#4A3DB8", PrimaryBase = "#2E2680",
                NavPal = new[] { "#6D5DF6", "#3B9CFF", "#2CC3A0", "#F472B6", "#E5484D", "#F5A524", "#3B9CFF" },
                CardPal = new[] { "#6D5DF6", "#3B9CFF", "#2CC3A0", "#F472B6", "#E5484D", "#F5A524", "#3B9CFF" } }
        };

        // ===== Tri des disques =====
        private static int _tsView = 1;
        private static List<TriDevice> _tsBaseDevs = new List<TriDevice>();
        private static HashSet<string> _tsBaseDisks = new HashSet<string>();
        /// <summary>
        /// DateTime.MinValue is earlier than any real time, so it reads as "not yet seen".
        /// </summary>
        private static DateTime _tsFirstSeen = DateTime.MinValue;
        private static TriArrival _tsArrival = new TriArrival();
        private static readonly List<string> _tsTried = new List<string>();
        private static string _tsNoise = "", _tsBios = "";
        private static string _tsActionNote = "";
        /// <summary>
        /// Built with a 30-minute span when the type is initialized.
        /// </summary>
        private static IdleTimer _tsIdle = new IdleTimer(TimeSpan.FromMinutes(30));
        private static string _tsLogDay = "";
        /// <summary>
        /// DateTime.MinValue means any comparison against the current time finds this moment
        /// already passed.
        /// </summary>
        private static DateTime _tsNextCollectAt = DateTime.MinValue;
        private static string _tsCollectNote = "";

        private sealed class DiskHealthPair { public DiskInfo Disk; public DiskHealthInfo Health; public string RoleLabel = ""; }

        // Une case disque du sélecteur Source/Destination.

        private sealed class DgTileData {
            /// <summary>
            /// The disk number, the same uint kind used by _busyDisks and _goneDisks.
            /// </summary>
            public uint Number;
            public ulong Size;
            public bool System;
            public bool Offline, ReadOnly, NoSize;
            public DiagQuick Quick;
            public bool Selected;
            public string Name = "", Sub = "", Note = "";
            /// <summary>
            /// WPF path markup in a 24-unit box. It draws a rectangle from (3,4) to (21,20), a
            /// circle of radius 4 starting at (12,7), and a line from (7,17) to (11,17). The arc
            /// ends at 12.01 instead of 12 because an arc whose end equals its start draws nothing.
            /// Ending 0.01 away gives an almost full circle centred at (12,11).
            /// </summary>
            public string Icon = "M3,4 L21,4 L21,20 L3,20 Z M12,7 A4,4 0 1 0 12.01,7 Z M7,17 L11,17";
            public string NoteColor = "#5B6B85";
            public string Bus = "", Style = "", Media = "";
            public bool Enabled = true;
            /// <summary>
            /// Pill starts empty and PillKind starts as "gray".
            /// </summary>
            public string Pill = "", PillKind = "gray";
        }

        private sealed class HeroHandle {
            public FrameworkElement Root;
            /// <summary>
            /// Takes a single bool.
            /// </summary>
            public Action<bool> Set;
        }

        internal sealed class BarSeg {
            public string Title = "", Sub = "", Kind = "data";
            /// <summary>
            /// A double holds whole byte counts exactly up to 2^53, about 9 PB, which is enough for
            /// disk sizes.
            /// </summary>
            public double Bytes;
        }

        private sealed class MaximizeProgressWin {
            public Window Win;
            /// <summary>
            /// Receives a string and a double on each call.
            /// </summary>
            public Action<string, double> Update;
        }

        private sealed class MultiRow {
            public DiskInfo Disk;
            public Border Card, Chip;
            public TextBlock Detail, ChipText, NameText;
            public ProgressBar Bar;
            public TextBlock Pct, Speed, Eta;
            /// <summary>
            /// Each row gets its own CloneProgressState, so rows never share progress counters.
            /// </summary>
            public CloneProgressState State = new CloneProgressState();
            public bool Done, Success, Cancelled, Verified, Handled;
            public string Error = "", Outcome = "";
            public double Seconds;
            public IdentityResult Identity;
            public double AvgMBs;
            /// <summary>
            /// A token source per row, separate from MultiCtx.Cts, so a single row can be cancelled
            /// on its own.
            /// </summary>
            public CancellationTokenSource Cts;
            public bool Busy;
            public string LastKind, LastText;
            public ActivityItem Act;
            public Button RetryBtn;
        }

        // Un tableau de bord par clonage lance.
        private sealed class MultiCtx {
            public List<MultiRow> Rows = new List<MultiRow>();
            /// <summary>
            /// Maps each CheckBox to its disk, so a checked box can be turned back into the disk it
            /// stands for.
            /// </summary>
            public Dictionary<CheckBox, DiskInfo> Choices = new Dictionary<CheckBox, DiskInfo>();
            public bool Deploy, Running, Smart, Starting, Ending;
            public Window Dlg;
            public DiskInfo Source;
            public string ImagePath;
            public ImageInfo Image;
            public ShrinkPlan ShrinkBase;
            public UnattendSettings Unattend;
            public Button StartBtn, CancelBtn, CloseBtn, AddBtn;
            public StackPanel SelectionPanel, ProgressPanel;
            public CheckBox Confirm;
            public TextBlock Validation;
            public TextBlock CountNumber, CountLabel, WriteHint, OverallText, ElapsedText;
            public ProgressBar OverallBar;
            public long TotalBytes;
            public CancellationTokenSource Cts;
            /// <summary>
            /// Initial count 1 and maximum 1, so only one holder at a time can pass. A Release past
            /// the maximum throws SemaphoreFullException.
            /// </summary>
            public SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
            /// <summary>
            /// No initializer, so it stays null until something assigns it.
            /// </summary>
            public SemaphoreSlim CopySlots;
            public Stopwatch Clock;
            public DispatcherTimer Timer;
            /// <summary>
            /// Recounted on every read by walking Rows. With three rows, two of them Busy, it
            /// returns 2.
            /// </summary>
            public int ActiveRows { get { int i = 0; foreach (MultiRow r in Rows) if (r.Busy) i++; return i; } }
            // Grille des cartes.
            public UniformGrid CardsGrid;
        }

        public sealed class ParallelChoice {
            public int Value { get; set; }
            public string HeaderLabel { get; set; }
            /// <summary>
            /// Returns HeaderLabel, so both names always show the same text.
            /// </summary>
            public string Name { get { return HeaderLabel; } }
        }

        internal sealed class DiskPick {
            public DiskInfo Disk;
            /// <summary>
            /// Reads straight through to Disk, so it throws NullReferenceException if Disk was
            /// never set.
            /// </summary>
            public string HeaderLabel { get { return Disk.PickerLabel; } }
        }

        /// <summary>
        /// Wraps a Control and reports its checked state without the caller needing to know the
        /// control's type.
        /// </summary>
        private sealed class ToggleButton_ {
            public Control Control;
            public ToggleButton_(Control c) { Control = c; }
            public bool Checked {
                get {
                    CheckBox cb = Control as CheckBox;
                    // IsChecked is a nullable bool, so an indeterminate (null) state counts as
                    // unchecked.
                    if (cb != null) return cb.IsChecked == true;
                    RadioButton rb = Control as RadioButton;
                    if (rb != null) return rb.IsChecked == true;
                    // Any control that is neither a CheckBox nor a RadioButton reports false.
                    return false;
                }
            }
        }

        public sealed class BsodTargetItem {
            public string Label { get; set; }
            public bool Online { get; set; }
            public DiskInfo Disk { get; set; }
            /// <summary>
            /// Returns Label, so a WPF list with no item template or DisplayMemberPath shows the
            /// label text.
            /// </summary>
            public override string ToString() { return Label; }
        }

        private sealed class WelcomeOp {
            public string Title;
            public string Desc;
            public string Color;
            public Geometry Icon;
            /// <summary>
            /// Run when this entry is opened.
            /// </summary>
            public Action Open;
        }
    }
}

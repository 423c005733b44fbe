/*
 * Handles two dialogs: converting a disk between MBR and GPT, and the shared state of the
 * blue-screen repair window. Conversion runs in a fixed order: BeginAnalysis resets the page and
 * returns a run number, and ShowAnalysis shows the plan only if that number is still current. Then
 * BeginConvert confirms with the user and locks the screen, PrepareCall captures the plan for a
 * background call, and EndConvert and ShowConvertResult restore the screen and reselect the disk.
 * DetailGrid builds label/value rows. BsodRepairContext holds the controls, the mounted offline
 * Windows and the analysis target, and small nested classes carry that context into background
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // =================================================================
        // Conversion MBR / GPT : analyse du disque choisi et conversion.
        // =================================================================
        private sealed partial class ConvertPage
        {
            // Début de l'analyse du disque choisi (avant la lecture du plan, AnalyzeMachine) :
            // false si aucun disque n'est choisi.
            internal bool BeginAnalysis(DiskInfo d, out int run)
            {
                // The run number is how ShowAnalysis detects a stale result. Each new selection
                // increments counter, so an analysis started for an earlier disk finishes with a
                // number that no longer matches and is dropped.
                run = ++counter;
                selected = d;
                // The plan and the mbr2gpt flag are cleared and the button disabled before
                // anything else. Until ShowAnalysis succeeds, BeginConvert and PrepareCall cannot
                // act on the previous disk's plan.
                plan = null;
                viaMbr2Gpt = false;
                convertBtn.IsEnabled = false;
                convertBtn.Content = "Convertir";
                resultHost.Children.Clear();
                // With no disk the page stays in its cleared state and the caller skips the
                // analysis.
                if (d == null)
                    return false;

                diskLine.Text = d.DisplayName + "  ·  " + d.SizeFormatted + "  ·  " + d.BusTypeName
                              + "  ·  style actuel : " + d.PartitionStyleName
                              + (d.IsProtected ? "  ·  disque système de ce PC" : "");
                // The hero shows the current style and its target: style 1 gives "MBR" → "GPT",
                // style 2 gives "GPT" → "MBR", and any other value shows a dash on both sides.
                setHero(d.PartitionStyle == 1 ? "MBR" : d.PartitionStyle == 2 ? "GPT" : "—",
                        d.PartitionStyle == 1 ? "GPT" : d.PartitionStyle == 2 ? "MBR" : "—");
                resultHost.Children.Add(Tb("Analyse du disque en cours…", 12.5, FontWeights.Normal, textSecondary,
                    new Thickness(0, 0, 0, 10)));
                return true;
            }

            // Fin de l'analyse : le plan de DiskConvertService.Plan (ou l'erreur de lecture) est affiché.
            internal void ShowAnalysis(DiskInfo d, int run, ConvertPlan p, string error)
            {
                // Une autre sélection a eu lieu pendant l'analyse
                if (run != counter)
                    return;

                // The "analysis in progress" placeholder added by BeginAnalysis is removed here,
                // whatever the outcome.
                resultHost.Children.Clear();
                // A null plan means the read failed, and only the error text is shown. The button
                // stays disabled because BeginAnalysis left it that way.
                if (p == null)
                {
                    AddConvertCard(resultHost, "error", "Analyse impossible", error);
                    return;
                }
                // The plan is stored before the protected-disk branch, so BeginConvert can still
                // read plan.To and plan.WindowsDisk when the system disk goes through mbr2gpt.
                plan = p;

                // For the running system disk, the plan's Feasible flag is never checked. Only
                // MBR→GPT through the external tool is allowed, and this branch always returns
                // before the partition list is built.
                if (d.IsProtected)
                {
                    if (p.From == "MBR")
                    {
                        string tool = DiskConvertService.SystemMbr2GptAvailable();
                        // An empty string from SystemMbr2GptAvailable means the tool was not
                        // found, and the disk then gets an error card with no way to convert.
                        if (tool.Length > 0)
                        {
                            // This flag decides the path PrepareCall hands to the background call.
                            // It also adds the mbr2gpt warning to the confirmation text.
                            viaMbr2Gpt = true;
                            AddConvertCard(resultHost, "info", "Disque système en cours d'utilisation",
                                "Cette conversion utilisera l'outil officiel de Microsoft (mbr2gpt) : c'est la seule méthode sûre pendant que Windows fonctionne. Il vérifie d'abord le disque, puis convertit sans perte. Après la conversion, vous devrez passer le BIOS en mode UEFI.");
                            convertBtn.Content = "Convertir en GPT (mbr2gpt)";
                            convertBtn.IsEnabled = true;
                        }
                        else
                        {
                            AddConvertCard(resultHost, "error", "Conversion impossible",
                                "L'outil officiel mbr2gpt est introuvable sur ce PC (Windows 10 version 1703 ou plus récent requis).");
                        }
                    }
                    else
                    {
                        AddConvertCard(resultHost, "error", "Conversion impossible",
                            "Ce disque GPT contient le Windows qui fonctionne actuellement : le convertir en MBR pendant son utilisation est impossible. Branchez-le sur un autre ordinateur (ou démarrez la version bootable) pour le convertir.");
                    }
                    return;
                }

                // An infeasible plan shows the service's own error text and leaves the button
                // disabled.
                if (!p.Feasible)
                {
                    AddConvertCard(resultHost, "error", "Conversion impossible en l'état", p.Error);
                    return;
                }

                convertBtn.Content = "Convertir en " + p.To;
                convertBtn.IsEnabled = true;
                AddConvertCard(resultHost, "success", "Conversion possible", p.WindowsDisk
                    ? "Un système Windows a été détecté sur ce disque : le démarrage sera reconstruit pour le mode " + (p.To == "GPT" ? "UEFI" : "BIOS/Legacy") + "."
                    : "Aucun Windows détecté sur ce disque : il s'agit d'un disque de données, aucune reconstruction de démarrage n'est nécessaire.");

                StackPanel parts = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                // The header counts only partitions that are kept. The loop below still draws
                // dropped ones, greyed and struck through. With 5 parts of which 1 is dropped, the
                // header reads "PARTITIONS (4)" and 5 cards appear.
                parts.Children.Add(Tb("PARTITIONS (" + p.Parts.Count(c => !c.Dropped) + ")", 11, FontWeights.Bold,
                    (Brush)_window.FindResource("TextMuted"), new Thickness(0, 4, 0, 6)));

                int index = 0;
                foreach (ConvPart part in p.Parts)
                {
                    // The index counts every part, dropped ones included, so the numbers match the
                    // plan's order and not the count in the header.
                    index++;
                    Border card = new Border
                    {
                        BorderBrush = BrH("#E1E7F0"), BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 7, 12, 7),
                        Margin = new Thickness(0, 0, 0, 5),
                        Background = part.Dropped ? BrH("#F7F7F7") : Brushes.White
                    };
                    Grid g = new Grid();
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    g.Children.Add(new TextBlock
                    {
                        Text = index.ToString(), FontWeight = FontWeights.Bold,
                        Foreground = BrH(AccentHex), VerticalAlignment = VerticalAlignment.Center
                    });

                    // Kind is tested before the file system, so an EFI partition formatted FAT32
                    // is labelled as the EFI system partition and not as FAT32 data. Any unlisted
                    // kind or file system falls back to "Données".
                    string kind = part.Kind == "esp" ? "Partition système EFI"
                        : part.Kind == "recovery" ? "Récupération Windows"
                        : part.Kind == "msr" ? "Réservée Microsoft"
                        : part.Kind == "linux" ? "Linux"
                        : part.Kind == "swap" ? "Échange Linux"
                        : part.Fs == "ntfs" ? "Données NTFS"
                        : part.Fs == "fat32" ? "Données FAT32"
                        : part.Fs == "exfat" ? "Données exFAT"
                        : "Données";

                    StackPanel info = new StackPanel();
                    info.Children.Add(new TextBlock
                    {
                        Text = kind + (part.Logical ? "  (lecteur logique)" : ""),
                        FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                        Foreground = part.Dropped ? BrH("#9AA3B5") : textPrimary,
                        TextDecorations = part.Dropped ? TextDecorations.Strikethrough : null
                    });
                    if (part.Note.Length > 0)
                        info.Children.Add(Tb(part.Note, 11, FontWeights.Normal, textSecondary, new Thickness(0, 2, 0, 0)));
                    Grid.SetColumn(info, 1);
                    g.Children.Add(info);

                    TextBlock size = new TextBlock
                    {
                        Text = PartitionInfo.FormatBytes((ulong)part.Sectors * (ulong)p.Sector) + (part.NewlyCreated ? "  · nouvelle" : ""),
                        FontSize = 12, Foreground = textSecondary, VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(size, 2);
                    g.Children.Add(size);

                    card.Child = g;
                    parts.Children.Add(card);
                }
                resultHost.Children.Add(parts);

                // Each shrink step is explained with its amount and start offset, both converted
                // from sectors to bytes with the plan's sector size.
                foreach (ShrinkStep s in p.Shrinks)
                {
                    AddConvertCard(resultHost, "info", "Réduction automatique d'une partition",
                        "Avant la conversion, Windows va réduire de " + PartitionInfo.FormatBytes((ulong)s.RemoveSectors * (ulong)p.Sector)
                        + " la partition qui commence à " + PartitionInfo.FormatBytes((ulong)s.StartLba * (ulong)p.Sector)
                        + " (" + s.Why + "). Ses données sont déplacées par Windows lui-même : rien n'est perdu, et vous n'avez rien à faire.");
                }
                foreach (string w in p.Warnings)
                    AddConvertCard(resultHost, "warning", "À savoir", w);

                // The firmware reminder is only relevant when the disk holds Windows. GPT needs
                // UEFI and MBR needs Legacy/CSM, and a data disk gets neither card.
                if (p.To == "GPT" && p.WindowsDisk)
                    AddConvertCard(resultHost, "info", "Après la conversion",
                        "Le BIOS de l'ordinateur doit démarrer en mode UEFI (désactivez « Legacy » / « CSM ») pour que ce disque démarre.");
                if (p.To == "MBR" && p.WindowsDisk)
                    AddConvertCard(resultHost, "info", "Après la conversion",
                        "Le BIOS de l'ordinateur doit démarrer en mode Legacy/CSM (et non UEFI) pour que ce disque démarre. Le Secure Boot ne s'applique plus.");
            }

            // Début de la conversion (so) : confirmation, écran occupé, fenêtre d'étapes ; null si
            // la conversion n'a pas lieu.
            internal ConvertRun BeginConvert()
            {
                // A null return means nothing was locked or opened, and the caller must not call
                // EndConvert.
                if (selected == null)
                    return null;
                if (!EnsureLicensed())
                    return null;

                ConvertRun run = new ConvertRun { page = this, disk = selected };
                DiskInfo disk = run.disk;
                // The target is derived as in BeginAnalysis, except that any style other than 1 is
                // treated as going to MBR.
                string direction = disk.PartitionStyleName + " → " + (disk.PartitionStyle == 1 ? "GPT" : "MBR");
                StringBuilder msg = new StringBuilder();
                msg.Append("Vous allez convertir le disque " + disk.Number + " (" + disk.DisplayName + ", " + disk.SizeFormatted
                           + ") de " + direction.Replace("→", "vers") + ".\n\n");
                msg.Append("Vos données ne sont pas effacées : seules les tables de partitions sont réécrites, après sauvegarde dans Documents\\PelvoLio, avec annulation automatique en cas d'erreur.\n\n");
                // Only one Windows-specific warning is added, chosen in order: mbr2gpt first, then
                // Windows toward GPT, then Windows toward MBR.
                if (viaMbr2Gpt)
                    msg.Append("⚠ Disque système en cours d'utilisation : conversion par l'outil Microsoft mbr2gpt. Redémarrez ensuite et passez le BIOS en mode UEFI.\n\n");
                else if (plan != null && plan.WindowsDisk && plan.To == "GPT")
                    msg.Append("⚠ Le disque contient Windows : la partition de démarrage devient la partition système EFI (reformatée en FAT32) et le démarrage UEFI est reconstruit. Le BIOS devra être en mode UEFI.\n\n");
                else if (plan != null && plan.WindowsDisk)
                    msg.Append("⚠ Le disque contient Windows : le démarrage est reconstruit en mode Legacy. Le BIOS devra être en mode Legacy/CSM.\n\n");
                // The MBR limits line is added even for data disks, whenever the target is MBR.
                if (plan != null && plan.To == "MBR")
                    msg.Append("Le format MBR est limité à 4 partitions principales et 2 To par partition.\n\n");
                msg.Append("Continuer ?");
                if (!ShowConfirmDialog("Confirmer la conversion", msg.ToString()))
                    return null;

                // From here the screen is locked: busy flag, sleep prevention, and disk, close and
                // convert controls disabled. EndConvert undoes each of these except the convert
                // button, which stays disabled until a new analysis enables it again.
                _isBusy = true;
                NativeMethods.PreventSleep(true);
                convertBtn.IsEnabled = false;
                closeBtn.IsEnabled = false;
                combo.IsEnabled = false;
                setHeroBusy(true);
                resultHost.Children.Clear();
                resultHost.Children.Add(Tb("Conversion en cours… ne débranchez pas le disque.", 13, FontWeights.SemiBold,
                    BrH(AccentHex), new Thickness(0, 0, 0, 10)));

                // The four step labels are shown in the steps window in this order. The background
                // work reports its progress against them.
                StepsWindow cvw = StepsOpen("Conversion du disque " + disk.Number,
                    disk.DisplayName + " · " + disk.SizeFormatted,
                    new[]
                    {
                        "Préparation et sauvegarde de la table",
                        "Mise hors ligne du disque",
                        "Réécriture de la table de partitions",
                        "Reconstruction du démarrage"
                    },
                    "Ne débranchez pas le disque. Vos données ne sont pas effacées : la table d'origine est sauvegardée et rétablie automatiquement en cas d'échec.",
                    dlg);
                cvw.Step(0, "Sauvegarde de la table de partitions actuelle…", -1);
                // The steps window and the log callback are attached to the run so the background
                // call can report progress, and so EndConvert can close the window.
                run.cvw = cvw;
                run.cvLog = run.ReportLog;
                return run;
            }

            // L'appel long, sur un thread de fond : mbr2gpt pour le disque système en marche,
            // sinon réécriture de la table d'après le plan analysé.
            internal ConvertCall PrepareCall(ConvertRun run)
            {
                // The plan and the mbr2gpt flag are copied when the call is prepared. A later
                // change to the page's fields does not change what the background work converts.
                return new ConvertCall { run = run, page = this, pl = plan, sys = viaMbr2Gpt };
            }

            // Fin de la conversion, réussie ou non : fenêtre d'étapes fermée, écran rendu.
            internal void EndConvert(ConvertRun run)
            {
                // Call this only on a run returned by BeginConvert, since it closes run.cvw. It
                // must run whether the conversion succeeded or failed, because it is what turns
                // sleep prevention off again.
                run.cvw.Close();
                _isBusy = false;
                NativeMethods.PreventSleep(false);
                setHeroBusy(false);
                closeBtn.IsEnabled = true;
                combo.IsEnabled = true;
            }

            // Résultat de la conversion, puis disques relus et disque converti resélectionné.
            internal void ShowConvertResult(ConvertRun run, ConvertResult result)
            {
                DiskInfo disk = run.disk;
                // The backup path is appended only when it is non-empty.
                string summary = result.Message
                    + (result.BackupPath.Length > 0 ? "\n\nSauvegarde de l'ancienne table : " + result.BackupPath : "");
                if (result.Success)
                {
                    PlayCompletionSound();
                    ShowResultDialog("success", "Conversion terminée", summary);
                }
                else
                {
                    // A failure that was rolled back shows as a warning, since the original table
                    // was restored. A failure without rollback shows as an error and is reported
                    // as incomplete.
                    ShowResultDialog(result.RolledBack ? "warning" : "error",
                        result.RolledBack ? "Conversion annulée" : "Conversion incomplète", summary);
                }

                // After the refresh, the converted disk is found in _allDisks with run.IsDisk and
                // kept in run.again. The combo is then refilled and, if the disk was found,
                // reselected with run.IsAgain.
                RefreshDisksAsync(null);
                DiskInfo again = run.again = _allDisks.FirstOrDefault(run.IsDisk);
                combo.Items.Clear();
                foreach (DiskInfo c in _allDisks)
                    combo.Items.Add(c);
                if (again != null)
                    combo.SelectedItem = combo.Items.Cast<DiskInfo>().FirstOrDefault(run.IsAgain);
            }
        }

        /// <summary>
        /// Builds a two-column grid of label and value rows, with the labels muted in the first
        /// column.
        /// </summary>
        private sealed class DetailGrid
        {
            public Brush muted;
            public Grid g;
            /// <summary>
            /// Row index of the next AddRow. Each call appends exactly one RowDefinition, so the
            /// index stays equal to the number of rows added so far.
            /// </summary>
            public int row;
            public Border ib;

            public void AddRow(string label, UIElement value)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock l = new TextBlock { Text = label, FontSize = 12.5, Foreground = muted,
                    Margin = new Thickness(0, 0, 8, 10), VerticalAlignment = VerticalAlignment.Top };
                Grid.SetRow(l, row); Grid.SetColumn(l, 0);
                // The value's own margin is replaced to get the same 10-pixel spacing under each
                // row as its label.
                if (value is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 0, 10);
                Grid.SetRow(value, row); Grid.SetColumn(value, 1);
                g.Children.Add(l);
                g.Children.Add(value);
                row++;
            }

            /// <summary>
            /// Hovering the icon animates the border held in ib, which must be set before the
            /// handler is attached.
            /// </summary>
            public void OnIconMouseEnter(object sender, MouseEventArgs e) { Wobble(ib); }
        }

        // =================================================================
        // Écrans bleus : état partagé de la fenêtre de réparation.
        // =================================================================
        private sealed partial class BsodRepairContext
        {
            /// <summary>
            /// State shared by the repair window's handlers and by the nested helpers that run
            /// analyses, repairs and removals.
            /// </summary>
            public Brush textPrimary;
            public Brush textSecondary;
            public Brush muted;
            public Window dlg;
            public ComboBox combo;
            public CheckBox chkAdv;
            public Button autoBtn;
            public Action<bool> setScan;
            public Button analyzeBtn;
            public TextBlock statusText;
            public StackPanel resultHost;
            public TextBox searchBox;
            public Button searchBtn;
            public StackPanel searchHost;
            public TextBox logBox;
            public Action<string> logLine;
            public Button closeBtn;
            public Button repairBtn;
            /// <summary>
            /// The offline Windows currently mounted, if any. It is set by AnalysisRun and released
            /// when the dialog closes.
            /// </summary>
            public BootRepair.MountedWindows mount;
            public BsodTarget target;
            public BsodTargetItem current;
            public Dictionary<string, CheckBox> fixChecks;
            public Func<DiskInfo> systemDisk;
            public Action<string> openInteractive;
            /// <summary>
            /// The disk to preselect in the target list, matched by number in IsPreferredDisk.
            /// </summary>
            public DiskInfo pre;

            public void AppendLog(string s)
            {
                BsodLog(logBox, s);
            }

            public void CloseDialog(object sender, RoutedEventArgs e) { dlg.Close(); }

            public void OnDialogClosed(object sender, EventArgs e)
            {
                // Releasing the mount is attempted only if one exists, and any exception is
                // swallowed so closing the window is never blocked.
                if (mount != null)
                {
                    try { BootRepair.ReleaseWindows(mount); }
                    catch { }
                }
            }

            public void RunSearch(object sender, RoutedEventArgs e)
            {
                // Each search replaces the previous result and shows either one card or a hint
                // giving example code and name formats.
                searchHost.Children.Clear();
                BsodInfo hit = BsodCatalog.Search(searchBox.Text);
                if (hit == null)
                {
                    searchHost.Children.Add(Tb("Aucun code correspondant. Saisissez un code comme 0x0000007B ou un nom comme INACCESSIBLE_BOOT_DEVICE.",
                        12.5, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 8)));
                    return;
                }
                searchHost.Children.Add(BuildBsodCard(hit, null));
            }

            public void OnSearchKeyDown(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    // Enter is marked handled and turned into a click on the search button, so
                    // typing and clicking share one path.
                    e.Handled = true;
                    searchBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            }

            /// <summary>
            /// Matches a target item whose disk number equals the preferred disk's. Items without a
            /// disk, such as this PC's own target, never match.
            /// </summary>
            public bool IsPreferredDisk(BsodTargetItem x) { return x.Disk != null && x.Disk.Number == pre.Number; }

            public List<DriverEntry> ReadDrivers() { return BsodRepair.ListDrivers(target, logLine); }

            private static string DriverLabel(DriverEntry e) { return e.Provider + " — " + e.ClassName + " (" + e.Published + ")"; }

            private static string DriverDetail(DriverEntry e)
            {
                // An unset install date, equal to default(DateTime), is shown as "?" and not as
                // year 0001.
                return "Installé le " + (e.Date == default(DateTime) ? "?" : e.Date.ToString("dd/MM/yyyy"))
                     + "  ·  version " + e.Version + "  ·  " + e.Original;
            }

            public List<PackageEntry> ReadPackages() { return BsodRepair.ListPackages(target, logLine); }

            private static string PackageLabel(PackageEntry e) { return e.Name; }

            private static string PackageDetail(PackageEntry e)
            {
                // The type prefix and its separator are shown only when Type is non-empty.
                return (e.Type.Length > 0 ? e.Type + "  ·  " : "") + "installée le "
                     + (e.InstallTime == default(DateTime) ? "?" : e.InstallTime.ToString("dd/MM/yyyy HH:mm"));
            }

            /// <summary>
            /// labels and top are parallel lists: index i in one matches the driver at index i in
            /// the other.
            /// </summary>
            internal sealed class DriverChoice
            {
                public BsodRepairContext session;
                public List<DriverEntry> top;
                public List<string> labels;

                public string ConfirmLine(int i) { return "• " + labels[i]; }
                public string StepLabel(int i) { return top[i].Provider + " (" + top[i].Published + ")"; }
            }

            internal sealed class DriverRemoval
            {
                public DriverChoice choice;
                public BsodRepairContext session;
                public string name;

                /// <summary>
                /// Removes the named driver from the current target, which may be this PC or a
                /// mounted offline Windows, and logs through the session.
                /// </summary>
                public string Remove() { return BsodRepair.RemoveDriver(session.target, name, session.logLine); }
            }

            internal sealed class PackageRemoval
            {
                public BsodRepairContext session;
                public string pkg;

                public string Uninstall() { return BsodRepair.RemovePackage(session.target, pkg, session.logLine); }
            }

            internal sealed class AnalysisState
            {
                /// <summary>
                /// Filled by Analyze: the target, or err when no Windows is found on the disk.
                /// </summary>
                public BsodTarget tgt;
                public string err;
                public BootRepair.MountedWindows old;
            }

            internal sealed class AnalysisRun
            {
                public AnalysisState state;
                public BsodRepairContext session;
                public BsodTargetItem it;

                public BsodAnalysis Analyze()
                {
                    // Any previous mount is released before a new target is chosen, so only one
                    // offline Windows is mounted at a time.
                    if (state.old != null) BootRepair.ReleaseWindows(state.old);
                    if (it.Online)
                    {
                        // The online target uses the root of the Windows folder, so for
                        // "C:\Windows" the root is "C:\".
                        string sysRoot = System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                        state.tgt = new BsodTarget { Root = sysRoot, Online = true, Label = "Ce PC" };
                    }
                    else
                    {
                        var m = BootRepair.MountWindows(it.Disk.Number, session.logLine);
                        // A null mount means no Windows was found on the disk. err is set and null
                        // returned, so the caller must check err rather than expect an analysis.
                        if (m == null)
                        {
                            state.err = "Aucun Windows n'a été trouvé sur ce disque (disque de données, ou système absent).";
                            return null;
                        }
                        // Keeping the mount on the session lets OnDialogClosed release it when the
                        // window closes.
                        session.mount = m;
                        state.tgt = new BsodTarget { Root = m.Root, Online = false, DiskNumber = it.Disk.Number, Label = it.Label };
                    }
                    return BsodRepair.Analyze(state.tgt, session.logLine);
                }
            }

            internal sealed class AutoRepairRun
            {
                public BsodRepairContext session;
                public BsodTargetItem item;
                public bool adv;
                public string pdfPath;

                /// <summary>
                /// Runs the automatic repair on the item's disk, online or offline, with the
                /// advanced option passed as chosen.
                /// </summary>
                public AutoRepairReport Run() { return DiskCloner.AutoRepair.Run(item.Disk, item.Online, adv, session.logLine); }

                public void OpenPdf()
                {
                    // Opens the report with the shell's associated viewer, and a failure to open
                    // it is ignored.
                    try { Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true }); }
                    catch { }
                }
            }

            internal sealed partial class FixLookup
            {
                public BsodRepairContext session;
                public List<FixItem> all;

                /// <summary>
                /// An id with no checkbox counts as unchecked. A checkbox in the indeterminate
                /// state also counts as unchecked.
                /// </summary>
                public bool IsChecked(string id) { CheckBox c; return session.fixChecks.TryGetValue(id, out c) && c.IsChecked == true; }

                public string FixLine(string id)
                {
                    // First throws if the id is not in the list, so callers must pass ids taken
                    // from all.
                    var f = all.First(x => x.Id == id);
                    return "• " + f.Title + (f.Risky ? "  (⚠ à utiliser en connaissance de cause)" : "");
                }
            }
        }
    }
}

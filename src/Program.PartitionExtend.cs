/*
 * Groups several pieces of the main window's logic that share static state. The pieces are
 * discovery-mode layout helpers, a pure analysis of whether a partition can be extended, the
 * system-partition extension flow with the manual extension dialog, and timed waits and probes
 * that keep the UI thread free when a disk stops answering. An extension click plans on the thread
 * pool through RunBusyAsync and asks for confirmation in BuildSystemExtendDialog, which sets the
 * shared _sim flag. It then runs SystemExtend.Run in the background while a DispatcherTimer
 * refreshes progress from a log file. A 1.5-second watchdog refreshes the disk list during busy
 * operations and publishes state and probe delegates; ConfirmLossAsync needs two calls plus
 * repeated probes before it warns that a disk disappeared. GuardClone and GuardImage hand OpGuard
 * a loss test, a progress counter and a cancel action that signals the shared _cts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;

namespace DiskCloner
{
    public static partial class Program
    {
        // Aide si le disque n'apparaît pas dans la liste.
        private static FrameworkElement DgHelpBox()
        {
            // Builds a bold heading plus one wrapped bullet line per entry of the fixed tips
            // array, then wraps the stack in a rounded bordered card, so the caller gets one
            // self-contained element it can place anywhere.
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = "Votre disque n’est pas dans la liste ?",
                FontWeight = FontWeights.SemiBold,
                Foreground = BrH(RcInk),
                Margin = new Thickness(0, 0, 0, 4)
            });
            string[] tips = new string[]
            {
                "Essayez un autre port USB (directement sur le PC, pas sur un hub) et un autre câble.",
                "Un disque 2,5″ sans alimentation propre peut ne pas démarrer : essayez un câble en Y.",
                "Cliquez sur « Actualiser » après chaque essai, sans insister plus de trois fois."
            };
            foreach (string tip in tips)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "•  " + tip,
                    Foreground = BrH(RcMut),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 1)
                });
            }
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = BrH("#9DBBF0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 2, 0, 0),
                Child = stack
            };
        }

        // Panneau blanc arrondi du mode découverte (style fiche d'information).
        private static Border DgPanel(StackPanel content)
        {
            // Only wraps the given stack, so content added to that stack after this call still
            // shows inside the border; DgTwoColumns relies on this by handing the inner stack back
            // through its out parameter.
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = BrH(RcLine),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 16, 18, 16),
                Child = content
            };
        }

        // Grille deux colonnes du mode découverte : texte explicatif à gauche,
        // encart blanc à droite.
        private static Grid DgTwoColumns(out StackPanel left, out StackPanel panel)
        {
            // Column 0 takes all remaining width, column 1 is a fixed 18-unit gap and column 2 a
            // fixed 330-unit card; left stays in column 0 because no column is ever set on it.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
            // Both stacks are returned empty through the out parameters so the caller fills them
            // after the grid exists; the card border already holds panel, so anything added to it
            // later appears inside the card.
            left = new StackPanel();
            panel = new StackPanel();
            Border purple = DgPanel(panel);
            // Top alignment keeps the card at its own content height instead of stretching to the
            // height of a longer left column.
            purple.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(purple, 2);
            grid.Children.Add(left);
            grid.Children.Add(purple);
            return grid;
        }

        // Liste numérotée en cercles bleus.
        private static FrameworkElement DgBulletList(string[] items)
        {
            // For three items the stack ends with five children: row, separator, row, separator,
            // row. An empty array gives an empty stack that still keeps its bottom margin.
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            for (int i = 0; i < items.Length; i++)
            {
                var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // A 20 by 20 border with corner radius 10 draws a circle; the number shown is the
                // 1-based index, so items[0] reads "1".
                row.Children.Add(new Border
                {
                    Width = 20, Height = 20,
                    CornerRadius = new CornerRadius(10),
                    Background = BrH("#EAF1FD"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock
                    {
                        Text = (i + 1).ToString(),
                        FontSize = 11, FontWeight = FontWeights.Bold,
                        Foreground = BrH("#1D5BD8"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
                var txt = new TextBlock
                {
                    Text = items[i],
                    Foreground = BrH(RcInk),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12.5
                };
                Grid.SetColumn(txt, 1);
                row.Children.Add(txt);
                stack.Children.Add(row);
                // The separator is added only between rows, never after the last one.
                if (i < items.Length - 1)
                {
                    stack.Children.Add(new Border { Height = 1, Background = BrH(RcLine2) });
                }
            }
            return stack;
        }

        // Encart vert clair du mode découverte (sous une liste).
        private static FrameworkElement DgGreenNote(string text)
        {
            // Returns a single rounded tinted border whose text is prefixed with a check mark; the
            // bottom margin of 14 separates it from whatever follows in the same stack.
            return new Border
            {
                Background = BrH("#E7F5EC"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 14),
                Child = new TextBlock
                {
                    Text = "✓  " + text,
                    Foreground = BrH("#145C28"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12.5
                }
            };
        }

        // Bouton plein largeur pour le bac à sable du mode découverte.
        private static Button DgPanelButton(string text, bool primary)
        {
            // Takes the standard button from RcButton and changes only its layout: it stretches to
            // the container width and gets a small top margin.
            Button b = RcButton(text, primary);
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Margin = new Thickness(0, 4, 0, 0);
            return b;
        }
        // ===================== Extension de partition (pur) ==================
        internal static ExtendAnalysis AnalyzeExtend(List<DiskCloner.PartitionInfo> parts, DiskCloner.PartitionInfo p, ulong supportedMax)
        {
            // Reads only its arguments and the shared ExtendMinGain, and fills an ExtendAnalysis
            // whose flags tell the caller which extension path applies. Sorting by Offset makes
            // list neighbours into disk neighbours. The target is matched on both number and
            // offset, and unallocated entries are excluded from the match.
            ExtendAnalysis o = new ExtendAnalysis();
            List<DiskCloner.PartitionInfo> L = (from x in parts orderby x.Offset select x).ToList();
            int i = L.FindIndex(x => !x.IsUnallocated && x.PartitionNumber == p.PartitionNumber && x.Offset == p.Offset);
            // When the partition is not found, the result carries only this reason; FreeBefore,
            // FreeAfter and every flag keep their defaults.
            if (i < 0) { o.Why = "Partition introuvable sur le disque."; return o; }
            DiskCloner.PartitionInfo after = (i + 1 < L.Count) ? L[i + 1] : null;
            // Free space counts only when the immediate neighbour is an unallocated entry; a gap
            // further along the disk is handled later by the shift check.
            o.FreeAfter = (after != null && after.IsUnallocated) ? after.Size : 0;
            DiskCloner.PartitionInfo before = (i > 0) ? L[i - 1] : null;
            o.FreeBefore = (before != null && before.IsUnallocated) ? before.Size : 0;
            // The leading gap counts only when it exceeds ExtendMinGain, so a tiny gap before the
            // partition never sets CanMaximize; the grow text is appended in each failure branch
            // below where it applies.
            bool canGrow = o.FreeBefore > DiskCloner.Program.ExtendMinGain;
            string grow = canGrow ? " L'espace libre (" + DiskCloner.PartitionInfo.FormatBytes(o.FreeBefore) + ") se trouve AVANT cette partition : Windows seul ne sait pas l'utiliser, il faut DÉPLACER la partition vers la gauche." : "";
            // Le contrôleur expose plus d'espace que la partition : extension directe.
            ulong conSpace = supportedMax > p.Size ? supportedMax - p.Size : 0;
            // supportedMax comes from the caller. When it exceeds the current size by more than
            // ExtendMinGain, the direct path wins and Why stays unset. Example: supportedMax 500
            // GB with a size of 200 GB leaves 300 GB of room, so CanExtendDirectly is set and the
            // method returns before any neighbour check.
            if (conSpace > DiskCloner.Program.ExtendMinGain)
            {
                o.CanExtendDirectly = true;
                return o;
            }
            // The partition is the last entry in the sorted list, so only free space before it can
            // help.
            if (after == null)
            {
                o.Why = "Cette partition est déjà à la fin du disque : il n'y a pas d'espace non alloué après elle." + grow;
                o.CanMaximize = canGrow;
                o.FreeBeforeOnly = canGrow;
                return o;
            }
            // Reached only when the supported maximum leaves no more than ExtendMinGain of room,
            // so the following unallocated space is reported as too small even though its own size
            // is not compared here.
            if (after.IsUnallocated)
            {
                o.Why = "L'espace non alloué qui suit cette partition (" + after.SizeFormatted + ") est trop petit pour être utile." + grow;
                o.CanMaximize = canGrow;
                o.FreeBeforeOnly = canGrow;
                return o;
            }
            // Looks past the blocking neighbour for any unallocated entry bigger than
            // ExtendMinGain. Example: for the sorted list [C:, recovery, 50 GB free] with p = C:,
            // i is 0 and after is the recovery entry. The 50 GB entry matches, so CanMaximize is
            // true and FreeBeforeOnly is false.
            bool shift = L.Skip(i + 2).Any(x => x.IsUnallocated && x.Size > DiskCloner.Program.ExtendMinGain);
            // A neighbour without a type label is named by its partition number instead.
            o.Why = "La partition suivante (" + (string.IsNullOrEmpty(after.TypeLabel) ? ("partition " + after.PartitionNumber) : after.TypeLabel) + ", " + after.SizeFormatted + ") se trouve entre cette partition et l'espace libre. Windows ne peut étendre une partition que vers l'espace non alloué qui la SUIT directement.";
            o.CanMaximize = shift || canGrow;
            // FreeBeforeOnly is true only when the sole usable space lies before the partition and
            // none is found further on.
            o.FreeBeforeOnly = !shift && canGrow;
            if (!shift && !canGrow) o.Why += " De plus, aucun espace non alloué n'est disponible plus loin sur ce disque.";
            else if (canGrow) o.Why += grow;
            return o;
        }

        // ---- Extension (action) ----
        // ---- Extension de la partition SYSTÈME (procédure officielle Microsoft) ----
        // Le pire échec reste fail-safe : on n'écrit qu'APRÈS l'export WinRE
        // préalable, et reagentc /enable en fin de procédure répare l'accès.
        private static async void OnExtendPartitionClick(DiskInfo disk, PartitionInfo p)
        {
            // Converting Number through text gives an int for the uint cast below. Planning runs
            // on the thread pool under RunBusyAsync with a 60-second limit; a stays null if that
            // limit expires or Plan throws, because RunBusyAsync then returns an empty string
            // without rethrowing.
            int deviceNumber = int.Parse(disk.Number.ToString());
            SysExtendPlan a = null;
            await RunBusyAsync("Analyse de la partition…", () =>
            {
                // Partitions are read again from the disk rather than taken from the cached list;
                // the boolean argument is true when PartitionStyle equals 2.
                a = SystemExtend.Plan(new List<PartitionInfo>(PartitionService.GetPartitions((uint)deviceNumber, disk.Size)),
                    p.DriveLetter, disk.PartitionStyle == 2);
                return "";
            }, 60);
            // A null plan means planning timed out or failed; RunBusyAsync has already logged it,
            // so the handler stops without a message.
            if (a == null) return;
            // An inapplicable plan shows its own Reason, and the disk is left untouched.
            if (!a.Applicable)
            {
                CustomMessageBox.Show("Procédure officielle impossible", a.Reason, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            PartitionInfo recovery = a.Recovery;
            // The dialog sets the shared _sim flag from its checkbox only when its action button
            // is clicked, so _sim is meaningful only after ShowDialog returns true.
            var dlg = BuildSystemExtendDialog(disk, a);
            dlg.Owner = _window;
            if (dlg.ShowDialog() != true) return;

            // The log file sits in AppDir and each run appends to it, so successive runs
            // accumulate in the same file.
            string log = Path.Combine(AppDir, "system-extend-log.txt");
            // L'annulation passe par des cmdlets WinRE : pas de jeton, des cmdlets
            // interrompues en plein vol laisseraient la manipulation
            // (registre, reagentc /disable) à moitié faite.

            ShowExtendProgress(disk, log);
            // _exitConfirmAllowed is raised only for the duration of the run. The progress area is
            // reset to step 0 and zero percent, and the action button is disabled until the result
            // is shown.
            _exitConfirmAllowed = true;
            StepsReset(_modeExtend);
            StepsSet(_modeExtend, 0);
            _pbExtend.Value = 0; _pbExtend.IsIndeterminate = false;
            _lblExtendPercent.Text = "0 %";
            _lblExtendSpeed.Text = ""; _lblExtendEta.Text = "";
            _lblExtendStatus.Text = _sim ? "Simulation en cours..." : "Extension de la partition système en cours...";
            _btnExtendSysAction.IsEnabled = false;
            SetBusy(true);
            var t0 = DateTime.UtcNow;
            // The timer ticks on the UI thread every 20 seconds and passes an empty size info
            // together with the log path and start time, so the display can advance while the
            // worker has no access to the UI.
            var watch = new DispatcherTimer();
            watch.Interval = TimeSpan.FromSeconds(20);
            watch.Tick += (s, ev) => ExtendProgressUI(new PartitionSizeInfo(), log, t0);
            watch.Start();

            PartitionInfo fwRef = p;
            BootInfo bootRef = a.Boot;
            WinReInfo winReRef = a.WinRe;
            // The run executes on the thread pool; each message it emits is appended to the log
            // file with a CRLF from that worker thread.
            SysExtendResult result = await Task.Run(() => SystemExtend.Run(disk, a, _sim, m => File.AppendAllText(log, m + "\r\n")));
            // Stopping the timer before the labels are written keeps a late tick from overwriting
            // the final state.
            watch.Stop();
            SetBusy(false);
            _exitConfirmAllowed = false;

            // Normalises the letter so that "c:" and " C " both become "C". It is compared with
            // the first character of SystemDrive, which falls back to "C" when the variable is
            // absent.
            string letter = (fwRef.DriveLetter ?? "").Trim().TrimEnd(':').ToUpperInvariant();
            // Only a real, successful run on the partition Windows is running from raises
            // _extendPendingSync, which the final message below reads.
            if (result.Success && !_sim && letter.Length > 0)
            {
                string osDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C").Substring(0, 1).ToUpperInvariant();
                if (letter == osDrive)
                {
                    // La procédure s'est exécutée depuis Windows (sans fin de
                    // session) : Windows n'a pas recopié le manifeste WinRE sur
                    // la nouvelle partition. La synchronisation se fait avant le
                    // prochain démarrage.
                    _extendPendingSync = true;
                }
            }
            // The step log returned by the run is applied to the step list before the status text
            // is set.
            ExtendStepsApply(result.Log);
            _lblExtendStatus.Text = result.Success
                ? (_sim ? "Simulation terminée : aucune modification effectuée." : "La partition système a bien été étendue.") : "L'extension de la partition système a échoué. Vérifiez le disque.";
            // On failure the bar keeps the last value it reached, clamped so it is never below
            // zero.
            _pbExtend.Value = result.Success ? 100 : Math.Max(0, _pbExtend.Value);
            _lblExtendPercent.Text = result.Success ? "100 %" : _lblExtendPercent.Text;
            _btnExtendSysAction.IsEnabled = true;

            string msg;
            if (result.Success)
            {
                msg = _sim
                    ? "La procédure a été entièrement simulée : les étapes ci-dessous auraient été exécutées."
                    : "La partition système a été étendue. Elle occupe maintenant tout l'espace du disque.";
                if (_extendPendingSync)
                {
                    msg += "\r\n\r\nWindows n'a pas pu recopier immédiatement le manifeste des images WinRE (partition système en cours d'utilisation) : la synchronisation sera faite automatiquement avant votre prochain démarrage.";
                }
            }
            else
            {
                // On failure the message shows the path of the log file, not its content, so the
                // user can open the full report.
                msg = result.ErrorMessage + "\r\n\r\nRapport d'exécution :\r\n" + log;
            }
            CustomMessageBox.Show("Étendre la partition système", msg, MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // The disk list is refreshed so the cards show the new partition layout.
            RefreshDisksAsync();
        }

        private static async void OnExtendSystemClick(DiskInfo disk, PartitionInfo p)
        {
            // Follows the same sequence as OnExtendPartitionClick: planning under a 60-second
            // limit, the confirmation dialog, a background run that writes to the same log file,
            // then the final UI update and a disk refresh. The fields and timer below behave as
            // described there.
            int deviceNumber = int.Parse(disk.Number.ToString());
            // Procédure officielle Microsoft : Windows n'a pas d'API pour sauter
            // la partition de récupération, on la déplace donc en WinRE
            // (export préalable, aucun fichier perdu en cas d'échec).
            SysExtendPlan a = null;
            await RunBusyAsync("Analyse de la partition…", () =>
            {
                a = SystemExtend.Plan(new List<PartitionInfo>(PartitionService.GetPartitions((uint)deviceNumber, disk.Size)),
                    p.DriveLetter, disk.PartitionStyle == 2);
                return "";
            }, 60);
            // A null plan comes from a timeout or failure inside RunBusyAsync, which has already
            // logged it.
            if (a == null) return;
            if (!a.Applicable)
            {
                CustomMessageBox.Show("Procédure officielle impossible", a.Reason, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            PartitionInfo recovery = a.Recovery;
            var dlg = BuildSystemExtendDialog(disk, a);
            dlg.Owner = _window;
            // Stops before any UI change or disk write when the dialog is closed without the
            // action button.
            if (dlg.ShowDialog() != true) return;

            string log = Path.Combine(AppDir, "system-extend-log.txt");
            // Annulation sans jeton (voir OnExtendPartitionClick).

            ShowExtendProgress(disk, log);
            _exitConfirmAllowed = true;
            StepsReset(_modeExtend);
            StepsSet(_modeExtend, 0);
            _pbExtend.Value = 0; _pbExtend.IsIndeterminate = false;
            _lblExtendPercent.Text = "0 %";
            _lblExtendSpeed.Text = ""; _lblExtendEta.Text = "";
            _lblExtendStatus.Text = _sim ? "Simulation en cours..." : "Extension de la partition système en cours...";
            _btnExtendSysAction.IsEnabled = false;
            SetBusy(true);
            var t0 = DateTime.UtcNow;
            var watch = new DispatcherTimer();
            watch.Interval = TimeSpan.FromSeconds(20);
            watch.Tick += (s, ev) => ExtendProgressUI(new PartitionSizeInfo(), log, t0);
            watch.Start();

            PartitionInfo fwRef = p;
            BootInfo bootRef = a.Boot;
            WinReInfo winReRef = a.WinRe;
            // SystemExtend.Run reads _sim as set by the dialog; each log message goes to the file
            // from the worker thread.
            SysExtendResult result = await Task.Run(() => SystemExtend.Run(disk, a, _sim, m => File.AppendAllText(log, m + "\r\n")));
            watch.Stop();
            SetBusy(false);
            _exitConfirmAllowed = false;

            string letter = (fwRef.DriveLetter ?? "").Trim().TrimEnd(':').ToUpperInvariant();
            // The pending-sync flag is raised only for a real, successful run on the drive given
            // by SystemDrive.
            if (result.Success && !_sim && letter.Length > 0)
            {
                string osDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C").Substring(0, 1).ToUpperInvariant();
                if (letter == osDrive)
                {
                    // La procédure s'est exécutée depuis Windows (sans fin de
                    // session) : Windows n'a pas recopié le manifeste WinRE sur
                    // la nouvelle partition. La synchronisation se fait avant le
                    // prochain démarrage.
                    _extendPendingSync = true;
                }
            }
            ExtendStepsApply(result.Log);
            _lblExtendStatus.Text = result.Success
                ? (_sim ? "Simulation terminée : aucune modification effectuée." : "La partition système a bien été étendue.") : "L'extension de la partition système a échoué. Vérifiez le disque.";
            _pbExtend.Value = result.Success ? 100 : Math.Max(0, _pbExtend.Value);
            _lblExtendPercent.Text = result.Success ? "100 %" : _lblExtendPercent.Text;
            _btnExtendSysAction.IsEnabled = true;

            string msg;
            if (result.Success)
            {
                msg = _sim
                    ? "La procédure a été entièrement simulée : les étapes ci-dessous auraient été exécutées."
                    : "La partition système a été étendue. Elle occupe maintenant tout l'espace du disque.";
                if (_extendPendingSync)
                {
                    msg += "\r\n\r\nWindows n'a pas pu recopier immédiatement le manifeste des images WinRE (partition système en cours d'utilisation) : la synchronisation sera faite automatiquement avant votre prochain démarrage.";
                }
            }
            else
            {
                // The failure text carries the log file path so the user can find the detailed
                // report.
                msg = result.ErrorMessage + "\r\n\r\nRapport d'exécution :\r\n" + log;
            }
            CustomMessageBox.Show("Étendre la partition système", msg, MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

            RefreshDisksAsync();
        }

        // Petite boîte "outil" (fenêtre modale carrée, barre de titre de l'app).
        private static Window BuildSystemExtendDialog(DiskInfo disk, SysExtendPlan plan)
        {
            // The brushes come from the main window's resources, so this must run after _window
            // exists and on its thread.
            Brush txP = (Brush)_window.FindResource("TextPrimary");
            Brush txS = (Brush)_window.FindResource("TextSecondary");
            StackPanel body; StackPanel foot;
            // MakeToolWindow returns the body and footer stacks through out parameters; everything
            // below is appended to them in display order.
            var dlg = MakeToolWindow("Étendre la partition système", 640, 700, out body, out foot);

            // Any trailing colon is trimmed so the text below can add exactly one.
            string letter = (plan.Windows.DriveLetter ?? "").Trim().TrimEnd(':');
            body.Children.Add(Tb("Disque " + disk.Number + "  ·  " + disk.DisplayName + "  ·  partition système " + letter + ": (" + plan.Windows.SizeFormatted + ")",
                13.5, FontWeights.Bold, txP, new Thickness(0, 0, 0, 6)));
            body.Children.Add(Tb("Une partition de récupération (" + plan.Recovery.SizeFormatted + ") se trouve entre " + letter + ": et l'espace libre (" + PartitionInfo.FormatBytes(plan.FreeAfter) + "). Windows ne peut pas agrandir " + letter + ": à travers elle : on applique la procédure officielle de Microsoft, qui conserve « Réinitialiser ce PC ».",
                12.5, FontWeights.Normal, txS, new Thickness(0, 0, 0, 14)));
            body.Children.Add(Tb("ÉTAPES", 11.0, FontWeights.Bold, (Brush)_window.FindResource("TextMuted"), new Thickness(0, 0, 0, 8)));
            // Each planned step becomes one bordered row, numbered from 1 in the order of
            // plan.Steps.
            for (int i = 0; i < plan.Steps.Count; i++)
            {
                var row = new Border
                {
                    BorderBrush = BrH("#E1E7F0"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 6),
                    Background = BrH("#FAFBFD")
                };
                row.Child = Tb((i + 1) + ".  " + plan.Steps[i], 12.0, FontWeights.Normal, txP, new Thickness(0));
                body.Children.Add(row);
            }
            body.Children.Add(Tb("✔ Windows continue de démarrer normalement pendant et après l'opération. Au pire (échec d'une étape), seul « Réinitialiser ce PC » peut être indisponible, réparable par « reagentc /enable » : la partition de récupération est de toute façon recréée en fin de procédure. Ne fermez pas l'application et n'éteignez pas le PC pendant l'opération (quelques minutes). Une sauvegarde de vos données importantes reste recommandée.",
                11.5, FontWeights.Normal, txS, new Thickness(0, 10, 0, 10)));

            // The box starts unchecked, so a real run is the default choice.
            CheckBox sim = new CheckBox
            {
                Style = (Style)_window.FindResource("LightCheck"),
                Content = "Simulation seulement : n'exécute rien, affiche les commandes qui seraient lancées",
                IsChecked = false
            };
            body.Children.Add(sim);

            var cancel = MakeFlatButton("Annuler",
                System.Windows.Media.Color.FromRgb(238, 240, 243),
                System.Windows.Media.Color.FromRgb(36, 39, 45));
            cancel.Margin = new Thickness(0, 0, 10, 0);
            // Cancel leaves _sim unchanged; the caller stops anyway on a false dialog result.
            cancel.Click += delegate { dlg.DialogResult = false; dlg.Close(); };
            foot.Children.Add(cancel);

            var act = MakeFlatButton("Étendre la partition système",
                System.Windows.Media.Color.FromRgb(30, 142, 62),
                System.Windows.Media.Colors.White);
            // _sim is written just before the dialog closes, so the caller reads the user's choice
            // right after ShowDialog returns true.
            act.Click += delegate { _sim = sim.IsChecked == true; dlg.DialogResult = true; dlg.Close(); };
            foot.Children.Add(act);

            return dlg;
        }

        private static Window BuildExtendDialog(DiskInfo disk, PartitionInfo p, PartitionSizeInfo info)
        {
            // Sizes are converted from bytes to GiB with 1024-based division. maxGb is floored to
            // two decimals so the prefilled value never exceeds info.Max; for example, a maximum
            // of 100.567 GiB gives floor(10056.7) / 100 = 100.56.
            Brush txP = (Brush)_window.FindResource("TextPrimary");
            Brush txS = (Brush)_window.FindResource("TextSecondary");
            double curGb = info.Current / 1024.0 / 1024 / 1024;
            double maxGb = Math.Floor(info.Max / 1024.0 / 1024 / 1024 * 100) / 100;
            // gainGb only sets the bar proportions; the checks in the Extend handler compare MiB
            // values derived from the byte counts.
            double gainGb = maxGb - curGb;
            StackPanel body; StackPanel foot;
            var dlg = MakeToolWindow("Étendre la partition", 520, 470, out body, out foot);

            body.Children.Add(Tb("Disque " + disk.Number + "  ·  Partition " + p.PartitionNumber +
                (string.IsNullOrEmpty(p.DriveLetter) ? "" : " (" + p.DriveLetter + ":)") + "  ·  " + disk.DisplayName,
                13.5, FontWeights.Bold, txP, new Thickness(0, 0, 0, 12)));

            // Barre bicolore : partie actuelle (bleu) + gain (vert).
            var bar = new Grid { Height = 34, Margin = new Thickness(0, 0, 0, 8) };
            // Star widths split the bar in the ratio current to gain, so 200 GiB plus a 50 GiB
            // gain gives 80% and 20%. The 0.05 floor keeps a sliver visible when the gain is zero
            // and avoids a negative GridLength, which WPF rejects.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.05, curGb), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.05, gainGb), GridUnitType.Star) });
            var part1 = new Border
            {
                Background = BrH(AccentHex),
                CornerRadius = new CornerRadius(8, 0, 0, 8),
                Child = new TextBlock { Text = "Actuelle  " + p.SizeFormatted, Foreground = Brushes.White, FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0), TextTrimming = TextTrimming.CharacterEllipsis }
            };
            var part2 = new Border
            {
                Background = BrH("#2E9E5B"),
                CornerRadius = new CornerRadius(0, 8, 8, 0),
                Child = new TextBlock { Text = "+ " + PartitionInfo.FormatBytes(info.Max - info.Current), Foreground = Brushes.White, FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0), TextTrimming = TextTrimming.CharacterEllipsis }
            };
            Grid.SetColumn(part2, 1);
            bar.Children.Add(part1); bar.Children.Add(part2);
            body.Children.Add(bar);
            body.Children.Add(Tb("Taille actuelle : " + p.SizeFormatted + "   ·   Maximum possible : " + PartitionInfo.FormatBytes(info.Max),
                12.5, FontWeights.Normal, txS, new Thickness(0, 0, 0, 16)));
            body.Children.Add(Tb("NOUVELLE TAILLE (GO)", 11.0, FontWeights.Bold, (Brush)_window.FindResource("TextMuted"), new Thickness(0, 0, 0, 8)));

            // Prefilled with the floored maximum. ToString uses the current culture, so the text
            // may contain a decimal comma, which the parser below converts.
            var sizeBox = new TextBox
            {
                Style = (Style)_window.FindResource("FieldBox"),
                Height = 38,
                Text = maxGb.ToString("0.00")
            };
            body.Children.Add(sizeBox);

            var maxLink = new TextBlock
            {
                Text = "Utiliser tout l'espace disponible (" + maxGb.ToString("0.00") + " Go)",
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BrH(AccentHex), Cursor = Cursors.Hand,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Clicking the link restores the maximum value and returns focus to the field.
            maxLink.MouseLeftButtonUp += delegate { sizeBox.Text = maxGb.ToString("0.00"); sizeBox.Focus(); };
            body.Children.Add(maxLink);

            var errText = new TextBlock { FontSize = 12, Foreground = (Brush)_window.FindResource("DangerRed"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            body.Children.Add(errText);

            body.Children.Add(Tb("Cette opération est effectuée par Windows lui-même (comme dans le Gestionnaire de disques) : les fichiers de la partition sont conservés. L'extension automatique après un clonage ou une restauration reste active par défaut ; ceci sert à agrandir manuellement un disque sans passer par une copie.",
                11.5, FontWeights.Normal, txS, new Thickness(0, 16, 0, 6)));

            var cancel = MakeFlatButton("Annuler", System.Windows.Media.Color.FromRgb(238, 240, 243), System.Windows.Media.Color.FromRgb(36, 39, 45));
            cancel.Margin = new Thickness(0, 0, 10, 0);
            Button ok = MakeFlatButton("Étendre", System.Windows.Media.Color.FromRgb(30, 142, 62), System.Windows.Media.Colors.White);

            cancel.Click += delegate { dlg.DialogResult = false; dlg.Close(); };
            ok.Click += delegate
            {
                double gb;
                // A comma is swapped for a dot before parsing with the invariant culture, so
                // "120,5" and "120.5" both read as 120.5.
                if (!double.TryParse((sizeBox.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out gb))
                {
                    errText.Text = "Indiquez une taille valide en Go.";
                    return;
                }
                // The checks run in MiB with a 1 MiB tolerance. Example: a current size of 50 GiB
                // is 51200 MiB. An entry of 49.99 GiB gives 51189.76 MiB, below 51199, and is
                // rejected as a shrink; 50.0005 GiB gives about 51200.5 MiB, at most 51201, and is
                // rejected as already the current size.
                double targetMb = gb * 1024;
                if (targetMb < (info.Current / 1024.0 / 1024) - 1)
                {
                    errText.Text = "Cette taille correspond à une RÉDUCTION. Utilisez le bouton « Réduire » de la carte.";
                    return;
                }
                if (targetMb <= curGb * 1024 + 1)
                {
                    errText.Text = "Cette partition est déjà à sa taille maximale (" + curGb.ToString("0.00") + " Go).";
                    return;
                }
                // The upper bound uses the unfloored info.Max, so values slightly above the
                // prefilled two-decimal figure still pass as long as they stay within the true
                // maximum.
                if (targetMb > (info.Max / 1024.0 / 1024))
                {
                    errText.Text = "Au-delà de " + maxGb.ToString("0.00") + " Go, l'espace libre contigu du disque est insuffisant (la partition suivante bloque l'extension).";
                    return;
                }

                // directMode is true as soon as the current size or the target exceeds
                // uint.MaxValue bytes, about 4 GiB; here it only adds a note to the confirmation
                // text.
                ulong targetBytes = (ulong)(targetMb * 1048576.0);
                bool directMode = info.Current > uint.MaxValue || targetBytes > uint.MaxValue;
                string msg = "Étendre la partition " + p.PartitionNumber + (string.IsNullOrEmpty(p.DriveLetter) ? "" : " (" + p.DriveLetter + ":)") + " du disque " + disk.Number + " de " + curGb.ToString("0.00") + " Go à " + gb.ToString("0.00") + " Go ?" +
                    (directMode ? " (Opération directe : partition supérieure à 4 Go)." : "");
                // Any answer other than Yes keeps the dialog open so the user can change the size.
                if (CustomMessageBox.Show("Étendre la partition", msg, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                dlg.DialogResult = true;
                dlg.Close();
            };

            foot.Children.Add(cancel);
            foot.Children.Add(ok);

            return dlg;
        }

        // Remet à zéro le suivi des disques disparus.
        private static void ResetLossTracking()
        {
            // Clears the lost-device flag, the set of disks seen missing and the last good disk
            // snapshot, so later loss checks start from an empty history.
            _deviceLost = false;
            _goneDisks.Clear();
            _lastGoodDisks = null;
        }

        // Attend une Task sans jamais bloquer le thread UI, avec un délai de
        // secours. Si ce délai expire (tâche bloquée en appel natif sur disque
        // mort), on rend la main.
        private static async Task<string> RunBusyAsync(string status, Func<string> work, int timeoutSec)
        {
            // The label write is guarded so this can run before the clone screen exists. The
            // previous token source is disposed and replaced, so each busy section gets its own
            // _cts.
            try { _lblCloneStatus.Text = status; } catch { }
            if (_cts != null) { try { _cts.Dispose(); } catch { } }
            _cts = new CancellationTokenSource();
            // Loss tracking and probe state are reset before the work starts, so a disappearance
            // recorded by an earlier operation does not count against this one.
            ResetLossTracking();
            try { _mainCmdProc = null; } catch { }
            try { _goneProbeResult = 0; } catch { }
            _goneProbeRunning = false;
            await ShowRunningAsync();
            try
            {
                // work runs on the thread pool and receives no token. Cancelling _cts on timeout
                // reaches only code that reads _cts itself, so a stuck call keeps running in the
                // background after this method returns.
                Task<string> task = Task.Run(work);
                // Example: a timeoutSec of 60 races the task against a 60000 ms delay; if the
                // delay finishes first, the method logs busy-timeout and returns an empty string.
                Task finished = await Task.WhenAny(task, Task.Delay(timeoutSec * 1000));
                if (!ReferenceEquals(finished, task))
                {
                    try { _mainCmdProc = null; } catch { }
                    try { if (_cts != null) { _cts.Cancel(); } } catch { }
                    SafetyLog("crash", "busy-timeout seconds=" + timeoutSec);
                    return "";
                }
                // task.Result wraps a failure in an AggregateException; GetBaseException gives the
                // innermost message for the log, and the caller again receives an empty string.
                try { return task.Result ?? ""; }
                catch (Exception ex)
                {
                    SafetyLog("crash", "busy-error " + ex.GetBaseException().Message);
                    return "";
                }
            }
            finally
            {
                // Runs on every exit, including timeout and error, so the running indicator is
                // hidden and _cts is disposed and set to null.
                await HideRunningAsync();
                if (_cts != null) { try { _cts.Dispose(); } catch { } _cts = null; }
            }
        }

        // Lecture de la table sur un fil d'arrière-plan avec délai : certains
        // disques renvoient un secteur de partition invalide et font tourner
        // l'analyse du volume en boucle sans jamais rendre la main. On garde
        // alors la dernière valeur connue et on relit en tâche de fond.
        private static async Task<List<PartitionInfo>> GetPartsAsync(DiskInfo d)
        {
            // A null disk yields null; a disk whose Number is uint.MaxValue is not read, and its
            // cached Partitions are returned.
            if (d == null || d.Number == uint.MaxValue) return d == null ? null : d.Partitions;
            // The serial and friendly name are copied into locals before the lambda, so the worker
            // uses the values as they were at the call.
            string serial = d.SerialNumber, friendly = d.FriendlyName;
            Task<List<PartitionInfo>> job = Task.Run(() => DiskCloner.PartitionInfo.FreshForDiskData(d.Number, serial, friendly));
            // If the read takes more than 6 seconds, a background refresh is started under the key
            // from PartKey and the cached list is returned at once; the original read is not
            // cancelled.
            if (await Task.WhenAny(job, Task.Delay(6000)) == job)
            {
                return await job;
            }
            RefreshPartsInBackground(d, PartKey(d));
            return d.Partitions;
        }

        // Ferme la boîte d'affichage de fin de clonage si l'un de SES disques
        // est dans la liste des disparus.
        private static void CloseEndDialogIfDiskRemoved(List<DiskInfo> removed)
        {
            // Both fields are copied to locals first, so the checks and the deferred close use one
            // consistent dialog even if the fields are replaced meanwhile.
            Window dlg = _endDialog;
            HashSet<uint> nums = _endDialogNumbers;
            if (dlg == null || nums == null || removed == null)
            {
                return;
            }
            bool mine = false;
            // Only disk numbers are compared, so any removed disk whose number is in the dialog's
            // set closes it.
            foreach (DiskInfo di in removed)
            {
                if (nums.Contains(di.Number)) mine = true;
            }
            if (!mine)
            {
                return;
            }
            // Fermeture différée d'un cycle : aucune pompe imbriquée dans une autre.
            dlg.Dispatcher.BeginInvoke((Action)(() => { try { dlg.Close(); } catch { } }));
        }

        // Remise à zéro de l'écran Clonage.
        private static void ResetCloneScreen()
        {
            // Hides the progress panel, zeroes the bar and labels, and passes -1 to StepsSet. The
            // confirmation box is cleared before UpdateCloneValidation so validation sees it
            // unchecked. If a control field is still null, the resulting exception is swallowed,
            // so this can be called before the screen is built.
            try
            {
                _cloneProgressPanel.Visibility = Visibility.Collapsed;
                _pbClone.Value = 0;
                _lblClonePercent.Text = "0 %";
                _lblCloneStatus.Text = "";
                _lblCloneSpeed.Text = "";
                _lblCloneEta.Text = "";
                StepsSet(_cloneSteps, -1);
                _chkConfirmClone.IsChecked = false;
                UpdateCloneValidation();
            }
            catch
            {
            }
        }

        // Même remise à zéro pour l'écran Effacement.
        private static void ResetEraseScreen()
        {
            // Same pattern as the clone reset; the confirmation box is cleared before
            // UpdateEraseValidation runs.
            try
            {
                _eraseProgressPanel.Visibility = Visibility.Collapsed;
                StepsSet(_eraseSteps, -1);
                _pbErase.Value = 0;
                _lblErasePercent.Text = "0 %";
                _lblEraseStatus.Text = "";
                _lblEraseSpeed.Text = "";
                _lblEraseEta.Text = "";
                _chkConfirmErase.IsChecked = false;
                UpdateEraseValidation();
            }
            catch
            {
            }
        }

        // Même remise à zéro pour l'écran Déployer.
        private static void ResetDeployScreen()
        {
            // Same pattern for the deploy screen, with the checkbox cleared before
            // UpdateDeployValidation.
            try
            {
                _deployProgressPanel.Visibility = Visibility.Collapsed;
                _pbDeploy.Value = 0;
                _lblDeployPercent.Text = "0 %";
                _lblDeployStatus.Text = "";
                _lblDeploySpeed.Text = "";
                _lblDeployEta.Text = "";
                StepsSet(_deploySteps, -1);
                _chkConfirmDeploy.IsChecked = false;
                UpdateDeployValidation();
            }
            catch
            {
            }
        }

        // Même remise à zéro pour l'écran Sauvegarder.
        private static void ResetCaptureScreen()
        {
            // The capture screen has no confirmation checkbox, so only the panel, steps, progress
            // labels and validation are reset.
            try
            {
                _captureProgressPanel.Visibility = Visibility.Collapsed;
                StepsSet(_captureSteps, -1);
                _pbCapture.Value = 0;
                _lblCapturePercent.Text = "0 %";
                _lblCaptureStatus.Text = "";
                _lblCaptureSpeed.Text = "";
                _lblCaptureEta.Text = "";
                UpdateCaptureValidation();
            }
            catch
            {
            }
        }
        // ---------- Détection du disque disparu ----------
        // 0 : présent, 1 : absent, 2 : indéterminé (pas de réponse à temps).
        private static int DiskProbe(uint number)
        {
            // The open runs on the thread pool and the caller waits at most 3000 ms. A timeout, or
            // any failure outside the open, gives 2; a completed probe gives 0 or 1.
            try
            {
                // L'ouverture d'un disque mort peut bloquer : sonde bornée à 3 s.
                int code = 0;
                Task<int> probe = Task.Run(delegate
                {
                    try
                    {
                        // The handle is disposed as soon as it opens; a successful open alone
                        // counts as present.
                        using (NativeMethods.OpenRaw(@"\\.\PhysicalDrive" + number, true, false))
                        {
                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the native error codes 2, 3, 55 and 1167 carried by an inner
                        // Win32Exception mean absent. Any other code, or an exception without such
                        // an inner exception, is read as present; for example, an inner code of 55
                        // returns 1.
                        Win32Exception we = ex.InnerException as Win32Exception;
                        int err = (we == null) ? 0 : we.NativeErrorCode;
                        return (err == 2 || err == 3 || err == 55 || err == 1167) ? 1 : 0;
                    }
                });
                // On timeout the worker thread may stay blocked in the native open; it is
                // abandoned, not stopped.
                if (!probe.Wait(3000))
                {
                    return 2;
                }
                code = probe.Result;
                return code;
            }
            catch
            {
                return 2;
            }
        }
        /// <summary>
        /// Treats both absent (1) and undetermined (2) as gone, so a probe that hangs for 3 seconds
        /// counts as a disappearance.
        /// </summary>
        private static bool DiskIsGone(uint number) { return DiskProbe(number) != 0; }

        // Amorce la surveillance si elle n'est pas déjà en cours.
        internal static void StartBusyWatchdog()
        {
            // A second call returns at once while a timer exists. Every 1.5 seconds on the UI
            // thread the handlers run in the order they were added: WatchdogTick first, and
            // ProbeDisks once WatchdogTick returns at its first await or early exit.
            if (_watchdog != null) return;
            _watchdog = new DispatcherTimer();
            _watchdog.Interval = TimeSpan.FromMilliseconds(1500);
            _watchdog.Tick += delegate { WatchdogTick(); };
            _watchdog.Tick += delegate { ProbeDisks(); };
            _watchdog.Start();
        }

        // Surveillance périodique des disques pendant une opération.
        private static async void WatchdogTick()
        {
            // Skips when a loss is already recorded, when no operation is busy, or when an earlier
            // tick is still running. The _guardBusy flag prevents overlap, because the awaited
            // disk refresh can outlast the 1.5-second interval.
            if (_deviceLost || _busyCount <= 0 || _guardBusy) return;
            _guardBusy = true;
            try
            {
                // While a command process is registered in _mainCmdProc, the gone list is emptied
                // and no check is made.
                if (_mainCmdProc != null)
                {
                    _goneDisks.Clear();
                    _guardBusy = false;
                    return;
                }
                // Travail de fond resté lié à un disque relâché : il se termine
                // ou s'arrête de lui-même, le surveiller déclencherait
                // l'avertissement à tort.
                if (_workerOpsWhenReleased > 0 && _busyDiskNumber == uint.MaxValue)
                {
                    _goneDisks.Clear();
                    _guardBusy = false;
                    return;
                }

                // The refresh runs on the thread pool; a null result means it failed, and every
                // drop count then stays at zero.
                List<DiskInfo> current = await Task.Run(() => TryRefreshDiskList());
                // Each Drop and Rescue helper returns a count computed against the last good list;
                // any positive total records that disks vanished and when.
                int droppedMore = (current == null) ? 0 : (DropDecryptBlockers(current, _lastGoodDisks, false) + DropDecryptBlockers(current, _lastGoodDisks, true));
                if (current != null) { droppedMore += DropExcludedBackupDisks(current, _lastGoodDisks); }
                if (current != null) { droppedMore += DropNonOperands(current, _lastGoodDisks); }
                if (current != null) { droppedMore += RescueMaskedSource(current, _lastGoodDisks); }
                if (droppedMore > 0) { _disksDisappearedWarned = true; _lastDisappearedAt = DateTime.Now; }

                // Publishes a snapshot of the screen state and the probe delegates into the Disk
                // fields. It then starts TryClassifyLostDisksAsync on the last good and current
                // lists and stores its result without awaiting it.
                DiskBusyScreen = BusyScreen;
                DiskSourceNumber = _sourceDisk == null ? uint.MaxValue : _sourceDisk.Number;
                DiskDestNumber = _destDisk == null ? uint.MaxValue : _destDisk.Number;
                // True only in distribution mode with the deploy radio checked and an existing
                // selected image file.
                DiskImageOpen = (DistributionMode && (_radioImageDeploy != null && _radioImageDeploy.IsChecked == true) && File.Exists(GetSelectedImagePath()));
                DiskGoneList = _goneDisks;
                DiskPresentInCurrent = DisksPresentInCurrent;
                DiskProbeGone = DiskIsGone;
                DiskProbeNumberKnownGone = DiskNumberKnownGone;
                DiskBackupImageOpen = (_radioImageCapture == null || _radioImageCapture.IsChecked != true) && !BackupScreen;
                // A failed or empty refresh marks this as a first pass.
                DiskFirstNotifierPass = current == null || current.Count <= 0;
                DiskLostCandidates = TryClassifyLostDisksAsync(_lastGoodDisks, current);
            }
            catch
            {
            }
            finally
            {
                // Cleared on every exit, including the early returns above and swallowed
                // exceptions.
                _guardBusy = false;
            }
        }

        // Vrai seulement si un candidat correspond bien au disque d'avant.
        // Les numéros Windows changent d'une énumération à l'autre, donc on
        // compare l'identité propre du disque : taille + nom + série.
        // Si la taille diffère, ce n'est pas le même disque.
        private static bool SameDiskIdentity(DiskInfo a, DiskInfo b)
        {
            // The size must match exactly, and the trimmed names must match ignoring case. A
            // serial is compared only when both sides have one, so the same size and name with one
            // serial missing still match, while two different non-empty serials do not.
            if (a == null || b == null) return false;
            if (a.Size != b.Size) return false;
            if (!string.Equals((a.FriendlyName ?? "").Trim(), (b.FriendlyName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            string sa = (a.SerialNumber ?? "").Trim(), sb = (b.SerialNumber ?? "").Trim();
            // Une série vide est un défaut de lecture, pas un changement d'identité.
            if (sa.Length > 0 && sb.Length > 0 && !string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        // Deuxième avis sur les disparitions : enregistre les candidats,
        // vérifie au tour suivant qu'ils sont encore absents, puis affiche
        // l'avertissement.
        private static async void ConfirmLossAsync(List<DiskInfo> candidates, List<DiskInfo> current)
        {
            try
            {
                // Null or empty candidates, or an already recorded loss, cancel any pending
                // confirmation.
                if (candidates == null || candidates.Count == 0 || _deviceLost)
                {
                    _lossPending = null;
                    return;
                }
                // The first call with candidates only records and logs them; a warning needs a
                // second call that still reports candidates. The second call probes the list it
                // receives, not the stored one.
                if (_lossPending == null)
                {
                    _lossPending = candidates;
                    SafetyLog("lost-candidate", "count=" + candidates.Count);
                    return;
                }
                SafetyLog("lost-confirmed", "count=" + candidates.Count);
                _lossPending = null;

                // Before probing, the command process reference is cleared and the loss stage is
                // persisted with an unknown category for the current source and destination disks.
                _mainCmdProc = null;
                string lastProbeMsg = "";
                TryPersistLossStage(ProbeCategoryUnknown, _sourceDisk, _destDisk, null);
                foreach (DiskInfo di in candidates)
                {
                    _lblCloneStatus.Text = "Veuillez patienter..."
                        + " (disque n°" + di.Number + ")";
                    bool disappeared = false;
                    List<DiskInfo> cur = current;
                    // Makes up to three attempts per disk, 1.6 seconds apart, and stops early if a
                    // loss is recorded elsewhere. A disk counts as gone when the probe says so, or
                    // when a fresh list still lacks it. One finding of presence breaks out with
                    // disappeared false, so a disk is reported only when no attempt found it.
                    for (int attempt = 0; attempt < 3 && !_deviceLost; attempt++)
                    {
                        if (DiskIsGone(di.Number))
                        {
                            disappeared = true;
                        }
                        else
                        {
                            cur = await Task.Run(() => TryRefreshDiskList());
                            if (DisksPresentInCurrent(new List<DiskInfo> { di }, cur))
                            {
                                disappeared = false;
                                // The break skips both the delay and the shared trace line below,
                                // so this entry is the only record of that attempt.
                                lastProbeMsg += "\nessai n°" + attempt + " disk=" + di.Number + " result=présent";
                                break;
                            }
                            disappeared = true;
                        }
                        lastProbeMsg += "\nessai n°" + attempt + " disk=" + di.Number + " result=" + (disappeared ? "absent" : "présent");
                        await Task.Delay(1600);
                    }
                    if (!disappeared) continue;
                    string num = di.Number.ToString();
                    // The upper-cased description is searched for a fixed set of tokens; the
                    // outcome is only passed on to the warning.
                    string name = (di.FriendlyName + " " + di.Model + " " + di.VendorId + " " + di.ProductId).ToUpperInvariant();
                    bool growVisible = name.Contains("VENTOY") || name.Contains("SOFT400") || name.Contains("USB-") || name.Contains("USBBOOT");
                    string disDiag = "";
                    // Only the first disk confirmed gone raises the warning; the method returns
                    // without probing the remaining candidates.
                    ShowDisappearedWarning(_operationKind, num, di, name, growVisible, disDiag, lastProbeMsg);
                    return;
                }
                // If every candidate answered present, any loss notice still shown is closed.
                if (!_deviceLost)
                {
                    CloseDiskLostNotice();
                }
            }
            catch
            {
            }
        }

        // ---------- Garde des opérations longues ----------
        // Attend l'opération sans bloquer l'interface ; si le disque a
        // réellement disparu ou si la copie n'avance plus, l'opération est
        // annulée et un résultat d'échec est rendu.
        private static Task<CloneResult> GuardClone(Task<CloneResult> task, CloneProgressState state, uint sourceNumber = uint.MaxValue)
        {
            // Passes OpGuard.Await, in order, a loss test, a progress counter, a cancel action,
            // the values 6 and 120, and a factory for the failure result. Example: with
            // _deviceLost true, a state that can wait, sourceNumber 3 and only disk 5 gone, the
            // loss test is false and the copy goes on; without a source number it is true.
            return OpGuard.Await(task, delegate
            {
                // Disparition confirmée, et disque source parmi les disparus.
                return _deviceLost && (state == null || !state.CanWait || sourceNumber == uint.MaxValue || _goneDisks.Contains(sourceNumber));
            }, delegate
            {
                // Compteur d'avancement pendant la copie.
                return (state != null && state.Phase == "copy" && !state.Waiting) ? state.BytesCopied : -1L;
            }, delegate
            {
                // Cancelling the shared _cts is the only stop signal this guard sends to the copy.
                if (_cts != null) _cts.Cancel();
            }, 6, 120, delegate(string why)
            {
                // The failure factory records the loss globally before building the result, so
                // later WatchdogTick calls return early.
                _deviceLost = true;
                return new CloneResult { Success = false, ErrorMessage = why };
            });
        }

        // Variante pour les sauvegardes d'image.
        private static Task<ImageResult> GuardImage(Task<ImageResult> task, CloneProgressState state)
        {
            // Unlike GuardClone, any recorded loss counts whatever disk it concerns, and progress
            // is read in the copy phase even while the state is waiting.
            return OpGuard.Await(task, delegate
            {
                return _deviceLost;
            }, delegate
            {
                return (state != null && state.Phase == "copy") ? state.BytesCopied : -1L;
            }, delegate
            {
                if (_cts != null) _cts.Cancel();
            }, 6, 120, delegate(string why)
            {
                _deviceLost = true;
                return new ImageResult { Success = false, ErrorMessage = why };
            });
        }

        // Exécute une action sans jamais bloquer l'interface, même si elle
        // devait figer : délai de secours dédié à chaque appel.
        private static async Task RunWithTimeout(Action work, int seconds)
        {
            // Returns when the work ends or the delay elapses, whichever comes first. WhenAny does
            // not rethrow, so an exception from work is not observed here, and after a timeout the
            // work keeps running unseen.
            Task t = Task.Run(work);
            await Task.WhenAny(t, Task.Delay(seconds * 1000));
        }
    }
}

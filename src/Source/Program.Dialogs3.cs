namespace DiskCloner
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Microsoft.Win32;
    using DiskCloner.Core;
    using System.IO.Compression;

    public static partial class Program
    {
        // Dialog: extend a partition (analysis first, then the direct dialog or a reorganisation route).
        static async void OnExtendClick(DiskInfo disk, PartitionInfo p)
        {
            if (_isBusy)
            {
                ShowResultDialog("warning", "Opération en cours", "Attendez la fin de l'opération en cours.");
                return;
            }
            if (!EnsureLicensed()) return;
            if (disk.IsOffline)
            {
                ShowResultDialog("warning", "Disque hors ligne", "Ce disque est hors ligne : remettez-le en ligne (clic droit sur le disque) avant d'étendre une de ses partitions.");
                return;
            }

            _isBusy = true;
            Mouse.OverrideCursor = Cursors.Wait;
            PartitionSizeInfo size;
            List<PartitionInfo> parts = null;
            try
            {
                try
                {
                    size = await Task.Run(() => PartitionResizer.GetSupportedSize(disk.Number, p.PartitionNumber));
                    if (size.Ok)
                        parts = await Task.Run(() => new List<PartitionInfo>(PartitionService.GetPartitions(disk.Number, disk.Size)));
                }
                catch (Exception ex)
                {
                    size = new PartitionSizeInfo { Error = ex.Message };
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _isBusy = false;
            }

            if (!size.Ok)
            {
                ShowResultDialog("error", "Impossible d'analyser la partition", size.Error);
                return;
            }

            var analysis = AnalyzeExtend(parts ?? new List<PartitionInfo>(), p, size.Max);
            if (!analysis.CanExtendDirectly)
            {
                if (analysis.FreeBeforeOnly && disk.IsProtected)
                {
                    ShowResultDialog("warning", "Extension : disque système en cours d'utilisation", analysis.Why + "\n\nCe déplacement ne peut pas se faire pendant que Windows tourne sur ce disque. Branchez-le sur un autre PC (dock USB) ou démarrez depuis la clé WinPE, puis utilisez la page « Partitions ».");
                }
                else if (analysis.CanMaximize && disk.IsProtected)
                {
                    OnExtendSystemClick(disk, p);
                }
                else if (analysis.CanMaximize)
                {
                    var how = analysis.FreeBeforeOnly
                        ? "Solution professionnelle : DÉPLACER votre partition vers le début du disque (copie vérifiée), puis l'agrandir sur tout l'espace libéré."
                        : "Solution professionnelle : DÉPLACER cette partition (récupération...) tout au bout du disque, sans la supprimer, puis agrandir votre partition jusqu'à l'espace libéré.";
                    if (ShowConfirmDialog("Extension : réorganiser les partitions", analysis.Why + "\n\n" + how + " Voulez-vous voir le détail et continuer ?", "Voir le détail", "Annuler"))
                        OnMaximizeDiskClick(disk, (long)p.Offset, 0);
                }
                else
                {
                    ShowResultDialog("warning", "Extension impossible", analysis.Why);
                }
                return;
            }

            BuildExtendDialog(disk, p, size).ShowDialog();
        }

        // Dialog: extend the Windows system partition (recovery partition lock included).
        static async void OnExtendSystemClick(DiskInfo disk, PartitionInfo p)
        {
            if (_isBusy) return;
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            _isBusy = true;
            Mouse.OverrideCursor = Cursors.Wait;
            List<PartitionInfo> parts = null;
            try { parts = await Task.Run(() => new List<PartitionInfo>(PartitionService.GetPartitions(disk.Number, disk.Size))); }
            catch { parts = null; }
            finally
            {
                Mouse.OverrideCursor = null;
                _isBusy = false;
            }

            var plan = SystemExtend.Plan(parts, systemDrive, disk.PartitionStyle == 2);
            if (!plan.Applicable)
            {
                ShowResultDialog("warning", "Étendre la partition système", plan.Reason);
                return;
            }

            var dlg = BuildSystemExtendDialog(disk, plan);
            dlg.ShowDialog();
        }

        static Window BuildSystemExtendDialog(DiskInfo disk, SysExtendPlan plan)
        {
            var dlg = new Window
            {
                Title = "Étendre la partition système",
                Width = 600, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent, Foreground = TextPrimary,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), Owner = Application.Current.MainWindow
            };
            var root = new Border { Background = BgPanel, BorderBrush = LineBrush, BorderThickness = new Thickness(1), CornerRadius = CrLg, Padding = new Thickness(26, 24, 26, 24) };
            dlg.Content = root;

            var info = new Border { Background = BgCard, BorderBrush = LineBrush, BorderThickness = new Thickness(1), CornerRadius = CrMd, Padding = new Thickness(16), Margin = new Thickness(0, 4, 0, 14) };
            var infoText = "Le Windows en cours tente d'étendre lui-même sa partition ; s'il en est empêché , puisqu'un logiciel n'a pas l'autorisation d'étendre une partition qui est occupée. Par exemple , parce que Windows l'utilise en ce moment) ou à cause de la partition de récupération verrou.\n\nLe programme effectue donc l'agrandissement à la place , soit immédiatement (si le Windows en cours y autorise), soit via la clé WinPE) : il retire d'abord la partition de récupération, agrandit la partition système, puis recrée une partition de récupération de 996 Mo (GPT type 0x2700, attributs RequiredPartition + NoDefaultDriveLetter + HiddenPartition) et y copie Winre.wim." + (disk.PartitionStyle == 2 ? "\n\nDisque GPT (aucun démarrage ne dépend de cette partition) : l'extension se fait directement, sans déplacer les données." : "\n\nDisque MBR : pour des raisons de sécurité au démarrage, l'extension déplace d'abord vos fichiers pour compacter les données (s'il y a de la place avant, sinon après la partition elle-même) , déplacés près de l'avant du disque ; cette copie est vérifiée (octets réels avant d'agrandir) et peut durer un moment.") + "\n\nOptions : si la récupération verrou est plus grande qu'une partition standard, elle peut être réduite de N Mo à ce montant sans perte de fichiers. Sinon, activez « Faire aussi passer AUTO » : Windows vous aidera à passer du boot BIOS au boot AUTO ; sinon l'option ne sera pas cochée automatiquement donc ne pas la cocher.";
            AddRich(info, infoText);

            var wrap = new StackPanel();
            var titleBar2 = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var title2 = new TextBlock { Text = "Étendre la partition système", FontSize = 19, FontWeight = FontWeights.Bold, Foreground = TextPrimary };
            var close2 = MiniButton("Fermer"); close2.Click += delegate { if (!_isBusy) dlg.Close(); };
            titleBar2.Children.Add(close2); DockPanel.SetDock(close2, Dock.Right); titleBar2.Children.Add(title2);
            dlg.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { if (e.ClickCount == 1) dlg.DragMove(); };
            wrap.Children.Add(titleBar2);
            wrap.Children.Add(info);

            CheckBox sim = null;
            if (plan.CanRevertBoneType && plan.RecoveryLock && plan.DropSizeMb > 0)
            {
                // Reduce the recovery partition into a standard one
                var red = new Border { Background = BgCard, BorderBrush = LineBrush, BorderThickness = new Thickness(1), CornerRadius = CrMd, Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 10) };
                red.Child = new TextBlock { Text = "☑  Réduire automatiquement la partition de récupération à " + plan.DropSizeMb.ToString(CultureInfo.InvariantCulture) + " Mo (elle devient une partition standard, garantit au démarrage vu qu'elle accepte de nouveaux fichiers)", FontSize = 13, Foreground = TextPrimary, TextWrapping = TextWrapping.Wrap };
                wrap.Children.Add(red);
            }

            sim = new CheckBox { Content = "  ☑  Faire aussi passer le boot BIOS → AUTO (conserver les NVRAM, aide les anciennes écritures (irstV) de changer le mode de boot ; sinon l'option ne sera pas cochée automatiquement donc ne pas la cocher)", Foreground = TextPrimary, FontSize = 13, Margin = new Thickness(0, 0, 0, 12) };
            wrap.Children.Add(sim);

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 380, Content = wrap };
            TextBlock.SetLineHeight(scroll, 20);

            var btns = new DockPanel();
            var cancel = new Button { Content = "Annuler" }; StyleButton(cancel, false); cancel.Click += delegate { if (!_isBusy) dlg.Close(); };
            btns.Children.Add(cancel);
            DockPanel.SetDock(cancel, Dock.Left);
            var proceed = new Button { Content = "Étendre" }; StyleButton(proceed, true);
            proceed.Click += async delegate
            {
                if (_isBusy) return;
                dlg.Close();
                await RunSystemExtend(disk, plan, sim.IsChecked == true);
            };
            btns.Children.Add(proceed);
            DockPanel.SetDock(proceed, Dock.Right);

            var dock = new DockPanel();
            dock.Children.Add(btns); DockPanel.SetDock(btns, Dock.Bottom);
            dock.Children.Add(scroll);
            root.Child = dock;

            return dlg;
        }

        // Runs the step-by-step extension inside an hourglass dialog.
        static async Task RunSystemExtend(DiskInfo disk, SysExtendPlan plan, bool dry)
        {
            var sxw = new StepsWindow(
                dry ? "Test de l'extension (simulation)" : "Extension de la partition système",
                "Ne retirez pas les disques pendant l'opération.");
            sxw.ShowPage("step", dry ? "Test de l'extension…" : "Extension de la partition système…",
                dry ? "Aucune modification du disque ne sera effectuée." : "Windows étend lui-même sa partition dès que la récupération verrou est retirée.");
            sxw.Show();

            var sxLog = (Action<string>)delegate(string m)
            {
                // The engine's log lines decide which step the dialog shows.
                if (m.Contains("copie de sécurité de Winre.wim présente")) sxw.Step(1, "Suppression de la partition de récupération…");
                else if (m.Contains("diskpart (suppression)") || m.StartsWith("Resize partition")) sxw.Step(2, "Windows étend la partition (déplacement de données possible)…");
                else if (m.StartsWith("taille après agrandissement") || m.StartsWith("diskpart (recréation")) sxw.Step(3, "Recréation de la partition de récupération et réactivation de WinRE…");
            };

            Mouse.OverrideCursor = Cursors.Wait;
            SysExtendResult res;
            try
            {
                res = await Task.Run(() => SystemExtend.Run(disk, plan, dry, sxLog));
            }
            catch (Exception ex)
            {
                res = new SysExtendResult { Log = new List<string> { "(exception : " + ex.Message + ")" } };
                res.Errors.Add(ex.Message);
            }
            finally { Mouse.OverrideCursor = null; }

            var done = res.Errors.Count == 0 && res.OsExtended;
            if (done) sxw.Finish("Partition système étendue", "Windows a pris la main dessus. Redémarrez pour vérifier que Windows démarre toujours bien.");
            else sxw.Fail("L'extension n'a pas abouti", res.Errors.Count > 0 ? "Vos données n'ont pas été modifiées. Rebranchez le disque sur son PC d'origine ; la table de partitions d'origine a été sauvegardée sur un disque sauf à Restreindre l'emplacement du fichier apparu." : "Reprenez l'extension avec le bouton Secours côté volet Boot.");
            AppendToReport("Partition système étendue", res.Log, done);
        }
    }
}

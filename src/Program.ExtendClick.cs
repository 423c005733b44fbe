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
                        MaximizeDiskAsync(disk, (long)p.Offset, 0);
                }
                else
                {
                    ShowResultDialog("warning", "Extension impossible", analysis.Why);
                }
                return;
            }

            ResizePart_Click(disk, p, size);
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

/*
 * Three async void UI handlers shrink, format or delete one partition of a disk. Each returns
 * silently if _isBusy is already set or EnsureLicensed fails. Shrink holds _isBusy and a wait
 * cursor while a worker thread reads the supported sizes. It opens the shrink dialog only when the
 * minimum is below the current size. Format and delete first ask for confirmation, then run the
 * Windows action through RunBusyStepsAsync. Afterwards they drop the disk's cached partitions,
 * show a success or error dialog and refresh the disk list.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DiskCloner
{
    public static partial class Program
    {
        private static async void StartShrinkPartition(DiskInfo disk, PartitionInfo p)
        {
            if (_isBusy)
            {
                return;
            }
            if (!EnsureLicensed())
            {
                return;
            }

            // The worker lambda captures these plain numbers, not the disk and partition objects.
            uint sdn = disk.Number;
            uint spn = p.PartitionNumber;
            PartitionSizeInfo info;

            // _isBusy is set before the await, so a second click during the analysis hits the
            // early return above. The finally block clears it and the cursor on every outcome.
            _isBusy = true;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                try
                {
                    info = await Task.Run(() => PartitionResizer.GetSupportedSize(sdn, spn));
                }
                catch (Exception ex)
                {
                    // An exception becomes a PartitionSizeInfo carrying only the message, so info
                    // is always assigned before the checks below read it.
                    info = new PartitionSizeInfo();
                    info.Error = ex.Message;
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _isBusy = false;
            }

            if (!info.Ok)
            {
                ShowResultDialog("error", "Impossible d'analyser la partition", info.Error);
                return;
            }
            // For example, Min 40 GB with Current 40 GB leaves nothing to reclaim. Only Min
            // strictly below Current reaches the dialog.
            if (info.Min >= info.Current)
            {
                ShowResultDialog("warning", "Réduction impossible", "Windows indique que cette partition ne peut pas être réduite davantage (elle est déjà proche de sa taille minimale, compte tenu des fichiers qu'elle contient).");
                return;
            }

            // The dialog opens after the finally block has cleared _isBusy, so it runs outside the
            // busy state.
            BuildShrinkPartitionDialog(disk, p, info).ShowDialog();
        }

        private static async void StartFormatPartition(DiskInfo disk, PartitionInfo p)
        {
            if (_isBusy)
            {
                return;
            }
            if (!EnsureLicensed())
            {
                return;
            }

            // The question starts with SystemDiskWarningPrefix(disk), so the confirmation can
            // carry an extra warning for that disk.
            string question = string.Concat(new object[]
            {
                SystemDiskWarningPrefix(disk),
                "Formater la partition ",
                p.LabelColumn,
                " (",
                p.SizeFormatted,
                ") du disque ",
                disk.Number,
                " en NTFS ?\n\nToutes les données qu'elle contient seront définitivement perdues."
            });
            if (!ShowConfirmDialog("Confirmer le formatage", question))
            {
                return;
            }

            uint fdn = disk.Number;
            uint fpn = p.PartitionNumber;

            // The lambda reports success as an empty string and failure as the exception text. The
            // Length check below treats a zero-length result as success.
            string error = await RunBusyStepsAsync(
                "Formatage de la partition " + p.LabelColumn,
                string.Concat(new object[] { "Disque ", disk.Number, " · ", disk.DisplayName, " · ", p.SizeFormatted }),
                "Formatage en NTFS par Windows",
                new Func<string>(() =>
                {
                    try
                    {
                        PartitionActions.FormatPartition(fdn, fpn, "NTFS");
                        return "";
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }),
                900,
                null);

            // The cache entry is removed on both outcomes, so the next lookup for this disk cannot
            // return the list read before the format.
            _partCache.Remove(PartKey(disk));
            if (error.Length == 0)
            {
                PlayCompletionSound();
                ShowResultDialog("success", "Formatage terminé", "La partition a été formatée avec succès en NTFS.");
            }
            else
            {
                ShowResultDialog("error", "Erreur de formatage", error);
            }
            // The disk list is refreshed only after the result dialog closes.
            RefreshDisksAsync(null);
        }

        private static async void StartDeletePartition(DiskInfo disk, PartitionInfo p)
        {
            if (_isBusy)
            {
                return;
            }
            if (!EnsureLicensed())
            {
                return;
            }

            string question = string.Concat(new object[]
            {
                SystemDiskWarningPrefix(disk),
                "Supprimer la partition ",
                p.LabelColumn,
                " (",
                p.SizeFormatted,
                ") du disque ",
                disk.Number,
                " ?\n\nCette action est irréversible."
            });
            if (!ShowConfirmDialog("Confirmer la suppression", question))
            {
                return;
            }

            uint ddn = disk.Number;
            uint dpn = p.PartitionNumber;

            // Deletion follows the same pattern as formatting: an empty string means success,
            // otherwise the exception text is returned.
            string error = await RunBusyStepsAsync(
                "Suppression de la partition " + p.LabelColumn,
                string.Concat(new object[] { "Disque ", disk.Number, " · ", disk.DisplayName, " · ", p.SizeFormatted }),
                "Suppression par Windows",
                new Func<string>(() =>
                {
                    try
                    {
                        PartitionActions.DeletePartition(ddn, dpn);
                        return "";
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }),
                120,
                null);

            // The cache is cleared whether or not deletion succeeded, because a failed call may
            // still have changed the layout.
            _partCache.Remove(PartKey(disk));
            if (error.Length == 0)
            {
                PlayCompletionSound();
                ShowResultDialog("success", "Partition supprimée", "La partition a été supprimée avec succès.");
            }
            else
            {
                ShowResultDialog("error", "Erreur de suppression", error);
            }
            RefreshDisksAsync(null);
        }
    }
}

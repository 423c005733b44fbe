/*
 * Lets the user add more target disks to a multi-disk session. After checks on the shared MultiCtx
 * flags, it lets the user pick disks, prepares them, waits out any ending phase, and passes the
 * accepted disks to LaunchNewDisks. The Starting flag blocks overlapping calls. The finally block
 * clears that flag and calls CloseSessionIfIdle on every exit, including each early return.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>Add new disks to the running set: same dialog, then they join
        /// the existing queue and progress.</summary>
        private static async void AddDisks(MultiCtx c)
        {
            // Because the method is async void, a second click can arrive while the dialogs below
            // are awaited; Starting makes that second call return at once.
            if (c.Starting) { return; }
            c.Starting = true;
            try
            {
                if (c.Ending)
                {
                    ShowResultDialog("warning", "Fin de série en cours", "La partition Windows de la source est en cours de remise à sa taille d'origine : patientez quelques instants, puis ajoutez vos disques.");
                    return;
                }
                if (!c.Running && _isBusy)
                {
                    ShowResultDialog("warning", "Opération en cours", "Attendez la fin de l'opération en cours.");
                    return;
                }
                if (c.Running && c.Cts != null && c.Cts.IsCancellationRequested)
                {
                    ShowResultDialog("warning", "Annulation en cours", "Attendez la fin de l'annulation, puis ajoutez vos disques.");
                    return;
                }
                // Outside deploy mode the source disk must still be present, so a source number
                // listed in _goneDisks stops the add before any dialog opens.
                if (!c.Deploy && _goneDisks.Contains(c.Source.Number))
                {
                    ShowResultDialog("error", "Source indisponible", "Le disque source ne répond plus : rebranchez-le puis rouvrez cette fenêtre.");
                    return;
                }
                List<DiskInfo> picked = await PickTargetDisksAsync(c, null, true);
                if (picked == null || picked.Count == 0) return;
                List<DiskInfo> accepted = await PrepareMultiTargetsAsync(c, picked);
                if (accepted == null || accepted.Count == 0) return;
                // Other work can start during the two awaited steps, so the busy check is repeated
                // before anything is launched.
                if (!c.Running && _isBusy)
                {
                    ShowResultDialog("warning", "Opération en cours", "Une autre opération vient de démarrer.");
                    return;
                }
                // Polls every 300 ms until the ending phase clears, so new disks are not launched
                // while the session is closing.
                while (c.Ending)
                    await Task.Delay(300);
                LaunchNewDisks(c, accepted);
            }
            catch (Exception ex)
            {
                try { ShowResultDialog("error", "Ajout impossible", ex.Message); } catch { }
            }
            finally { c.Starting = false; CloseSessionIfIdle(c); }
        }
    }
}

/*
 * Keeps the WPF disk list current and runs the "extend over the whole disk" operation.
 * RefreshDisksAsync probes disks marked as gone again, then enumerates disks with a 20-second
 * bound, stores the result in _allDisks, passes it to the monitor, redraws the current view and
 * shows a toast. RecheckAsync does the same quietly and then runs a caller action.
 * MaximizeDiskAsync previews two plans, asks the user to choose one, runs the chosen plan and then
 * refreshes. The _isBusy, _allDisks, _partCache and _monitor fields are shared between them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

// ============================================================================
//  Disk Cloner PRO - WPF graphical interface
// ============================================================================

namespace DiskCloner
{
    public static partial class Program
    {
        // Une relecture de la liste des disques est en cours.
        private static bool _refreshing;

        // Runs the work in the background and waits for it at most the given number of seconds
        private static async Task RunBounded(Action work, int seconds)
        {
            // Task.WhenAny does not cancel, so the work keeps running after the wait ends, and any
            // exception it throws is not observed here. For example, seconds = 5 waits at most
            // 5000 ms.
            Task job = Task.Run(work);
            await Task.WhenAny(job, Task.Delay(seconds * 1000));
        }

        private static async void RefreshDisksAsync(Action then = null)
        {
            // Guards against re-entry: this is async void, so a second call made during an await
            // returns at once. The finally block resets the flag.
            if (_refreshing) return;
            _refreshing = true;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Errors from the visual pulse are swallowed so they cannot abort the refresh.
                try { PulseDiskHero(); } catch { }
                // The caches are emptied so partitions and health are read again. The gone and
                // failed-probe lists are kept only while an operation is busy, so step 1 only has
                // disks to probe in that case.
                _partCache.Clear();
                lock (_healthLock) _healthCache.Clear();
                if (!_isBusy) { _goneDisks.Clear(); _probeFails.Clear(); }
                // Etape 1 — les disques marques comme disparus sont sondes a nouveau via DiskProbe :
                //  ceux qui repondent (resultat 0) sont retires de la liste des disques disparus.
                foreach (uint nn in new List<uint>(_goneDisks))
                {
                    int probe = await Task.Run(() => DiskProbe(nn));
                    // Removing entries is allowed here because the loop iterates over a copy of
                    // the list.
                    if (probe == 0) _goneDisks.Remove(nn);
                }
                var task = Task.Run(() => DiskService.GetDisks());
                // The null fallback covers both a 20-second timeout and a thrown exception.
                List<DiskInfo> r = await AwaitOrTimeout(task, 20, null);
                if (r == null)
                {
                    ShowToast("warning", "Actualisation impossible", "Windows ne répond pas à la lecture des disques. Réessayez dans quelques secondes (ou rebranchez le disque qui pose problème).");
                    return;
                }
                // _allDisks is replaced first so that the monitor and the view both see the new
                // list.
                _allDisks = r;
                if (_monitor != null) _monitor.SetKnown(r);
                RefreshCurrentView();
                if (then != null) then();
                // For example, 1 gives "1 disque détecté" and 3 gives "3 disques détectés".
                ShowToast("success", "Liste actualisée", r.Count + (r.Count > 1 ? " disques détectés." : " disque détecté."));
            }
            catch (Exception exn) { try { ShowToast("warning", "Actualisation impossible", exn.Message); } catch { } }
            finally { Mouse.OverrideCursor = null; _refreshing = false; }
        }

        // Re-enumerate the disks in the background (bounded wait), then continue with the caller's action
        private static async void RecheckAsync(Action then)
        {
            if (_multiSkipPrep) return;   // scan plusieurs disques en cours - les actualisations sont inutiles
            List<DiskInfo> fresh = null;
            try
            {
                var wmiTask = Task.Run(() => DiskService.GetDisks());
                var done = await Task.WhenAny(wmiTask, Task.Delay(20000));
                // The IsFaulted check keeps .Result from throwing.
                fresh = (done == wmiTask && !wmiTask.IsFaulted) ? wmiTask.Result : null;
            }
            catch { fresh = null; }

            // On a timeout or failure nothing changes and the caller's action is skipped.
            if (fresh != null)
            {
                _allDisks = fresh;
                if (_monitor != null) _monitor.SetKnown(_allDisks);
                // Drop entries for disks that are gone, refresh the view, then continue to the caller's action.
                try { ActPurgeAbsent(); } catch { }
                try { RefreshCurrentView(); } catch { }
                // Each step has its own try, so one failure does not skip the steps after it.
                try { if (then != null) then(); } catch { }
            }
        }

        // Waits for the task at most the given number of seconds; returns the fallback on timeout or failure.
        private static async Task<T> AwaitOrTimeout<T>(Task<T> task, int seconds, T fallback)
        {
            var done = await Task.WhenAny(task, Task.Delay(seconds * 1000));
            if (done != task) return fallback;
            // Awaiting the completed task rethrows its exception, which is then turned into the
            // fallback.
            try { return await task; } catch { return fallback; }
        }

        // Extend the Windows partition over the whole disk, optionally merging the recovery partition
        private static async void MaximizeDiskAsync(DiskInfo disk, long forceStart, int preferMode)
        {
            if (_isBusy)
            {
                ShowResultDialog("warning", "Opération en cours", "Attendez la fin de l'opération en cours.");
                return;
            }
            if (!EnsureLicensed()) return;

            MaximizePlan keep;
            MaximizePlan merge;
            // The busy flag and disabled window cover only the preview and are released before the
            // dialog opens.
            _isBusy = true;
            _window.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                keep = await Task.Run(() => DiskMaximizer.Preview(disk, forceStart, false));
                // The second preview plans to merge the recovery partition, and that merge plan
                // decides at 125 whether anything can be done.
                merge = await Task.Run(() => DiskMaximizer.Preview(disk, forceStart, true));
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _window.IsEnabled = true;
                _isBusy = false;
            }

            if (!merge.Applicable)
            {
                // A reason starting with "La partition Windows occupe déjà" is shown as a success,
                // and any other reason as a warning.
                ShowResultDialog(merge.Reason.StartsWith("La partition Windows occupe déjà") ? "success" : "warning", "Étendre sur tout le disque", merge.Reason);
                return;
            }

            int mode = ShowMaximizeDialog(disk, keep, merge, preferMode);
            if (mode == 0) return;

            // Mode 0 cancels. Mode 2 merges only when the plan has partitions to remove, so mode 2
            // with an empty ToRemove runs as keep.
            bool doMerge = mode == 2 && merge.ToRemove.Count > 0;
            _isBusy = true;
            _window.IsEnabled = false;
            NativeMethods.PreventSleep(true);
            MaximizeProgressWin pw = ShowMaximizeProgress("Étendre sur tout le disque");
            bool allowDelete = doMerge;
            MaximizeResult result;
            try
            {
                try
                {
                    result = await Task.Run(() => DiskMaximizer.Run(disk, null, allowDelete, forceStart, doMerge, pw.Update));
                }
                catch (Exception ex)
                {
                    // The exception becomes a result so the dialog below still reports it.
                    result = new MaximizeResult();
                    result.Message = "Opération interrompue : " + ex.Message;
                }
            }
            finally
            {
                NativeMethods.PreventSleep(false);
                try { pw.Win.Close(); } catch { }
                _window.IsEnabled = true;
                _isBusy = false;
            }

            // The partition cache entry is dropped so the new layout is read again.
            try { _partCache.Remove(PartKey(disk)); } catch { }
            if (result.Success) PlayCompletionSound();
            ShowResultDialog(result.Success ? "success" : (result.Partial || result.MovedLeft ? "warning" : "error"),
                result.Success ? "Capacité du disque utilisée" : "Opération incomplète",
                result.Message);
            // This runs after _isBusy has been cleared, so the refresh also clears the gone and
            // failed-probe lists.
            RefreshDisksAsync(null);
            try { RefreshPartitionsPage(); } catch { }
        }
    }
}

/*
 * Runs the disk table's per-disk actions: filling partition panes in the background, repairing
 * boot files, switching a disk online or offline, running a health diagnostic, and checking disk
 * health before a clone. Slow work runs through Task.Run while the handler awaits, so the UI stays
 * responsive and execution resumes in the handler to update windows and dialogs. The boot repair
 * and online/offline handlers share the _isBusy flag and refresh the disk list when they finish.
 * Partition loads share _partLoading, _partCache and _diskTableToken, which prevent duplicate
 * reads and updates to a stale table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Documents;
namespace DiskCloner
{
    public static partial class Program
    {
        // Volets de partition en cache : la liste se remplit petit à petit, et chaque
        // volet est mis à jour seul — l'interface ne bouge pas, ne clignote pas.
        private static async void EnqueuePartitionLoad(DiskInfo disk, Border holder, int token)
        {
            // The same key identifies the disk both in the set of reads in progress and in the
            // partition cache.
            string key = PartKey(disk);
            // Add returns false when the key is already tracked, so a second request for a disk
            // whose read is pending returns without touching its holder.
            if (!_partLoading.Add(key)) return;          // déjà en cours de lecture
            List<PartitionInfo> list = null;
            try
            {
                // Chaque lecture a son propre planning : on ne perd plus le volet de
                // l'un parce que celui qui passe derrière se termine avant.
                uint sdn = disk.Number; ulong sds = disk.Size;
                // Number and Size are copied into locals just above, so the background lambda
                // captures those values rather than the DiskInfo object.
                var task = Task.Run(() => PartitionService.GetPartitions(sdn, sds));
                // Aucun volet ne doit rester sur « lecture… » s'il manque des volumes. On
                // accepte 20 s (un disque lent qui fouille peut tarder), puis on affiche
                // ce qu'on a déjà.
                Task first = await Task.WhenAny(task, Task.Delay(20000));
                // If the 20 s delay wins, the read keeps running but its result is discarded and
                // list stays null, as it does for a faulted read.
                if (first == task && !task.IsFaulted) list = task.Result;
            }
            catch { list = null; }
            // The key is removed whatever the outcome, so a later request can start a fresh read,
            // for example after a timeout.
            _partLoading.Remove(key);
            // Only a successful read replaces the cache, so a timeout keeps any list cached
            // earlier.
            if (list != null) _partCache[key] = list;
            // Mise à jour ciblée : seulement ce volet, seulement s'il est encore affiché
            // et si la carte n'a pas été reconstruite entre-temps.
            try
            {
                // A changed token means the table was rebuilt after this load began, and a null
                // Parent means the holder is no longer displayed; either way the pane is left
                // alone.
                if (token == _diskTableToken && holder.Parent != null)
                {
                    // Fallback order: the fresh list, then the previously cached list, then an
                    // empty list.
                    holder.Child = BuildDiskGroup(disk, list ?? (_partCache.ContainsKey(key) ? _partCache[key] : new List<PartitionInfo>()), false);
                }
            }
            catch { }
        }

        // ═══ RÉPARER LE DÉMARRAGE ═══
        // bcdboot, l'outil officiel de Windows, reconstruit les fichiers de démarrage
        // du disque choisi.
        private static async void OnRepairBootClick(uint diskNumber)
        {
            // The license and busy checks run before the confirmation, so nothing is asked while
            // another operation is running.
            if (!EnsureLicensed()) return;
            if (_isBusy) return;

            string msg = "Cette réparation va rebrancher temporairement le disque (Disque " + diskNumber +
                ") le temps de reconstruire ses fichiers de démarrage avec l'outil officiel de Windows " +
                "(bcdboot).\n\nSi le disque d'origine est encore branché et que la réparation automatique " +
                "a déjà échoué, débranchez-le d'abord.\n\nContinuer ?";
            if (!ShowConfirmDialog("Réparer le démarrage", msg)) return;

            // _isBusy is set before any await, so a second click during the repair returns at the
            // busy check.
            _isBusy = true;
            SetCloneUiEnabled(false);
            SetEraseUiEnabled(false);

            StepsWindow rbw = StepsOpen("Réparation du démarrage", "Disque " + diskNumber,
                new string[] 
                {
                    "Préparation du disque",
                    "Reconstruction du démarrage par Windows",
                    "Contrôle du résultat"
                }, NoWindowsPercentNote);

            // Step 0 is shown before the background work starts; steps 1 and 2 are reported from
            // inside the worker, around the blocking Repair call.
            rbw.Step(0, "Mise en ligne temporaire du disque…");

            try
            {
                BootRepairResult r;
                Func<BootRepairResult> work = delegate
                {
                    rbw.Step(1, "Windows reconstruit les fichiers de démarrage…");
                    BootRepairResult x = BootRepair.Repair(diskNumber);
                    rbw.Step(2, "Contrôle du résultat…");
                    return x;
                };
                // Any exception from Repair propagates here, skipping the result dialogs and going
                // straight to the finally block.
                r = await Task.Run(work);

                rbw.Finish();
                rbw.Close();

                if (r.Success)
                {
                    PlaySound("success");
                    ShowResultDialog("success", "Démarrage réparé",
                        r.Message + "\n\nLe disque est maintenant en ligne et prêt à être testé.");
                }
                else
                {
                    ShowResultDialog("error", "Réparation du démarrage impossible", r.Message);
                }
            }
            finally
            {
                // Runs even if Repair throws, so the window closes and the clone and erase
                // controls are re-enabled; on the normal path Close is simply called a second
                // time.
                rbw.Close();
                _isBusy = false;
                SetCloneUiEnabled(true);
                SetEraseUiEnabled(true);
                // The repair brings the disk online, so loss tracking is reset and the disk list
                // is reloaded.
                ResetLossTracking();
                RefreshDisksAsync(null);
            }
        }

        // ═══ DRIVE ONLINE/OFFLINE ═══
        private static async void OnOfflineToggleClick(DiskInfo disk)
        {
            if (!EnsureLicensed()) return;
            if (_isBusy) return;

            // The target state is the opposite of the current one: an offline disk is brought
            // online.
            bool goOnline = disk.IsOffline;

            uint dn = disk.Number;
            string err = await RunBusyAsync(
                goOnline ? "Mise en ligne du disque…" : "Mise hors ligne du disque…",
                delegate
                {
                    // SetOffline gets true to take the disk offline; any exception becomes its
                    // message, and an empty string signals success.
                    try { DiskService.SetOffline(dn, !goOnline); return ""; }
                    catch (Exception ex) { return ex.Message; }
                }, 60);

            if (err.Length == 0)
                ShowResultDialog("success", goOnline ? "Disque mis en ligne" : "Disque mis hors ligne",
                    goOnline
                        ? "Le disque est maintenant en ligne et accessible dans Windows."
                        : "Le disque est maintenant hors ligne.");
            else
                ShowResultDialog("error", "Opération impossible", err);

            // The list is refreshed after both success and failure, since a failed attempt may
            // still have changed the disk's state.
            RefreshDisksAsync(null);
        }

        // ═══ TEST / DIAGNOSTIC DU DISQUE ═══
        // Santé (ce que Windows sait), indicateurs S.M.A.R.T. et un test de lecture de
        // la surface (240 zones et 75 secondes au plus en test complet, 48 zones et
        // 20 secondes sinon).
        private static async void OnDiskHealthClick(DiskInfo disk, bool deep)
        {
            StepsWindow busy = StepsOpen(
                (deep ? "Diagnostic complet du disque " : "Analyse approfondie du disque ") + disk.Number,
                disk.DisplayName + " · " + disk.SizeFormatted,
                new string[] 
                {
                    "Santé selon Windows",
                    "Indicateurs S.M.A.R.T.",
                    "Test de lecture de la surface",
                    "Analyse des résultats"
                },
                deep ? "Le test complet lit 240 zones réparties sur tout le disque ; "
                     + "il s'arrête au bout de 75 secondes au plus. Ne débranchez pas le disque." : null);

            DiskDiagnostics diag = null;
            try
            {
                Func<DiskDiagnostics> work = delegate
                {
                    // Forwards the step index, the fraction within that step and the status text
                    // from the diagnostic to the progress window.
                    Action<int, double, string> cb = delegate(int st, double inner, string text)
                    {
                        busy.Step(st, text, inner);
                    };
                    return deep ? DiskDiagnostics.Run(disk, 240, 75, cb)
                                : DiskDiagnostics.Run(disk, 48, 20, cb);
                };
                diag = await Task.Run(work);

                busy.Finish();
            }
            finally
            {
                // The window closes even if the diagnostic throws; the exception then propagates
                // and no report dialog is shown.
                busy.Close();
            }

            // The report is built from Windows health data, the raw readings and the surface test
            // results.
            var dlg = BuildDiskHealthDialog(disk, diag.Health, diag.Raw, diag.Surface);
            dlg.ShowDialog();
        }

        // Avant de copier : santé de chaque disque concerné, vérifiée en parallèle
        // (40 secondes au plus). Si un disque est en attention ou défectueux, on
        // demande confirmation ; sinon on continue.
        private static async Task<bool> CheckDisksHealthBeforeCloneAsync(List<KeyValuePair<string, DiskInfo>> roleDisks)
        {
            List<DiskHealthPair> pairs = new List<DiskHealthPair>();
            List<Task<DiskDiagnostics>> tasks = new List<Task<DiskDiagnostics>>();
            // All health checks start at once so they run concurrently, and the task list keeps
            // the same order as roleDisks.
            foreach (KeyValuePair<string, DiskInfo> rd in roleDisks)
                tasks.Add(HealthTask(rd.Value));

            List<string> labels = new List<string>();
            foreach (KeyValuePair<string, DiskInfo> rd in roleDisks)
                labels.Add("Disque " + rd.Value.Number + " · " + rd.Value.DisplayName);

            StepsWindow sw = StepsOpenDelayed("Vérification de la santé des disques",
                "Avant de copier : on s'assure que les disques sont en bon état.",
                labels.ToArray(), null, 1000);
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 200 ms for up to 40 s; with 3 disks and 2 finished, the window shows
            // step 2, progress 0.667 and "2 disque(s) vérifié(s) sur 3". Unfinished checks are not
            // cancelled when the time runs out.
            while (watch.ElapsedMilliseconds < 40000)
            {
                int done = tasks.Count(t => t.IsCompleted);
                if (done >= tasks.Count) break;
                sw.Both(done, (double)done / tasks.Count, done + " disque(s) vérifié(s) sur " + tasks.Count);
                await Task.Delay(200);
            }
            sw.Finish();
            sw.Close();

            // index advances in step with roleDisks so each disk is matched with its own task.
            int index = -1;
            foreach (KeyValuePair<string, DiskInfo> rd in roleDisks)
            {
                index++;
                DiskInfo disk = rd.Value;
                Task<DiskDiagnostics> task = tasks[index];
                // A disk whose check is unfinished, faulted or cancelled gets no pair, so it
                // cannot trigger the warning.
                if (task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                {
                    DiskDiagnostics diag = task.Result;
                    DiskHealthInfo health = diag.Health;
                    // When the analysis has a score, its level and findings replace Windows' own
                    // health; only findings of Minor severity or above become warnings, with the
                    // detail appended after a dash when it is not empty.
                    if (diag.Analysis.HasScore)
                    {
                        health.Available = true;
                        health.Level = diag.Analysis.Level;
                        health.Warnings = new List<string>();
                        foreach (HealthFinding finding in diag.Analysis.Findings)
                        {
                            if (finding.Severity >= FindingSeverity.Minor)
                                health.Warnings.Add(finding.Title + (finding.Detail.Length > 0 ? " — " + finding.Detail : ""));
                        }
                    }
                    pairs.Add(new DiskHealthPair { Disk = disk, Health = health, RoleLabel = rd.Key });
                }
            }

            // Only disks with available health at Warning or Critical level count; disks with no
            // health data are ignored.
            List<DiskHealthPair> bad = pairs.Where(p => p.Health.Available &&
                (p.Health.Level == HealthLevel.Warning || p.Health.Level == HealthLevel.Critical)).ToList();
            if (bad.Count == 0) return true;

            // Clears any cursor override so the normal pointer shows while the warning dialog is
            // open.
            Mouse.OverrideCursor = null;
            Window dlg = BuildHealthWarningDialog(bad);
            AlarmSound.StopOnInteraction(dlg);
            // The alarm starts before the modal dialog and is set to stop when the user interacts
            // with it.
            AlarmSound.Start(false);
            dlg.ShowDialog();
            // A dialog closed without a result gives null, which counts as false, so the clone
            // does not proceed.
            return dlg.DialogResult.GetValueOrDefault();
        }
    }
}

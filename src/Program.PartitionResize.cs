/*
 * Partition work runs on background threads while the UI thread shows progress, results and disk
 * state. There is a one-click extension of the system partition, and a dialog that extends one
 * partition to a size the user checks. RunBusyStepsAsync and AwaitOrTimeout put time limits on
 * calls to Windows that can block. _isBusy, _busyDisks, _probeFails and _goneDisks are shared with
 * the disk probes, which watch for disks pulled out during an operation. Partition lists are
 * cached per PartKey; any operation that changes a disk removes or refreshes that entry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>Extension de la partition système (ou simulation) : affiche les étapes,
        /// exécute le travail en tâche de fond puis présente le résultat.</summary>
        static async void ExtendSystemBtn_ClickAsync(DiskInfo disk, Window dlg, CheckBox sim)
        {
            SysExtendResult r = null;
            // Stops a second operation from starting while another one holds _isBusy; returning
            // here leaves the calling dialog open.
            if (_isBusy) return;
            // The checkbox is read before dlg.Close() so the simulation choice is taken from the
            // dialog while it is still shown.
            bool dry = sim.IsChecked ?? false;
            dlg.Close();
            _isBusy = true;
            StepsView sv = StepsOpen(dry ? "Simulation : extension de la partition système" : "Extension de la partition système",
                "Disque " + disk.Number + " · " + disk.DisplayName,
                new string[] { "Contrôles préalables (WinRE)", "Libération de l'espace", "Extension de la partition Windows", "Recréation de la récupération" },
                "Ne fermez pas l'application et n'éteignez pas le PC. Windows ne communique pas de pourcentage pour cette étape : la durée dépend de la quantité de données à traiter. L'opération n'est pas bloquée tant que le temps écoulé avance.");
            sv.Step(0, "Contrôle de l'environnement de récupération Windows…", -1);
            // Log lines from the resizer update the step detail with -1, so no percentage is
            // shown.
            Action<string> sxLog = delegate(string l) { sv.UpdateDetail(l, -1); };
            try { ShowToast("info", dry ? "Simulation en cours…" : "Extension de la partition système en cours…",
                    "Ne fermez pas l'application et n'éteignez pas le PC.", null, null); } catch { }
            try
            {
                // The progress callback runs on the worker thread, so it hands each update to the
                // UI dispatcher before touching the steps view; sv.Finish is reached only if the
                // resizer returns without throwing.
                r = await Task.Run(delegate { return PartitionResizer.ExtendSystemPartition(disk.Number, (f, d) => Application.Current.Dispatcher.BeginInvoke(new Action(delegate { sv.UpdateDetail(f, d); })), dry, sxLog); });
                sv.Finish();
            }
            catch (Exception ex) { r = new SysExtendResult(); r.Message = "Extension impossible : " + ex.Message; }
            finally { sv.Close(); _isBusy = false; }
            // Removing the cache entry makes the next partition load for this disk read fresh
            // data, not the layout from before the extension.
            _partCache.Remove(PartKey(disk));
            // In a simulation, the message is followed by one log line per step.
            string _legacyOutput = r.Message + (r.DryRun ? "\n\n" + string.Join("\n", r.Log.ToArray()) : "");
            // The dialog shows success if the extension worked, a warning if something changed but
            // the extension did not finish, and an error if nothing changed.
            ShowResultDialog(r.Success ? "success" : (r.Changed ? "warning" : "error"),
                r.DryRun ? "Simulation terminée" : (r.Success ? "Partition système étendue" : "Extension incomplète"), _legacyOutput);
            RefreshDisksAsync(null);
        }

        /// <summary>Boîte de dialogue pour agrandir une partition. La taille saisie est
        /// vérifiée à la validation contre le maximum autorisé par Windows ;
        /// une valeur au maximum étend avec la valeur exacte renvoyée par Windows.</summary>
        static void ResizePart_Click(DiskInfo disk, PartitionInfo p, PartitionSizeInfo info)
        {
            // 1073741824 is 2^30, so the "Go" figures are binary gigabytes; the same divisor is
            // used for the values checked on validation.
            double curGb = p.Size / 1073741824.0, maxGb = info.Max / 1073741824.0;
            StackPanel toolBody, toolFoot; Window dlg = MakeToolWindow("Étendre la partition", 620, 386, out toolBody, out toolFoot);
            // filets d'accord du thème (jaune → orange) sur le bord haut du panneau
            Border resizeAccent = new Border(); resizeAccent.Height = 3;
            // A 3-pixel horizontal gradient is laid over the top edge. This cast assumes the tool
            // window's content is a Grid.
            resizeAccent.Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#EAB308"), (Color)ColorConverter.ConvertFromString("#F97316"), new Point(0, 0), new Point(1, 0));
            resizeAccent.HorizontalAlignment = HorizontalAlignment.Stretch; resizeAccent.VerticalAlignment = VerticalAlignment.Top;
            ((Grid)dlg.Content).Children.Add(resizeAccent);

            // Declared before the other controls so the "use maximum" button's handler, defined
            // further down, can write into it.
            TextBox sizeBox = new TextBox();
            StackPanel body = new StackPanel(); body.Margin = new Thickness(20, 14, 20, 18);
            TextBlock sub = new TextBlock(); sub.Text = "ÉTENDRE LA PARTITION"; sub.Foreground = BrH("#FACC15"); sub.FontWeight = FontWeights.Bold; sub.FontSize = 12;
            body.Children.Add(sub);
            TextBlock h = new TextBlock(); h.Text = "Partition " + p.PartitionNumber + (string.IsNullOrEmpty(p.DriveLetter) ? "" : " (" + p.DriveLetter + ":)");
            h.Foreground = BrH("#0F172A"); h.FontWeight = FontWeights.Bold; h.FontSize = 16; h.Margin = new Thickness(0, 2, 0, 12); body.Children.Add(h);
            TextBlock curT = new TextBlock(); curT.Text = "Actuelle : " + p.SizeFormatted + " (" + curGb.ToString("0.00") + " Go)";
            curT.Foreground = BrH("#334155"); body.Children.Add(curT);
            StackPanel maxRow = new StackPanel(); maxRow.Orientation = System.Windows.Controls.Orientation.Horizontal; maxRow.Margin = new Thickness(0, 4, 0, 12);
            TextBlock maxT = new TextBlock(); maxT.Text = "Maximum possible : " + PartitionInfo.FormatBytes(info.Max) + " (" + maxGb.ToString("0.00") + " Go)";
            maxT.Foreground = BrH("#16A34A"); maxT.FontWeight = FontWeights.SemiBold; maxT.VerticalAlignment = VerticalAlignment.Center; maxRow.Children.Add(maxT);
            Button maxBtn = new Button(); maxBtn.Content = "Utiliser le maximum"; maxBtn.Margin = new Thickness(10, 0, 0, 0);
            maxBtn.Cursor = System.Windows.Input.Cursors.Hand; StyleButton(maxBtn, false);
            // Fills in the rounded maximum. Validation then sees it as being within 0.01 of maxGb
            // and uses the exact info.Max.
            maxBtn.Click += delegate(object sender, RoutedEventArgs e) { sizeBox.Text = maxGb.ToString("0.00"); };
            maxRow.Children.Add(maxBtn);
            body.Children.Add(maxRow);
            TextBlock lbl = new TextBlock(); lbl.Text = "Nouvelle taille (en Go) :"; lbl.Foreground = BrH("#0F172A"); lbl.FontWeight = FontWeights.SemiBold; lbl.Margin = new Thickness(0, 0, 0, 4);
            body.Children.Add(lbl);
            sizeBox.Height = 34; sizeBox.FontSize = 14; sizeBox.Padding = new Thickness(6, 5, 6, 0);
            // The field starts at the maximum, so pressing the button straight away asks for the
            // largest extension.
            sizeBox.VerticalContentAlignment = VerticalAlignment.Center; sizeBox.Text = maxGb.ToString("0.00");
            sizeBox.Style = (Style)_window.FindResource("FieldBox");
            body.Children.Add(sizeBox);
            TextBlock hint = new TextBlock(); hint.Text = "Plus grand que la taille actuelle, sans dépasser le maximum. Le pourcentage n'est pas utilisé : Windows exploite l'espace libre contigu juste après cette partition."; hint.Foreground = BrH("#475569");
            hint.Margin = new Thickness(0, 8, 0, 0); hint.FontSize = 12; hint.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(hint);
            TextBlock errText = new TextBlock(); errText.Foreground = BrH("#EF4444"); errText.Margin = new Thickness(0, 8, 0, 0); errText.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(errText);
            StackPanel btns = new StackPanel(); btns.Orientation = System.Windows.Controls.Orientation.Horizontal; btns.HorizontalAlignment = HorizontalAlignment.Right; btns.Margin = new Thickness(0, 14, 0, 0);
            Button cancelBtn = new Button(); cancelBtn.Content = "Annuler"; cancelBtn.Width = 110; cancelBtn.Height = 36; cancelBtn.Margin = new Thickness(0, 0, 8, 0);
            StyleButton(cancelBtn, false);
            // Closing is refused while an operation runs, so the dialog cannot disappear under a
            // resize in progress.
            cancelBtn.Click += delegate(object sender, RoutedEventArgs e) { if (!_isBusy) dlg.Close(); };
            btns.Children.Add(cancelBtn);
            Button okBtn = new Button(); okBtn.Content = "Étendre"; okBtn.Width = 160; okBtn.Height = 36;
            StyleButton(okBtn, true);
            okBtn.Click += async delegate(object sender, RoutedEventArgs e)
            {
                // Guards against a second click, or a click while another operation holds the busy
                // flag.
                if (_isBusy) return;
                double newGb;
                // Commas become dots and the text is parsed with the invariant culture, so "120,5"
                // and "120.5" both give 120.5.
                if (!double.TryParse(sizeBox.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out newGb))
                { errText.Text = "Taille invalide."; return; }
                // The new size must be more than 0.01 Go above the current size. With a current
                // size of 100.00, an entry of 100.01 is rejected and 100.02 is accepted.
                if (newGb <= curGb + 0.01)
                { errText.Text = "La nouvelle taille doit être supérieure à la taille actuelle (" + curGb.ToString("0.00") + " Go)."; return; }
                // A tolerance of 0.005 Go allows for the two-decimal rounding in the displayed
                // maximum.
                if (newGb > maxGb + 0.005)
                { errText.Text = "Windows ne permet pas plus de " + maxGb.ToString("0.00") + " Go ici."; return; }
                errText.Text = "";
                // A value within 0.01 Go of the maximum uses Windows' exact byte count. Any other
                // value is converted to bytes and rounded down to whole MiB: 100.3 Go gives
                // 107696304947 bytes, which becomes 102707 MiB, or 107696095232 bytes.
                ulong newSize = (newGb >= maxGb - 0.01) ? info.Max : ((ulong)(newGb * 1024 * 1024 * 1024) / (1024UL*1024)) * (1024UL*1024);
                // The byte value can never go above what Windows reported as supported.
                if (newSize > info.Max) newSize = info.Max;
                // Inputs are locked for the whole operation. The dialog is closed afterwards and
                // never re-enabled.
                okBtn.IsEnabled = false; cancelBtn.IsEnabled = false; sizeBox.IsEnabled = false;
                okBtn.Content = "Extension en cours…";
                // An empty string means success; any other string is the error text. The resize is
                // given up to 900 seconds.
                string r = await RunBusyStepsAsync("Extension de la partition " + p.PartitionNumber, "Disque " + disk.Number + " · " + disk.DisplayName,
                    "Extension par Windows", delegate { return PartitionResizer.Resize(disk.Number, p.PartitionNumber, newSize); }, 900, dlg);
                PartitionSizeInfo after = null;
                if (r == "")
                    after = await Task.Run(delegate { return PartitionResizer.GetSupportedSize(disk.Number, p.PartitionNumber); });
                dlg.Close();
                if (r == "")
                {
                    ShowResultDialog("success", "Partition étendue", "La partition " + p.PartitionNumber + (string.IsNullOrEmpty(p.DriveLetter) ? "" : " (" + p.DriveLetter + ":)") +
                        " est passée de " + p.SizeFormatted + " à " + PartitionInfo.FormatBytes((after != null && after.Ok) ? after.Current : newSize) + ".");
                }
                else
                {
                    ShowResultDialog("error", "Extension impossible", r);
                }
                // Reloads the disk list in both cases so the main view matches the new layout.
                RefreshDisksAsync(null);
            };
            btns.Children.Add(okBtn);
            body.Children.Add(btns);
            toolBody.Children.Add(body);
            dlg.Show();
        }

        /// <summary>Exécute un travail synchrone sur un thread de fond, curseur d'attente
        /// affiché, et ne revient qu'une fois le travail terminé. Un délai maximal
        /// (timeoutSec) coupe les opérations bloquées.</summary>
        static Task<string> RunBusyStepsAsync(string title, string diskLine, string stepLine, Func<string> work, int timeoutSec, Window dlg)
        {
            // Fenêtre d'étapes et délai maximal : StepsRunMachine (Program.AsyncMachines.cs).
            StepsRunMachine m = new StepsRunMachine { title = title, subtitle = diskLine, opName = stepLine, work = work, timeoutSec = timeoutSec, owner = dlg };
            // Starts a hand-built async state machine. The window, the steps and the time limit
            // are handled inside StepsRunMachine, and the returned task finishes when that machine
            // sets its result.
            m.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string>.Create();
            // State -1 marks the machine as not started, and builder.Start runs it until its first
            // await.
            m.state = -1;
            m.builder.Start(ref m);
            return m.builder.Task;
        }
        static async System.Threading.Tasks.Task<string> RunBusyStepsAsync(string title, string diskLine, string stepLine, Func<string> work, int timeoutSec, Window dlg, string[] steps, string status)
        {
            // The busy flag is set before any await so that clicks and disk probes during the work
            // see it.
            _isBusy = true;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // A toast failure is ignored so that a notification problem cannot stop the operation.
            if (!string.IsNullOrEmpty(status)) { try { ShowToast("info", status, "Merci de patienter…", null, null); } catch { } }
            try
            {
                // The work runs on a pool thread; if it takes longer than timeoutSec, the given
                // message is used as the result in its place.
                return await AwaitOrTimeout(Task.Run(delegate
                {
                    return work();
                }), timeoutSec, "délai dépassé : Windows ne répond plus");
            }
            finally { System.Windows.Input.Mouse.OverrideCursor = null; _isBusy = false; }
        }

        /// <summary>Sonde en tâche de fond les disques occupés par une opération. Un disque
        /// qui ne répond plus pendant plusieurs cycles est signalé comme retiré.</summary>
        static async void ProbeDisks()
        {
            // When no operation is running, old failure counts are cleared so a later operation
            // starts with none.
            if (!_isBusy || _busyDisks.Count == 0)
            {
                if (_probeFails.Count > 0) _probeFails.Clear();
                return;
            }
            // Calls that arrive while a probe is still running are dropped, so probes never
            // overlap.
            if (_probing) return;
            _probing = true;
            try
            {
                // Takes a copy of the set, because _busyDisks may change while the probe runs on
                // another thread.
                List<uint> nums = new List<uint>(_busyDisks);
                Dictionary<uint, int> probe = await Task.Run(delegate
                {
                    Dictionary<uint, int> results = new Dictionary<uint, int>();
                    foreach (uint n in nums) results[n] = DiskProbe(n);
                    return results;
                });
                foreach (KeyValuePair<uint, int> kv in probe)
                {
                    uint n = kv.Key;
                    // Checked again after the await: the disk may no longer be busy, or may
                    // already have been reported as gone.
                    if (!_busyDisks.Contains(n) || _goneDisks.Contains(n)) continue;
                    // A probe value of 0 means the disk answered, and its count of consecutive
                    // failures goes back to zero.
                    if (kv.Value == 0) { _probeFails[n] = 0; continue; }
                    // « en veille » : 2 échecs consécutifs ; autre état : 4 échecs
                    // consécutifs avant de conclure à un retrait.
                    int f; _probeFails.TryGetValue(n, out f); f++; _probeFails[n] = f;
                    // Value 1 reaches the limit on the second failure in a row; any other non-zero
                    // value needs four. Any answer in between resets the count.
                    if (f >= (kv.Value == 1 ? 2 : 4))
                    {
                        _goneDisks.Add(n);
                        // Sets _deviceLost and adds the disk number to _goneDisks; both are shared
                        // state.
                        _deviceLost = true;
                        string label = "";
                        // Looks up a display name for the message; if the number is not in
                        // _allDisks, the label stays empty.
                        foreach (DiskInfo d in _allDisks) if (d.Number == n) label = " (" + d.DisplayName + ")";
                        ShowToast("warning", "Disque retiré pendant l'opération",
                            "Disque " + n + label + " ne répond plus : l'opération concernée est arrêtée, l'application revient à son état normal.", null, null);
                    }
                }
            }
            catch { }
            finally
            {
                _probing = false;
            }
        }

        /// <summary>Vérifie si des disques suivis ont disparu : un autre disque porte
        /// désormais leur numéro, ou plus aucun disque physique ne le porte.</summary>
        static async void ProbeDestsAsync(List<DiskInfo> candidates, List<DiskInfo> current)
        {
            // Candidates are checked one at a time, each one waiting for its own background query.
            foreach (DiskInfo dp in candidates)
            {
                uint an = dp.Number;
                // Un disque d'une autre identité occupe ce numéro : celui qu'on suit n'y est plus.
                bool gone = false;
                // Matching on number alone is not enough: another disk with a different identity
                // may now have the same number.
                if (current != null) foreach (DiskInfo c in current) if (c.Number == an
                    && !SameDiskIdentity(c, dp)) gone = true;
                // The slower check through Windows runs only when the current list does not
                // already show the disk as replaced.
                if (!gone) gone = await Task.Run(delegate { return DiskIsGone(an); });
                // HashSet.Add returns false for a disk already recorded, so each disk is reported
                // only once.
                if (gone && _goneDisks.Add(an))
                {
                    _deviceLost = true;
                    ShowToast("warning", "Disque retiré pendant l'opération",
                        "Disque " + an + " (" + dp.DisplayName + ") ne répond plus. Si c'est la destination d'une copie, elle attend son retour quelques minutes (rebranchez-le, ou changez de port) puis reprend ; sinon l'opération est arrêtée et l'application revient à son état normal.", null, null);
                }
            }
        }

        /// <summary>Lit les partitions d'un disque en tâche de fond, avec un délai maximal :
        /// un disque déconnecté peut bloquer la lecture sans erreur. Une liste déjà en
        /// cache est renvoyée aussitôt et rafraîchie en arrière-plan.</summary>
        static async Task<List<PartitionInfo>> LoadPartsAsync(DiskInfo d)
        {
            string key = PartKey(d);
            List<PartitionInfo> cached;
            // On a cache hit, the copy is returned at once; a background reload starts only if
            // none is already running for this key.
            if (_partCache.TryGetValue(key, out cached))
            {
                if (!_partLoading.Contains(key))
                    RefreshPartsInBackground(d, key);
                // Returns a copy so callers can change their list without changing the cache.
                return new List<PartitionInfo>(cached);
            }
            // The number and size are copied into locals before the background lambda uses them.
            uint n = d.Number; ulong s = d.Size;
            Task<List<PartitionInfo>> task = Task.Run<List<PartitionInfo>>(
                delegate { return new List<PartitionInfo>(PartitionService.GetPartitions(n, s)); });
            // Each load has a 20-second limit; a null result is not cached and is returned as an
            // empty list.
            List<PartitionInfo> list = await AwaitOrTimeout(task, 20, null);
            if (list != null) _partCache[key] = list;
            return list ?? new List<PartitionInfo>();
        }

        /// <summary>Relit en tâche de fond la liste des partitions pour le cache, avec un
        /// délai maximal ; une seule lecture à la fois par disque.</summary>
        static async void RefreshPartsInBackground(DiskInfo d, string key)
        {
            // HashSet.Add fails if this key is already loading, which allows one reload per disk
            // at a time.
            if (!_partLoading.Add(key)) return;
            try
            {
                uint n = d.Number; ulong s = d.Size;
                Task<List<PartitionInfo>> task = Task.Run<List<PartitionInfo>>(
                    delegate { return new List<PartitionInfo>(PartitionService.GetPartitions(n, s)); });
                List<PartitionInfo> list = await AwaitOrTimeout(task, 20, null);
                // The cache changes only on a non-null result, so a timeout keeps the old list.
                if (list != null) _partCache[key] = list;
            }
            catch { }
            finally { _partLoading.Remove(key); }
        }
    }
}

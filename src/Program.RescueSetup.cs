/*
 * Drives two kinds of disk work from the diagnosis page. The first is a chkdsk fix, or an undo of
 * earlier sector repairs, on a repaired copy. The second is choosing, confirming and launching a
 * rescue copy from a damaged disk to a destination. Each writing action follows the same order: a
 * Yes/No box that defaults to No, a fresh read of the disk list to confirm the disk is still the
 * same one, setting the shared busy flags and keeping the PC awake, running the work on a
 * background task, and finally a DgPost callback that clears the flags, records the outcome and
 * rebuilds the page. The rescue pages are rebuilt entirely from static fields such as _rsState,
 * _rsSrc, _rsDst and _rsEstimate, so click handlers only change those fields and call
 * BuildDiagPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DiskCloner.Diag;
using DiskCloner.Recovery;
using DiskCloner.Rescue;
using DiskCloner.Repair;

namespace DiskCloner
{
    public static partial class Program
    {
        /// <summary>
        /// Runs chkdsk in fix mode on the partition named by an earlier preview run, appends the
        /// result to the current repair summary and saves the report again.
        /// </summary>
        static void RpRunChkdskFix(ChkdskRun preview)
        {
            // Returns without a message while another operation or repair is running, or when
            // there is no repair summary to store the result in.
            if (_isBusy || _rpRunning || _rpSum == null) return;
            string text = "Corriger " + preview.Partition + " avec chkdsk ?\n\n"
                + "Windows répare l'index et le journal du système de fichiers de la COPIE. "
                + "chkdsk peut déplacer des fichiers abîmés dans « found.000 » ou supprimer "
                + "des entrées illisibles.\n\n"
                + "ATTENTION : cette correction n'est PAS annulable par le journal d'annulation "
                + "(c'est Windows qui écrit). Le disque d'origine n'est pas touché.";
            MessageBoxResult r = MessageBox.Show(_window, text, "Disk Cloner E-S",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
            if (r != MessageBoxResult.Yes) return;

            // The disk and summary are captured into locals so the background task and its
            // callback keep working on these objects even if _rpDisk or _rpSum are replaced
            // meanwhile.
            DiskInfo expected = _rpDisk;
            RepairSummary sum = _rpSum;
            DiskInfo fresh = null;
            try
            {
                // Disks are matched by number only here; the identity check below decides whether
                // it is really the same disk.
                foreach (DiskInfo d in DiskService.GetDisks())
                    if (d.Number == expected.Number) { fresh = d; break; }
            }
            catch (Exception ex)
            {
                // Only WMI and invalid-operation failures are absorbed; fresh then stays null and
                // the run is cancelled as if the disk had changed. Any other exception propagates.
                if (!(ex is System.Management.ManagementException) && !(ex is InvalidOperationException)) throw;
            }
            string why;
            long offset;
            // Nothing is written when the disk is gone, SameTargetDisk says it is a different
            // disk, or RepairGuard.Check returns a non-empty reason.
            if (fresh == null || !CloneEngine.SameTargetDisk(expected, fresh)
                || RepairGuard.Check(fresh, RsDir(), out why, out offset).Length > 0)
            {
                _rpError = "Le disque a changé : correction annulée, rien n'a été fait.";
                BuildDiagPage();
                return;
            }
            // The partition number is built from the first one or two digits in the label. For
            // example, "Partition 3 (C:)" gives 3 and "Partition 12 (E:)" gives 12.
            int idx = int.Parse(new string(preview.Partition.Where(char.IsDigit).Take(2).ToArray()));
            // Converts the one-based number to a list position. Math.Max keeps a label number of 0
            // at position 0 instead of going negative.
            long partOffset = _rpRep.Partitions[Math.Max(0, idx - 1)].Offset;

            // Only the copy disk is marked busy. PreventSleep(true) is undone by the
            // PreventSleep(false) in the posted callback.
            _isBusy = true;
            _busyDisks.Clear();
            _busyDisks.Add(expected.Number);
            NativeMethods.PreventSleep(true);
            _rpRunning = true;
            _rpError = "Correction chkdsk en cours (peut durer longtemps) : ne débranchez pas le disque.";
            BuildDiagPage();

            System.Threading.Tasks.Task.Factory.StartNew(delegate
            {
                ChkdskRun run = null;
                string fatal = null;
                try
                {
                    string error;
                    // An empty letter means no drive letter could be found for the partition
                    // offset. The run is then recorded with exit code -2 and the error as its
                    // output, so it appears in the summary like any other run.
                    string letter = RepairWin.LetterFor(expected, partOffset, out error);
                    if (letter.Length == 0)
                        run = new ChkdskRun { Partition = preview.Partition, Fix = true, ExitCode = -2, Output = error };
                    else
                        run = RepairWin.RunChkdsk(letter, preview.Partition.Split('(')[0].Trim(),
                            true, null, CancellationToken.None);
                }
                catch (Exception ex) { fatal = ex.Message; }
                // Flags are cleared before anything else in the callback, so the page leaves its
                // busy state even if saving the report fails.
                DgPost(delegate
                {
                    _rpRunning = false;
                    NativeMethods.PreventSleep(false);
                    _busyDisks.Clear();
                    _isBusy = false;
                    _rpError = "";
                    // run is null only when an exception was thrown; in that case the failure goes
                    // into the summary note instead.
                    if (run != null) sum.Chkdsk.Add(run);
                    if (fatal != null) sum.Note = "La correction chkdsk a échoué : " + fatal;
                    // I/O and access errors while saving the report are absorbed so the page is
                    // still rebuilt; other exceptions propagate.
                    try { sum.Ended = DateTime.Now; RpSaveReport(); }
                    catch (Exception ex)
                    {
                        if (!(ex is System.IO.IOException) && !(ex is UnauthorizedAccessException)) throw;
                    }
                    BuildDiagPage();
                });
            });
        }

        /// <summary>
        /// Restores the sectors changed by earlier repairs from the undo journal at sum.UndoPath,
        /// after confirmation and the same disk re-check used by the chkdsk fix. The disk is taken
        /// offline for the write and put back online afterwards, whatever the outcome.
        /// </summary>
        static void RpUndo()
        {
            if (_isBusy || _rpRunning || _rpSum == null) return;
            RepairSummary sum = _rpSum;
            DiskInfo expected = _rpDisk;
            string text = "Annuler les réparations de la copie " + expected.Number + " ?\n\n"
                + "Les secteurs modifiés seront remis comme avant (journal d'annulation), "
                + "puis relus et vérifiés. Les corrections faites par chkdsk ne sont pas couvertes.";
            MessageBoxResult r = MessageBox.Show(_window, text, "Disk Cloner E-S",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
            if (r != MessageBoxResult.Yes) return;

            DiskInfo fresh = null;
            try
            {
                foreach (DiskInfo d in DiskService.GetDisks())
                    if (d.Number == expected.Number) { fresh = d; break; }
            }
            catch (Exception ex)
            {
                if (!(ex is System.Management.ManagementException) && !(ex is InvalidOperationException)) throw;
            }
            string why;
            long offset;
            if (fresh == null || !CloneEngine.SameTargetDisk(expected, fresh)
                || RepairGuard.Check(fresh, RsDir(), out why, out offset).Length > 0)
            {
                _rpError = "Le disque a changé : annulation refusée, rien n'a été fait.";
                BuildDiagPage();
                return;
            }

            _isBusy = true;
            _busyDisks.Clear();
            _busyDisks.Add(expected.Number);
            NativeMethods.PreventSleep(true);
            _rpRunning = true;
            // The destination key is computed on the calling thread from the disk chosen for the
            // repair and is handed to Undo together with the journal path.
            string key = RescueGuard.DestinationKey(expected);

            System.Threading.Tasks.Task.Factory.StartNew(delegate
            {
                bool ok = false;
                int sectors = 0;
                string why2 = "";
                string fatal = null;
                try
                {
                    // If going offline, opening the disk or Undo throws, fatal holds the message
                    // and ok stays false.
                    DiskService.SetOffline(expected.Number, true);
                    DiskRepairDisk target = new DiskRepairDisk(expected);
                    try
                    {
                        ok = RepairExecutor.Undo(sum.UndoPath, key, target, out sectors, out why2);
                    }
                    finally { if (target != null) target.Dispose(); }
                }
                catch (Exception ex) { fatal = ex.Message; }
                // The refresh and the return to online run on both success and failure. A refusal
                // becomes a note for the user rather than an exception.
                string onlineWhy = "";
                try
                {
                    NativeMethods.RefreshPartitionTable(expected.Number);
                    DiskService.SetOffline(expected.Number, false);
                }
                catch (Exception ex)
                {
                    onlineWhy = "La copie n'a pas pu être remise en ligne par Windows (" + ex.Message
                        + ") : mettez-la en ligne depuis la Gestion des disques.";
                }
                DgPost(delegate
                {
                    _rpRunning = false;
                    NativeMethods.PreventSleep(false);
                    _busyDisks.Clear();
                    _isBusy = false;
                    // On success, the journal is renamed with a ".annule" suffix and UndoPath is
                    // cleared. UndoPath is cleared even when the rename fails with an I/O or
                    // access error.
                    if (ok)
                    {
                        sum.Undone = true;
                        sum.UndoSectors = sectors;
                        try { System.IO.File.Move(sum.UndoPath, sum.UndoPath + ".annule"); }
                        catch (Exception ex)
                        {
                            if (!(ex is System.IO.IOException) && !(ex is UnauthorizedAccessException)) throw;
                        }
                        sum.UndoPath = "";
                        _rpError = "";
                    }
                    else
                        _rpError = "L'annulation n'a pas abouti : " + (fatal ?? why2) + " Le journal est conservé.";
                    // An online failure replaces any earlier note in the summary.
                    if (onlineWhy.Length > 0) sum.Note = onlineWhy;
                    try { sum.Ended = DateTime.Now; RpSaveReport(); }
                    catch (Exception ex)
                    {
                        if (!(ex is System.IO.IOException) && !(ex is UnauthorizedAccessException)) throw;
                    }
                    // The disk list is refreshed because the disk went offline and back online
                    // during the undo.
                    RefreshDisksAsync(null);
                    BuildDiagPage();
                });
            });
        }

        // ---------- Sauvetage : vue dans la page Diagnostiquer ----------

        static string RsDir()
        {
            // Folder under the machine-wide application data directory. Rescue map files live
            // here, and RepairGuard.Check is also given this path.
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PelvoLio", "Sauvetage");
        }

        /// <summary>
        /// One map file per source and destination pair. RsResumeInfo and RsStart look for this
        /// path to decide whether a resume is possible.
        /// </summary>
        static string RsMapPath(DiskInfo s, DiskInfo d)
        {
            return System.IO.Path.Combine(RsDir(), RescueGuard.MapFileName(s, d));
        }

        static void BuildRescuePage(StackPanel body, DockPanel foot)
        {
            // State 1 is the choice page, state 2 the running page, and any other value the result
            // page.
            if (_rsState == 1) BuildRsChoose(body, foot);
            else if (_rsState == 2) BuildRsRunning(body, foot);
            else BuildRsDone(body, foot);
        }

        /// <summary>
        /// Copies the disk facts into a tile. An unknown bus shows as blank, and partition style 2
        /// shows as GPT, 1 as MBR and anything else as not initialised.
        /// </summary>
        static DgTileData RsTile(DiskInfo d, bool selected)
        {
            DgTileData t = new DgTileData();
            t.Number = d.Number; t.Name = d.DisplayName; t.Icon = DgDiskIcon(d.BusType, "");
            t.Size = d.Size; t.System = d.IsProtected; t.Offline = d.IsOffline;
            t.Bus = d.BusTypeName == "Inconnu" ? "" : d.BusTypeName;
            t.Style = d.PartitionStyle == 2 ? "GPT" : d.PartitionStyle == 1 ? "MBR" : "Non initialisé";
            t.Quick = DgQuickOf(d.Number, d.Size, d.FriendlyName);
            t.Selected = selected;
            return t;
        }

        /// <summary>
        /// Builds the choice page. Source tiles and destination tiles are listed on the left, with
        /// each destination checked against the chosen source by RescueGuard. The right column
        /// holds the summary, options and start buttons.
        /// </summary>
        static void BuildRsChoose(StackPanel body, DockPanel foot)
        {
            // Refreshing clears the error and the quick-facts caches so the facts are reloaded for
            // the new disk list.
            body.Children.Add(DgPageHeader(delegate
            {
                _rsError = "";
                _dgQuick.Clear();
                _dgQuickLoading.Clear();
                RefreshDisksAsync(delegate { BuildDiagPage(); });
            }));
            body.Children.Add(DgModeCards());
            body.Children.Add(DgStepper(new string[] { "Choisir les disques", "Copie", "Résultat", "Rapport" }, 0));
            if (_rsError.Length > 0) body.Children.Add(RcNote(_rsError, false));

            StackPanel left;
            StackPanel right;
            body.Children.Add(DgTwoColumns(out left, out right));

            List<DiskInfo> disks = new List<DiskInfo>();
            // Disks reporting size 0 are left out, and the rest are sorted by disk number.
            foreach (DiskInfo d in _allDisks) if (d.Size > 0) disks.Add(d);
            disks.Sort(delegate(DiskInfo a, DiskInfo b) { return a.Number.CompareTo(b.Number); });

            left.Children.Add(DgSectionLabel("1 · Disque abîmé (source, lu seulement)"));
            if (disks.Count == 0)
                left.Children.Add(new TextBlock
                {
                    Text = "Aucun disque détecté. Branchez le disque puis cliquez sur « Actualiser ».",
                    Foreground = BrH(RcMut), Margin = new Thickness(2, 4, 0, 12), TextWrapping = TextWrapping.Wrap
                });
            List<FrameworkElement> srcTiles = new List<FrameworkElement>();
            foreach (DiskInfo d in disks)
            {
                // Each tile's click handler captures its own disk through this copy.
                DiskInfo disk = d;
                bool asDst = (_rsDst != null && _rsDst.Number == d.Number);
                DgTileData t = RsTile(d, _rsSrc != null && _rsSrc.Number == d.Number);
                // The current destination cannot also be picked as the source.
                if (asDst) { t.Enabled = false; t.Note = "Déjà choisi comme destination."; }
                else if (d.IsProtected) t.Note = "Disque du PC : lu seulement, jamais écrit.";
                srcTiles.Add(DgTile(t, delegate
                {
                    // Clicks are ignored while a rescue runs. Picking a source clears the old
                    // estimate and starts a new one.
                    if (_rsRunning) return;
                    _rsSrc = disk; _rsEstimate = "";
                    RsEstimateAsync(disk);
                    BuildDiagPage();
                }));
            }
            left.Children.Add(DgTileGrid(srcTiles));

            left.Children.Add(new Border { Height = 8 });
            left.Children.Add(DgSectionLabel("2 · Disque de destination (sera écrasé)"));
            List<FrameworkElement> dstTiles = new List<FrameworkElement>();
            foreach (DiskInfo d in disks)
            {
                DiskInfo disk = d;
                DgTileData t = RsTile(d, _rsDst != null && _rsDst.Number == d.Number);
                // Destination tiles stay disabled until a source is chosen. After that, each one
                // is checked against the source, and the first refusal reason becomes the tile
                // note.
                if (_rsSrc == null) { t.Enabled = false; t.Note = "Choisissez d’abord le disque abîmé."; }
                else
                {
                    RescueGuardResult g = RescueGuard.Check(_rsSrc, d);
                    if (g.Allowed)
                    {
                        t.Pill = "Assez grand"; t.PillKind = "ok";
                    }
                    else
                    {
                        t.Enabled = false;
                        t.Note = g.Refusals[0];
                        t.NoteColor = "#C62828";
                        // The pill follows this order: same disk as source, protected, smaller
                        // than source, other refusal. For example, with a 500 GB source, an
                        // unprotected 250 GB candidate shows "Trop petit".
                        t.Pill = _rsSrc.Number == d.Number ? "Source"
                            : d.IsProtected ? "Protégé"
                            : d.Size < _rsSrc.Size ? "Trop petit" : "Refusé";
                        t.PillKind = _rsSrc.Number == d.Number ? "" : "bad";
                    }
                }
                dstTiles.Add(DgTile(t, delegate
                {
                    if (_rsRunning) return;
                    _rsDst = disk;
                    BuildDiagPage();
                }));
            }
            left.Children.Add(DgTileGrid(dstTiles));
            left.Children.Add(DgHelpBox());
            DgLoadQuick(disks.Select(delegate(DiskInfo d)
            {
                DiagFacts f = new DiagFacts();
                f.Number = d.Number; f.Size = d.Size; f.BusType = d.BusType; f.Model = d.FriendlyName;
                return f;
            }));

            // A destination chosen earlier is kept when the source changes, so passed re-runs the
            // guard on the current pair. It gates the copy button, the warnings and the resume
            // check.
            bool canStart = (_rsSrc != null && _rsDst != null);
            bool passed = canStart && RescueGuard.Check(_rsSrc, _rsDst).Allowed;

            right.Children.Add(new TextBlock
            {
                Text = "Copie de sauvetage", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk)
            });
            right.Children.Add(new TextBlock
            {
                Text = canStart
                    ? "Disque " + _rsSrc.Number + " → Disque " + _rsDst.Number
                    : "Choisissez le disque abîmé, puis la destination.",
                Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 10)
            });
            if (_rsSrc != null && _rsEstimate.Length > 0) right.Children.Add(RcNote(_rsEstimate, true));
            // Warnings come from a second Check call and are shown only when the pair is allowed.
            if (passed)
                foreach (string w in RescueGuard.Check(_rsSrc, _rsDst).Warnings)
                    right.Children.Add(RcNote(w, true));
            right.Children.Add(RsOption(_rsFragile, "Mode prudent (disque dur fragile)",
                "Petits blocs, longs sauts après une erreur. Décochez pour un SSD ou une carte.",
                delegate(bool v) { _rsFragile = v; }));
            right.Children.Add(RsOption(_rsThermal, "Pause automatique si le disque chauffe",
                "HDD : pause à 55 °C, reprise à 45 °C. SSD / NVMe : 70 °C et 60 °C. Sans température annoncée par le disque : aucune pause automatique.",
                delegate(bool v) { _rsThermal = v; }));
            // A null callback makes this option a fixed, disabled checkbox that is always ticked.
            right.Children.Add(RsOption(true, "2 passes de reprise",
                "Une dans chaque sens. Ensuite, « Tenter une passe de plus » vous laisse décider.", null));
            right.Children.Add(RsOption(_rsNewSig, "Nouvelle signature pour la copie",
                "Évite que Windows mette un des deux disques hors ligne. Écrit sur la COPIE seulement.",
                delegate(bool v) { _rsNewSig = v; }));
            right.Children.Add(RcNote(
                "Tout le contenu du disque de destination sera effacé. Une confirmation sera "
                + "demandée avec le nom, la taille et le numéro de série du disque.", false));

            bool canResume = false;
            // canResume is set only for a map that matches this pair and is not finished.
            string resumeInfo = passed ? RsResumeInfo(_rsSrc, _rsDst, out canResume) : null;
            if (resumeInfo != null)
                right.Children.Add(RcNote(resumeInfo, true));

            Button btnCopy = DgPanelButton(
                "Copier le disque " + (_rsSrc != null ? _rsSrc.Number.ToString() : "…")
                + " sur le disque " + (_rsDst != null ? _rsDst.Number.ToString() : "…") + "…", true);
            // The copy button needs an allowed pair and no other operation running. The resume
            // button only exists when canResume is true.
            btnCopy.IsEnabled = passed && !_isBusy;
            btnCopy.Click += delegate { RsStart(false, false); };
            right.Children.Add(btnCopy);
            if (canResume)
            {
                Button btnResume = DgPanelButton("Reprendre la copie interrompue", false);
                btnResume.IsEnabled = !_isBusy;
                btnResume.Click += delegate { RsStart(true, false); };
                right.Children.Add(btnResume);
            }
        }

        /// <summary>
        /// Row with a checkbox and two text lines. The handlers only write the flag through the
        /// callback and do not rebuild the page, so the change takes effect at the next start.
        /// </summary>
        static FrameworkElement RsOption(bool on, string title, string desc, Action<bool> changed)
        {
            Grid g = new Grid { Margin = new Thickness(14, 8, 14, 8) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            CheckBox cb = new CheckBox
            {
                IsChecked = on, IsEnabled = (changed != null),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0)
            };
            if (changed != null)
            {
                cb.Checked += delegate { changed(true); };
                cb.Unchecked += delegate { changed(false); };
            }
            g.Children.Add(cb);
            StackPanel sp = new StackPanel();
            Grid.SetColumn(sp, 1);
            sp.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = BrH(RcInk) });
            sp.Children.Add(new TextBlock { Text = desc, FontSize = 12, Foreground = BrH(RcMut), TextWrapping = TextWrapping.Wrap });
            g.Children.Add(sp);
            return g;
        }

        /// <summary>
        /// Runs a quick quality analysis and a speed profile of the source in the background, then
        /// turns them into an estimate. The result is dropped if another disk, or none, is selected
        /// by then; for example, clicking disk 2 then disk 3 discards disk 2's late estimate.
        /// </summary>
        static void RsEstimateAsync(DiskInfo src)
        {
            System.Threading.Tasks.Task.Factory.StartNew(delegate
            {
                QualityReport q = QualityAnalyzer.Quick(src, CancellationToken.None);
                SpeedProfile p = SpeedProbe.Profile(src, CancellationToken.None);
                RescueEstimate e = RescueEstimateService.Compute(src.Size, q, p);
                DgPost(delegate
                {
                    if (_rsSrc == null || _rsSrc.Number != src.Number) return;
                    // The estimate is shown as four lines: baseline, minimum, duration and gain.
                    _rsEstimate = e.Baseline + "\n" + e.Minimum + "\n" + e.Duration + "\n" + e.Gain;
                    BuildDiagPage();
                });
            });
        }

        /// <summary>
        /// Returns null when there is no map, when the map belongs to another destination, when its
        /// size differs from the source, or when it cannot be read. A map marked "FIN" gives a
        /// finished-copy message with canResume false. Any other map can be resumed.
        /// </summary>
        static string RsResumeInfo(DiskInfo s, DiskInfo d, out bool canResume)
        {
            canResume = false;
            try
            {
                string path = RsMapPath(s, d);
                if (!System.IO.File.Exists(path)) return null;
                SourceIdentity si;
                string dkey, marker;
                AcquisitionMap m = AcquisitionMap.Parse(System.IO.File.ReadAllText(path), out si, out dkey, out marker);
                if (dkey != RescueGuard.DestinationKey(d) || m.Size != (long)s.Size) return null;
                // Read and error bytes both count as done; for example, 250 GB read plus 5 GB
                // errors on a 500 GB map gives 51.0 %. Math.Max avoids a division by zero on a
                // size-0 map.
                double done = 100.0 * (m.Bytes(RangeState.Read) + m.Bytes(RangeState.Error)) / Math.Max(1, m.Size);
                if (marker == "FIN")
                    return "Une copie terminée existe déjà pour ces deux disques ("
                        + RescueReportData.Sz(m.Bytes(RangeState.Error))
                        + " illisibles). « Copier… » recommence à zéro et EFFACE la destination, y compris une copie déjà réparée.";
                canResume = true;
                return "Une copie interrompue existe pour ces deux disques : " + done.ToString("0.0", RcCulture) + " % déjà traités. Vous pouvez la reprendre à l’endroit exact (si la destination n’a pas été utilisée depuis). « Copier… » recommence à zéro.";
            }
            catch (Exception ex)
            {
                // Parse, file, overflow and argument errors all count as no usable map; other
                // exceptions propagate.
                if (!(ex is System.FormatException) && !(ex is System.IO.IOException)
                    && !(ex is UnauthorizedAccessException) && !(ex is OverflowException)
                    && !(ex is ArgumentException)) throw;
                return null;
            }
        }

        /// <summary>
        /// Reads the disk list again and finds both disks by number, and each must pass
        /// SameTargetDisk. On success, src and dst are replaced with the fresh objects through ref;
        /// on failure they are left unchanged and why explains.
        /// </summary>
        static bool RsVerifyPair(ref DiskInfo src, ref DiskInfo dst, out string why)
        {
            why = "";
            try
            {
                List<DiskInfo> all = DiskService.GetDisks();
                // The lambdas below cannot capture ref parameters, so plain copies are used.
                DiskInfo oldSrc = src, oldDst = dst;
                DiskInfo s = all.FirstOrDefault(d => d.Number == oldSrc.Number);
                DiskInfo t = all.FirstOrDefault(d => d.Number == oldDst.Number);
                if (s == null || t == null || !CloneEngine.SameTargetDisk(oldSrc, s) || !CloneEngine.SameTargetDisk(oldDst, t))
                {
                    why = "Les disques ont changé depuis votre choix (débranchement ou nouveau numéro). Rien n’a été écrit : choisissez de nouveau les deux disques.";
                    return false;
                }
                src = s; dst = t;
                return true;
            }
            catch (Exception ex)
            {
                if (!(ex is System.Management.ManagementException) && !(ex is InvalidOperationException)) throw;
                why = "Impossible de relire la liste des disques : " + ex.Message + " Rien n’a été écrit.";
                return false;
            }
        }

        /// <summary>
        /// Returns to the choice page with a message, dropping the report and the last progress.
        /// forgetDisks also clears both selections and the estimate, which is used when the disks
        /// no longer match.
        /// </summary>
        static void RsBackToChoose(string message, bool forgetDisks)
        {
            _rsError = message;
            _rsState = 1;
            _rsRep = null;
            _rsLast = null;
            if (forgetDisks) { _rsSrc = null; _rsDst = null; _rsEstimate = ""; }
            BuildDiagPage();
        }

        /// <summary>
        /// Validates and launches a rescue copy. resume continues from the saved map, and extra
        /// runs one more pass over unreadable sectors. The checks run in this order: nothing else
        /// busy, both disks chosen, disks unchanged, guard allows, map present for resume or extra,
        /// user confirmation.
        /// </summary>
        static void RsStart(bool resume, bool extra)
        {
            if (_rsRunning || _isBusy)
            {
                ShowToast("warning", "Une opération est déjà en cours",
                    "Attendez la fin de l’opération en cours.", null, null);
                return;
            }
            DiskInfo src = _rsSrc, dst = _rsDst;
            if (src == null || dst == null)
            {
                RsBackToChoose("Choisissez le disque abîmé et le disque de destination.", false);
                return;
            }
            string why;
            if (!RsVerifyPair(ref src, ref dst, out why)) { RsBackToChoose(why, true); return; }
            RescueGuardResult g = RescueGuard.Check(src, dst);
            if (!g.Allowed)
            {
                RsBackToChoose(g.Refusals[0], false);
                return;
            }
            // Both resume and extra depend on the saved map for this pair.
            if ((resume || extra) && !System.IO.File.Exists(RsMapPath(src, dst)))
            {
                RsBackToChoose("Reprise impossible : la carte des zones de cette copie est introuvable. Lancez une nouvelle copie.", false);
                return;
            }

            string text;
            if (extra)
                text = "Une passe de plus va relire les secteurs encore illisibles du disque " + src.Number
                    + " et ÉCRIRE ceux qui seront enfin lus sur le disque " + dst.Number + " (" + dst.DisplayName + ")."
                    + "\n\nSi vous avez déjà réparé ou utilisé cette copie, ces secteurs seront réécrits dessus. Continuer ?";
            else if (resume)
                text = "Reprendre la copie du disque " + src.Number + " vers le disque " + dst.Number
                    + " (" + dst.DisplayName + ") à l’endroit où elle s’est arrêtée ?"
                    + "\n\nLe disque de destination n’a pas dû être utilisé depuis l’arrêt.";
            else
                text = "ATTENTION : tout le contenu du disque " + dst.Number + " sera EFFACÉ et remplacé par une copie du disque "
                    + src.Number + ".\n\nDestination : Disque " + dst.Number + " · " + dst.DisplayName + " · " + dst.SizeFormatted
                    + (string.IsNullOrEmpty(dst.SerialNumber) ? "" : " · série " + dst.SerialNumber)
                    + "\nSource (lecture seule) : Disque " + src.Number + " · " + src.DisplayName + " · " + src.SizeFormatted
                    + "\n\nCe disque de destination est-il bien le bon ?";
            MessageBoxResult r = MessageBox.Show(_window, text, "Disk Cloner E-S",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
            if (r != MessageBoxResult.Yes) return;
            // The pair is verified again because disks can change while the confirmation box is
            // open.
            if (!RsVerifyPair(ref src, ref dst, out why)) { RsBackToChoose(why, true); return; }
            _rsSrc = src; _rsDst = dst;

            _isBusy = true;
            _busyDisks.Clear();
            // Only the destination is marked busy; the source is only read.
            _busyDisks.Add(dst.Number);
            NativeMethods.PreventSleep(true);
            _rsRunning = true;
            _rsUserPause = false;
            _rsState = 2;
            _rsStep = 0;
            _rsLast = null;
            _rsError = "";
            _rsNote = "";
            _rsRep = null;
            _rsReportPath = "";
            _rsCts = new CancellationTokenSource();
            // _cts refers to the same source, so cancelling through either field stops this copy.
            _cts = _rsCts;
            _rsTempText = "non annoncée";

            DateTime started = DateTime.Now;
            // Options are copied into locals so ticking boxes during the run does not change the
            // running job.
            bool fragile = _rsFragile, thermalOn = _rsThermal, newSig = _rsNewSig;
            bool twins = RescueGuard.Twins(src, dst);
            // Bus type 17 is labelled NVMe. Otherwise the fragile option chooses between the HDD
            // and SSD labels.
            string kind = src.BusType == 17 ? "NVMe" : fragile ? "HDD" : "SSD";
            CancellationToken token = _rsCts.Token;
            BuildDiagPage();

            // The job object carries every input, and its Run method executes on a thread-pool
            // task.
            System.Threading.Tasks.Task.Factory.StartNew(new RsCopyJob
            {
                src = src, dst = dst, started = started, fragile = fragile, thermalOn = thermalOn, newSig = newSig,
                twins = twins, kind = kind, token = token, resume = resume, extra = extra
            }.Run);
        }

        /// <summary>
        /// Optionally gives the copy a new disk identity, then brings it online, and returns a line
        /// for the report. online becomes true only when the identity step succeeded or was skipped
        /// and the disk then went online.
        /// </summary>
        static string RsFinishTarget(DiskInfo dst, PhysicalDiskSource source, bool newSig, out bool online)
        {
            online = false;
            if (!newSig) return "non renouvelée (option décochée) : la copie reste hors ligne tant que le disque abîmé est branché";
            string txt;
            try
            {
                // The sector size passed on is at least 512, even if the source reports less or
                // zero.
                IdentityResult r = DiskRescueTarget.RenewIdentity(dst, source.Length, Math.Max(512, source.SectorSize));
                if (r.Applied) txt = "nouvelle signature appliquée à la copie";
                else if (r.Skipped) txt = "aucune signature à renouveler (" + r.Message + ")";
                else return "renouvellement impossible : " + r.Message + ". La copie reste hors ligne.";
            }
            catch (Exception ex)
            {
                // Renewal failures of these four kinds end the method with the copy left offline;
                // other exceptions propagate.
                if (!(ex is System.IO.IOException) && !(ex is UnauthorizedAccessException)
                    && !(ex is InvalidOperationException) && !(ex is System.ComponentModel.Win32Exception)) throw;
                return "renouvellement impossible : " + ex.Message + ". La copie reste hors ligne.";
            }
            try
            {
                NativeMethods.RefreshPartitionTable(dst.Number);
                DiskService.SetOffline(dst.Number, false);
                online = true;
            }
            catch (Exception ex)
            {
                // An online refusal is appended to the text and online stays false.
                if (!(ex is System.Management.ManagementException) && !(ex is InvalidOperationException)) throw;
                txt += " ; remise en ligne refusée par Windows (" + ex.Message + ") : mettez le disque en ligne depuis la Gestion des disques";
            }
            return txt;
        }

        /// <summary>
        /// Stores the latest progress and maps the pass name to a step: A or B is step 1, and C or
        /// any name starting with D is step 2. Other names leave the step unchanged.
        /// </summary>
        static void RsOnProgress(AcquisitionProgress p)
        {
            _rsLast = p;
            if (p.Pass == "A" || p.Pass == "B") _rsStep = 1;
            else if (p.Pass == "C" || p.Pass.StartsWith("D")) _rsStep = 2;
            // The live view callback runs only while the diagnosis panel is visible, in mode 1,
            // with the running page showing.
            if (_rsOnProgress != null && _diagPanel.Visibility == Visibility.Visible
                && _dgMode == 1 && _rsState == 2) _rsOnProgress(p);
        }
    }
}

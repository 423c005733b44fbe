/*
 * Holds the recovery results page's handlers and the background jobs for preview, partition
 * analysis, rescue-size estimate, rescue copy and step-by-step operations. RecoveryResultsView
 * filters and selects found items, keeps the selection total up to date, and exports the chosen
 * candidates to a verified destination on a worker task. Jobs that run off the UI thread post
 * every UI change back, either through the window Dispatcher or through DgPost. RcPreviewJob
 * compares its seq with _rcPreviewSeq, so a result for a preview that has since been replaced is
 * dropped. The rescue and analysis jobs report through shared static fields (_rp*, _rs*) and then
 * rebuild the diagnostic page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace DiskCloner
{
    public static partial class Program
    {
        // ===================================================================
        //  PAGE RÉCUPÉRATION DE DONNÉES — liste des fichiers trouvés, filtres, sélection, export
        // ===================================================================
        private sealed partial class RecoveryResultsView
        {
            /// <summary>
            /// Only toggles the placeholder hint: it is visible while the box is empty. Filtering
            /// on the text is done by OnSearchChanged.
            /// </summary>
            public void OnSearchTextChanged(object sender, TextChangedEventArgs e)
            {
                searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            public void OnBack(object sender, RoutedEventArgs e)
            {
                // Ignored while an export runs, so the page is not rebuilt under a running export.
                if (_rcExporting) return;
                // Going back to the partition list (state 6) keeps the scan source open and
                // restores _rcScanName from _rcPartDisk. Otherwise the source is closed and the
                // page returns to state 1.
                if (!toParts) RcCloseSource();
                _rcState = toParts ? 6 : 1;
                if (toParts) _rcScanName = _rcPartDisk;
                BuildRecoveryPage();
            }

            /// <summary>
            /// Counts only items that are both Selected and Exportable and sums their Size. For
            /// example, items of 1, 2 and 3 KB where the 3 KB one is not exportable give 2 files
            /// and 3 KB.
            /// </summary>
            public void RefreshSelection()
            {
                int count = 0;
                long bytes = 0L;
                foreach (RcItem it in _rcItems)
                {
                    if (it.Selected && it.Exportable)
                    {
                        count++;
                        bytes += it.Size;
                    }
                }
                selText.Text = count.ToString("N0", RcCulture) + " fichier(s) sélectionné(s) (" + RcSize(bytes) + ")";
                // Export stays disabled with nothing selected or while an export is running.
                exportBtn.IsEnabled = count > 0 && !_rcExporting;
            }

            public void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // While bulk is set, per-item changes skip the recount, so a bulk change costs one
                // refresh done afterwards by the caller.
                if (!bulk) refreshSel();
            }

            public void UntickSmall()
            {
                // bulk suppresses the recount that each Selected change would trigger. Callers
                // must call refreshSel themselves afterwards, as OnHideSmallChecked does.
                bulk = true;
                foreach (RcItem it in _rcItems)
                {
                    // Only unticks. Unchecking the hide option later does not tick these items
                    // again.
                    if (it.Size < RcSmallBytes) it.Selected = false;
                }
                bulk = false;
            }

            public void UpdateSmallNote()
            {
                // The note is shown only when the box is checked and at least one small file
                // exists. For example, 1,000 found with 200 small gives "800 fichiers affichés"
                // and the note "sur 1 000 trouvés · 200 petits fichiers masqués".
                bool hiding = hideSmall.IsChecked == true && smallCount > 0;
                smallNote.Visibility = hiding ? Visibility.Visible : Visibility.Collapsed;
                titleLine.Text = hiding
                    ? (_rcItems.Count - smallCount).ToString("N0", RcCulture) + " fichiers affichés"
                    : _rcItems.Count.ToString("N0", RcCulture) + foundLabel;
                smallNote.Text = "sur " + _rcItems.Count.ToString("N0", RcCulture) + " trouvés · " + smallCount.ToString("N0", RcCulture) + " petits fichiers masqués (non récupérés)";
            }

            /// <summary>
            /// Rebuilds the visible list from all of _rcItems on each call. Folder, name, size and
            /// status filters must all pass for an item to be kept.
            /// </summary>
            public void ApplyFilter()
            {
                string query = search.Text.Trim();
                int status = statusBox.SelectedIndex;
                var shown = new List<RcItem>();
                foreach (RcItem it in _rcItems)
                {
                    // "(orphelins)" matches only items in exactly that folder. An empty folder
                    // keeps everything.
                    if (folder == "(orphelins)")
                    {
                        if (it.Folder != "(orphelins)") continue;
                    }
                    else if (folder.Length > 0 && !it.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)
                             && !it.Folder.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Case-insensitive substring match on the file name. The query is trimmed
                    // first, so spaces alone mean no filter.
                    if (query.Length > 0 && it.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (hideSmall.IsChecked == true && it.Size < RcSmallBytes) continue;
                    // Status index 1 keeps only complete content and index 2 only incomplete
                    // content; any other index keeps both.
                    bool complete = it.Cand.Entry.Content == DiskCloner.Recovery.ContentStatus.Complete;
                    if (status == 1 && !complete) continue;
                    if (status == 2 && complete) continue;
                    shown.Add(it);
                }
                // A fresh list is assigned each time, which replaces the view's items.
                listView.ItemsSource = shown;
            }

            public void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
            {
                var node = tree.SelectedItem as TreeViewItem;
                // No selected node clears the folder filter. Otherwise the node's Tag must hold
                // the folder path as a string.
                folder = node == null ? "" : (string)node.Tag;
                applyFilter();
            }

            public void OnSearchChanged(object sender, TextChangedEventArgs e)
            {
                applyFilter();
            }

            public void OnStatusChanged(object sender, SelectionChangedEventArgs e)
            {
                applyFilter();
            }

            public void OnHideSmallChecked(object sender, RoutedEventArgs e)
            {
                // Order matters: small files are unticked under bulk first, then the note and the
                // list are updated, and the totals are recomputed once at the end.
                _rcHideSmall = true;
                untickSmall();
                _rcSmallApplied = true;
                updateSmallNote();
                applyFilter();
                refreshSel();
            }

            public void OnHideSmallUnchecked(object sender, RoutedEventArgs e)
            {
                // Only shows small files again; their selection stays cleared.
                _rcHideSmall = false;
                updateSmallNote();
                applyFilter();
            }

            public void OnItemSelected(object sender, SelectionChangedEventArgs e)
            {
                RcItem it = listView.SelectedItem as RcItem;
                // A null selection, for example after the list is replaced, leaves the three tabs
                // showing the previous item.
                if (it == null) return;
                previewTab.Content = RcPreview(it);
                propertiesTab.Content = RcProperties(it);
                provenanceTab.Content = RcProvenance(it);
            }

            public void OnExport(object sender, RoutedEventArgs e)
            {
                // The save dialog serves as a folder picker: only the directory of the chosen name
                // is kept, and OverwritePrompt is off because no file with that name is written.
                var dlg = new SaveFileDialog
                {
                    Title = "Choisissez le dossier où enregistrer les fichiers récupérés",
                    FileName = "Enregistrer ici",
                    Filter = "Dossier|*.dossier",
                    OverwritePrompt = false,
                    CheckPathExists = true
                };
                if (dlg.ShowDialog(_window) != true) return;
                string dir = Path.GetDirectoryName(dlg.FileName);
                // A source disk number is passed only when scanning a physical disk with no image
                // source; otherwise it is -1.
                int srcDisk = _rcImgSource == null && _rcDisk != null ? (int)_rcDisk.Number : -1;
                DiskCloner.Recovery.GuardResult why;
                DiskCloner.Recovery.VerifiedDestination dest = DiskCloner.Recovery.RecoveryDestinationGuard.Verify(
                    srcDisk, _rcImgSource, dir, new DiskCloner.Recovery.WindowsDiskResolver(), out why);
                // Verify returns null when the folder is refused, with the reason in why; nothing
                // is exported then.
                if (dest == null)
                {
                    msg.Text = "⛔ Destination refusée. " + why.Reason;
                    msg.Foreground = BrH("#C8283F");
                    return;
                }
                // The selection is copied on the UI thread before the worker starts, so later
                // ticks do not change this export.
                var sel = new List<DiskCloner.Recovery.FsCandidate>();
                foreach (RcItem it in _rcItems)
                {
                    if (it.Selected && it.Exportable) sel.Add(it.Cand);
                }
                DiskCloner.Recovery.IReadOnlySource src = _rcScanSrc;
                string stamp = "Fichiers récupérés " + DateTime.Now.ToString("yyyy-MM-dd HH'h'mm'm'ss");
                // If the timestamped folder already exists, " (2)", " (3)" and so on are appended
                // until a free name is found.
                for (int n = 2; Directory.Exists(dest.Resolve(stamp)); n++)
                    stamp = "Fichiers récupérés " + DateTime.Now.ToString("yyyy-MM-dd HH'h'mm'm'ss") + " (" + n + ")";
                long total = 0L;
                // Negative sizes count as zero in the progress total.
                foreach (DiskCloner.Recovery.FsCandidate c in sel) total += Math.Max(0L, c.Size);
                // Flags are set before BuildRecoveryPage so the rebuilt page shows the export as
                // running. The sink gets the byte total and the final folder path.
                _rcExporting = true;
                _isBusy = true;
                Func<DiskCloner.Recovery.RecoveryExporter.ExportProgress, bool> sink = RcExportProgressSink(total, Path.Combine(dest.Root, stamp));
                BuildRecoveryPage();
                // The export runs off the UI thread. Its results are captured in locals and
                // applied to UI state only inside the Dispatcher callback.
                Task.Run(() =>
                {
                    int done = 0, damaged = 0, unverified = 0, errors = 0;
                    string report = "";
                    string fatal = null;
                    bool cancelled = false;
                    try
                    {
                        DiskCloner.Recovery.RecoveryExporter.ExportResult r = DiskCloner.Recovery.RecoveryExporter.Export(src, sel, dest, stamp, sink);
                        done = r.Exported;
                        damaged = r.Partial;
                        unverified = r.Unverified;
                        errors = r.Errors.Count;
                        report = r.ReportPath;
                        cancelled = r.Cancelled;
                        // Only the first error message is kept as detail for the summary.
                        if (r.Errors.Count > 0) fatal = r.Errors[0];
                    }
                    catch (Exception ex)
                    {
                        // An exception counts as at least one error and clears the report path, so
                        // Explorer is not opened.
                        report = "";
                        fatal = ex.Message;
                        errors = Math.Max(1, errors);
                    }
                    _window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _rcExporting = false;
                        _isBusy = false;
                        // Each item's status is recomputed after the export.
                        foreach (RcItem it in _rcItems) RcApplyStatus(it);
                        // Example: a cancelled run with 12 done and 1 damaged gives "Récupération
                        // arrêtée à votre demande : 12 fichier(s) récupéré(s) dans « … » · 1
                        // abîmé(s) ou partiel(s), signalé(s) dans le rapport."
                        _rcExportMsg = (cancelled ? "Récupération arrêtée à votre demande : " : "")
                            + done.ToString("N0", RcCulture) + " fichier(s) récupéré(s) dans « " + stamp + " »"
                            + (damaged > 0 ? " · " + damaged + " abîmé(s) ou partiel(s), signalé(s) dans le rapport" : "")
                            + (unverified > 0 ? " · " + unverified + " non vérifiable(s)" : "")
                            + (errors > 0 ? " · " + errors + " erreur(s)" + (fatal != null ? " (" + fatal + ")" : "") : "")
                            + ".";
                        // Counts as successful only with no errors and no cancellation.
                        _rcExportOk = errors == 0 && !cancelled;
                        RcExportFinished(cancelled, done, errors,
                            done.ToString("N0", RcCulture) + " fichier(s) dans « " + stamp + " »" + (errors > 0 ? " · " + errors + " erreur(s)" : ""));
                        _rcExpMinimized = false;
                        if (done > 0) PlayCompletionSound();
                        // Rebuilds the page only if the recovery panel is still visible and still
                        // in state 5.
                        if (_recoveryPanel.Visibility == Visibility.Visible && _rcState == 5) BuildRecoveryPage();
                        // Opens Explorer with the report selected. A failure to launch it is
                        // ignored.
                        try
                        {
                            if (report.Length > 0)
                                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + report + "\"");
                        }
                        catch (Exception) { }
                    }));
                });
            }
        }

        // Aperçu d'un fichier trouvé : zone d'affichage
        private sealed class RcPreviewView
        {
            /// <summary>
            /// Panel that the preview job fills. wantImage selects bitmap decoding instead of text
            /// display.
            /// </summary>
            public StackPanel body;
            public bool wantImage;
        }

        // Lecture de l'aperçu en arrière-plan ; abandonnée dès qu'un autre aperçu est demandé
        private sealed class RcPreviewJob
        {
            public RcPreviewView view;
            /// <summary>
            /// Request number of this preview; it is compared with _rcPreviewSeq to detect that a
            /// newer preview was requested.
            /// </summary>
            public int seq;
            public DiskCloner.Recovery.IReadOnlySource src;
            public DiskCloner.Recovery.FsCandidate cand;
            public long size;
            /// <summary>
            /// The two grid columns that draw the read progress bar, split in proportion to the
            /// fraction read.
            /// </summary>
            public ColumnDefinition cDone;
            public ColumnDefinition cRest;

            /// <summary>
            /// Runs on a worker thread. Images are read up to size bytes and text is limited to the
            /// first 4096 bytes. The last callback asks the reader to give up once a newer preview
            /// is requested.
            /// </summary>
            public void Load()
            {
                byte[] data = null;
                bool inc = false;
                bool failed = false;
                try
                {
                    data = DiskCloner.Recovery.RecoveryExporter.ReadForPreview(src, cand, view.wantImage ? (int)size : 4096, out inc,
                        f => _window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (seq == _rcPreviewSeq)
                            {
                                // The star widths follow the fraction read, and the small offset
                                // keeps both widths above zero; f = 0.25 gives 25.0001 and
                                // 75.0001.
                                cDone.Width = new GridLength(f * 100d + 0.0001, GridUnitType.Star);
                                cRest.Width = new GridLength((1d - f) * 100d + 0.0001, GridUnitType.Star);
                            }
                        })),
                        () => seq != _rcPreviewSeq);
                }
                catch (Exception)
                {
                    failed = true;
                }
                // A result is always posted back, even after a failure, so Show can replace the
                // progress display.
                _window.Dispatcher.BeginInvoke(new Action(() => Show(data, inc, failed)));
            }

            private void Show(byte[] data, bool inc, bool failed)
            {
                // A stale job leaves the newer preview's panel untouched.
                if (seq != _rcPreviewSeq) return;
                view.body.Children.Clear();
                if (failed || data == null)
                {
                    view.body.Children.Add(RcNote("Aperçu impossible : le contenu n’a pas pu être lu.", false));
                    return;
                }
                try
                {
                    if (view.wantImage)
                    {
                        var img = new BitmapImage();
                        img.BeginInit();
                        // OnLoad decodes the whole image at EndInit, so the stream is not needed
                        // afterwards. DecodePixelWidth 560 limits the decoded size.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.DecodePixelWidth = 560;
                        img.StreamSource = new MemoryStream(data);
                        img.EndInit();
                        img.Freeze();
                        view.body.Children.Add(new Border
                        {
                            BorderBrush = BrH(RcLine),
                            BorderThickness = new Thickness(1d),
                            CornerRadius = new CornerRadius(8d),
                            Child = new Image { Source = img, Stretch = Stretch.Uniform, MaxHeight = 260d }
                        });
                        if (inc) view.body.Children.Add(RcNote("Contenu partiellement accessible : l’aperçu peut être incomplet.", false));
                    }
                    else
                    {
                        view.body.Children.Add(new TextBox
                        {
                            Text = System.Text.Encoding.UTF8.GetString(data),
                            IsReadOnly = true,
                            TextWrapping = TextWrapping.Wrap,
                            MaxHeight = 280d,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                            FontFamily = new FontFamily("Consolas")
                        });
                        if (inc) view.body.Children.Add(RcNote("Contenu partiellement accessible.", false));
                    }
                }
                catch (Exception)
                {
                    // A decode failure clears any partly added content before showing the note.
                    view.body.Children.Clear();
                    view.body.Children.Add(RcNote("Aperçu impossible : le contenu ne correspond pas à un fichier valide de ce type (peut-être écrasé).", false));
                }
            }
        }

        // Analyse des partitions pour réparation (lecture seule)
        private sealed class RpAnalyzeJob
        {
            public DiskInfo d;
            public long sb;
            /// <summary>
            /// Checked by the progress callback and again in Finish to tell a user stop from an
            /// error.
            /// </summary>
            public CancellationToken tok;

            /// <summary>
            /// Runs on a worker thread. It opens the disk, refuses a length that differs from the
            /// size Windows reported, and runs the planner. The disk source is disposed before
            /// Finish is posted.
            /// </summary>
            public void Run()
            {
                DiskCloner.Repair.RepairReport rep = null;
                string err = null;
                DiskCloner.Recovery.PhysicalDiskSource source = null;
                try
                {
                    source = new DiskCloner.Recovery.PhysicalDiskSource((int)d.Number);
                    if (source.Length != (long)d.Size)
                        throw new InvalidOperationException("Le disque annonce une autre taille que Windows : analyse refusée par sécurité.");
                    rep = DiskCloner.Repair.RepairPlanner.Analyze(source, sb,
                        p =>
                        {
                            DgPost(() =>
                            {
                                // -1 marks an unknown fraction when the total is 0.
                                _rpScanFrac = p.Total > 0L ? (double)p.Scanned / (double)p.Total : -1d;
                                _rpScanText = p.Phase != null && p.Phase.Length > 0
                                    ? p.Phase
                                    : "Recherche des partitions : " + RcSize(p.Scanned) + " sur " + RcSize(p.Total);
                                if (_rpTick != null) _rpTick();
                            });
                            // Returns false once cancellation has been requested.
                            return !tok.IsCancellationRequested;
                        },
                        ph =>
                        {
                            DgPost(() =>
                            {
                                _rpPhase = ph;
                                if (_rpTick != null) _rpTick();
                            });
                        });
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                finally
                {
                    if (source != null) source.Dispose();
                }
                DgPost(() => Finish(rep, err));
            }

            /// <summary>
            /// Runs on the UI thread. Cancellation is checked first, even if a report exists, then
            /// errors, then a planner abort message; only a clean report reaches state 3.
            /// </summary>
            private void Finish(DiskCloner.Repair.RepairReport rep, string err)
            {
                _rpRunning = false;
                if (tok.IsCancellationRequested)
                {
                    _rpState = 1;
                    BuildDiagPage();
                    return;
                }
                if (err != null || rep == null)
                {
                    _rpError = "L’analyse n’a pas pu aboutir : " + (err ?? "résultat vide") + " Rien n’a été écrit.";
                    _rpState = 1;
                    BuildDiagPage();
                    return;
                }
                if (rep.Aborted.Length > 0)
                {
                    _rpError = rep.Aborted;
                    _rpState = 1;
                    BuildDiagPage();
                    return;
                }
                _rpRep = rep;
                _rpState = 3;
                BuildDiagPage();
            }
        }

        // Estimation de la taille utile du disque abîmé, d'après Windows
        private sealed class RsEstimateJob
        {
            public DiskInfo src;

            /// <summary>
            /// Sums UsedBytes of partitions that have a file system. A partition without one counts
            /// as unreadable only if it is at least ExtendMinGain in size.
            /// </summary>
            public void Run()
            {
                string text;
                try
                {
                    List<PartitionInfo> parts = PartitionService.GetPartitions(src.Number, src.Size).Where(p => !p.IsUnallocated).ToList();
                    ulong used = 0ul;
                    int readable = 0, unreadable = 0;
                    foreach (PartitionInfo p in parts)
                    {
                        if (p.FileSystem.Length > 0)
                        {
                            used += p.UsedBytes;
                            readable++;
                        }
                        else if (p.Size >= ExtendMinGain)
                        {
                            unreadable++;
                        }
                    }
                    text = "Disque abîmé : " + src.SizeFormatted + ". ";
                    if (readable == 0)
                        text += "Windows ne donne pas la taille des données (aucune partition lisible). ";
                    else
                        text += "Données réellement utilisées d’après Windows : environ " + DiskCloner.Rescue.RescueGuard.Gb(used)
                            + " (" + readable + " partition(s) lisible(s)"
                            + (unreadable > 0 ? ", " + unreadable + " sans volume lisible, non comptée(s)" : "") + "). ";
                    text += "Clone complet : destination d’au moins " + src.SizeFormatted + ".";
                    if (unreadable > 0)
                        text += " Des partitions n’ont pas de volume lisible par Windows : leur taille n’est pas connue, donc impossible de dire quel disque plus petit suffirait.";
                    else if (readable > 0 && used > 0ul)
                        text += " Pour ne sauver que les fichiers, un disque d’environ " + DiskCloner.Rescue.RescueGuard.Gb(used + used / 10ul) + " suffit, avec la Récupération de données.";
                }
                catch (Exception ex) when (ex is ManagementException || ex is InvalidOperationException)
                {
                    text = "Disque abîmé : " + src.SizeFormatted + ". Taille des données non disponible. Clone complet : destination d’au moins " + src.SizeFormatted + ".";
                }
                DgPost(() =>
                {
                    // Dropped if another source disk was chosen in the meantime. The page is
                    // rebuilt only in mode 1, state 1, with the panel visible.
                    if (_rsSrc != null && _rsSrc.Number == src.Number)
                    {
                        _rsEstimate = text;
                        if (_dgMode == 1 && _rsState == 1 && _diagPanel.Visibility == Visibility.Visible) BuildDiagPage();
                    }
                });
            }
        }

        // Copie de sauvetage d'un disque abîmé vers un disque de destination
        private sealed class RsCopyJob
        {
            public DiskInfo src;
            public DiskInfo dst;
            public DateTime started;
            public bool fragile;
            public bool thermalOn;
            public bool newSig;
            public bool twins;
            public string kind;
            public CancellationToken token;
            public bool resume;
            public bool extra;

            /// <summary>
            /// Verifies the pair, checks the source length, takes the destination offline, prepares
            /// the map and options, and runs the engine. After a full run it finishes the
            /// destination, then maps unreadable zones to partitions and posts the report.
            /// </summary>
            public void Run()
            {
                var rep = new DiskCloner.Rescue.RescueReportData { Started = started, Machine = Environment.MachineName, Source = src, Target = dst };
                DiskCloner.Recovery.AcquisitionResult res = null;
                string fatal = null;
                bool offlined = false;
                bool engineRan = false;
                DiskCloner.Recovery.PhysicalDiskSource source = null;
                try
                {
                    DiskInfo s = src, t = dst;
                    string why;
                    // RsVerifyPair supplies the refusal message, which becomes the fatal text.
                    if (!RsVerifyPair(ref s, ref t, out why)) throw new InvalidOperationException(why);
                    source = new DiskCloner.Recovery.PhysicalDiskSource((int)src.Number);
                    if (source.Length != (long)src.Size)
                        throw new InvalidOperationException("Le disque abîmé annonce " + source.Length + " octets alors que Windows en annonçait " + src.Size + " : copie refusée par sécurité.");
                    // offlined, together with engineRan, decides whether the destination is put
                    // back online after a failure.
                    DiskService.SetOffline(dst.Number, true);
                    offlined = true;
                    Directory.CreateDirectory(RsDir());
                    var map = new DiskCloner.Rescue.PathMapStore(RsMapPath(src, dst));
                    // A fresh copy deletes any old map. Resume and extra passes keep it and
                    // require it to exist (RequireExistingMap).
                    if (!resume && !extra)
                    {
                        try { File.Delete(map.Location); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                    var gate = new DiskCloner.Rescue.ThermalGate(kind, thermalOn, () => DiskHealth.Read(src.Number, src.BusType).TemperatureC, null);
                    double maxTemp = 0d;
                    DiskCloner.Recovery.AcquisitionOptions opts = fragile
                        ? new DiskCloner.Recovery.AcquisitionOptions { FragileHdd = true, BlockBytes = 1048576 }
                        : DiskCloner.Recovery.AcquisitionOptions.ForStableSource();
                    opts.Retries = 2;
                    opts.AlternateDirection = true;
                    opts.ExtraPass = extra;
                    opts.MapCells = RcCells;
                    opts.ZeroFillUnread = true;
                    opts.RequireExistingMap = resume || extra;
                    // A user pause takes precedence over the thermal gate. Each check also records
                    // the highest temperature seen, for the report.
                    opts.PauseCheck = () =>
                    {
                        if (_rsUserPause) return "Pause demandée. La copie reprendra quand vous le déciderez.";
                        string state = gate.Check();
                        if (gate.LastTemp.HasValue)
                        {
                            if (gate.LastTemp.Value > maxTemp) maxTemp = gate.LastTemp.Value;
                            _rsTempText = gate.LastTemp.Value.ToString("0", RcCulture) + " °C";
                        }
                        return state;
                    };
                    DgPost(() => { _rsStep = 1; });
                    // Set before RunCore, so any failure from here on leaves the destination
                    // offline.
                    engineRan = true;
                    res = DiskCloner.Recovery.AcquisitionEngine.RunCore(source, map, DiskCloner.Rescue.RescueGuard.DestinationKey(dst),
                        r => new DiskCloner.Rescue.DiskRescueTarget(dst, token, n => DgPost(() => { _rsNote = n ?? ""; }), !twins, src.Number),
                        opts, token,
                        p => DgPost(() => RsOnProgress(p)));
                    rep.HeatPauses = gate.PauseCount;
                    rep.MaxTemp = maxTemp > 0d ? maxTemp : (double?)null;
                    rep.NoTemperature = thermalOn && !gate.EverRead;
                    rep.PassNote = res.Completed
                        ? (extra ? "2 passes de reprise + 1 passe supplémentaire demandée" : "2 passes de reprise")
                        : "copie non terminée (arrêtée pendant la passe " + (res.FinalPass.Length > 0 ? res.FinalPass : "A") + ")";
                    // Only a completed run without an extra pass finishes the destination's
                    // identity; an extra pass leaves it as it was.
                    if (res.Completed && !extra)
                    {
                        DgPost(() => { _rsStep = 3; });
                        // The sector size is at least 512. An error range inside the first or last
                        // 34 sectors counts as unreadable partition tables; with 512-byte sectors
                        // that is the first and last 17,408 bytes.
                        int sec = Math.Max(512, source.SectorSize);
                        // Secteurs illisibles dans les tables de partitions (début ou fin du disque)
                        bool tableUnread = res.Map.Snapshot(DiskCloner.Recovery.RangeState.Error)
                            .Any(r => r.Offset < 34L * sec || r.End > source.Length - 34L * sec);
                        if (tableUnread)
                            rep.IdentityNote = "non renouvelée : des secteurs de la table de partitions sont illisibles. La copie reste hors ligne : ne la mettez en ligne qu'après vérification, sans le disque abîmé branché";
                        else
                            rep.IdentityNote = RsFinishTarget(dst, source, newSig, out rep.TargetOnline);
                    }
                    else if (res.Completed)
                    {
                        rep.IdentityNote = "inchangée (passe supplémentaire) : la copie reste dans l'état où elle était";
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation is reported as a user stop rather than an exception message.
                    fatal = ex is OperationCanceledException ? "Arrêt demandé." : ex.Message;
                    if (offlined && !engineRan)
                    {
                        try { DiskService.SetOffline(dst.Number, false); }
                        catch (Exception) { }
                    }
                }
                finally
                {
                    if (source != null) source.Dispose();
                }

                // Each error range is attributed to the first allocated partition containing its
                // start offset. If the partition query fails, the range is marked as undetermined.
                if (res != null && res.Map != null)
                {
                    List<PartitionInfo> parts;
                    try { parts = PartitionService.GetPartitions(src.Number, src.Size); }
                    catch (Exception) { parts = null; }
                    foreach (DiskCloner.Recovery.MapRange z in res.Map.Snapshot(DiskCloner.Recovery.RangeState.Error))
                    {
                        string where = parts == null
                            ? "Partition non déterminée (Windows ne l'a pas indiquée)"
                            : "Hors partition (table de partitions ou espace non alloué)";
                        if (parts != null)
                        {
                            foreach (PartitionInfo q in parts)
                            {
                                // The containment test is half-open: from Offset up to, but not
                                // including, Offset + Size.
                                if (!q.IsUnallocated && (ulong)z.Offset >= q.Offset && (ulong)z.Offset < q.Offset + q.Size)
                                {
                                    where = "Partition " + q.PartitionNumber
                                        + (q.DriveLetter.Length > 0 ? " (" + q.DriveLetter + ":)" : "")
                                        + (q.FileSystem.Length > 0 ? " · " + q.FileSystem : "");
                                    break;
                                }
                            }
                        }
                        rep.Zones.Add(new DiskCloner.Rescue.RescueZone { Offset = z.Offset, Length = z.Length, Where = where });
                    }
                }
                // The report is posted even after a failure, along with engineRan, so RsFinished
                // can tell how far the copy got.
                DgPost(() => RsFinished(rep, res, fatal, src, engineRan));
            }
        }

        // Opération affichée pas à pas dans la fenêtre d'étapes
        private sealed class StepsJob
        {
            public StepsWindow w;
            public string opName;
            public Func<string> work;

            /// <summary>
            /// Shows step 1 with -1 progress before the work and step 2 afterwards. An exception is
            /// turned into its message and returned like a normal result.
            /// </summary>
            public string Run()
            {
                w.Step(1, opName + "…", -1d);
                string result;
                try
                {
                    result = work();
                }
                catch (Exception ex)
                {
                    result = ex.Message;
                }
                w.Step(2, "Contrôle du résultat…", -1d);
                return result;
            }
        }
    }
}

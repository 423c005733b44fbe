/*
 * Drives the blue-screen repair dialog for a Windows installation found on a chosen disk. Analyze
 * runs the examination on a worker thread, renders the findings and stores the target that the
 * interactive tools need. OpenInteractive offers disk health, memory help, driver removal and
 * update uninstall, and does nothing until a target exists. AutoRepair runs a complete repair in
 * the background, locks the controls meanwhile, then summarises the report and raises a click on
 * the analyze button. Background work goes through Task.Run with small holder objects whose fields
 * are filled before their parameterless method is passed as the delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace DiskCloner
{
    public static partial class Program
    {
        private sealed partial class BsodRepairContext
        {
            internal sealed class FixMatch
            {
                public FixLookup lookup;
                public BsodRepairContext session;
                public string id;

                /// <summary>
                /// String == is ordinal and case-sensitive, so an item matches only when its Id
                /// equals id exactly.
                /// </summary>
                public bool Matches(FixItem x)
                {
                    return x.Id == id;
                }
            }

            internal sealed class FixRun
            {
                public FixMatch match;
                public FixLookup lookup;
                public BsodRepairContext session;
                public BsodTarget tg;

                /// <summary>
                /// Bundles the fix id, target and session so the fix can run as a parameterless
                /// delegate; the session's logLine is passed as the logging callback and the fix's
                /// string result is returned unchanged.
                /// </summary>
                public string Run()
                {
                    return BsodRepair.RunFix(match.id, tg, session.logLine);
                }
            }

            // Outils interactifs proposés dans le résultat de l'analyse.
            internal async void OpenInteractive(string id)
            {
                // Every tool needs a target set by a successful Analyze, and a failed analysis
                // resets target to null, so after a failure all requests return here.
                if (target == null) return;

                if (id == "diskhealth")
                {
                    // Prefers the disk of the current analysed item and falls back to
                    // systemDisk(); if both give null, no dialog appears.
                    DiskInfo disk = current != null && current.Disk != null ? current.Disk : systemDisk();
                    if (disk != null) ShowDiskHealthDialog(disk);
                    return;
                }

                if (id == "memory")
                {
                    BsodQuickHelp(id);
                    return;
                }

                if (id == "drivers")
                {
                    var choice = new DriverChoice();
                    choice.session = this;
                    statusText.Text = "Lecture de la liste des pilotes installés (quelques instants)…";
                    // The list is read off the UI thread; the await resumes in the UI context, so
                    // the status text can be cleared directly afterwards.
                    List<DriverEntry> drivers = await Task.Run(new Func<List<DriverEntry>>(ReadDrivers));
                    statusText.Text = "";
                    if (drivers.Count == 0)
                    {
                        ShowResultDialog("warning", "Aucun pilote tiers", "Aucun pilote tiers n'a été trouvé (ou la liste n'a pas pu être lue).");
                        return;
                    }

                    // Only the first 30 drivers are offered; the indices returned by PickFromList
                    // are positions in top and labels, and the same indices are passed to
                    // ConfirmLine and StepLabel.
                    choice.top = drivers.Take(30).ToList();
                    choice.labels = choice.top.Select(x => DriverLabel(x)).ToList();
                    List<string> details = choice.top.Select(x => DriverDetail(x)).ToList();
                    List<int> picked = PickFromList("Retirer un pilote", "Les pilotes tiers les plus récents sont en tête. Retirez celui installé juste avant les premiers écrans bleus (Windows le remplacera par son pilote de base).", choice.labels, details, true, "Retirer la sélection");
                    // A null result means the picker was cancelled, and nothing is changed.
                    if (picked == null) return;
                    if (!ShowConfirmDialog("Retirer les pilotes", "Retirer " + picked.Count + " pilote(s) de ce Windows ?\n\n" + string.Join("\n", picked.Select(i => choice.ConfirmLine(i)).ToArray()) + "\n\nContinuer ?")) return;

                    _isBusy = true;
                    // Step labels are built in picked order, so step numbers line up with the loop
                    // below: picking indices 3 and 7 gives steps 0 and 1 for drivers 3 and 7.
                    StepsWindow steps = StepsOpen("Retrait de pilotes", target.Label, picked.Select(i => choice.StepLabel(i)).ToArray(), null, dlg);
                    int step = 0;
                    try
                    {
                        foreach (int index in picked)
                        {
                            var removal = new DriverRemoval();
                            removal.choice = choice;
                            removal.session = this;
                            removal.name = choice.top[index].Published;
                            steps.Step(step++, "Retrait de " + choice.top[index].Provider + "…", -1);
                            // Removals run one at a time, each awaited before the next; an
                            // exception stops the remaining ones, but the finally block still
                            // closes the window and clears _isBusy.
                            string result = await Task.Run(new Func<string>(removal.Remove));
                            logLine(removal.name + " → " + result);
                        }
                    }
                    finally
                    {
                        steps.Finish();
                        steps.Close();
                        _isBusy = false;
                    }
                    return;
                }

                if (id == "packages")
                {
                    var removal = new PackageRemoval();
                    removal.session = this;
                    statusText.Text = "Lecture de la liste des mises à jour (peut prendre une minute)…";
                    List<PackageEntry> packages = await Task.Run(new Func<List<PackageEntry>>(ReadPackages));
                    statusText.Text = "";
                    if (packages.Count == 0)
                    {
                        ShowResultDialog("warning", "Aucune mise à jour", "Aucune mise à jour désinstallable n'a été trouvée (ou la liste n'a pas pu être lue).");
                        return;
                    }

                    // Only the first 20 updates are offered.
                    List<PackageEntry> top = packages.Take(20).ToList();
                    List<string> labels = top.Select(x => PackageLabel(x)).ToList();
                    List<string> details = top.Select(x => PackageDetail(x)).ToList();
                    List<int> picked = PickFromList("Désinstaller une mise à jour", "Les mises à jour les plus récentes sont en tête. Choisissez celle installée juste avant les écrans bleus. Certaines mises à jour cumulatives ne peuvent pas être retirées.", labels, details, false, "Désinstaller");
                    if (picked == null) return;
                    // Only the first picked index is used, and the name is taken before
                    // confirmation so the dialog can show it.
                    removal.pkg = top[picked[0]].Name;
                    if (!ShowConfirmDialog("Désinstaller la mise à jour", "Désinstaller cette mise à jour de Windows ?\n\n" + removal.pkg + "\n\nContinuer ?")) return;

                    _isBusy = true;
                    statusText.Text = "Désinstallation en cours (plusieurs minutes)…";
                    try
                    {
                        string result = await Task.Run(new Func<string>(removal.Uninstall));
                        logLine(result);
                        // Success is judged only by the result text starting with "OK"; anything
                        // else shows the error dialog with the same text.
                        ShowResultDialog(result.StartsWith("OK") ? "success" : "error", result.StartsWith("OK") ? "Mise à jour désinstallée" : "Désinstallation impossible", result);
                    }
                    finally
                    {
                        _isBusy = false;
                        statusText.Text = "";
                    }
                }
            }

            // Analyse du Windows présent sur le disque choisi.
            internal async void Analyze()
            {
                var state = new AnalysisState();
                current = combo.SelectedItem as BsodTargetItem;
                // With nothing selected the method returns before any button or result area is
                // touched.
                if (current == null) return;

                analyzeBtn.IsEnabled = false;
                repairBtn.IsEnabled = false;
                resultHost.Children.Clear();
                fixChecks.Clear();
                statusText.Text = "Analyse en cours… (ouverture du Windows du disque)";
                state.tgt = null;
                BsodAnalysis analysis = null;
                state.err = "";
                // The previous mount is handed to the background run through state and the field
                // cleared, so only the run's result decides what is mounted next.
                state.old = mount;
                mount = null;

                try
                {
                    var run = new AnalysisRun();
                    run.state = state;
                    run.session = this;
                    run.it = current;
                    analysis = await Task.Run(new Func<BsodAnalysis>(run.Analyze));
                }
                catch (Exception ex)
                {
                    // An exception leaves analysis null; its message is kept so the error card
                    // below still has text.
                    state.err = ex.Message;
                }

                statusText.Text = "";
                analyzeBtn.IsEnabled = true;
                // Two failure paths: an exception (message from state.err) or an analysis
                // reporting a non-empty Error. Both clear target, and repairBtn stays disabled.
                if (analysis == null || analysis.Error.Length > 0)
                {
                    target = null;
                    AddConvertCard(resultHost, "error", "Analyse impossible", analysis != null ? analysis.Error : state.err);
                    return;
                }

                // state.tgt is filled by the background run; the repair button is enabled only if
                // rendering produced at least one fix checkbox.
                target = state.tgt;
                RenderBsod(resultHost, analysis, fixChecks, openInteractive, textPrimary, muted);
                repairBtn.IsEnabled = fixChecks.Count > 0;
            }

            // Réparation automatique complète avec rapport PDF.
            internal async void AutoRepair()
            {
                var run = new AutoRepairRun();
                run.session = this;
                run.item = combo.SelectedItem as BsodTargetItem;
                if (run.item == null) return;
                // The licence check comes after a target is selected and before the confirmation,
                // so an unlicensed user sees no confirmation.
                if (!EnsureLicensed()) return;

                // GetValueOrDefault treats an indeterminate checkbox as unchecked, so advanced
                // repairs stay off unless the box is explicitly ticked.
                run.adv = chkAdv.IsChecked.GetValueOrDefault();
                if (!ShowConfirmDialog("Réparation automatique complète", "L'application va analyser « " + run.item.Label + " », appliquer automatiquement toutes les réparations sûres, vérifier le démarrage avant et après, puis enregistrer un rapport PDF.\n\n" + (run.adv ? "⚠ Les réparations avancées sont incluses (mises à jour inachevées, registre) : les fichiers remplacés sont conservés en « .avant-reparation ».\n\n" : "") + "Selon les problèmes, cela peut durer de quelques minutes à plus d'une demi-heure. Ne débranchez pas le disque.\n\nContinuer ?")) return;

                _isBusy = true;
                // Sleep prevention is paired with the release in the finally block, so it is
                // lifted even if the run throws.
                NativeMethods.PreventSleep(true);
                autoBtn.IsEnabled = false;
                analyzeBtn.IsEnabled = false;
                repairBtn.IsEnabled = false;
                closeBtn.IsEnabled = false;
                combo.IsEnabled = false;
                resultHost.Children.Clear();
                statusText.Text = "Réparation automatique en cours… (voir le journal ci-dessous)";
                setScan(true);

                AutoRepairReport report = null;
                try
                {
                    try
                    {
                        report = await Task.Run(new Func<AutoRepairReport>(run.Run));
                    }
                    catch (Exception ex)
                    {
                        // A failing run becomes a report with an error verdict, so the summary
                        // code below always has a report to read.
                        report = new AutoRepairReport();
                        report.Error = ex.Message;
                        report.Verdict = "Réparation interrompue";
                        report.VerdictKind = "error";
                    }
                }
                finally
                {
                    // repairBtn is not re-enabled here; its state is left to the analysis
                    // triggered at the end.
                    _isBusy = false;
                    NativeMethods.PreventSleep(false);
                    statusText.Text = "";
                    setScan(false);
                    autoBtn.IsEnabled = true;
                    analyzeBtn.IsEnabled = true;
                    closeBtn.IsEnabled = true;
                    combo.IsEnabled = true;
                }

                var text = new StringBuilder();
                // The summary assumes Error, PdfPath and the lists are non-null; the "nothing
                // needed" line appears only when there were no actions and no error.
                if (report.Error.Length > 0) text.Append(report.Error + "\n\n");
                if (report.Actions.Count == 0 && report.Error.Length == 0) text.Append("Aucune réparation automatique n'était nécessaire.\n\n");
                foreach (AutoAction action in report.Actions)
                {
                    // Ok takes precedence over Warn: an action with both flags set shows ✓, and
                    // one with neither shows ✕.
                    text.Append((action.Ok ? "✓ " : action.Warn ? "⚠ " : "✕ ") + action.Title + "\n    " + action.Result + "\n");
                }
                if (report.Advice.Count > 0) text.Append("\nÀ noter :\n• " + string.Join("\n• ", report.Advice.ToArray()) + "\n");
                if (report.PdfPath.Length > 0) text.Append("\nRapport PDF : " + report.PdfPath);
                text.Append("\n\nRedémarrez l'ordinateur concerné pour confirmer que l'écran bleu a disparu.");

                if (report.VerdictKind == "success") PlayCompletionSound();
                // The path is copied into the run object so OpenPdf, passed as the dialog's button
                // action, can open it later.
                run.pdfPath = report.PdfPath;
                if (run.pdfPath.Length > 0)
                    ShowResultDialog(report.VerdictKind, report.Verdict, text.ToString(), "Ouvrir le rapport", new Action(run.OpenPdf));
                else
                    ShowResultDialog(report.VerdictKind, report.Verdict, text.ToString());

                // Raising ClickEvent on the analyze button runs its Click handlers as if the user
                // had clicked it.
                analyzeBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
    }
}

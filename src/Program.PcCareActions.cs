/*
 * Runs three care actions from the UI thread: a Windows Defender scan, a three-point security
 * checklist, and deletion of the cleanup items selected in the last scan. Each one checks the
 * license, disables its buttons, runs the heavy work in Task.Run and re-enables controls in a
 * finally block. The antivirus and cleanup actions also set the shared _isBusy flag and show a
 * StepsWindow. The checklist and the antivirus scan write the "security" entries of _careSummary
 * and _careSummaryKind.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace DiskCloner
{
    public static partial class Program
    {
        static async Task RunAntivirusScan(byte scanType)
        {
            if (!EnsureLicensed()) return;
            // Only scanType 2 asks for confirmation, and in the status and window texts 1 is the
            // quick scan while every other value gets the full-scan wording.
            if (scanType == 2 &&
                !ShowConfirmDialog("Analyse antivirus complète",
                    "L'analyse complète examine tout le disque avec le moteur de Windows Defender " +
                    "et peut durer de 30 minutes à plusieurs heures selon la taille du disque. " +
                    "L'ordinateur reste utilisable pendant ce temps.\n\nContinuer ?")) return;

            Button quick = _capAvQuick, full_ = _capAvFull;
            quick.IsEnabled = false; full_.IsEnabled = false;
            _capAvResultHost.Children.Clear();
            _capAvStatus.Text = scanType == 1
                ? "Analyse rapide en cours (moteur Windows Defender)…"
                : "Analyse complète en cours (moteur Windows Defender)… cela peut prendre longtemps.";
            _isBusy = true;

            AvScanResult result = null;
            StepsWindow winAv = StepsOpen(
                scanType == 1 ? "Analyse antivirus rapide" : "Analyse antivirus complète",
                "Moteur de Windows Defender",
                new string[] { "Lancement de l'analyse", "Analyse par Windows Defender", "Résultat" },
                "Windows Defender ne communique pas de pourcentage à cette application : on affiche les étapes et le temps écoulé. " +
                (scanType == 1 ? "Une analyse rapide dure en général quelques minutes." :
                 "Une analyse complète peut durer de 30 minutes à plusieurs heures : vous pouvez réduire cette fenêtre et continuer à travailler."));
            winAv.Step(0, "Démarrage du moteur de Windows Defender…");
            try
            {
                // Steps 1 and 2 are reported from inside the background task, before and after
                // RunScan, and the progress callback passed to RunScan discards what it receives.
                result = await Task.Run(() => { winAv.Step(1, "Defender analyse le disque…"); var rr = PcCareAntivirus.RunScan(scanType, _ => { }); winAv.Step(2, "Lecture du résultat…"); return rr; });
                winAv.Finish();
            }
            finally
            {
                // Whether the scan returns or throws, the window is closed and both the busy flag
                // and the two buttons are reset.
                if (winAv != null) { winAv.Close(); } _isBusy = false;
                quick.IsEnabled = true; full_.IsEnabled = true;
            }

            // A scan that did not run only reports its error, so no rows are added and the summary
            // is left as it was.
            if (!result.Ran) { _capAvStatus.Text = "Analyse impossible : " + result.Error; return; }

            _capAvStatus.Text = "Analyse terminée en " + FormatDuration(result.Duration.TotalSeconds) +
                                " — " + (result.Threats.Count == 0 ? "aucune menace détectée."
                                                                    : result.Threats.Count + " menace(s) détectée(s) (mise(s) en quarantaine par Windows Defender).");
            foreach (var th in result.Threats)
                _capAvResultHost.Children.Add(PcCareRow("⚠", "#D9364A", th.Name,
                    (th.Resource.Length > 0 ? th.Resource + "  ·  " : "") + "Gravité : " + th.Severity,
                    "quarantaine", "#D9364A", "#FDECEA"));
            // The security summary and badge change only when threats are found, so a scan with no
            // threats leaves the previous summary entry in place.
            if (result.Threats.Count > 0)
            {
                _careSummary["security"] = result.Threats.Count + " menace(s) détectée(s) lors de la dernière analyse antivirus.";
                _careSummaryKind["security"] = "bad";
                UpdateCareBadgeSecurity(result.Threats.Count);
                PlayCompletionSound();
            }
        }

        static async Task RunChecklist()
        {
            _capStatRow.Children.Clear();
            // The stat row and status text are updated before the license check, so they change
            // even when that check returns early.
            _capStatusText.Text = "Vérification des 3 points en cours…";
            if (!EnsureLicensed()) return;
            _capAnalyzeBtn.IsEnabled = false;
            _setHeroBusy(true);
            try
            {
                var checks = await Task.Run(() => PcCareSecurity.RunAll());
                _capResultHost.Children.Clear();
                int ok = checks.Count(c => c.State == SecState.Ok);
                // Action, Error and Activation all count as points to fix, and a state other than
                // these and Ok is counted in neither total.
                int action = checks.Count(c => c.State == SecState.Action || c.State == SecState.Error || c.State == SecState.Activation);
                _careSummary["security"] = ok + " sécurité(s) en ordre, " + action + " point(s) à corriger.";
                // The kind is bad when anything needs action and ok only when every check is Ok.
                // Otherwise it is neutral, for example when some check has a state counted in
                // neither total.
                _careSummaryKind["security"] = (action > 0 ? "bad" : (ok == checks.Count ? "ok" : "neutral"));
                UpdateCareBadgeSecurity(action > 0 ? action : 0);
                foreach (var c in checks)
                    _capResultHost.Children.Add(PcCareSecCard(c));
            }
            finally { _setHeroBusy(false); _capAnalyzeBtn.IsEnabled = true; }
        }

        // ================================================== Nettoyage du PC (calme - libérer l'espace)
        static async Task RunCleanCare()
        {
            if (!EnsureLicensed()) return;
            var selected = _capLastScan.Items.Where(it => it.IsSelected).ToList();
            if (selected.Count == 0) return;
            long total = selected.Sum(it => it.Bytes);
            // The byte total is clamped at zero before the cast to ulong that FormatBytes takes.
            if (!ShowConfirmDialog("Confirmer le nettoyage",
                    "Supprimer les " + selected.Count + " élément(s) sélectionné(s) (environ " +
                    PartitionInfo.FormatBytes((ulong)Math.Max(0L, total)) + ") ?\n\n" +
                    "Ce sont uniquement des fichiers temporaires et des caches, recréés automatiquement " +
                    "par Windows et vos logiciels. Vos documents, photos et réglages ne sont jamais touchés.\n\n" +
                    "Continuer ?")) return;

            _isBusy = true; _capCleanBtn.IsEnabled = false; _capAnalyzeBtn.IsEnabled = false; _setHeroBusy(true);
            CareCleanResult result = null;
            // Each item's negative size is clamped to zero here, and cleanTotal is the denominator
            // of both progress callbacks below.
            long cleanTotal = 0; foreach (var it in selected) cleanTotal += Math.Max(0L, it.Bytes);
            long cleanIdx = 0; double cleanFrac = 0.0;
            StepsWindow winClean = StepsOpen(
                "Nettoyage du PC",
                PartitionInfo.FormatBytes((ulong)Math.Max(0L, cleanTotal)) + " à nettoyer · les fichiers verrouillés sont simplement ignorés",
                selected.Select(ci => ci.Title).ToArray(), null);
            winClean.Step(0, "Nettoyage : " + selected[0].Title + "…");
            Action<string> clLog = _ =>
            {
                // Each log message moves to the next selected item, never past the last index, and
                // credits 90% of the previous item's share of cleanTotal to the fraction, capped
                // at 0.95. With items of 600 and 400 bytes, the first message moves to index 1 and
                // adds 0.9 × 600 / 1000 = 0.54.
                cleanIdx = Math.Min(cleanIdx + 1, selected.Count - 1);
                cleanFrac = cleanTotal > 0 ? Math.Min(0.95, cleanFrac + 0.9 / Math.Max(1, cleanTotal) * Math.Max(1, selected[(int)Math.Max(0, cleanIdx - 1)].Bytes)) : 0;
                winClean.Step((int)cleanIdx, "Nettoyage : " + selected[(int)cleanIdx].Title + "…", cleanFrac);
            };
            Action<long> clProg = dd =>
            {
                // Each byte-count report adds 70% of its share of cleanTotal to the same shared
                // fraction, capped at 0.98, so 100 bytes out of 1000 adds 0.07. Both caps keep the
                // fraction below 1 until Finish is called.
                cleanFrac = cleanTotal > 0 ? Math.Min(0.98, cleanFrac + 0.7 / Math.Max(1, cleanTotal) * dd) : 0;
                winClean.Update(cleanFrac);
            };
            try
            {
                result = await Task.Run(() => PcCareCleanup.Clean(selected, clLog, clProg));
                winClean.Finish();
            }
            catch (Exception ex)
            {
                // A thrown exception becomes a fresh result carrying the message as a note, so the
                // result dialog below is still shown, with the error listed in its notes.
                result = new CareCleanResult();
                result.Notes.Add("Erreur : " + ex.Message);
            }
            finally
            {
                winClean.Close();
                _isBusy = false; _setHeroBusy(false); _capAnalyzeBtn.IsEnabled = true;
            }

            PlayCompletionSound();
            string message = PartitionInfo.FormatBytes((ulong)Math.Max(0L, result.FreedBytes)) + " libérés (" + result.FilesRemoved + " fichier(s) supprimé(s)" +
                             (result.FilesSkipped > 0 ? ", " + result.FilesSkipped + " ignoré(s) car en cours d'utilisation" : "") + ").";
            if (result.Notes.Count > 0) message += "\n\n" + string.Join("\n", result.Notes.ToArray());
            ShowResultDialog("success", "Nettoyage terminé", message);
            // Raises a Click event on the analyze button so that its attached handler runs once
            // the cleaning is done.
            _capAnalyzeBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }
}

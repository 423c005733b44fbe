/*
 * Runs the repairs the user checked for the selected BSOD target, one after another on a worker
 * thread. While they run, the dialog is locked, sleep is prevented and a step window shows
 * progress. At the end it shows a summary based on the result message of each fix.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace DiskCloner {
public static partial class Program {
    private sealed partial class BsodRepairContext {

    // Réparations cochées dans le résultat de l'analyse.
    bool IsFixChecked(string id) { CheckBox c; return fixChecks.TryGetValue(id, out c) && c.IsChecked == true; }

    internal async void Repair() {
    if (target == null) return;
    if (!EnsureLicensed()) return;
    // The fixes run in the order of this array, not in the order the boxes were checked. An id
    // with no matching checkbox is skipped.
    string[] all = new string[]{ "regback", "revert-pending", "storage", "chkdsk", "sfc", "dism-restore", "crashcfg", "boot" };
    List<string> toRun = all.Where(id => IsFixChecked(id)).ToList();
    if (toRun.Count == 0) { ShowResultDialog("warning", "Aucune réparation cochée", "Cochez au moins une réparation automatique dans la liste."); return; }
    List<FixItem> items = BsodRepair.AllFixes();
    List<string> labels = toRun.Select(id => items.First(f => f.Id == id).Title).ToList();
    if (!ShowConfirmDialog("Lancer les réparations", "Réparations qui vont être exécutées sur " + target.Label + " :" + "\n\n" + string.Join("\n", labels.ToArray()) + "\n\n" + "Certaines peuvent durer plusieurs minutes. Ne débranchez pas le disque ni ne coupez l'ordinateur." + "\n\n" + "Continuer ?")) return;
    // The busy flag, the sleep lock and the disabled controls are set before the try block. Its
    // finally block undoes all of them even if a fix throws.
    _isBusy = true; NativeMethods.PreventSleep(true);
    repairBtn.IsEnabled = false; analyzeBtn.IsEnabled = false; closeBtn.IsEnabled = false; combo.IsEnabled = false;
    var results = new List<string>(); bool anyDamage = false;
    string[] stepLabels = toRun.Select(id => items.First(f => f.Id == id).Title).ToArray();
    var steps = StepsOpen("Réparation de Windows", target.Label, stepLabels, "Chkdsk, SFC et DISM peuvent durer 30 minutes ou plus selon le disque. Les étapes terminées sont cochées ; le temps écoulé continue d'avancer tant que l'outil travaille.", dlg);
    int repairStep = 0;
    try {
        foreach (string id in toRun) {
            FixItem f = items.First(x => x.Id == id);
            steps.Step(repairStep++, f.Title + "…");
            statusText.Text = "En cours : " + f.Title + "…";
            logLine("▶ " + f.Title);
            // The target is copied into a local so the worker thread uses the value captured at
            // this moment.
            BsodTarget d = target;
            string msg = await Task.Run(delegate { return BsodRepair.RunFix(id, d, logLine); });
            logLine("   " + msg);
            // The result prefix picks the mark: "OK" gives ✓, "ATTENTION" gives ⚠ and anything
            // else gives ✕. Every result that is not OK, including ATTENTION, makes the final
            // dialog a warning.
            results.Add((msg.StartsWith("OK") ? "✓ " : msg.StartsWith("ATTENTION") ? "⚠ " : "✕ ") + f.Title + "\n    " + msg);
            if (!msg.StartsWith("OK")) anyDamage = true;
        }
    } finally {
        steps.Finish(); steps.Close();
        _isBusy = false; NativeMethods.PreventSleep(false);
        statusText.Text = "";
        repairBtn.IsEnabled = true; analyzeBtn.IsEnabled = true; closeBtn.IsEnabled = true; combo.IsEnabled = true;
    }
    PlayCompletionSound();
    ShowResultDialog(anyDamage ? "warning" : "success", anyDamage ? "Réparations terminées avec réserves" : "Réparations terminées", string.Join("\n\n", results.ToArray()) + "\n\n" + "Redémarrez l'ordinateur concerné pour vérifier que l'écran bleu a disparu. Si le problème persiste, relancez l'analyse : elle tient compte du nouvel état.");
}
}
}
}

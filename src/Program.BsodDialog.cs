using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace DiskCloner {
    public static partial class Program {

    // Windows hors ligne ouverts par la fenêtre des écrans bleus : racine « X:\ » → montage à libérer.
    static readonly Dictionary<string, BootRepair.MountedWindows> _bsodMounts = new Dictionary<string, BootRepair.MountedWindows>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Journal de la fenêtre BSOD (appelable depuis une tâche de fond).</summary>
    static void BsodLog(TextBox box, string line) {
        box.Dispatcher.BeginInvoke(new Action(() => {
            box.Visibility = Visibility.Visible;
            box.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + "\n");
            box.ScrollToEnd();
        }));
    }

    /// <summary>Dossier Windows à analyser : celui de ce PC (disk == null), sinon celui du disque, ouvert sous une lettre.</summary>
    static string BsodPickWindows(DiskInfo disk, ref string mount, Action<string> status) {
        if (disk == null) return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        status("ouverture du Windows du disque " + disk.Number + "…");
        BootRepair.MountedWindows m = BootRepair.MountWindows(disk.Number, status);
        if (m == null) throw new InvalidOperationException("Aucun Windows n'a été trouvé sur ce disque (disque de données, ou système absent).");
        lock (_bsodMounts) _bsodMounts[m.Root] = m;
        mount = m.Root;
        return Path.Combine(m.Root, "Windows");
    }

    /// <summary>Ouvre le Windows analysé s'il ne l'est plus (racine dans mount) ; ce PC : sa propre racine.</summary>
    static void BsodMountIfNeeded(ref string mount, BsodAnalysis an, Action<string> log) {
        if (mount != null) return;
        if (an.Online) { mount = an.Target.Root; return; }
        BootRepair.MountedWindows m = BootRepair.MountWindows(an.Target.DiskNumber, log);
        if (m == null) { log("Le Windows du disque " + an.Target.DiskNumber + " n'a pas pu être ouvert."); return; }
        lock (_bsodMounts) _bsodMounts[m.Root] = m;
        mount = m.Root;
    }

    /// <summary>Retire la lettre posée pour le Windows du disque ; mount repasse à null.</summary>
    static void BsodUnmount(ref string mount) {
        if (mount == null) return;
        BootRepair.MountedWindows m;
        lock (_bsodMounts) {
            if (_bsodMounts.TryGetValue(mount, out m)) _bsodMounts.Remove(mount);
        }
        mount = null;
        if (m != null) {
            try { BootRepair.ReleaseWindows(m); } catch { }
        }
    }

    /// <summary>Retire l'indicateur « mode sans échec » de la ruche SYSTEM du Windows hors ligne :
    /// il redémarre normalement dès qu'on n'utilise plus le bouton de secours.</summary>
    static void BsodStripSafemodeFlag(string root, string winDir, Action<string> log) {
        string hive = Path.Combine(winDir, @"System32\config\SYSTEM");
        string self = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
        if (!File.Exists(hive) || string.Equals(winDir.TrimEnd('\\'), self, StringComparison.OrdinalIgnoreCase)) return;
        int code; string output;
        if (!BootRepair.RunTool("reg.exe", "load HKLM\\ES_OFFLINE_BSOD \"" + hive + "\"", 60000, out code, out output) || code != 0) {
            log("Registre de " + root + " non ouvert : " + BootRepair.CondenseText(output));
            return;
        }
        try {
            foreach (string cs in new[] { "ControlSet001", "ControlSet002" })
                if (BootRepair.RunTool("reg.exe", "delete HKLM\\ES_OFFLINE_BSOD\\" + cs + "\\Control\\SafeBoot\\Option /f", 30000, out code, out output) && code == 0)
                    log("Indicateur de mode sans échec retiré (" + cs + ").");
        } finally {
            BootRepair.RunTool("reg.exe", "unload HKLM\\ES_OFFLINE_BSOD", 60000, out code, out output);
        }
    }

    /// <summary>Reconstruit le démarrage du Windows analysé (disque, ou disque système de ce PC).</summary>
    static async void BsodRelinkDialog(BsodAnalysis an, DiskInfo systemDisk, Action<string> log) {
        if (an.Online && systemDisk == null) { ShowResultDialog("warning", "Disque système introuvable", "Le disque qui porte le Windows de ce PC n'a pas été trouvé dans la liste des disques."); return; }
        uint n = an.Online ? systemDisk.Number : an.Target.DiskNumber;
        if (!ShowConfirmDialog("Reconstruire le démarrage", "Les fichiers de démarrage de « " + an.Target.Label + " » (disque " + n + ") vont être recréés pour son mode UEFI ou BIOS. Les fichiers d'origine de la partition de démarrage sont mis à l'abri.\n\nContinuer ?")) return;
        _isBusy = true;
        log("Reconstruction du démarrage du disque " + n + "…");
        BootRepairResult r;
        try { r = await Task.Run(() => BootRepair.Repair(n)); }
        finally { _isBusy = false; }
        log((r.Success ? "REUSSI : " : "ECHEC : ") + r.Message);
        ShowResultDialog(r.Success ? "success" : r.NotApplicable ? "warning" : "error",
            r.Success ? "Démarrage reconstruit" : "Démarrage non reconstruit", r.Message);
    }

    /// <summary>Fiches de conseil des outils qui se font à la main.</summary>
    static void BsodQuickHelp(string id) {
        if (id == "memory") {
            ShowResultDialog("warning", "Tester la mémoire vive (RAM)", "Une mémoire défectueuse est l'une des premières causes d'écran bleu.\n\n1) Sur ce PC : ouvrez le menu Démarrer, tapez « Diagnostic de mémoire Windows », choisissez « Redémarrer maintenant et rechercher les problèmes », puis lisez le résultat après le redémarrage.\n\n2) Plus fiable : démarrez sur MemTest86 (clé USB) et laissez tourner 2 passages complets.\n\n3) Retirez les barrettes une à une pour isoler celle qui est défectueuse ; nettoyez les contacts.");
            return;
        }
        ShowResultDialog("warning", "Démarrage minimal (disque dur)", "Pour savoir si un logiciel ou un pilote tiers provoque l'écran bleu :\n\n1) Démarrer ➜ tapez « msconfig » ➜ onglet Services ➜ cochez « Masquer tous les services Microsoft » ➜ « Désactiver tout ».\n\n2) Gestionnaire des tâches ➜ onglet Démarrage ➜ désactivez chaque programme.\n\n3) Redémarrez. Sans écran bleu, réactivez la moitié des éléments, redémarrez, et ainsi de suite jusqu'au coupable.\n\nSur un disque dur mécanique lent ou bruyant, examinez d'abord sa santé : un disque qui faiblit provoque lui-même des écrans bleus.");
    }

    /// <summary>Contrôle avant réparation : analyse faite et sans erreur, réparations retenues.
    /// mode 0 = cases cochées, 2 = depuis la recherche d'un code.</summary>
    static bool BsodAnalysisOk(ref BsodAnalysis an, int mode, List<string> ids) {
        if (an == null) {
            ShowResultDialog("warning", "Analyse nécessaire", "Choisissez le Windows à réparer puis cliquez sur « Analyser » : les réparations s'appliquent au Windows analysé.");
            return false;
        }
        if (an.Error.Length > 0) { ShowResultDialog("error", "Analyse impossible", an.Error); return false; }
        BsodAnalysis a = an;
        ids.RemoveAll(id => !a.Fixes.Exists(f => f.Id == id && f.Automatic));
        if (ids.Count == 0) {
            ShowResultDialog("warning", "Aucune réparation à appliquer", "Aucune des réparations demandées ne s'applique à ce Windows.");
            return false;
        }
        return true;
    }

    static string BsodRapportSuffixe() {
        return "\n\nUn rapport PDF (analyse, codes d'arrêt, état après réparation) vous est proposé à l'enregistrement : remettez-le au client.";
    }

    /// <summary>Propose l'enregistrement du rapport PDF de la réparation (BsodRepair.Report : avant, réparations, après).</summary>
    static void BsodOfferSavePath(BsodAnalysis an, Action<string> log) {
        try {
            AutoRepairReport rep = BsodRepair.Report(an);
            Directory.CreateDirectory(AutoRepair.ReportFolder);
            SaveFileDialog sfd = new SaveFileDialog {
                Title = "Enregistrer le rapport des écrans bleus",
                Filter = "Document PDF (*.pdf)|*.pdf",
                InitialDirectory = AutoRepair.ReportFolder,
                FileName = "rapport-ecrans-bleus-" + (an.Online ? "ce-pc" : "disque" + an.Target.DiskNumber) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                DefaultExt = ".pdf",
                OverwritePrompt = true
            };
            if (sfd.ShowDialog(_window) != true) return;
            File.WriteAllBytes(sfd.FileName, AutoRepair.BuildPdf(rep).ToBytes());
            log("Rapport enregistré : " + sfd.FileName);
            try { Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true }); } catch { }
        } catch (Exception ex) {
            ShowResultDialog("error", "Rapport impossible", "Le rapport n'a pas pu être créé : " + ex.Message);
        }
    }

    /// <summary>Recherche d'un code d'arrêt : fiche du code, puis ses réparations (automatiques sur le Windows analysé, ou outils à ouvrir).</summary>
    static void BsodSearchCode(string text, BsodAnalysis target, string mount, Action<string> logLine, StackPanel searchHost,
                               Brush textPrimary, Brush muted, Action<string> openInteractive, Func<int, List<string>, bool> repairRun) {
        searchHost.Children.Clear();
        BsodInfo hit = BsodCatalog.Search(text);
        if (hit == null) {
            searchHost.Children.Add(Tb("Aucun code correspondant. Saisissez un code comme 0x0000007B ou un nom comme INACCESSIBLE_BOOT_DEVICE.",
                12.5, FontWeights.Normal, muted, new Thickness(0, 0, 0, 8)));
            return;
        }
        logLine("Recherche : " + hit.CodeText + " " + hit.Name);
        searchHost.Children.Add(BuildBsodCard(hit, null));
        if (hit.AutoFixes.Length == 0) return;
        if (target == null || target.Error.Length > 0) {
            searchHost.Children.Add(Tb("Analysez d'abord un Windows (bouton « Analyser ») pour appliquer les réparations liées à ce code.",
                12, FontWeights.Normal, muted, new Thickness(0, 4, 0, 8)));
            return;
        }
        searchHost.Children.Add(Tb("Réparations liées à ce code sur « " + target.Target.Label + " »" + (mount != null && !target.Online ? " (ouvert en " + mount + ")" : "") + " :",
            12.5, FontWeights.SemiBold, textPrimary, new Thickness(0, 6, 0, 6)));
        List<string> auto = new List<string>();
        foreach (string id in hit.AutoFixes) {
            FixItem f = target.Fixes.FirstOrDefault(x => x.Id == id);
            if (f == null) continue;
            if (f.Automatic) { auto.Add(id); continue; }
            string fid = id;
            Button tool = MakeFlatButton(f.Title, Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            tool.HorizontalAlignment = HorizontalAlignment.Left;
            tool.Margin = new Thickness(0, 0, 0, 6);
            tool.Click += (s, e) => openInteractive(fid);
            searchHost.Children.Add(tool);
        }
        if (auto.Count == 0) return;
        string titles = string.Join("\n", auto.Select(id => "• " + target.Fixes.First(x => x.Id == id).Title).ToArray());
        Button apply = MakeFlatButton("Appliquer ces réparations", Color.FromRgb(30, 142, 62), Colors.White);
        apply.HorizontalAlignment = HorizontalAlignment.Left;
        apply.Margin = new Thickness(0, 4, 0, 8);
        apply.Click += (s, e) => {
            if (!ShowConfirmDialog("Réparations du code " + hit.CodeText, "Réparations qui vont être exécutées sur « " + target.Target.Label + " » :\n\n" + titles + "\n\nNe débranchez pas le disque. Continuer ?")) return;
            repairRun(2, new List<string>(auto));
        };
        searchHost.Children.Add(Tb(titles, 12, FontWeights.Normal, muted, new Thickness(0, 0, 0, 4)));
        searchHost.Children.Add(apply);
    }
    }
}

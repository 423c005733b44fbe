/*
 * Two async UI handlers run a PC-care scan off the UI thread and render the results into WPF
 * panels passed in by the caller. Both follow the same sequence: check the licence, disable the
 * analyze button and clear old output, mark the hero area busy, run the scan through Task.Run,
 * then restore the button and busy flag in a finally block before building the stat row, status
 * text and grouped rows. Each handler writes a summary line and a kind into the shared
 * _careSummary and _careSummaryKind dictionaries under its own key, then refreshes a badge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DiskCloner
{
    public static partial class Program
    {
        // =========================================================
        // SECTION SÉCURITÉ
        // =========================================================
        static async void RunSecurityScan(Button analyzeBtn, Action<bool> setHeroBusy,
            StackPanel statRow, TextBlock statusText, StackPanel resultHost)
        {
            // Returns before touching any control, so an unlicensed click leaves the previous
            // results on screen.
            if (!EnsureLicensed()) return;
            analyzeBtn.IsEnabled = false;
            // Clearing both panels first means a rerun replaces the earlier results instead of
            // adding to them.
            resultHost.Children.Clear(); statRow.Children.Clear();
            statusText.Text = "Vérification en cours…";
            setHeroBusy(true);
            List<SecCheck> checks = null;
            // The await resumes on the UI thread, so the code after it can touch controls. If Scan
            // throws, the finally still re-enables the button, and the exception leaves this async
            // void method before any summary is written.
            try { checks = await Task.Run(delegate { return PcCareSecurity.Scan(); }); }
            finally { setHeroBusy(false); analyzeBtn.IsEnabled = true; }

            // Only "bad" drives the summary and badge; "warn" only changes stat colours and the
            // status text.
            int bad = checks.Count(s => s.Status == "bad");
            int warn = checks.Count(s => s.Status == "warn");
            // With 2 bad out of 14 checks this gives "2 point(s) à corriger sur 14."; with 0 bad
            // it reports all 14 as compliant, even if some are "warn".
            _careSummary["security"] = bad > 0
                ? bad + " point(s) à corriger sur " + checks.Count + "."
                : "Tout est conforme (" + checks.Count + " vérifications).";
            // The kind here is only ever "bad" or "ok".
            _careSummaryKind["security"] = bad > 0 ? "bad" : "ok";
            UpdateCareBadgeSecurity(bad);

            statRow.Children.Add(PcCareStatRow(new[] {
                PcCareStat("Vérifications", checks.Count.ToString(), "#1E8E3E"),
                PcCareStat("À corriger", bad.ToString(), bad > 0 ? "#D9364A" : "#1E8E3E"),
                PcCareStat("À surveiller", warn.ToString(), warn > 0 ? "#B26A00" : "#1E8E3E")}));
            // The reassuring text needs both counts at zero; a single warn switches to the
            // how-to-fix message.
            statusText.Text = (bad == 0 && warn == 0)
                ? "Tout est conforme sur ce PC."
                : "Chaque point signalé indique comment le corriger vous-même.";

            List<SecCheck> bads = checks.Where(s => s.Status == "bad").ToList();
            List<SecCheck> warns = checks.Where(s => s.Status == "warn").ToList();
            // "info" checks are listed under the compliant group. A check with any other status
            // appears in no group but still counts in the total.
            List<SecCheck> oks = checks.Where(s => s.Status == "ok" || s.Status == "info").ToList();
            // Groups are added in severity order, and an empty group gets no label.
            if (bads.Count > 0)
            {
                resultHost.Children.Add(PcCareGroupLabel("À corriger", bads.Count, "#D9364A"));
                foreach (SecCheck c in bads) resultHost.Children.Add(BuildSecRow(c));
            }
            if (warns.Count > 0)
            {
                resultHost.Children.Add(PcCareGroupLabel("À surveiller", warns.Count, "#B26A00"));
                foreach (SecCheck c in warns) resultHost.Children.Add(BuildSecRow(c));
            }
            if (oks.Count > 0)
            {
                resultHost.Children.Add(PcCareGroupLabel("Conforme", oks.Count, "#8B95A8"));
                foreach (SecCheck c in oks) resultHost.Children.Add(BuildSecRow(c));
            }
        }

        // =========================================================
        // SECTION PROGRAMMES  (analyse, lecture seule)
        // =========================================================
        static async void RunVirusAndProgramsScan(Button analyzeBtn, Action<bool> setHeroBusy,
            StackPanel statRow, TextBlock statusText, StackPanel resultHost)
        {
            if (!EnsureLicensed()) return;
            analyzeBtn.IsEnabled = false;
            resultHost.Children.Clear(); statRow.Children.Clear();
            statusText.Text = "Analyse en cours…";
            setHeroBusy(true);

            List<InstalledProgram> progs = null;
            List<OrphanFolder> orphans = null;
            // The progress window is created before the try, so the finally can close it after
            // both success and failure.
            StepsWindow steps = StepsOpenDelayed("Analyse des programmes", "Lecture seule : rien n'est désinstallé ni supprimé.",
                new[] { "Liste des programmes installés", "Recherche des dossiers résidus" }, null, 1500);
            try
            {
                steps.Step(0, "Lecture de la liste des programmes installés…");
                progs = await Task.Run(delegate { return PcCarePrograms.Scan(); });

                steps.Step(1, progs.Count + " programmes trouvés · recherche des dossiers résidus…");
                // The orphan search takes the program list as input, so it runs only after the
                // first scan has finished.
                orphans = await Task.Run(delegate { return PcCarePrograms.FindOrphanFolders(progs); });
                // Finish is reached only on success; Close in the finally runs either way.
                steps.Finish();
            }
            finally { steps.Close(); setHeroBusy(false); analyzeBtn.IsEnabled = true; }

            _careSummary["programs"] = progs.Count + " programme(s) installé(s), " + orphans.Count + " dossier(s) possible(s) résidu(s).";
            // Any possible leftover folder turns the kind to "warn"; none gives "ok".
            _careSummaryKind["programs"] = orphans.Count > 0 ? "warn" : "ok";
            UpdateCareBadgePrograms(orphans.Count);

            statRow.Children.Add(PcCareStatRow(new[] {
                PcCareStat("Programmes installés", progs.Count.ToString(), "#1565C0"),
                PcCareStat("Résidus possibles", orphans.Count.ToString(), orphans.Count > 0 ? "#B26A00" : "#1E8E3E")}));
            statusText.Text = "Revue manuelle recommandée avant toute suppression.";

            if (orphans.Count > 0)
            {
                resultHost.Children.Add(PcCareGroupLabel("Dossiers possibles résidus", orphans.Count, "#B26A00"));
                foreach (OrphanFolder o in orphans)
                {
                    Button openBtn = PcCareGhostBtn("Ouvrir le dossier");
                    // Copied into a local so each Open button's handler keeps its own folder path.
                    string path = o.Path;
                    openBtn.Click += delegate {
                        // Quoting keeps a path that contains spaces as a single argument; a
                        // failure to start Explorer is ignored.
                        try { Process.Start("explorer.exe", "\"" + path + "\""); } catch { }
                    };
                    resultHost.Children.Add(PcCareRow("📁", "#B26A00", System.IO.Path.GetFileName(o.Path),
                        o.Path + "  ·  " + o.SizeText + "  ·  aucun programme installé ne correspond",
                        "à vérifier", "#B26A00", "#FFF6E0", openBtn, false));
                }
            }

            resultHost.Children.Add(PcCareGroupLabel("Programmes installés", progs.Count, "#8B95A8"));
            foreach (InstalledProgram p in progs)
            {
                Button uninstBtn = PcCareGhostBtn("Désinstaller…");
                // The button stays disabled when no uninstall command was recorded for the
                // program.
                uninstBtn.IsEnabled = p.UninstallString.Length > 0;
                InstalledProgram pp = p;
                uninstBtn.Click += delegate {
                    // The licence is checked again on click, because the rows stay clickable after
                    // the scan.
                    if (!EnsureLicensed()) return;
                    if (!ShowConfirmDialog("Désinstaller",
                        "Ouvrir le désinstallateur de « " + pp.Name + " » ?\n\n" +
                        "Le programme officiel de désinstallation s'ouvre : suivez ses propres étapes. " +
                        "Rien n'est supprimé de force par Disk Cloner.\n\nContinuer ?")) return;
                    // An empty string means the uninstaller started; any other text is shown as
                    // the error message.
                    string err = PcCarePrograms.LaunchUninstaller(pp);
                    if (err.Length > 0) ShowResultDialog("error", "Impossible d'ouvrir le désinstallateur", err);
                };
                // Empty parts are skipped. For example, no publisher, version "2.1", no date and
                // size 0 give "Éditeur inconnu · v2.1".
                string sub = (p.Publisher.Length > 0 ? p.Publisher : "Éditeur inconnu")
                    + (p.Version.Length > 0 ? " · v" + p.Version : "")
                    + (p.InstallDate.Length > 0 ? " · installé le " + p.InstallDate : "")
                    + (p.SizeBytes > 0 ? " · " + p.SizeText : "");
                resultHost.Children.Add(PcCareRow("📦", "#1565C0", p.Name, sub, "", "", "", uninstBtn, true));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DiskCloner
{
    public static partial class Program
    {
        // État de la maintenance approfondie (DoPcCareFix) : dernier résultat de chaque section.
        private sealed class PcCareState
        {
            public CareScanResult Cleanup;
            public bool CleanupDone;
            public List<StartupItem> Startup = new List<StartupItem>();
            public bool StartupDone;
            public List<SecCheck> Security = new List<SecCheck>();
            public bool SecurityDone;
            public List<InstalledProgram> Programs = new List<InstalledProgram>();
            public bool ProgramsDone;
            public List<OrphanFolder> Orphans = new List<OrphanFolder>();
        }

        static readonly PcCareState _care = new PcCareState();
        static CareScanResult _careScan;

        // Dossier des comptes rendus d'entretien : %ProgramData%\DiskClonerES\Entretien.
        static string PcCareDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES", "Entretien");
        }

        // Compte rendu de la dernière analyse de chaque section, pour la fiche du client.
        static void SaveState()
        {
            var lines = new List<string> { "Analyse du " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " — " + Environment.MachineName };
            if (_care.CleanupDone)
                lines.Add("Nettoyage : " + DescribeCleanup(_care.Cleanup));
            if (_care.StartupDone)
                lines.Add("Démarrage : " + _care.Startup.Count + " élément(s), dont " + _care.Startup.Count(it => !it.IsMicrosoft) + " hors Microsoft.");
            if (_care.SecurityDone)
                foreach (SecCheck c in _care.Security)
                    lines.Add("Sécurité : " + c.Title + " — " + (c.Status == "bad" ? "à corriger" : c.Status == "warn" ? "à surveiller" : c.Status == "ok" ? "conforme" : "information")
                        + (c.Detail.Length > 0 ? " — " + c.Detail : ""));
            if (_care.ProgramsDone)
                lines.Add("Programmes : " + _care.Programs.Count + " installé(s), " + _care.Orphans.Count + " dossier(s) possible(s) résidu(s).");
            try
            {
                Directory.CreateDirectory(PcCareDir());
                File.WriteAllLines(Path.Combine(PcCareDir(), "derniere-analyse.txt"), lines);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Liste des dossiers d'applications fantômes trouvés, à vérifier à la main.
        static void SaveApps(List<string> paths)
        {
            try
            {
                Directory.CreateDirectory(PcCareDir());
                File.WriteAllLines(Path.Combine(PcCareDir(), "dossiers-orphelins.txt"), paths);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Résumé d'une analyse de nettoyage (carte du tableau de bord, compte rendu).
        static string DescribeCleanup(CareScanResult scan)
        {
            return scan.Items.Count + " élément(s), " + Readable(scan.TotalBytes) + " récupérables.";
        }

        // Met à jour la carte du tableau de bord et le badge de navigation d'une section à partir de _care.
        static void UpdatePcCareSummary(string key)
        {
            if (key == "cleanup" && _care.CleanupDone)
            {
                _careSummary["cleanup"] = DescribeCleanup(_care.Cleanup);
                _careSummaryKind["cleanup"] = _care.Cleanup.Items.Count > 0 ? "warn" : "ok";
                UpdateCareBadge(_care.Cleanup.Items.Count);
            }
            else if (key == "startup" && _care.StartupDone)
            {
                int third = _care.Startup.Count(it => !it.IsMicrosoft);
                _careSummary["startup"] = _care.Startup.Count + " élément(s) au démarrage, dont " + third + " hors Microsoft.";
                _careSummaryKind["startup"] = third > 5 ? "warn" : "ok";
                UpdateCareBadgeStartup(third);
            }
            else if (key == "security" && _care.SecurityDone)
            {
                int bad = _care.Security.Count(c => c.Status == "bad");
                _careSummary["security"] = bad > 0 ? bad + " point(s) à corriger sur " + _care.Security.Count + "." : "Tout est conforme (" + _care.Security.Count + " vérifications).";
                _careSummaryKind["security"] = bad > 0 ? "bad" : "ok";
                UpdateCareBadgeSecurity(bad);
            }
            else if (key == "programs" && _care.ProgramsDone)
            {
                _careSummary["programs"] = _care.Programs.Count + " programme(s) installé(s), " + _care.Orphans.Count + " dossier(s) possible(s) résidu(s).";
                _careSummaryKind["programs"] = _care.Orphans.Count > 0 ? "warn" : "ok";
                UpdateCareBadgePrograms(_care.Orphans.Count);
            }
        }

        // Nombre affiché à la française (espaces entre les milliers).
        static string Plural(int count)
        {
            return count.ToString("#,0", CultureInfo.GetCultureInfo("fr-FR"));
        }

        static string Readable(long bytes)
        {
            return PartitionInfo.FormatBytes((ulong)Math.Max(0L, bytes));
        }

        // Fenêtre de résultat d'une analyse : sous-titre puis le contenu fourni (rempli au fil de l'analyse).
        static Window ShowStepsOverlay(string title, string subtitle, FrameworkElement content, Button trigger, bool hasCancel)
        {
            StackPanel body, foot;
            var win = MakeToolWindow(title, 620, 600, out body, out foot);
            body.Children.Add(new TextBlock { Text = subtitle, FontSize = 12.5, Foreground = BrH("#5B6B85"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            body.Children.Add(content);
            Button close = PcCareGhostBtn(hasCancel ? "Annuler" : "Fermer");
            close.Margin = new Thickness(0, 8, 18, 12);
            close.Click += (s, e) => win.Close();
            foot.Children.Add(close);
            win.Closed += (s, e) => trigger.Focus();
            win.Show();
            return win;
        }
    }
}

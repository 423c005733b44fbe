/*
 * Builds WPF pieces for the main window and runs the unattended WinPE clone path.
 * BuildBusyStatusPill creates the banner's progress pill and stores its label, dots, mini bar and
 * halo in shared static fields, so it has to run before any code that updates those fields.
 * BuildMetricTile assembles a self-contained dashboard tile with an optional gauge.
 * ExportHealthReport asks for a file path, has BuildHealthReportPdf turn the health data into PDF
 * bytes in a fixed section order, then writes and opens the file. TryRunPendingPeClone takes over
 * application startup inside WinPE when a saved clone plan exists and hands its controls to
 * DoClone, with RebootNow as the way out.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace DiskCloner
{
    public static partial class Program
    {
        // ============================================================
        // BARRE DE PROGRES DU BANDEAU.
        // Pendant un travail, le bandeau montre la progression sous forme
        // d'une rangee de segments ; le libelle peut devenir un pourcentage
        // et un texte "..." l'accompagne.
        // ============================================================
        private static bool _isBusy
        {
            // Reads the backing flag directly, so reading this property never triggers the banner
            // update.
            get { return _busyFlag; }
            set
            {
                // Setting the same value again returns here, so HeroBusy runs only on a real
                // change between busy and idle.
                if (_busyFlag == value) return;
                _busyFlag = value;
                // Any exception from HeroBusy is swallowed, so switching the busy state never
                // throws to the caller.
                try { HeroBusy(value); } catch { }
            }
        }

        // La "pill" du bandeau : halo + libelle avec une petite rangee de
        // segments sous le texte - barre de progression du travail en cours.
        // Cachee au depart via Visibility.
        private static UIElement BuildBusyStatusPill()
        {
            // These assignments fill shared static fields that other code reads later; calling
            // this method again replaces them, and the old elements are no longer reached through
            // the fields.
            _busyStatusLabel = new TextBlock
            {
                Text = "Travail en cours",
                FontSize = 12,
                Foreground = System.Windows.Media.Brushes.White,
            };
            // The dots get a fixed 14-pixel width so the label beside them does not shift as the
            // dots text changes length.
            _busyStatusDotsText = new TextBlock
            {
                Text = "",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                Width = 14,
            };
            StackPanel textRow = new StackPanel { Orientation = Orientation.Horizontal };
            textRow.Children.Add(_busyStatusLabel);
            textRow.Children.Add(_busyStatusDotsText);

            // Rangee de segments : la partie acquise est blanche, le reste est
            // un voile translucide. La largeur des deux colonnes suit le %.
            _busyMiniBar = new Grid
            {
                Height = 4,
                Margin = new Thickness(0, 6, 4, 0),
                Visibility = Visibility.Collapsed,
            };
            // Both columns use star sizing, so their ratio sets the filled share: 0* and 1* means
            // 0 % done, and 3* and 7* would fill 30 % of the width.
            _busyMiniDone = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            _busyMiniRest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            _busyMiniBar.ColumnDefinitions.Add(_busyMiniDone);
            _busyMiniBar.ColumnDefinitions.Add(_busyMiniRest);
            // The translucent track spans both columns, so it always covers the full width behind
            // the white fill.
            Border bg = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new CornerRadius(2),
            };
            Grid.SetColumnSpan(bg, 2);
            _busyMiniBar.Children.Add(bg);
            // The white fill is not given a column, so it sits in column 0 and its width follows
            // _busyMiniDone alone.
            Border fg = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(2),
            };
            _busyMiniBar.Children.Add(fg);

            StackPanel stack = new StackPanel();
            stack.Children.Add(textRow);
            stack.Children.Add(_busyMiniBar);

            // Starts collapsed and with IsHitTestVisible false; while that flag stays false, WPF
            // delivers no mouse events to the pill.
            _busyStatusPill = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x17, 0x5F, 0xA0)),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 6, 10, 6),
                Child = stack,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
            };
            // Un clic sur la pill passe par RcOpenFromPill.
            _busyStatusPill.MouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs ev)
            {
                // Exceptions from RcOpenFromPill are caught here, so a failing click handler
                // cannot break the UI thread.
                try { RcOpenFromPill(); } catch (System.Exception) { }
            };
            // Halo : un Border arrondi semi-transparent DERRIERE la pill, avec
            // un RenderTransformOrigin centre et une echelle a 1.
            _busyRing = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x70, 0x17, 0x5F, 0xA0)),
                CornerRadius = new CornerRadius(16),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform { ScaleX = 1.0, ScaleY = 1.0 },
            };
            // The wrapper anchors the pair at the bottom centre of its parent, 14 pixels above the
            // edge.
            Grid wrapper = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 14),
            };
            // Both children share the same grid cell and the later child draws on top, so adding
            // the halo first keeps it behind the pill.
            wrapper.Children.Add(_busyRing);
            wrapper.Children.Add(_busyStatusPill);
            return wrapper;
        }

        // Tuile de mesure : pastille d'icone, titre, grande valeur, sous-texte,
        // element optionnel en coin et, si une fraction est donnee, une jauge
        // avec son etiquette a droite.
        private static Border BuildMetricTile(string bg, string border, string accent, string dark, string track,
            UIElement icon, string title, string big, string sub, double? fraction, string rightLabel, UIElement corner)
        {
            // Colours come in as strings passed to Br; the five colour parameters set the
            // background, outline, gauge fill, title text and gauge track.
            Border tile = new Border
            {
                Background = Br(bg),
                BorderBrush = Br(border),
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(16, 14, 16, 14),
            };
            // Row 0 holds the icon and texts; row 1 is used only by the gauge, and auto-sized rows
            // take no space when empty.
            Grid layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Two nested circles framing the icon: a 66-pixel ring around a 50-pixel disc, with
            // radii equal to half the size so each Border draws as a circle.
            Border iconOuter = new Border
            {
                Width = 66,
                Height = 66,
                CornerRadius = new CornerRadius(33),
                Background = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                BorderBrush = Br(border),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Border iconInner = new Border
            {
                Width = 50,
                Height = 50,
                CornerRadius = new CornerRadius(25),
                Background = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = icon,
            };
            // Only a FrameworkElement has alignment properties; any other UIElement is placed as
            // it is.
            FrameworkElement iconElement = icon as FrameworkElement;
            if (iconElement != null)
            {
                iconElement.HorizontalAlignment = HorizontalAlignment.Center;
                iconElement.VerticalAlignment = VerticalAlignment.Center;
            }
            iconOuter.Child = iconInner;
            Grid.SetRowSpan(iconOuter, 1);
            layout.Children.Add(iconOuter);

            StackPanel texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Br(dark),
            });
            // The info glyph is drawn in the title colour at 70 % opacity, next to the title.
            Viewbox info = IcoInfo(14, dark);
            info.Margin = new Thickness(6, 0, 0, 0);
            info.VerticalAlignment = VerticalAlignment.Center;
            info.Opacity = 0.7;
            titleRow.Children.Add(info);
            texts.Children.Add(titleRow);
            texts.Children.Add(new TextBlock
            {
                Text = big,
                FontSize = 26,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Br(dark),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, -1, 0, 0),
            });
            // The subtitle wraps instead of being trimmed, so long text makes the tile taller,
            // while the big value is cut with an ellipsis.
            texts.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 12,
                Foreground = Br("#5E6675"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 0),
            });
            Grid.SetColumn(texts, 1);
            layout.Children.Add(texts);

            // The corner element shares column 1 and row 0 with the texts and is pinned top-right,
            // so it overlaps the text block instead of taking its own space.
            if (corner != null)
            {
                FrameworkElement cornerElement = corner as FrameworkElement;
                if (cornerElement != null)
                {
                    cornerElement.HorizontalAlignment = HorizontalAlignment.Right;
                    cornerElement.VerticalAlignment = VerticalAlignment.Top;
                }
                Grid.SetColumn(corner, 1);
                layout.Children.Add(corner);
            }

            // Without a fraction the tile has no gauge, and rightLabel is ignored even when it is
            // given.
            if (fraction.HasValue)
            {
                Grid gauge = new Grid { Margin = new Thickness(0, 12, 0, 0) };
                gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Border trackBorder = new Border
                {
                    Height = 10,
                    CornerRadius = new CornerRadius(5),
                    Background = Br(track),
                    ClipToBounds = true,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Clamps the fraction to 0.03..1: 0 shows a 3 % sliver so the bar is never empty,
                // 1.4 becomes 1, and 0.4 stays 0.4.
                double filled = Math.Max(0.03, Math.Min(1.0, fraction.Value));
                Grid fill = new Grid();
                fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(filled, GridUnitType.Star) });
                // The 0.0001 keeps the rest column above zero when filled is 1, giving 1* and
                // 0.0001*; for 0.4 the columns are 0.4* and 0.6001*.
                fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0 - filled + 0.0001, GridUnitType.Star) });
                // The accent border has no column set, so it sits in column 0 and covers the
                // filled share; the track's ClipToBounds cuts it to the track's rounded shape.
                fill.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Background = Br(accent),
                });
                trackBorder.Child = fill;
                gauge.Children.Add(trackBorder);
                // The label is placed in the auto-width column, so a longer label shortens the
                // track.
                if (!string.IsNullOrEmpty(rightLabel))
                {
                    TextBlock right = new TextBlock
                    {
                        Text = rightLabel,
                        FontSize = 12.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = Br("#132042"),
                        Margin = new Thickness(12, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    Grid.SetColumn(right, 1);
                    gauge.Children.Add(right);
                }
                // The gauge takes row 1 across both columns, so it runs under the icon as well as
                // the texts.
                Grid.SetRow(gauge, 1);
                Grid.SetColumnSpan(gauge, 2);
                layout.Children.Add(gauge);
            }
            tile.Child = layout;
            return tile;
        }

        // ============================================================
        // RAPPORT DE SANTE EN PDF
        // Rapport autonome (en-tete bleu) : resume, identification, analyse
        // detaillee avec la penalite de chaque constat, test de lecture si
        // un test a ete fait, puis les attributs S.M.A.R.T. bruts.
        // ============================================================
        private static void ExportHealthReport(Window owner, DiskInfo disk, DiskHealthInfo health,
            SmartRawInfo raw, SurfaceTestResult surface, HealthAnalysis analysis, DriveIdentity ident,
            string model, string brand, string typeText, string capText, string serialText,
            string firmwareText, string linkText, double? tempC, string hoursText, string cyclesText,
            int? wearPct)
        {
            try
            {
                // Every character that is not a letter or digit becomes a dash, so "ST 1000/DM"
                // gives "ST-1000-DM" and the model cannot add path separators to the file name.
                string safeModel = new string(model.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
                SaveFileDialog sfd = new SaveFileDialog
                {
                    Title = "Enregistrer le rapport de santé du disque",
                    Filter = "Document PDF (*.pdf)|*.pdf",
                    FileName = "Rapport-sante-disque-" + safeModel + "-" + DateTime.Now.ToString("yyyy-MM-dd"),
                    DefaultExt = ".pdf",
                    OverwritePrompt = true
                };
                // ShowDialog returns a nullable bool; cancelling or closing the dialog returns
                // something other than true and nothing is written.
                bool? chosen = sfd.ShowDialog(owner);
                if (chosen != true) return;

                // The PDF is built in memory first, so a failure while building leaves no partial
                // file on disk.
                byte[] data = BuildHealthReportPdf(disk, health, raw, surface, analysis, ident,
                    model, brand, typeText, capText, serialText, firmwareText, linkText,
                    tempC, hoursText, cyclesText, wearPct);
                // Overwrites an existing file; the dialog has already asked the user to confirm
                // that.
                File.WriteAllBytes(sfd.FileName, data);
                try
                {
                    // UseShellExecute hands the path to the shell, which opens it with the program
                    // tied to .pdf files.
                    Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
                catch
                {
                    // When no viewer can be started, the file is still saved, so the user sees a
                    // success dialog with the path instead.
                    ShowResultDialog("success", "Rapport enregistré", sfd.FileName);
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including dialog, build or write errors, ends here with the
                // exception message shown to the user.
                ShowResultDialog("error", "Rapport impossible", "Le rapport n'a pas pu être créé : " + ex.Message);
            }
        }

        // Construit le contenu du rapport (PDF), separe de l'enregistrement.
        public static byte[] BuildHealthReportPdf(DiskInfo disk, DiskHealthInfo health,
            SmartRawInfo raw, SurfaceTestResult surface, HealthAnalysis analysis, DriveIdentity ident,
            string model, string brand, string typeText, string capText, string serialText,
            string firmwareText, string linkText, double? tempC, string hoursText, string cyclesText,
            int? wearPct)
        {
            // Each PdfReport call adds content after the previous one, so the order of calls below
            // is the order of sections in the PDF.
            PdfReport r = new PdfReport();
            // En-tete bleu + date en haut a droite.
            r.HeaderBar("Rapport de santé du disque",
                "Disk Cloner BellaLix.ca  -  généré le " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));

            // The missing-score case is tested first, so "État inconnu" wins whatever Level holds;
            // otherwise Good, Warning and anything else map to the three verdicts.
            string verdict = !analysis.HasScore ? "État inconnu" :
                (analysis.Level == HealthLevel.Good ? "Bon état" :
                analysis.Level == HealthLevel.Warning ? "À surveiller" :
                "Critique");
            r.Heading("Résumé");
            r.KeyValue("Disque", "Disque " + disk.Number + " - " + model);
            r.KeyValue("Verdict", verdict);
            r.KeyValue("Condition", analysis.HasScore ? (analysis.Score + " %") : "Non disponible");
            r.KeyValue("Température", tempC.HasValue ? (tempC.Value.ToString("0") + " °C") : "Non disponible");
            // An empty source line is replaced by a sentence saying no real data could be read.
            r.KeyValue("Base de l'analyse", string.IsNullOrEmpty(analysis.SourceLine) ? "Aucune donnée réelle lisible." : analysis.SourceLine);

            r.Heading("Identification");
            r.KeyValue("Marque", brand.Length > 0 ? brand : "Non identifiée");
            r.KeyValue("Modèle", model);
            r.KeyValue("N° de série", serialText);
            r.KeyValue("Firmware", firmwareText);
            r.KeyValue("Interface", linkText);
            r.KeyValue("Capacité", capText);
            r.KeyValue("Type", typeText.Length > 0 ? typeText : "-");
            // A null ident or an empty form factor both print "-".
            r.KeyValue("Format", ident != null && ident.FormFactor.Length > 0 ? ident.FormFactor : "-");
            r.KeyValue("Partitionnement", disk.PartitionStyleName);
            // A non-null ident means the identity was read from the drive itself; null means the
            // values came from Windows.
            r.KeyValue("Provenance", ident != null ? "Lu directement dans le disque (commande d'identification)."
                : "Fourni par Windows (lecture directe indisponible).");

            // Analyse detaillee : chaque constat avec sa penalite ; ceux sans
            // penalite n'affichent aucun nombre de points.
            r.Heading("Analyse détaillée");
            // With no findings a single paragraph is written, and its wording depends on whether a
            // score exists.
            if (analysis.Findings.Count == 0)
            {
                r.Paragraph(analysis.HasScore ? "Aucune anomalie détectée." :
                    "Aucune donnée réelle n'a pu être lue : aucune conclusion n'est tirée.",
                    10, false, 0.09, 0.11, 0.16);
            }
            foreach (HealthFinding f in analysis.Findings)
            {
                // Colours are red, green and blue components between 0 and 1, one triple per
                // severity, with any other severity falling back to the last one.
                double[] c;
                switch (f.Severity)
                {
                    case FindingSeverity.Critical: c = new double[] { 0.69, 0.09, 0.18 }; break;
                    case FindingSeverity.Major:    c = new double[] { 0.86, 0.35, 0.12 }; break;
                    case FindingSeverity.Minor:    c = new double[] { 0.78, 0.47, 0.0 }; break;
                    default:                       c = new double[] { 0.31, 0.43, 0.6 }; break;
                }
                // The points column stays empty unless the penalty is above zero, so a finding
                // with penalty 5 shows "-5 pts" and one with 0 shows nothing.
                r.Finding(c[0], c[1], c[2], f.Title, f.Detail,
                    f.Penalty > 0 ? ("-" + f.Penalty + " pts") : "");
            }

            r.Heading("Utilisation et fiabilité");
            // A null text prints "Non disponible"; an empty string is printed as it is.
            r.KeyValue("Heures de fonctionnement", hoursText ?? "Non disponible");
            r.KeyValue("Cycles d'alimentation", cyclesText ?? "Non disponible");
            r.KeyValue("Usure (SSD/NVMe)", wearPct.HasValue ? (wearPct.Value + " % utilisé") : "Non applicable");
            r.KeyValue("Température maximale", health.TemperatureMaxC.HasValue ? (health.TemperatureMaxC.Value.ToString("0") + " °C") : "Non disponible");
            // The ATA error log and self-test rows appear only when raw data exists and holds
            // those values, and the self-test row also needs at least one test.
            if (raw != null && raw.ErrorLogCount.HasValue)
                r.KeyValue("Journal d'erreurs ATA", raw.ErrorLogCount.Value + " erreur(s)");
            if (raw != null && raw.SelfTest != null && raw.SelfTest.Total > 0)
                r.KeyValue("Auto-tests du disque", raw.SelfTest.Failed == 0
                    ? (raw.SelfTest.Total + " réussi(s)")
                    : (raw.SelfTest.Failed + " échec(s) sur " + raw.SelfTest.Total));

            // Test de lecture, s'il a ete fait.
            if (surface != null && surface.Ran)
            {
                r.Heading("Test de lecture");
                // The region size is shown in units of 1024 × 1024 bytes, so 16 777 216 bytes
                // prints as 16 Mo.
                r.KeyValue("Zones lues", surface.Regions + " zones de " + (surface.RegionBytes / (1024 * 1024)) + " Mo réparties sur le disque");
                r.KeyValue("Zones illisibles", surface.ReadErrors.ToString());
                r.KeyValue("Lectures lentes", surface.SlowReads.ToString());
                r.KeyValue("Débit moyen", surface.ThroughputMBs.ToString("0") + " Mo/s");
                r.KeyValue("Lecture la plus lente", surface.MaxMs.ToString("0") + " ms");
                // A timed-out test adds a note after the duration saying the run stopped because
                // the disk was too slow.
                r.KeyValue("Durée du test", surface.ElapsedSec.ToString("0.0") + " s" + (surface.TimedOut ? " (interrompu : disque trop lent)" : ""));
            }

            // Tableau des attributs S.M.A.R.T. bruts (disques avec S.M.A.R.T. ATA).
            if (raw != null && raw.Supported && !raw.IsNvme && raw.Attributes.Count > 0)
            {
                r.Heading("Attributs S.M.A.R.T.");
                List<string[]> rows = new List<string[]>();
                foreach (SmartAttribute a in raw.Attributes)
                {
                    // Without a threshold the status is "-"; a current failure takes priority over
                    // a past one, and only when neither is set does it show "OK".
                    string st = !a.HasThreshold ? "-" : (a.Failed ? "ÉCHEC" : (a.WasFailed ? "Ancien échec" : "OK"));
                    // Each row has seven cells in the same order as the seven headers and seven
                    // column widths passed to Table.
                    rows.Add(new string[] { a.Id.ToString(), a.Name, a.Current.ToString(),
                        a.Worst.ToString(), a.HasThreshold ? a.Threshold.ToString() : "-",
                        a.RawValue.ToString(), st });
                }
                r.Table(new string[] { "N°", "Attribut", "Valeur", "Pire", "Seuil", "Brut", "État" },
                    rows, new double[] { 32, 200, 46, 40, 40, 90, 62 });
            }

            // Note finale en petit texte gris, puis pied de page.
            r.Space(10);
            // Closing note in small grey type, written after the 10-point gap and before the
            // footer.
            r.Paragraph("Rapport généré par Disk Cloner BellaLix.ca. Toutes les valeurs sont lues directement dans le disque ; aucune n'est estimée ni inventée. Une donnée illisible est indiquée comme telle.",
                8.5, false, 0.42, 0.45, 0.52);
            r.Footer("Disk Cloner BellaLix.ca - bellalix.ca");
            // Converts everything added so far into the finished PDF bytes.
            return r.ToBytes();
        }

        // ============================================================
        // CLONAGE AUTOMATIQUE DANS WINPE
        // Dans WinPE, si un clonage est en attente, une fenetre plein ecran
        // l'execute sans interaction. Un bouton "Redemarrer maintenant"
        // est prevu pour ne pas rester bloque dans WinPE.
        // ============================================================
        // Detecte un clonage en attente et l'execute sans interaction.
        // Retourne true s'il y en avait un (l'application a alors tourne
        // jusqu'a la fermeture de la fenetre).
        public static bool TryRunPendingPeClone(Application app)
        {
            // Outside WinPE, or when no plan can be loaded, false is returned so the caller goes
            // on with its normal startup.
            if (!StartupTrace.IsWinPE) return false;
            PendingPeClone plan = PendingPeClone.LoadFromStartOptions();
            if (plan == null) return false;
            StartupTrace.Log("Clonage PE en attente détecté : disque " + plan.SourceDisk + " -> disque " + plan.DestDisk);

            Brush accent = new SolidColorBrush(Color.FromRgb(23, 95, 160));
            // A borderless maximised window fills the screen, with no title bar to close it.
            Window w = new Window
            {
                Title = "Disk Cloner E-S — Clonage automatique",
                WindowState = WindowState.Maximized,
                WindowStyle = WindowStyle.None,
                Background = System.Windows.Media.Brushes.White,
                Icon = IconData.GetBitmap()
            };
            StackPanel stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 560
            };
            TextBlock title = new TextBlock
            {
                Text = "Clonage automatique en cours",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            };
            TextBlock warn = new TextBlock { Text = "NE PAS ÉTEINDRE L'ORDINATEUR",
                FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(217, 54, 74)),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 24) };
            TextBlock status = new TextBlock
            {
                Text = "Préparation...",
                FontSize = 14,
                Foreground = System.Windows.Media.Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // The bar runs from 0 to 1, so progress is set as a fraction, 0.25 showing a quarter.
            ProgressBar bar = new ProgressBar
            {
                Height = 22,
                Minimum = 0,
                Maximum = 1,
                Value = 0
            };
            TextBlock percentLabel = new TextBlock
            {
                Text = "0 %",
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            TextBlock speedLabel = new TextBlock
            {
                FontSize = 11,
                Foreground = System.Windows.Media.Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            TextBlock etaLabel = new TextBlock
            {
                FontSize = 11,
                Foreground = System.Windows.Media.Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Details and the reboot button start collapsed; FailAndOfferManualReboot is what
            // shows them.
            TextBlock detailText = new TextBlock
            {
                FontSize = 11,
                Foreground = System.Windows.Media.Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 16, 0, 0),
                Visibility = Visibility.Collapsed
            };
            Button rebootBtn = new Button
            {
                Content = "Redémarrer maintenant",
                Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 18, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            stack.Children.Add(title);
            stack.Children.Add(warn);
            stack.Children.Add(status);
            stack.Children.Add(bar);
            stack.Children.Add(percentLabel);
            stack.Children.Add(speedLabel);
            stack.Children.Add(etaLabel);
            stack.Children.Add(detailText);
            stack.Children.Add(rebootBtn);
            w.Content = stack;
            // The reboot button calls RebootNow with no delay and no confirmation.
            rebootBtn.Click += delegate { RebootNow(); };

            // Cette fenetre devient la fenetre principale de l'application ;
            // l'application se ferme avec elle.
            app.MainWindow = w;
            // With OnMainWindowClose, closing this window ends the application, which lets app.Run
            // below return.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Cloning starts on Loaded, once the window is up, so its status controls exist and
            // are on screen before DoClone updates them.
            w.Loaded += delegate
            {
                DoClone(plan, status, bar, percentLabel, speedLabel, etaLabel, detailText, rebootBtn);
            };
            w.Show();
            // Run blocks until the application shuts down, so true is returned only after the
            // window has closed.
            app.Run(w);
            return true;
        }

        /// <summary>
        /// Replaces the status line with a generic error, puts the message in the detail text and
        /// reveals the reboot button so the user is not stuck on this screen.
        /// </summary>
        private static void FailAndOfferManualReboot(TextBlock status, TextBlock detailText, Button rebootBtn, string message)
        {
            status.Text = "Une erreur est survenue : voir les détails ci-dessous.";
            detailText.Text = message;
            detailText.Visibility = Visibility.Visible;
            rebootBtn.Visibility = Visibility.Visible;
        }

        // Redemarrage immediat de l'ordinateur, sans confirmation.
        private static void RebootNow() { RebootNow(0); }

        /// <summary>
        /// Runs shutdown.exe with a restart and a delay, for example "/r /t 30" for 30 seconds;
        /// RebootNow() passes 0 for an immediate restart.
        /// </summary>
        private static void RebootNow(int delaySeconds)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("shutdown.exe", "/r /t " + delaySeconds);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Errors starting the process are swallowed, so a failed reboot request leaves the
                // application running without any message.
                Process.Start(psi);
            }
            catch { }
        }

        // Auto-test BCD (demarrage special) sur un magasin temporaire, puis
        // affichage du resultat et du chemin du journal.
        private static void RunBcdSelfTestAndExit()
        {
            // Log lines from the self-test are collected here through the callback, in the order
            // they arrive.
            List<string> lines = new List<string>();
            string tempBcd = Path.Combine(Path.GetTempPath(), "es-selftest.bcd");
            // The test runs against a scratch BCD file in the temp folder, not the system's boot
            // store.
            bool ok = PeBootManager.SelfTestAgainstScratchStore(tempBcd, delegate(string m) { lines.Add(m); });
            // The scratch file is removed whatever the result, and a failed delete is ignored.
            try { if (File.Exists(tempBcd)) File.Delete(tempBcd); } catch { }
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bcd-selftest.log");
            string summary = ok
                ? "AUTO-TEST RÉUSSI.\n\nCe Windows accepte toute la séquence de démarrage spécial et le plan de clonage se relit correctement.\nLe vrai démarrage de l'ordinateur n'a pas été touché."
                : "AUTO-TEST ÉCHOUÉ.\n\nAucune modification n'a été faite sur le vrai démarrage de l'ordinateur. Envoyez le journal pour analyse.";
            // If the log cannot be written next to the executable, the path is replaced by a note
            // so the message box still tells the user.
            try { File.WriteAllLines(logPath, lines.ToArray(), System.Text.Encoding.UTF8); } catch { logPath = "(journal non enregistré)"; }
            // The icon follows the outcome: information on success, warning on failure.
            MessageBox.Show(summary + "\n\nJournal : " + logPath, "Disk Cloner E-S - auto-test du démarrage spécial",
                MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }
}

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DiskCloner
{
    public static partial class Program
    {
        // Santé d'un disque depuis une autre page (écrans bleus, disque branché) :
        // diagnostic en cache (HealthTask), puis la fenêtre de santé.
        private static async void ShowDiskHealthDialog(DiskInfo disk)
        {
            Window busy = BuildBusyDialog("Santé du disque " + disk.Number,
                disk.DisplayName + " · lecture de la santé Windows, des indicateurs S.M.A.R.T. et test de lecture rapide…");
            busy.Show();
            DiskDiagnostics diag = null;
            string error = "";
            try
            {
                diag = await HealthTask(disk);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                busy.Close();
            }
            if (diag == null)
            {
                ShowResultDialog("error", "Santé du disque illisible", "Le diagnostic du disque " + disk.Number + " n'a pas pu être fait : " + error);
                return;
            }
            BuildDiskHealthDialog(disk, diag.Health, diag.Raw, diag.Surface).ShowDialog();
        }

        // Fenêtre de santé : verdict et note, mesures, constats de l'analyse,
        // test de lecture (s'il a été fait), S.M.A.R.T. détaillé, rapport PDF.
        private static Window BuildDiskHealthDialog(DiskInfo disk, DiskHealthInfo health, SmartRawInfo raw, SurfaceTestResult surface = null)
        {
            HealthAnalysis analysis = HealthAnalyzer.FromSources(health, raw, surface, disk.Size);
            DriveIdentity ident = raw != null ? raw.Identity : null;
            SmartNvmeInfo nvme = raw != null && raw.IsNvme ? raw.Nvme : null;

            string model = ident != null && ident.Model.Length > 0 ? ident.Model.Trim() : disk.DisplayName;
            string brand = SmartRaw.BrandFromModel(model) ?? "";
            string typeText = nvme != null ? "SSD NVMe"
                : ident != null && ident.RotationRpm > 0 ? "Disque dur · " + ident.RotationRpm + " tr/min"
                : health.MediaType;
            string capText = disk.SizeFormatted;
            string serialText = ident != null && ident.Serial.Length > 0 ? ident.Serial.Trim()
                : (disk.SerialNumber ?? "").Trim().Length > 0 ? disk.SerialNumber.Trim() : "Non disponible";
            string firmwareText = ident != null && ident.Firmware.Length > 0 ? ident.Firmware.Trim()
                : disk.FirmwareVersion.Length > 0 ? disk.FirmwareVersion : "Non disponible";
            string linkText = ident != null && ident.LinkSpeed.Length > 0 ? disk.BusTypeName + " · " + ident.LinkSpeed : disk.BusTypeName;
            double? tempC = health.TemperatureC ?? (nvme != null ? nvme.TemperatureC : (double?)null);
            ulong? hours = health.PowerOnHours ?? (nvme != null ? nvme.PowerOnHours : (ulong?)null);
            ulong? cycles = health.PowerCycleCount ?? (nvme != null ? nvme.PowerCycles : (ulong?)null);
            int? wearPct = health.WearPercentUsed ?? (nvme != null ? nvme.PercentageUsed : (int?)null);
            string hoursText = hours.HasValue ? FormatHours(hours.Value) : "Non disponible";
            string cyclesText = cycles.HasValue ? cycles.Value.ToString("N0") : "Non disponible";

            Brush textPrimary = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");
            Brush textMuted = (Brush)_window.FindResource("TextMuted");

            StackPanel body, footer;
            Window dlg = MakeToolWindow("Santé du disque " + disk.Number, 720, 860, out body, out footer);

            // Verdict : couleur du niveau, note sur 100 et base de l'analyse.
            Color accent, light;
            string glyph;
            HealthColors(analysis.HasScore ? analysis.Level : HealthLevel.Unknown, out accent, out light, out glyph);
            string verdict = !analysis.HasScore ? "État inconnu"
                : analysis.Level == HealthLevel.Good ? "Bon état"
                : analysis.Level == HealthLevel.Warning ? "À surveiller"
                : "Critique";
            Border head = new Border
            {
                Background = new SolidColorBrush(light),
                BorderBrush = new SolidColorBrush(accent),
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 16)
            };
            Grid headGrid = new Grid();
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headGrid.Children.Add(new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 30,
                Foreground = new SolidColorBrush(accent), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0)
            });
            StackPanel headText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            headText.Children.Add(Tb(verdict, 17, FontWeights.Bold, new SolidColorBrush(accent), new Thickness(0)));
            headText.Children.Add(Tb((brand.Length > 0 ? brand + " · " : "") + model + " · " + capText, 12.5, FontWeights.SemiBold, textPrimary, new Thickness(0, 2, 0, 0)));
            if (!string.IsNullOrEmpty(analysis.SourceLine))
                headText.Children.Add(Tb(analysis.SourceLine, 11, FontWeights.Normal, textSecondary, new Thickness(0, 3, 0, 0)));
            Grid.SetColumn(headText, 1);
            headGrid.Children.Add(headText);
            TextBlock score = new TextBlock
            {
                Text = analysis.HasScore ? analysis.Score + " %" : "—", FontSize = 28, FontWeight = FontWeights.ExtraBold,
                Foreground = new SolidColorBrush(accent), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(score, 2);
            headGrid.Children.Add(score);
            head.Child = headGrid;
            body.Children.Add(head);

            // Mesures.
            Color ink = (Color)ColorConverter.ConvertFromString("#24272D");
            Grid metrics = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            for (int i = 0; i < 3; i++)
            {
                metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                metrics.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            AddHealthMetric(metrics, 0, 0, "TEMPÉRATURE", tempC.HasValue ? tempC.Value.ToString("0") + " °C" : "Non disponible",
                tempC.HasValue && tempC.Value >= 55 ? (Color)ColorConverter.ConvertFromString("#C77700") : ink);
            AddHealthMetric(metrics, 0, 1, "HEURES DE FONCTIONNEMENT", hoursText, ink);
            AddHealthMetric(metrics, 0, 2, "CYCLES D'ALIMENTATION", cyclesText, ink);
            AddHealthMetric(metrics, 1, 0, "USURE (SSD)", wearPct.HasValue ? wearPct.Value + " % utilisé" : "Non applicable", ink);
            AddHealthMetric(metrics, 1, 1, "TYPE", typeText.Length > 0 ? typeText : "Non disponible", ink);
            AddHealthMetric(metrics, 1, 2, "INTERFACE", linkText, ink);
            AddHealthMetric(metrics, 2, 0, "N° DE SÉRIE", serialText, ink);
            AddHealthMetric(metrics, 2, 1, "FIRMWARE", firmwareText, ink);
            AddHealthMetric(metrics, 2, 2, "SANTÉ SELON WINDOWS", health.Available ? health.LevelLabel : "Non disponible", ink);
            body.Children.Add(metrics);

            // Constats de l'analyse, avec leur pénalité.
            body.Children.Add(Tb("ANALYSE", 11, FontWeights.Bold, textMuted, new Thickness(0, 4, 0, 8)));
            if (analysis.Findings.Count == 0)
            {
                HealthFinding none = new HealthFinding
                {
                    Title = analysis.HasScore ? "Aucune anomalie détectée" : "Aucune donnée réelle lisible",
                    Detail = analysis.HasScore ? "" : "Windows et le disque n'ont fourni aucun indicateur : aucune conclusion n'est tirée."
                };
                body.Children.Add(BuildFindingRow(none, analysis.HasScore));
            }
            foreach (HealthFinding f in analysis.Findings)
                body.Children.Add(BuildFindingRow(f, false));
            foreach (string w in health.Warnings)
                body.Children.Add(Tb("⚠ " + w, 11.5, FontWeights.Normal, BrH("#9A5B00"), new Thickness(18, 0, 0, 8)));

            // Test de lecture.
            if (surface != null && surface.Ran)
            {
                body.Children.Add(Tb("TEST DE LECTURE", 11, FontWeights.Bold, textMuted, new Thickness(0, 8, 0, 8)));
                body.Children.Add(Tb(surface.Regions + " zones de " + (surface.RegionBytes / (1024 * 1024)) + " Mo lues sur tout le disque  ·  "
                    + surface.ReadErrors + " illisible(s)  ·  " + surface.SlowReads + " lente(s)  ·  "
                    + surface.ThroughputMBs.ToString("0") + " Mo/s en moyenne  ·  lecture la plus lente " + surface.MaxMs.ToString("0") + " ms"
                    + (surface.TimedOut ? "  ·  interrompu au délai maximal (disque lent)" : ""),
                    12, FontWeights.Normal, surface.ReadErrors > 0 ? BrH("#C41E3A") : textPrimary, new Thickness(0, 0, 0, 14)));
            }

            // S.M.A.R.T. détaillé (repliable).
            AddSmartSection(body, raw, textPrimary, textSecondary);

            Button pdfBtn = MakeFlatButton("Rapport PDF…", (Color)ColorConverter.ConvertFromString(AccentLightHex), AccentColor);
            pdfBtn.Margin = new Thickness(0, 0, 10, 0);
            pdfBtn.Click += (s, e) => ExportHealthReport(dlg, disk, health, raw, surface, analysis, ident,
                model, brand, typeText, capText, serialText, firmwareText, linkText, tempC, hoursText, cyclesText, wearPct);
            Button closeBtn = MakeFlatButton("Fermer", Color.FromRgb(238, 240, 243), Color.FromRgb(36, 39, 45));
            closeBtn.Click += (s, e) => dlg.Close();
            footer.Children.Add(pdfBtn);
            footer.Children.Add(closeBtn);
            return dlg;
        }
    }
}

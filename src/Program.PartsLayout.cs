/*
 * Builds the partitions page for one disk chosen from every disk that has a partition table, then
 * fills in its analysis asynchronously. Each call bumps `_partsToken` and checks it after every
 * await, so a render started later makes earlier in-flight renders stop before they touch the
 * page. Partitions come from `PartsProviderForTest` when it is set, otherwise from
 * `GetPartsAsync`, and feed two plans from `PartitionZoneEngine`. The physical plan drives the
 * verdict and the action cards, and the live plan decides whether the recovery partition can be
 * moved. Below those, a per-partition action card appears only for disks read without the test
 * provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace DiskCloner
{
    public static partial class Program
    {
        async static void RenderPartsLayout()
        {
            // Captures this render's generation number; any later call increments `_partsToken`,
            // and the checks after each await then return early so an outdated render leaves the
            // page alone.
            int tok = ++_partsToken;

            Brush textPrimary = (Brush)_window.FindResource("TextPrimary");
            Brush textSecondary = (Brush)_window.FindResource("TextSecondary");
            Brush textMuted = (Brush)_window.FindResource("TextMuted");

            _partsHost.Children.Clear();

            var panel = new StackPanel();
            panel.Margin = new Thickness(0, 22, 0, 22);
            panel.MaxWidth = 940;
            panel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.Children.Add(Tb("Partitions", 22, FontWeights.Bold, textPrimary, new Thickness(0, 0, 0, 4)));
            panel.Children.Add(Tb("Déplacez, fusionnez et étendez les partitions d'un disque branché, sans perdre vos données.", 13, FontWeights.Normal, textSecondary, new Thickness(0, 0, 0, 20)));
            _partsHost.Children.Add(panel);
            // A failure in the entrance animation is swallowed so that the page is still built.
            try { EntranceAnim(panel, 0); } catch { }

            // Keeps only disks whose partition style is non-zero; `OrderBy` on the bool puts
            // unprotected disks (false) before protected ones, then sorts by disk number.
            var partTable = _allDisks.Where(d => d.PartitionStyle != 0)
                                     .OrderBy(d => d.IsProtected).ThenBy(d => d.Number).ToList();
            if (partTable.Count == 0)
            {
                panel.Children.Add(ParCard(Tb("Aucun disque avec une table de partitions n'est détecté. Branchez un disque (dock USB, SSD externe…) puis cliquez sur « Actualiser ».", 13, FontWeights.Normal, textSecondary, new Thickness(0)), "#F7F9FC", "#E1E7F0"));
                return;
            }
            // Reuses the previously selected disk if it is still in the list, otherwise falls back
            // to the first one, and stores that number for the next render.
            var sel = partTable.FirstOrDefault(d => d.Number == _partsDiskNumber) ?? partTable[0];
            _partsDiskNumber = sel.Number;

            panel.Children.Add(Tb("DISQUE", 11, FontWeights.Bold, textMuted, new Thickness(0, 0, 0, 8)));
            ComboBox combo = new ComboBox()
            {
                Style = (Style)_window.FindResource("LightCombo"),
                Height = 40,
                ItemsSource = partTable.Select(d => new DiskPick { Disk = d }).ToList(),
                DisplayMemberPath = "HeaderLabel",
                Margin = new Thickness(0, 0, 0, 16)
            };
            // The combo items are built from `partTable` in the same order, so the list index of
            // `sel` is also its combo index.
            combo.SelectedIndex = partTable.IndexOf(sel);
            combo.SelectionChanged += delegate
            {
                // Guards against `SelectedIndex` being -1 (no selection) before mapping the index
                // back to a disk number.
                if (combo.SelectedIndex >= 0 && combo.SelectedIndex < partTable.Count)
                    SelectPartDisk(partTable[combo.SelectedIndex].Number);
            };
            panel.Children.Add(combo);

            StackPanel body = new StackPanel();
            // Placeholder card shown during analysis; it is cleared on both the error path and the
            // success path below.
            body.Children.Add(ParCard(Tb("Analyse du disque…", 13, FontWeights.SemiBold, BrH(AccentHex), new Thickness(0)), "#F2F7FE", "#D3E2F7"));
            panel.Children.Add(body);

            MaximizePlan liveMax = null, phyPlan = null;
            List<PartitionInfo> partsNow = null;
            try
            {
                List<PartitionInfo> parts;
                if (PartsProviderForTest != null)
                {
                    parts = await PartsProviderForTest(sel);
                }
                else
                {
                    parts = await GetPartsAsync(sel);
                }
                partsNow = parts;

                // Both plans are computed on pool threads so the UI thread stays free; an
                // exception from either, or from reading partitions, lands in the catch below.
                liveMax = await Task.Run(() => PartitionZoneEngine.BuildMaximizePlan(sel, parts, CapacityHintBytes(sel)));
                phyPlan = await Task.Run(() => PartitionZoneEngine.BuildPhysicalPlan(sel));
            }
            catch (Exception ex)
            {
                // Only the render that is still current may replace the placeholder with the error
                // message.
                if (tok != _partsToken) return;
                body.Children.Clear();
                body.Children.Add(ParCard(Tb("Analyse impossible : " + ex.Message, 13, FontWeights.Normal, (Brush)_window.FindResource("DangerRed"), new Thickness(0)), "#FDF1F2", "#F3C9CE"));
                return;
            }
            // The analysis awaited above may have outlived a newer render; in that case this one
            // stops here.
            if (tok != _partsToken) return;

            body.Children.Clear();

            Grid headCols = new Grid();
            headCols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headCols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel head = new StackPanel();
            head.Children.Add(Tb(sel.DisplayName, 15, FontWeights.Bold, textPrimary, new Thickness(0, 0, 0, 2)));
            head.Children.Add(Tb("Disque " + sel.Number + "  ·  " + sel.SizeFormatted + "  ·  " + sel.BusTypeName + "  ·  " + sel.PartitionStyleName, 12, FontWeights.Normal, textSecondary, new Thickness(0)));
            headCols.Children.Add(head);

            StackPanel stateStack = new StackPanel();
            stateStack.Orientation = System.Windows.Controls.Orientation.Horizontal;
            stateStack.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            StackPanel stateStackHost = stateStack;
            if (sel.IsProtected)
                stateStackHost.Children.Add(Pill("Système en cours d'utilisation", "#8A4B12", "#FDEBD0"));
            else if (sel.IsOffline)
                stateStackHost.Children.Add(Pill("Hors ligne", "#8A4B12", "#FDEBD0"));
            else
                stateStackHost.Children.Add(Pill("En ligne", "#1B6B3A", "#E4F5EA"));
            Grid.SetColumn(stateStackHost, 1);
            headCols.Children.Add(stateStackHost);

            StackPanel content = new StackPanel();
            content.Children.Add(headCols);
            content.Children.Add(Tb("DISPOSITION ACTUELLE", 11, FontWeights.Bold, textMuted, new Thickness(0, 14, 0, 8)));
            // Prefers the physical plan when it carries a non-null `Windows` value, otherwise uses
            // the live plan, to place the segments of the current layout bar.
            MaximizePlan max = phyPlan != null && phyPlan.Windows != null ? phyPlan : liveMax;
            List<BarSeg> curSegs = SegsFromParts(partsNow ?? new List<PartitionInfo>(), max);
            content.Children.Add(BuildDiskBar(curSegs, 52));
            WrapPanel legend = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            legend.Children.Add(LegendDot("win", "Windows"));
            // The recovery and data legend entries appear only when the bar actually contains such
            // segments; the Windows, system and unallocated entries are always shown.
            if (curSegs.Any(s => s.Kind == "rec")) legend.Children.Add(LegendDot("rec", "Récupération"));
            if (curSegs.Any(s => s.Kind == "data")) legend.Children.Add(LegendDot("data", "Données"));
            legend.Children.Add(LegendDot("sys", "Démarrage / système"));
            legend.Children.Add(LegendDot("free", "Non alloué"));
            content.Children.Add(legend);
            body.Children.Add(ParCard(content, "#FFFFFF", "#E1E7F0"));

            // `applicable` and `hasRecovery` come only from the physical plan: recovery counts as
            // present when that plan has partitions to remove.
            bool applicable = phyPlan != null && phyPlan.Applicable;
            bool hasRecovery = applicable && phyPlan.ToRemove.Count > 0;
            // Keeping the recovery partition needs a live plan that is applicable and, when
            // recovery exists, one that reports it can move the partition.
            bool canMove = liveMax != null && liveMax.Applicable && (!hasRecovery || liveMax.CanMove);
            string why = phyPlan == null ? "" : phyPlan.Reason;

            // ---- Verdict (sans texte de debug) ----
            if (applicable)
            {
                // A free gap before the Windows partition takes precedence in the message; with no
                // gap, it reports the total gain and adds the recovery clause only when recovery
                // was detected.
                string freeMsg = phyPlan.LeftGapBytes > 0
                    ? PartitionInfo.FormatBytes((UInt64)phyPlan.LeftGapBytes) + " sont libres AVANT la partition Windows : Windows seul ne sait pas les utiliser. Il faut déplacer la partition vers la gauche, comme le font MiniTool ou AOMEI."
                    : "Il reste " + PartitionInfo.FormatBytes((UInt64)phyPlan.GainBytes) + " non utilisés sur ce disque" + (hasRecovery ? ", mais la partition de récupération s'interpose." : ".");
                body.Children.Add(ParCard(Tb("⚠  " + freeMsg, 13, FontWeights.Normal, BrH("#7A5200"), new Thickness(0)),
                    "#FFF6E5", "#F2D9A6"));
            }
            else
            {
                // The "already occupies" reason from the plan is shown as a green success card;
                // any other reason, or an empty one, gets the neutral info card.
                bool inUse = why.StartsWith("La partition Windows occupe déjà");
                body.Children.Add(ParCard(Tb((inUse ? "✔  " : "ⓘ  ") + (why.Length > 0 ? why : "Aucune action possible sur ce disque."),
                    13, FontWeights.Normal, inUse ? BrH("#1B6B3A") : textSecondary, new Thickness(0)),
                    inUse ? "#EAF7EF" : "#F7F9FC", inUse ? "#BFE3CB" : "#E1E7F0"));
            }

            if (applicable)
            {
                body.Children.Add(Tb("QUE VOULEZ-VOUS FAIRE ?", 11, FontWeights.Bold, textMuted, new Thickness(0, 4, 0, 10)));
                // Cartes côte à côte et de même hauteur : les mêmes boutons à tailles différentes
                // ne se comparent pas visuellement.
                Grid duo = new Grid { Margin = new Thickness(0, 0, 0, 14) };
                duo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // With recovery present the grid becomes star, 14-pixel gutter, star, so the two
                // cards get equal widths; without it there is a single column.
                if (hasRecovery)
                {
                    duo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                    duo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }
                // Builds one action card with its tag pill, title, description and button;
                // `isPrim` chooses the button style, the shadow and the border weight, and it also
                // enables the button.
                Func<string, string, string, string, string, bool, int, Border> atom = (t, d, tag, gpath, bghex, isPrim, colIdx) =>
                {
                    Border card = new Border
                    {
                        Background = (Brush)_window.FindResource("BgCard"),
                        BorderBrush = (Brush)_window.FindResource("CardBorder"),
                        BorderThickness = new Thickness(isPrim ? 2 : 1),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(18),
                        Effect = isPrim ? new System.Windows.Media.Effects.DropShadowEffect { ShadowDepth = 0, BlurRadius = 14, Opacity = 0.10 } : null
                    };
                    StackPanel sp = new StackPanel();
                    Border pill = new Border { Background = BrH(bghex), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
                    pill.Child = Tb(tag, 10.5, FontWeights.Bold, BrH("#4A5468"), new Thickness(0));
                    sp.Children.Add(pill);
                    sp.Children.Add(Tb(t, 14, FontWeights.Bold, textPrimary, new Thickness(0, 0, 0, 6)));
                    sp.Children.Add(Tb(d, 12, FontWeights.Normal, textSecondary,
                        new Thickness(0, 0, 0, 14)));
                    Button b = new Button { Style = isPrim ? (Style)_window.FindResource("PrimaryBlue") : (Style)_window.FindResource("GhostButton"),
                        Content = getSimpleIconString(gpath, isPrim, textPrimary) };
                    // Background and foreground are set after the style, so these local values
                    // override whatever the style supplies.
                    b.Background = isPrim ? BrH(AccentLightHex) : textSecondary;
                    b.Foreground = Brushes.White;
                    b.Height = 40; b.FontSize = 13;
                    b.Padding = new Thickness((gpath.Length > 12 ? 14 : 18), 2, 0, 0);
                    b.BorderThickness = new Thickness(isPrim ? 0 : 1);
                    b.BorderBrush = (Brush)_window.FindResource("BorderMed");
                    // « Aperçu » garde la récupération (mode 1), l'autre carte fusionne tout (mode 2).
                    b.IsEnabled = isPrim;
                    // The mode is chosen from the tag text: only the exact tag "Aperçu" gives mode
                    // 1, so the "Aperçu et lancer" card runs mode 2.
                    b.Click += delegate { MaximizeDiskAsync(sel, -1, tag == "Aperçu" ? 1 : 2); };
                    sp.Children.Add(b);
                    card.Child = sp;
                    Grid.SetColumn(card, colIdx);
                    return card;
                };
                
                // The merge card's title and description depend on whether recovery is present and
                // whether free space lies before Windows; for example, no recovery plus a left gap
                // gives "Déplacer et étendre sur tout le disque".
                Border atom1 = atom(hasRecovery ? "Tout fusionner en une partition" : phyPlan.LeftGapBytes > 0 ? "Déplacer et étendre sur tout le disque" : "Étendre sur tout le disque",
                    hasRecovery ? (phyPlan.LeftGapBytes > 0 ? "Déplace Windows, supprime la récupération et étend sur tout le disque : une seule partition." : "Supprime la récupération et étend Windows sur tout le disque : une seule partition.") : "Étend la partition Windows jusqu'au bout du disque" + (phyPlan.LeftGapBytes > 0 ? ", après l'avoir déplacée vers la gauche." : "."),
                    "Aperçu et lancer", "M2,10 L18,10 M2,10 L6,6 M2,10 L6,14 M18,10 L14,6 M18,10 L14,14",
                    AccentLightHex, true, hasRecovery ? 2 : 1);
                // Sets the column after `atom` has already set one, so the merge card always ends
                // up in column 0 whatever `colIdx` was passed.
                Grid.SetColumn(atom1, 0);
                duo.Children.Add(atom1);
                    
                if (hasRecovery)
                {
                    // When `canMove` is false this card is disabled and its text gives the live
                    // plan's `MoveReason`, without its final period, or a default reason when that
                    // is empty.
                    Border atom2 = atom("Étendre en gardant la récupération",
                        canMove ? "Déplace la récupération en fin de disque, contenu conservé : « Réinitialiser ce PC » reste disponible." : "Non disponible ici : " + ((liveMax != null && liveMax.MoveReason.Length > 0) ? liveMax.MoveReason.TrimEnd('.') : "pas assez de place pour déplacer la récupération") + ".",
                        "Aperçu",
                        "M3,5 L3,15 M17,5 L17,15 M6,10 L14,10 M11,7 L14,10 L11,13",
                        AccentLightHex, canMove, 1);
                    // Column 2 is the second star column, to the right of the 14-pixel gutter.
                    Grid.SetColumn(atom2, 2);
                    duo.Children.Add(atom2);
                }
                body.Children.Add(duo);
            }

            // Partitions du disque, chacune avec les actions que Windows sait faire (étendre, réduire,
            // formater, supprimer).
            List<PartitionInfo> own = null;
            // The per-partition actions are read only when no test provider is set;
            // `sel.Partitions` is read on a pool thread, and an exception leaves `own` null, which
            // skips the card.
            if (PartsProviderForTest == null)
            {
                try { own = await Task.Run(() => sel.Partitions); } catch { }
                // Stops if a newer render began while the partitions were being read.
                if (tok != _partsToken) return;
            }
            // The actions card is added only when at least one entry is a real partition rather
            // than unallocated space.
            if (own != null && own.Any(x => !x.IsUnallocated))
                body.Children.Add(ParCard(BuildPartActions(sel, own, textPrimary, textSecondary), "#FFFFFF", "#E1E7F0"));

            // Trust footer sous les actions.
            StackPanel trust = new StackPanel();
            trust.Orientation = System.Windows.Controls.Orientation.Horizontal;
            trust.Margin = new Thickness(2, 2, 0, 0);

            // Shield-and-check icon drawn from a path string, scaled uniformly into a 15×15 box
            // next to the footer text.
            trust.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M10,2 L16,4.5 L16,9.5 C16,13 13.5,15.8 10,17 C6.5,15.8 4,13 4,9.5 L4,4.5 Z M7.3,9.2 L9.2,11 L13,6.6"),
                Stroke = BrH("#1E8E3E"),
                StrokeThickness = 1.4,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 15, Height = 15,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            });
            trust.Children.Add(Tb("Chaque bloc est relu et comparé, une empreinte SHA-256 contrôle toute la copie avant de modifier la table, et l'opération reprend après une coupure.",
                11.5, FontWeights.Normal, textSecondary, new Thickness(8, 0, 0, 0)));
            body.Children.Add(trust);
        }
    }
}

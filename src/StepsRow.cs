/*
 * Builds a horizontal strip of step chips in a uniform grid, with one equal-width column per step
 * name. Each chip holds an 'ÉTAPE N' caption above the step name. Set recolours every chip from a
 * single index, so callers move the strip forward by calling it with the current step.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Management;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace DiskCloner {
    // ============================================================ ÉTAPES ============
    /// <summary>Bandeau d'étapes partagé : une puce [ÉTAPE N] par étape, terminée, en cours ou à venir.</summary>
    public sealed class StepsRow {
        public readonly UniformGrid Root;
        private readonly Border[] _chips;
        private readonly TextBlock[] _tops;
        public readonly int Count;
        public StepsRow(params string[] names) {
            Count = names.Length;
            // The -6 right margin cancels the 6-unit right margin of the last chip, so the strip's
            // right edge lines up.
            Root = new UniformGrid { Columns = Count, Margin = new Thickness(0, 0, -6, 12) };
            _chips = new Border[Count]; _tops = new TextBlock[Count];
            for (int i = 0; i < Count; i++) {
                var sp = new StackPanel();
                _tops[i] = new TextBlock { FontSize = 10.5, FontWeight = FontWeights.Bold };
                sp.Children.Add(_tops[i]);
                sp.Children.Add(new TextBlock { Text = names[i], FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
                _chips[i] = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 6, 0), BorderThickness = new Thickness(1), Child = sp };
                Root.Children.Add(_chips[i]);
            }
            // Set(-1) starts every chip in the upcoming state.
            Set(-1);
        }
        /// <summary>
        /// Chips before current are done and get a check mark, the chip at current is highlighted,
        /// and later ones are upcoming. Example: with three steps, Set(1) shows 'ÉTAPE 1 ✓', then
        /// step 2 highlighted, then step 3 upcoming; Set(Count) marks all of them done.
        /// </summary>
        public void Set(int current) {
            for (int i = 0; i < Count; i++) {
                string bg, fg, border, top;
                if (i < current) { bg = "#E7F5EC"; fg = "#1E8E3E"; border = "#E7F5EC"; top = "ÉTAPE " + (i + 1) + " ✓"; }
                else if (i == current) { bg = "#EAF1FD"; fg = "#1D5BD8"; border = "#C9DAF8"; top = "ÉTAPE " + (i + 1); }
                else { bg = "#EEF1F6"; fg = "#5B6B85"; border = "#EEF1F6"; top = "ÉTAPE " + (i + 1); }
                _chips[i].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
                _chips[i].BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(border));
                var fgB = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fg));
                _tops[i].Text = top; _tops[i].Foreground = fgB;
                // Children[1] is the name TextBlock, relying on the order in which the constructor
                // added the caption and the name.
                var t2 = (TextBlock)((StackPanel)_chips[i].Child).Children[1];
                t2.Foreground = fgB; t2.FontWeight = (i == current ? FontWeights.SemiBold : FontWeights.Normal);
            }
        }
    }
}

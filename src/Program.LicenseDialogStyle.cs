using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DiskCloner {
public static partial class Program {
    //------------------------------------------------------------------ fenetre d'activation (theme sombre) : boutons et saisie ------------------------------------------------------------------
    // Texte saisi : espaces de debut et de fin retires, suites d'espaces ramenees a une seule.
    private static class Tr {
        public static string Collapse(string text) {
            return Regex.Replace((text ?? "").Trim(), @"\s+", " ");
        }
    }

    // Bouton secondaire sombre : fond de champ, bordure discrete, coins arrondis.
    private static void StyleSecondary(Button b) {
        b.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF212B38"));
        b.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE8EEF5"));
        b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2D3A4A"));
        b.BorderThickness = new Thickness(1);
        b.Template = FlatTemplate(new CornerRadius(8));
        b.MouseEnter += delegate { b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE6541A")); };
        b.MouseLeave += delegate { b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2D3A4A")); };
    }

    // Bouton en forme de lien : sans fond ni bordure, texte attenue (sauf couleur deja choisie), plus pale au survol.
    private static void StyleSubtleLink(Button b) {
        b.Background = Brushes.Transparent;
        b.BorderThickness = new Thickness(0);
        if (b.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
            b.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9BA8B8"));
        b.Template = FlatTemplate(new CornerRadius(0));
        b.Cursor = Cursors.Hand;
        b.MouseEnter += delegate { b.Opacity = 0.8; };
        b.MouseLeave += delegate { b.Opacity = 1.0; };
    }

    // Champ des coordonnees : focus puis selection du texte, comme SecretKeyBox.FocusAndSelect.
    private static void FocusAndSelect(this TextBox box) {
        box.Focus();
        box.SelectAll();
    }
}
}

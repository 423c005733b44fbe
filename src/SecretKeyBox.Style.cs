using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DiskCloner
{
    // Mise en forme du champ de clé après sa création : chaque réglage s'applique aux deux
    // contrôles (masqué et en clair) pour que l'œil ne change pas l'apparence du texte.
    internal sealed partial class SecretKeyBox
    {
        /// <summary>Champ aux réglages d'une zone de texte Windows, mis en forme ensuite par ses propriétés.</summary>
        public SecretKeyBox()
            : this(SystemFonts.MessageFontSize, new Thickness(1), SystemColors.ControlTextBrush, SystemColors.ControlDarkBrush, new Thickness(1))
        {
        }

        public Brush Foreground { get { return _pb.Foreground; } set { Apply(Control.ForegroundProperty, Control.ForegroundProperty, value); } }
        public Brush CaretBrush { get { return _pb.CaretBrush; } set { Apply(PasswordBox.CaretBrushProperty, TextBoxBase.CaretBrushProperty, value); } }
        public Brush SelectionBrush { get { return _pb.SelectionBrush; } set { Apply(PasswordBox.SelectionBrushProperty, TextBoxBase.SelectionBrushProperty, value); } }
        public Thickness BorderThickness { get { return _pb.BorderThickness; } set { Apply(Control.BorderThicknessProperty, Control.BorderThicknessProperty, value); } }
        public Thickness Padding { get { return _pb.Padding; } set { Apply(Control.PaddingProperty, Control.PaddingProperty, value); } }
        public FontFamily FontFamily { get { return _pb.FontFamily; } set { Apply(Control.FontFamilyProperty, Control.FontFamilyProperty, value); } }
        public double FontSize { get { return _pb.FontSize; } set { Apply(Control.FontSizeProperty, Control.FontSizeProperty, value); } }
        public VerticalAlignment VerticalContentAlignment { get { return _pb.VerticalContentAlignment; } set { Apply(Control.VerticalContentAlignmentProperty, Control.VerticalContentAlignmentProperty, value); } }

        private void Apply(DependencyProperty masked, DependencyProperty plain, object value)
        {
            _pb.SetValue(masked, value);
            _tb.SetValue(plain, value);
        }
    }
}

// Stand-in for MaterialDesignThemes (MaterialDesignInXamlToolkit), not served here: ColorZone, a
// plain content control that paints its zone, so that it takes the mouse (the window is dragged by it).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class ColorZone : ContentControl
    {
        public ColorZone()
        {
            Background = SystemColors.ActiveCaptionBrush;
        }
    }
}

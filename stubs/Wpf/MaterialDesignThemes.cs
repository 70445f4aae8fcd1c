// Stand-in for MaterialDesignThemes (MaterialDesignInXamlToolkit), not served here: ColorZone, a
// plain content control.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class ColorZone : ContentControl
    {
    }
}

// Stand-in for MaterialDesignThemes.Wpf.Card (MaterialDesignThemes 4): a plain ContentControl, without
// the card's shadow and rounded corners.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
    }
}

// Stand-in for MaterialDesignThemes.Wpf: XAML namespace mapping and the theme dictionary
// (Themes/Generic.xaml) that gives the controls of this assembly their default look.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

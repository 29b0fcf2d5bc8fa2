// Stand-in for MahApps.Metro's MetroWindow (package MahApps.Metro, not served here).
// The program uses it only as the root of its windows; every member it touches is a Window member.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A plain WPF window under MahApps' name.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}

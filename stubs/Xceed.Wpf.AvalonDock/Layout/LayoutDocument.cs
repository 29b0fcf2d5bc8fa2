// Part of the Xceed.Wpf.AvalonDock stand-in: a document in a document pane.
namespace Xceed.Wpf.AvalonDock.Layout
{
    public class LayoutDocument : LayoutContent
    {
    }
}

// Part of the Xceed.Wpf.AvalonDock stand-in: the common base of the layout model. Each element
// knows its parent, so a change anywhere reaches the DockingManager that shows the root.
using System.Collections.Generic;
using System.Linq;

namespace Xceed.Wpf.AvalonDock.Layout
{
    public abstract class LayoutElement
    {
        internal LayoutElement()
        {
        }

        internal LayoutElement Parent { get; set; }

        internal virtual IEnumerable<LayoutElement> ChildElements => Enumerable.Empty<LayoutElement>();

        internal DockingManager Manager
        {
            get
            {
                LayoutElement element = this;
                while (element.Parent != null)
                    element = element.Parent;
                return (element as LayoutRoot)?.OwnerManager;
            }
        }

        internal void OnStructureChanged()
        {
            Manager?.RefreshLayout();
        }
    }
}

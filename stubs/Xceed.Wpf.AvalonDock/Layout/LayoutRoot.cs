// Part of the Xceed.Wpf.AvalonDock stand-in: the top of a layout, holding its root panel.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    [ContentProperty("RootPanel")]
    public class LayoutRoot : LayoutElement
    {
        private LayoutPanel _rootPanel;

        public LayoutPanel RootPanel
        {
            get { return _rootPanel; }
            set
            {
                if (_rootPanel != null)
                    _rootPanel.Parent = null;
                _rootPanel = value;
                if (_rootPanel != null)
                    _rootPanel.Parent = this;
                OnStructureChanged();
            }
        }

        /// <summary>
        /// The DockingManager showing this layout, if any.
        /// </summary>
        internal DockingManager OwnerManager { get; set; }

        internal override IEnumerable<LayoutElement> ChildElements
        {
            get { return _rootPanel == null ? Enumerable.Empty<LayoutElement>() : new LayoutElement[] { _rootPanel }; }
        }
    }
}

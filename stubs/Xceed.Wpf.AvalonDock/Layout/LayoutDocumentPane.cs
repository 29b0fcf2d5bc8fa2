// Part of the Xceed.Wpf.AvalonDock stand-in: a pane holding documents, with its width.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    [ContentProperty("Children")]
    public class LayoutDocumentPane : LayoutElement
    {
        private GridLength _dockWidth = new GridLength(1, GridUnitType.Star);

        public LayoutDocumentPane()
        {
            Children = new ObservableCollection<LayoutDocument>();
            Children.CollectionChanged += Children_CollectionChanged;
        }

        public ObservableCollection<LayoutDocument> Children { get; }

        /// <summary>
        /// Width of the pane's column in a horizontal panel (star values share the room).
        /// </summary>
        public GridLength DockWidth
        {
            get { return _dockWidth; }
            set
            {
                _dockWidth = value;
                Manager?.ApplyPaneSizes();
            }
        }

        internal override IEnumerable<LayoutElement> ChildElements => Children;

        // The user dragged a splitter: the width shown is taken over as it is.
        internal void SetDockWidthFromView(GridLength width)
        {
            _dockWidth = width;
        }

        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (LayoutDocument document in e.OldItems)
                    document.Parent = null;
            }
            foreach (LayoutDocument document in Children)
                document.Parent = this;
            OnStructureChanged();
        }
    }
}

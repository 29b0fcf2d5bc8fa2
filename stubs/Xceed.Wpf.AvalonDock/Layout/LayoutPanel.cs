// Part of the Xceed.Wpf.AvalonDock stand-in: a row (or column) of document panes.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    [ContentProperty("Children")]
    public class LayoutPanel : LayoutElement
    {
        private Orientation _orientation = Orientation.Horizontal;

        public LayoutPanel()
        {
            Children = new ObservableCollection<LayoutDocumentPane>();
            Children.CollectionChanged += Children_CollectionChanged;
        }

        /// <summary>
        /// Horizontal: the panes stand side by side; vertical: one above the other.
        /// </summary>
        public Orientation Orientation
        {
            get { return _orientation; }
            set
            {
                if (_orientation == value)
                    return;
                _orientation = value;
                OnStructureChanged();
            }
        }

        /// <summary>
        /// This stub holds only document panes; the AvalonDock LayoutPanel also takes nested panels
        /// and anchorable panes.
        /// </summary>
        public ObservableCollection<LayoutDocumentPane> Children { get; }

        internal override IEnumerable<LayoutElement> ChildElements => Children;

        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (LayoutDocumentPane pane in e.OldItems)
                    pane.Parent = null;
            }
            foreach (LayoutDocumentPane pane in Children)
                pane.Parent = this;
            OnStructureChanged();
        }
    }
}

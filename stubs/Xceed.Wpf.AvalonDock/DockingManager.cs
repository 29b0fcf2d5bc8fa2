// Stand-in for Xceed.Wpf.AvalonDock.DockingManager (package Xceed.Wpf.AvalonDock, not served
// here). It shows the fixed layout of its LayoutRoot: the panes of the root panel side by side in
// grid columns (rows for a vertical panel) with a GridSplitter between two panes; a pane's
// DockWidth is its column width. Nothing is closed, floated or docked elsewhere.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Layout;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]

namespace Xceed.Wpf.AvalonDock
{
    [ContentProperty("Layout")]
    public class DockingManager : FrameworkElement
    {
        private const double SplitterSize = 5;

        private readonly Grid _grid = new Grid();
        // Each shown pane with the grid column (or row) that holds it.
        private readonly List<KeyValuePair<LayoutDocumentPane, DefinitionBase>> _paneDefinitions = new List<KeyValuePair<LayoutDocumentPane, DefinitionBase>>();
        // The borders that hold the documents' contents, emptied before the grid is built anew.
        private readonly List<Border> _contentHosts = new List<Border>();
        private LayoutRoot _layout;

        public DockingManager()
        {
            AddLogicalChild(_grid);
            AddVisualChild(_grid);
        }

        /// <summary>
        /// The layout shown.
        /// </summary>
        public LayoutRoot Layout
        {
            get { return _layout; }
            set
            {
                if (_layout != null)
                    _layout.OwnerManager = null;
                _layout = value;
                if (_layout != null)
                    _layout.OwnerManager = this;
                RefreshLayout();
            }
        }

        /// <summary>
        /// Builds the grid again from the layout; called whenever its structure or a content
        /// changes.
        /// </summary>
        internal void RefreshLayout()
        {
            foreach (Border host in _contentHosts)
                host.Child = null;
            _contentHosts.Clear();
            _paneDefinitions.Clear();
            _grid.Children.Clear();
            _grid.ColumnDefinitions.Clear();
            _grid.RowDefinitions.Clear();

            LayoutPanel panel = _layout?.RootPanel;
            if (panel == null)
                return;

            bool horizontal = panel.Orientation == Orientation.Horizontal;
            foreach (LayoutDocumentPane pane in panel.Children)
            {
                if (_paneDefinitions.Count > 0)
                {
                    GridSplitter splitter = new GridSplitter
                    {
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                        ResizeDirection = horizontal ? GridResizeDirection.Columns : GridResizeDirection.Rows,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Background = Brushes.LightGray,
                    };
                    splitter.DragCompleted += Splitter_DragCompleted;
                    AddToGrid(splitter, horizontal
                        ? new ColumnDefinition { Width = new GridLength(SplitterSize) }
                        : (DefinitionBase)new RowDefinition { Height = new GridLength(SplitterSize) });
                }

                DefinitionBase definition = horizontal
                    ? new ColumnDefinition { Width = pane.DockWidth }
                    : (DefinitionBase)new RowDefinition();
                AddToGrid(CreatePaneView(pane), definition);
                _paneDefinitions.Add(new KeyValuePair<LayoutDocumentPane, DefinitionBase>(pane, definition));
            }
        }

        /// <summary>
        /// Gives each pane's column the pane's DockWidth.
        /// </summary>
        internal void ApplyPaneSizes()
        {
            foreach (KeyValuePair<LayoutDocumentPane, DefinitionBase> entry in _paneDefinitions)
            {
                if (entry.Value is ColumnDefinition column)
                    column.Width = entry.Key.DockWidth;
            }
        }

        private void AddToGrid(UIElement element, DefinitionBase definition)
        {
            if (definition is ColumnDefinition column)
            {
                _grid.ColumnDefinitions.Add(column);
                Grid.SetColumn(element, _grid.ColumnDefinitions.Count - 1);
            }
            else
            {
                _grid.RowDefinitions.Add((RowDefinition)definition);
                Grid.SetRow(element, _grid.RowDefinitions.Count - 1);
            }
            _grid.Children.Add(element);
        }

        // A pane with one document shows its content; with several, a tab per document.
        private UIElement CreatePaneView(LayoutDocumentPane pane)
        {
            if (pane.Children.Count == 0)
                return new Border();
            if (pane.Children.Count == 1)
                return CreateContentHost(pane.Children[0]);

            TabControl tabs = new TabControl();
            foreach (LayoutDocument document in pane.Children)
                tabs.Items.Add(new TabItem { Content = CreateContentHost(document) });
            return tabs;
        }

        private Border CreateContentHost(LayoutContent content)
        {
            Border host = new Border { Child = content.Content as UIElement };
            _contentHosts.Add(host);
            return host;
        }

        // A splitter moved: the panes take over their new column widths, so that saving the
        // layout records what is shown.
        private void Splitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            foreach (KeyValuePair<LayoutDocumentPane, DefinitionBase> entry in _paneDefinitions)
            {
                if (entry.Value is ColumnDefinition column)
                    entry.Key.SetDockWidthFromView(column.Width);
            }
        }

        protected override IEnumerator LogicalChildren
        {
            get { yield return _grid; }
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            return _grid;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            _grid.Measure(availableSize);
            return _grid.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _grid.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}

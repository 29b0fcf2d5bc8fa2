// Written from its caller (the type was missing): lets the user reorder the items of a ListView
// whose ItemsSource is an ObservableCollection<T> by dragging one item onto another place. After
// the move it raises ProcessDrop with the item's old and new index.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CysaTia
{
    public class ProcessDropEventArgs : EventArgs
    {
        /// <summary>
        /// 0-basierter Index, von dem das Element verschoben wurde
        /// </summary>
        public int OldIndex { get; }

        /// <summary>
        /// 0-basierter Index, an den das Element verschoben wurde
        /// </summary>
        public int NewIndex { get; }

        public ProcessDropEventArgs(int oldIndex, int newIndex)
        {
            OldIndex = oldIndex;
            NewIndex = newIndex;
        }
    }

    public class ListViewDragDropManager<T> where T : class
    {
        private readonly ListView listView;
        private Point dragStartPoint;
        private int dragStartIndex = -1;

        /// <summary>
        /// Raised after a dropped item has been moved to its new place in the collection.
        /// </summary>
        public event EventHandler<ProcessDropEventArgs> ProcessDrop;

        public ListViewDragDropManager(ListView listView)
        {
            this.listView = listView;
            // Dropping is switched on here; the owner can switch it off again through the
            // ListView's AllowDrop, which also keeps drags from starting.
            listView.AllowDrop = true;
            listView.PreviewMouseLeftButtonDown += ListView_PreviewMouseLeftButtonDown;
            listView.PreviewMouseMove += ListView_PreviewMouseMove;
            listView.DragOver += ListView_DragOver;
            listView.Drop += ListView_Drop;
        }

        private ObservableCollection<T> Items => listView.ItemsSource as ObservableCollection<T>;

        /// <summary>
        /// Index of the item whose container holds the element under the mouse, or -1.
        /// </summary>
        private int IndexUnder(object originalSource)
        {
            DependencyObject element = originalSource as DependencyObject;
            while (element != null && !(element is ListViewItem))
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            if (element == null)
                return -1;
            return listView.ItemContainerGenerator.IndexFromContainer(element);
        }

        private void ListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Not handled here, so selection and clicks work as before.
            dragStartPoint = e.GetPosition(listView);
            dragStartIndex = IndexUnder(e.OriginalSource);
        }

        private void ListView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || dragStartIndex < 0 || !listView.AllowDrop)
                return;

            Vector moved = e.GetPosition(listView) - dragStartPoint;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            ObservableCollection<T> items = Items;
            int startIndex = dragStartIndex;
            dragStartIndex = -1;
            if (items == null || startIndex >= items.Count || items[startIndex] == null)
                return;

            // DoDragDrop returns when the item has been dropped (or the drag given up).
            DragDrop.DoDragDrop(listView, new DataObject(typeof(T), items[startIndex]), DragDropEffects.Move);
        }

        private void ListView_DragOver(object sender, DragEventArgs e)
        {
            // Other data (e.g. files dragged onto the window) is left to the window's handlers.
            if (!e.Data.GetDataPresent(typeof(T)))
                return;
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void ListView_Drop(object sender, DragEventArgs e)
        {
            ObservableCollection<T> items = Items;
            T item = e.Data.GetData(typeof(T)) as T;
            if (items == null || item == null)
                return;

            int oldIndex = items.IndexOf(item);
            if (oldIndex < 0)
                return;

            // Dropped beside the items it goes to the end.
            int newIndex = IndexUnder(e.OriginalSource);
            if (newIndex < 0)
                newIndex = items.Count - 1;

            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            if (newIndex == oldIndex)
                return;

            items.Move(oldIndex, newIndex);

            ProcessDrop?.Invoke(this, new ProcessDropEventArgs(oldIndex, newIndex));
        }
    }
}

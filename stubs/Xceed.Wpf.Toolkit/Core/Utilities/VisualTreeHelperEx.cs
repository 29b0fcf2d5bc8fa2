// Stand-in for Xceed.Wpf.Toolkit.Core.Utilities.VisualTreeHelperEx (package Xceed.Wpf.Toolkit,
// not served here): searches the visual tree below an element.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit.Core.Utilities
{
    public static class VisualTreeHelperEx
    {
        /// <summary>
        /// First element below <paramref name="element"/> whose Name is <paramref name="name"/>,
        /// nearest levels first; null when there is none.
        /// </summary>
        public static FrameworkElement FindDescendantByName(Visual element, string name)
        {
            foreach (Visual descendant in Descendants(element))
            {
                FrameworkElement fe = descendant as FrameworkElement;
                if (fe != null && fe.Name == name)
                    return fe;
            }
            return null;
        }

        /// <summary>
        /// First element of type <typeparamref name="T"/> below <paramref name="element"/>, nearest
        /// levels first; null when there is none.
        /// </summary>
        public static T FindDescendantByType<T>(Visual element) where T : Visual
        {
            foreach (Visual descendant in Descendants(element))
            {
                if (descendant is T found)
                    return found;
            }
            return null;
        }

        // Breadth-first walk over the visual children. A control whose template has not been
        // applied yet (not rendered so far) gets it applied, so its parts can be found.
        private static IEnumerable<Visual> Descendants(Visual element)
        {
            if (element == null)
                yield break;

            Queue<Visual> queue = new Queue<Visual>();
            queue.Enqueue(element);
            while (queue.Count > 0)
            {
                Visual current = queue.Dequeue();
                (current as FrameworkElement)?.ApplyTemplate();
                int count = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < count; i++)
                {
                    Visual child = VisualTreeHelper.GetChild(current, i) as Visual;
                    if (child != null)
                    {
                        yield return child;
                        queue.Enqueue(child);
                    }
                }
            }
        }
    }
}

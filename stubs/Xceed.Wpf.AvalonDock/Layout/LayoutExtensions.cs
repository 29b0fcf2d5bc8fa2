// Part of the Xceed.Wpf.AvalonDock stand-in: walking the layout model.
using System.Collections.Generic;

namespace Xceed.Wpf.AvalonDock.Layout
{
    public static class LayoutExtensions
    {
        /// <summary>
        /// All elements below <paramref name="element"/>, each before its own children.
        /// </summary>
        public static IEnumerable<LayoutElement> Descendents(this LayoutElement element)
        {
            foreach (LayoutElement child in element.ChildElements)
            {
                yield return child;
                foreach (LayoutElement descendent in child.Descendents())
                    yield return descendent;
            }
        }
    }
}

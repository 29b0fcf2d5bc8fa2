/*
 * Picks the list template for ImageView items: LocalFileListView when Source is null, otherwise
 * MemoryFileListView, found through the container's resources. Other items get null.
 */
using System.Windows;
using System.Windows.Controls;

namespace CysaTia
{
    public class ImageViewDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement elemnt = container as FrameworkElement;

            if (elemnt != null && item != null && item is ImageView)
            {
                if((item as ImageView).Source == null) 
                    return elemnt.FindResource("LocalFileListView") as DataTemplate;
                else
                    return elemnt.FindResource("MemoryFileListView") as DataTemplate;
            }
            return null;
        }
    }
}

// Written from its caller (the type was missing): an image item of a list, which
// ImageViewDataTemplateSelector shows with the memory template when it holds an image (Source) and
// with the local file template when not.
using System.Windows.Media;

namespace CysaTia
{
    public class ImageView
    {
        /// <summary>
        /// Bild im Speicher, null wenn keins geladen ist
        /// </summary>
        public ImageSource Source { get; set; }
    }
}

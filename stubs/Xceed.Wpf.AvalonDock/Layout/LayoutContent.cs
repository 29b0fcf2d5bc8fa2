// Part of the Xceed.Wpf.AvalonDock stand-in: a piece of content placed in the layout.
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    [ContentProperty("Content")]
    public abstract class LayoutContent : LayoutElement
    {
        private object _content;

        internal LayoutContent()
        {
        }

        /// <summary>
        /// Identifies the content when a saved layout is read back.
        /// </summary>
        public string ContentId { get; set; }

        /// <summary>
        /// What is shown; a UIElement.
        /// </summary>
        public object Content
        {
            get { return _content; }
            set
            {
                if (ReferenceEquals(_content, value))
                    return;
                _content = value;
                OnStructureChanged();
            }
        }

        /// <summary>
        /// Kept and saved only: this layout never closes content.
        /// </summary>
        public bool CanClose { get; set; } = true;

        /// <summary>
        /// Kept and saved only: this layout never floats content.
        /// </summary>
        public bool CanFloat { get; set; } = true;
    }
}

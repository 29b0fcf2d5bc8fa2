// Part of the Xceed.Wpf.AvalonDock stand-in: what the LayoutSerializationCallback event carries.
using System;

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    public class LayoutSerializationCallbackEventArgs : EventArgs
    {
        public LayoutSerializationCallbackEventArgs(LayoutContent model, object previousContent)
        {
            Model = model;
            Content = previousContent;
        }

        /// <summary>
        /// The content read back, with its saved ContentId.
        /// </summary>
        public LayoutContent Model { get; }

        /// <summary>
        /// What the content shows after reading: starts as what it showed before; a handler may
        /// set another object.
        /// </summary>
        public object Content { get; set; }
    }
}

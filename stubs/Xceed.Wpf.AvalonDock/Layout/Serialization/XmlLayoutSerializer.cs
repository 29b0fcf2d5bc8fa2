// Part of the Xceed.Wpf.AvalonDock stand-in: saves the layout of a DockingManager as XML and
// restores it. The layout is fixed, so reading puts the saved values back onto the panes and
// documents that are there, matched by position: panel orientation, pane widths (DockWidth),
// ContentId, CanClose and CanFloat. For each document read, LayoutSerializationCallback lets the
// caller choose its content.
//
// Format:
//   <LayoutRoot>
//     <RootPanel Orientation="Horizontal">
//       <LayoutDocumentPane DockWidth="0.75*">
//         <LayoutDocument ContentId="..." CanClose="False" CanFloat="False" />
//       </LayoutDocumentPane>
//       ...
//     </RootPanel>
//   </LayoutRoot>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    public class XmlLayoutSerializer
    {
        private static readonly GridLengthConverter GridLengths = new GridLengthConverter();

        private readonly DockingManager _manager;

        public XmlLayoutSerializer(DockingManager manager)
        {
            _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        }

        /// <summary>
        /// Raised for each document read by Deserialize, before its content is set.
        /// </summary>
        public event EventHandler<LayoutSerializationCallbackEventArgs> LayoutSerializationCallback;

        /// <summary>
        /// Writes the manager's layout to <paramref name="stream"/> as UTF-8 XML; the stream stays
        /// open.
        /// </summary>
        public void Serialize(Stream stream)
        {
            LayoutRoot root = _manager.Layout ?? throw new InvalidOperationException("The DockingManager has no layout.");

            XElement rootElement = new XElement("LayoutRoot");
            LayoutPanel panel = root.RootPanel;
            if (panel != null)
            {
                rootElement.Add(new XElement("RootPanel",
                    new XAttribute("Orientation", panel.Orientation.ToString()),
                    panel.Children.Select(pane => new XElement("LayoutDocumentPane",
                        new XAttribute("DockWidth", GridLengths.ConvertToInvariantString(pane.DockWidth)),
                        pane.Children.Select(DocumentToXml)))));
            }

            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                new XDocument(rootElement).Save(writer);
            }
        }

        /// <summary>
        /// Reads a layout written by Serialize from <paramref name="stream"/> and applies it to the
        /// manager's layout. Text that is not XML throws XmlException; XML that is no layout throws
        /// InvalidDataException.
        /// </summary>
        public void Deserialize(Stream stream)
        {
            XDocument document = XDocument.Load(stream);
            if (document.Root == null || document.Root.Name != "LayoutRoot")
                throw new InvalidDataException("The XML is not a saved layout.");

            LayoutPanel panel = _manager.Layout?.RootPanel;
            XElement panelElement = document.Root.Element("RootPanel");
            if (panel == null || panelElement == null)
                return;

            if (Enum.TryParse((string)panelElement.Attribute("Orientation"), out Orientation orientation))
                panel.Orientation = orientation;

            List<XElement> paneElements = panelElement.Elements("LayoutDocumentPane").ToList();
            for (int i = 0; i < paneElements.Count && i < panel.Children.Count; i++)
            {
                LayoutDocumentPane pane = panel.Children[i];
                string width = (string)paneElements[i].Attribute("DockWidth");
                if (width != null)
                    pane.DockWidth = (GridLength)GridLengths.ConvertFromInvariantString(width);

                List<XElement> documentElements = paneElements[i].Elements("LayoutDocument").ToList();
                for (int j = 0; j < documentElements.Count && j < pane.Children.Count; j++)
                    ReadDocument(documentElements[j], pane.Children[j]);
            }
        }

        private static XElement DocumentToXml(LayoutContent content)
        {
            XElement element = new XElement("LayoutDocument");
            if (content.ContentId != null)
                element.Add(new XAttribute("ContentId", content.ContentId));
            element.Add(new XAttribute("CanClose", content.CanClose));
            element.Add(new XAttribute("CanFloat", content.CanFloat));
            return element;
        }

        private void ReadDocument(XElement element, LayoutContent content)
        {
            if (element.Attribute("ContentId") != null)
                content.ContentId = (string)element.Attribute("ContentId");
            if (element.Attribute("CanClose") != null)
                content.CanClose = (bool)element.Attribute("CanClose");
            if (element.Attribute("CanFloat") != null)
                content.CanFloat = (bool)element.Attribute("CanFloat");

            LayoutSerializationCallbackEventArgs args = new LayoutSerializationCallbackEventArgs(content, content.Content);
            LayoutSerializationCallback?.Invoke(this, args);
            content.Content = args.Content;
        }
    }
}

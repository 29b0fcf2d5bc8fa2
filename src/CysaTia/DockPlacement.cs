/*
 * Saves, restores and resets AvalonDock layouts through the application settings, as extension
 * methods on DockingManager. The first LoadSettings call with no stored default captures the
 * current layout as DefaultAvalonDockLayout and returns without loading; later calls apply
 * AvalonDockLayout. SaveSettings writes AvalonDockLayout and persists the settings, and
 * ResetSettings re-applies the default. Both restoring paths reattach the existing content objects
 * by ContentId, so the restored panes show the same controls.
 */
using Xceed.Wpf.AvalonDock;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Layout.Serialization;

namespace CysaTia
{				
	/// <summary>
	/// Sichert und lädt die Window und Dockinglayouts
	/// https://stackoverflow.com/questions/229104/saving-the-size-and-location-of-a-wpf-window
	/// https://www.codeproject.com/Questions/5307257/WPFplusAvalonDock-how-to-Reset-the-Layout
	/// </summary>
	public static class DockPlacement
	{
		public static void ResetSettings(this DockingManager dockManager)
		{
			try
			{
				// The contents are captured before deserializing because Deserialize replaces the
				// layout; contents without a ContentId cannot be matched and are left out.
				var currentContentsList = dockManager.Layout.Descendents().OfType<LayoutContent>().Where(c => c.ContentId != null).ToArray();

				var _state = Properties.Settings.Default.DefaultAvalonDockLayout;
				// UTF-8 is used here, matching what the XML serializer writes.
				byte[] byteArray = Encoding.UTF8.GetBytes(_state);
				MemoryStream stream = new MemoryStream();
				stream.Write(byteArray, 0, byteArray.Length);
				stream.Seek(0, SeekOrigin.Begin);

				var layoutSerializer = new XmlLayoutSerializer(dockManager);
				layoutSerializer.LayoutSerializationCallback += (obj, arg) =>
				{
					// When no old content has the same ContentId, arg.Content is left as the
					// serializer set it.
					var oldContent = currentContentsList.FirstOrDefault(c => c.ContentId == arg.Model.ContentId);
					if (oldContent != null)
					{
						arg.Content = oldContent.Content;
					}
				};

				// Errors such as an empty or invalid stored layout are logged and the current
				// layout stays.
				layoutSerializer.Deserialize(stream);
			}
			catch (Exception ex)
			{
				LibFunctions.Tracer.LogException("DockPlacement ResetSettings", ex);
			}
		}

		public static void SaveSettings(this DockingManager dockManager)
		{
			try
			{
				using (var stream = new MemoryStream())
				{
					var layoutSerializer = new XmlLayoutSerializer(dockManager);
					layoutSerializer.Serialize(stream);
					stream.Seek(0, SeekOrigin.Begin);
					// The StreamReader decodes the serialized XML back into the string stored in
					// the settings.
					Properties.Settings.Default.AvalonDockLayout = new StreamReader(stream).ReadToEnd();                    
                }
                // Save also persists a default layout captured earlier by LoadSettings, which does
                // not save the settings itself.
                Properties.Settings.Default.Save();
			}
			catch (Exception ex)
			{
				LibFunctions.Tracer.LogException("DockPlacement SaveSettings", ex);
			}
		}

		/// <summary>
		/// Unlike the other two methods this has no try block, so deserialization errors reach the
		/// caller.
		/// </summary>
		public static void LoadSettings(this DockingManager dockManager)
		{
            //Default immer suchern, damit immer der Default geholt werden kann
            if (string.IsNullOrEmpty(Properties.Settings.Default.DefaultAvalonDockLayout))
            {
                using (var stream = new MemoryStream())
                {
                    var layoutSerializer = new XmlLayoutSerializer(dockManager);
                    layoutSerializer.Serialize(stream);
                    stream.Seek(0, SeekOrigin.Begin);
					Properties.Settings.Default.DefaultAvalonDockLayout = new StreamReader(stream).ReadToEnd();
                }
                // On the run that captures the default, the window keeps its built-in layout.
                return;
            }

            var currentContentsList = dockManager.Layout.Descendents().OfType<LayoutContent>().Where(c => c.ContentId != null).ToArray();

            var _state = Properties.Settings.Default.AvalonDockLayout;
            byte[] byteArray = Encoding.UTF8.GetBytes(_state);
            MemoryStream stream_def = new MemoryStream();
            stream_def.Write(byteArray, 0, byteArray.Length);
            stream_def.Seek(0, SeekOrigin.Begin);

            var _layoutSerializer = new XmlLayoutSerializer(dockManager);
            _layoutSerializer.LayoutSerializationCallback += (obj, arg) =>
            {
                var oldContent = currentContentsList.FirstOrDefault(c => c.ContentId == arg.Model.ContentId);
                if (oldContent != null)
                {
                    arg.Content = oldContent.Content;
                }
            };
            // The callback reuses the controls snapshotted above for panes with a matching
            // ContentId.
            _layoutSerializer.Deserialize(stream_def);
        }
	}
}

/*
 * Saves and restores a window's position, size and show state as XML. GetPlacement reads the Win32
 * WINDOWPLACEMENT through user32 and serializes it with XmlSerializer. SetPlacement deserializes
 * it, sets length and flags, turns a minimized state into normal and applies it. The Window
 * extensions take the handle from WindowInteropHelper.Handle, which is zero until the window's
 * Win32 window exists, so they only work after that.
 */
using Xceed.Wpf.AvalonDock;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Xml;
using System.Xml.Serialization;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Layout.Serialization;

namespace CysaTia
{
	#region WinAPI

	/// <summary>
	/// Sequential layout keeps the field order of the Win32 RECT for marshaling.
	/// </summary>
	[System.Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		public RECT(int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}
	}

	[System.Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public struct POINT
	{
		public int X;
		public int Y;

		public POINT(int x, int y)
		{
			X = x;
			Y = y;
		}
	}

	/// <summary>
	/// Win32 WINDOWPLACEMENT: position, size and show state of a window (user32
	/// GetWindowPlacement/SetWindowPlacement). The public fields are what the XmlSerializer stores.
	/// </summary>
	[System.Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public struct WINDOWPLACEMENT
	{
		/// <summary>
		/// Win32 expects this to hold the struct size; SetPlacement sets it before applying.
		/// </summary>
		public int length;
		public int flags;
		public int showCmd;
		public POINT minPosition;
		public POINT maxPosition;
		public RECT normalPosition;
	}
	#endregion

	/// <summary>
	/// Sichert und lädt die Window und Dockinglayouts
	/// https://stackoverflow.com/questions/229104/saving-the-size-and-location-of-a-wpf-window
	/// https://www.codeproject.com/Questions/5307257/WPFplusAvalonDock-how-to-Reset-the-Layout
	/// </summary>
	public static class WindowPlacement
	{
		#region missing end

		private const int SW_SHOWNORMAL = 1;
		private const int SW_SHOWMINIMIZED = 2;

		[DllImport("user32.dll")]
		private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

		[DllImport("user32.dll")]
		private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

		#endregion

		private static Encoding encoding = new UTF8Encoding();
		private static XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

		private static void SetPlacement(IntPtr windowHandle, string placementXml)
		{
			// A null or empty string leaves the window unchanged.
			if (string.IsNullOrEmpty(placementXml))
				return;

			byte[] xmlBytes = encoding.GetBytes(placementXml);

			try
			{
				WINDOWPLACEMENT placement;
				using (MemoryStream memoryStream = new MemoryStream(xmlBytes))
				{
					placement = (WINDOWPLACEMENT)serializer.Deserialize(memoryStream);
				}

				// The stored length and flags are not trusted; length is set to the marshaled size
				// and flags are cleared.
				placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
				placement.flags = 0;
				// A window saved while minimized comes back in normal state.
				placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
				SetWindowPlacement(windowHandle, ref placement);
			}
			catch (InvalidOperationException)
			{
				// Parsing placement XML failed. Fail silently.
			}
		}

		private static string GetPlacement(IntPtr windowHandle)
		{
			WINDOWPLACEMENT placement;
			// The result of GetWindowPlacement is not checked; a failed call still serializes the
			// struct.
			GetWindowPlacement(windowHandle, out placement);

			using (var memoryStream = new MemoryStream())
			{
				using (var xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8))
				{
					serializer.Serialize(xmlTextWriter, placement);
					byte[] xmlBytes = memoryStream.ToArray();
					return encoding.GetString(xmlBytes);
				}
			}
		}

		public static void SetPlacement(this Window window, string placementXml)
		{
			SetPlacement(new WindowInteropHelper(window).Handle, placementXml);
		}

		public static string GetPlacement(this Window window)
		{
			return GetPlacement(new WindowInteropHelper(window).Handle);
		}
	}

}

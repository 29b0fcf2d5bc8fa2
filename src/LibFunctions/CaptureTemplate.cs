/*
 * Holds the settings for one scan capture and copies them into a _CaptureTemplate for the capture
 * library. Paper formats are stored as pixel sizes at 300 DPI and scaled by the configured
 * resolution. GetLibTemplate first calls PapierformatToSize, so the width and height it hands over
 * follow the chosen format unless that format is UserDefined. PapierformatFromSize works the other
 * way, recognising a format from stored pixel sizes.
 */
using System;
using CysaTia;
using System.Xml.Serialization;
using LibFunctions;
using System.Windows;
using Microsoft.Win32;

namespace LibFunctions
{
	public class ColorMode
	{
		public short m_ColorMode;
		public short m_Contrast;
		public short m_Brightness;
		public byte m_Direction;
	}

	public class CaptureTemplate
	{
		public enum enPapierformat { A4, A5, A6, UserDefined };
		public enPapierformat Papierformat;
		public uint m_Id;
		public string m_Name;
		public ushort m_Width;
		public ushort m_Height;
		public ushort m_AufloesungDPI;
		public short m_ColorMode;
	

		/// <summary>
		/// Rows are A4, A5 and A6 in enum order, as width and height in pixels at 300 DPI; both
		/// conversions index this table by the enum value.
		/// </summary>
		static ushort[,] aPapierformate300DPI = { { 2480, 3508 }, { 1748, 2480 }, { 1240, 1748 } };

		public byte m_BlitzMode;
		public byte m_EmptyPageDetection;
		public short m_Helligkeit;
		public short m_Kontrast;
		public ushort m_Quelle;
		public ushort m_JPG_Quality;

		/// <summary>
		/// Scales by DPI/300 with integer division, so results are rounded down: A4 at 200 DPI
		/// gives 200*2480/300 = 1653 and 200*3508/300 = 2338. The product is computed as int; the
		/// ushort cast wraps results above 65535. A format value outside the table's three rows is
		/// caught and logged, leaving the size unchanged.
		/// </summary>
		private void PapierformatToSize()
		{
			if (Papierformat != enPapierformat.UserDefined)
			{
				try
				{
					m_Width = (ushort)(m_AufloesungDPI * aPapierformate300DPI[(int)Papierformat, 0] / 300);
					m_Height = (ushort)(m_AufloesungDPI * aPapierformate300DPI[(int)Papierformat, 1] / 300);
				}
				catch (Exception ex)
				{
					Tracer.LogException("ImageManager CaptureTemplate PapierformatToSize Papierformat: " + Papierformat.ToString(), ex);
				}

			}
		}

		/// <summary>
		/// Converts back to 300 DPI and accepts a match within 2 pixels, which absorbs the rounding
		/// above: 1653 and 2338 at 200 DPI give 2479 and 3507, which still match A4. A resolution
		/// of zero throws DivideByZeroException, and nothing here catches it.
		/// </summary>
		public void PapierformatFromSize()
		{
			Papierformat = enPapierformat.UserDefined;
			int nWidth = m_Width * 300 / m_AufloesungDPI;
			int nHeight = m_Height * 300 / m_AufloesungDPI;
			for (int i = 0; i < 3; i++)
			{
				if (Math.Abs(nWidth - aPapierformate300DPI[i, 0]) <= 2 && Math.Abs(nHeight - aPapierformate300DPI[i, 1]) <= 2)
				{
					Papierformat = (enPapierformat)i;
					break;
				}
			}
		}

		public _CaptureTemplate GetLibTemplate()
		{
			PapierformatToSize();
			_CaptureTemplate ret = new _CaptureTemplate();
			ret.width = m_Width;
			ret.height = m_Height;
			ret.mAspectRatioWidth = 0;
			ret.mAspectRatioHeight = 0;
			ret.ColorMode = m_ColorMode;
			ret.BlitzMode = 0;
			ret.AufloesungDPI = m_AufloesungDPI;
			ret.Quelle = m_Quelle;
			ret.Helligkeit = m_Helligkeit;
			ret.Kontrast = m_Kontrast;
			ret.DocType = 0;
			ret.JPG_Quality = m_JPG_Quality;
			ret.BlitzMode = m_BlitzMode;
			ret.EmptyPageDetection = m_EmptyPageDetection;
			return ret;
		}

	}
}

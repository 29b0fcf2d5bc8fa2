/*
 * A one-way binding converter that returns the uppercased first character of a string. Null,
 * non-string or blank input gives "-1", for example "rechnung" becomes "R" and "" becomes "-1".
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using ImageSource = System.Windows.Media.ImageSource;

namespace CysaTia
{
    public class FirstLetterConverter : IValueConverter
	{

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				string str = value as String;
				if (String.IsNullOrWhiteSpace(str))
					return "-1";

				return str.Substring(0,1)?.ToUpper();
			}
			catch (Exception ex)
			{
				ex.ToString();
			}
			return "-1";
		}

		/// <summary>
		/// Converting back is not supported and always throws.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}

/*
 * One-way WPF converter that returns true for a nonzero number, false for zero, and null when the
 * value does not parse as a number.
 */
using System;
using System.Windows.Data;

namespace CysaTia
{
	public class NotZeroConverter : IValueConverter
	{
		#region Implementation of IValueConverter

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// A null value becomes "", which fails to parse and yields null.
			if (double.TryParse((value ?? "").ToString(), out var dValue))
				return Math.Abs(dValue) > 0;

			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return System.Windows.Data.Binding.DoNothing;
		}

		#endregion
	}
}

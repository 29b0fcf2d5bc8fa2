/*
 * Multiplies the bound value by the converter parameter, both parsed with the invariant culture;
 * for example 200 with parameter "0.5" gives 100.0. As a markup extension it hands XAML one shared
 * instance.
 */
using System;
using System.Windows.Data;

namespace CysaTia
{
	public class PercentageConverter : System.Windows.Markup.MarkupExtension, IValueConverter
	{
		private static PercentageConverter _instance;

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) * System.Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture); ;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
            return System.Windows.Data.Binding.DoNothing;
        }

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			// The first use creates the instance; later uses return that same one.
			return _instance ?? (_instance = new PercentageConverter());
		}
	}
}

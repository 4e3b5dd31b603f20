/*
 * Returns size 0 when the bound bool equals the bool parameter, otherwise NaN, which WPF treats as
 * Auto for Width or Height.
 */
using System;
using System.Windows.Data;

namespace Dorrivan.SharedGUI
{
    public class SizeNullByBoolConverter : IValueConverter
	{
		public object Convert(object sourceValue, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			try
			{
				bool value = Boolean.Parse(sourceValue.ToString());
				bool para = Boolean.Parse(parameter.ToString());
				return value == para ? 0d : Double.NaN;
			}
			catch (Exception)
			{
				// Null or unparsable input also gives NaN.
				return Double.NaN;
			}
		}
	
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return value;
		}
	}
}

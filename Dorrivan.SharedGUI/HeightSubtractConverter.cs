/*
 * Reduces the first bound value by the percentage given in the second value.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Dorrivan.SharedGUI
{
    public class HeightSubtractConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // WPF's placeholder objects, such as DependencyProperty.UnsetValue, have this
                // type; while they are bound, the result is 0.
                if (values[0].GetType().FullName == "MS.Internal.NamedObject" || values[1].GetType().FullName == "MS.Internal.NamedObject")
                    return 0d;
                double width = System.Convert.ToDouble(values[0]);
                double subTrahent = System.Convert.ToDouble(values[1]);
                // For example, 400 and 25 give 400 - 0.25 * 400 = 300.
                return width - (0.01 * subTrahent * width);
            }
            catch (Exception)
            {
                return 0d;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}

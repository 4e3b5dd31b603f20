/*
 * Converts a bool binding value to Visibility; the converter parameter picks which value shows the
 * element: True, False, or null or absent.
 */
using System;
using System.Windows;
using System.Windows.Data;
using CultureInfo = System.Globalization.CultureInfo;

namespace Dorrivan.SharedGUI
{
    public class Bool2VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object visibleBy, CultureInfo culture)
        {
            try
            {
                string visible = visibleBy == null ? "null" : visibleBy.ToString();
                // A missing parameter or the text null means the element is shown only when the
                // bound value is null. For example, value false with parameter False gives
                // Visible, and value true gives Collapsed.
                bool? vis = visible.ToLower() == "null" ? new bool?() : Boolean.Parse(visible);

                if (value == null)
                    return vis == null ? Visibility.Visible : Visibility.Collapsed;
                bool b;
                if (!Boolean.TryParse(value.ToString(), out b))
                    return Visibility.Collapsed;
                return b == vis ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception)
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}

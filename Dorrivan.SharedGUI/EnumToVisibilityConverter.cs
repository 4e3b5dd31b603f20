/*
 * Shows an element only when the bound value's text equals the string parameter exactly.
 */
using System;
using System.Windows;
using System.Windows.Data;
using CultureInfo = System.Globalization.CultureInfo;

namespace Dorrivan.SharedGUI
{
    public class EnumToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value == null || parameter == null)
                    return Visibility.Collapsed;
                // The comparison is ordinal and case-sensitive: WinApp with parameter WinApp is
                // Visible, with winapp Collapsed. A parameter that is not a string fails the cast
                // and gives Collapsed.
                return String.Compare((string)parameter, value.ToString(), StringComparison.Ordinal) == 0 ? 
                    Visibility.Visible : Visibility.Collapsed;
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

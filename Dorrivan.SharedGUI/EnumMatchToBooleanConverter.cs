/*
 * Binds a bool, such as a radio button's checked state, to an enum value named by the converter
 * parameter, in both directions.
 */
using System;
using System.Windows.Data;

namespace Dorrivan.SharedGUI
{
    public class EnumMatchToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value == null || parameter == null)
                    return false;
                string checkValue = value.ToString();
                string targetValue = parameter.ToString();
                // The names are compared ignoring case, so WinApp matches winapp.
                return checkValue.Equals(targetValue, StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value == null || parameter == null)
                    return null;
                // Only a true value yields an enum; false, null or a failed parse give null.
                var useValue = (bool?)value;
                string targetValue = parameter.ToString();
                if (targetType == null)
                    return null;
                if (useValue == true)
                {
                    // A nullable target is unwrapped, so for EServerAppType? and parameter WinApp
                    // the result is EServerAppType.WinApp.
                    Type type = Nullable.GetUnderlyingType(targetType);
                    return type == null ? Enum.Parse(targetType, targetValue) : Enum.Parse(type, targetValue);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

/*
 * Maps a bool or nullable bool to Visibility, with true giving Visible and false giving Collapsed.
 * If the converter parameter parses as true, that mapping flips in both directions.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace RBM.Controls
{
    public sealed class ReverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool result = false;

            if (value is bool)
            {
                result = (bool)value;
            }
            else if (value is bool?)
            {
                // A null nullable bool, or a value of any other type, counts as false.
                result = ((bool?)value).GetValueOrDefault();
            }

            if (parameter != null)
            {
                // The parameter must be a string that bool.Parse accepts, such as "True" or
                // "false". Any other string throws FormatException, and a non-string parameter
                // throws on the cast.
                if (bool.Parse((string)parameter))
                {
                    result = !result;
                }
            }

            if (result)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both Hidden and Collapsed come back as false before the parameter is applied.
            bool result = (value is Visibility && (Visibility)value == Visibility.Visible);

            if (parameter != null)
            {
                if (bool.Parse(parameter.ToString()))
                {
                    result = !result;
                }
            }

            return result;
        }
    }
}

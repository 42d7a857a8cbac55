/*
 * Formats a speed given as a double into a short string with decimal units for display.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RBM.Controls
{
    public sealed class InterfaceSpeedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string result = "Unknown";

            // A value that is not a boxed double, including null or a boxed integer, fails the
            // cast and is caught, leaving "Unknown". Values below 1000, zero and negatives also
            // stay "Unknown".
            try
            {
                double doubleValue = (double)value;

                if (doubleValue >= 1e12)    // Tbps
                {
                    result = String.Format("{0:0.##} Tb", (doubleValue / 1e12));
                }
                else if (doubleValue >= 1e9)    // Gbps
                {
                    result = String.Format("{0:0.##} Gb", (doubleValue / 1e9));
                }
                else if (doubleValue >= 1e6)    // Mbps
                {
                    // Example: 2,345,678 divides to 2.345678 and prints as "2.35 Mb". The 0.##
                    // pattern drops trailing zeros, so exactly 1e9 gives "1 Gb".
                    result = String.Format("{0:0.##} Mb", (doubleValue / 1e6));
                }
                else if (doubleValue >= 1000.0) // Kbps
                {
                    result = String.Format("{0:0.##} Kb", (doubleValue / 1000.0));
                }
            }
            catch
            {
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}

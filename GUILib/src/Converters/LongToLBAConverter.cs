/*
 * Formats a long as a grouped integer string for display, with an option to blank out negative
 * values.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GUILib.Converters
{
    [ValueConversion(typeof(long), typeof(string))]
    public class LongToLBAConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the exact parameter text "true" turns on blanking of negative values.
            var emptyIfNegative = parameter?.ToString() == "true";
            return Convert(value, emptyIfNegative);
        }

        public static string Convert(object value, bool emptyIfNegative = false)
        {
            long lba;
            // Only a boxed long is accepted, so an int or null gives an empty string.
            if (value is long)
                lba = (long)value;
            else
                return "";

            // N0 follows the current culture, so 1234567 gives 1,234,567 where the separator is a
            // comma.
            return emptyIfNegative && lba < 0 ? "" : $"{lba:N0}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new NotImplementedException();
        }
    }
}

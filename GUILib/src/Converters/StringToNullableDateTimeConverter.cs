/*
 * Converts between text in the fixed yyyy-MM-dd form and a nullable DateTime. It uses the
 * invariant culture, so the format does not change with locale.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GUILib.Converters
{
    [ValueConversion(typeof(string), typeof(DateTime?))]
    public class StringToNullableDateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;

            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // Any other layout, including extra time text, fails the exact parse and gives null. A
            // successful parse has Local kind.
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, 
                                       DateTimeStyles.AssumeLocal, out var d))
            {
                return d;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var date = (DateTime?) value;
            return date?.ToString("yyyy-MM-dd");
        }
    }
}

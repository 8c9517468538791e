/*
 * Chooses the text foreground for an error count, giving red when the count is positive and black
 * otherwise.
 */
namespace GUILib
{
    using System;
    using System.Windows.Data;
    using System.Windows.Media;


    [ValueConversion(typeof(double), typeof(String))]
    public class ErrorCountToForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var foreground = Brushes.Black;

            long longValue;
            // Only long, int, short and byte values are read as counts. Any other type, including
            // double or null, gets black.
            if (value is long longVal)
                longValue = longVal;
            else if (value is int intVal)
                longValue = intVal;
            else if (value is short shortVal)
                longValue = shortVal;
            else if (value is byte byteVal)
                longValue = byteVal;
            else
                return foreground;

            // Zero and negative counts stay black. For example, a count of 3 turns red.
            if (longValue > 0) 
                foreground = Brushes.Red;
            return foreground;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

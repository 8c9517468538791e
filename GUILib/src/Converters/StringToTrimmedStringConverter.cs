/*
 * Shortens text to a one-line preview. Only the first line is kept, long text is cut and marked
 * with an ellipsis, and a trailing space is always appended.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GUILib.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class StringToTrimmedStringConverter : IValueConverter
    {
        public object Convert(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Convert.ToString turns null into an empty string, so ConvertValue does not get null
            // from this call.
            var str = System.Convert.ToString(value);

            var maxLength = 200;

            var p = parameter as string;
            // A parameter that is not an integer leaves the default limit of 200.
            if (p != null && int.TryParse(p, out var l))
            {
                maxLength = l;
            }

            return ConvertValue(str, maxLength);
        }

        public static string ConvertValue(string str, int maxLength)
        {
            var lines = str.Split(new [] { Environment.NewLine }, StringSplitOptions.None);

            if (lines.Length > 1)
            {
                // Cutting keeps maxLength - 5 characters, so a limit of 10 keeps 5 and adds "...
                // ". A multi-line string gets the ellipsis even when its first line is short.
                return lines[0].Length > maxLength 
                    ? $"{lines[0].Remove(maxLength - 5)}... "
                    : $"{lines[0]}... ";
            }

            return str.Length > maxLength
                ? $"{str.Remove(maxLength - 5)}... " 
                : str + " ";
        }

        public object ConvertBack(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

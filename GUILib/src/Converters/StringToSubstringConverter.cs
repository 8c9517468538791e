/*
 * Cuts a substring out of a string using a StringToSubstringParameter. Its start and exclusive end
 * may be open, or counted from the end when they are zero or negative.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GUILib.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class StringToSubstringConverter : IValueConverter
    {
        public object Convert(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(parameter is StringToSubstringParameter param) || !(value is string str))
            {
                return string.Empty;
            }

            var index      = param.OpenStart ? 0 : ToRealIndex(param.StartIndex, str.Length);
            var calcLength = (param.OpenEnd ? str.Length : ToRealIndex(param.EndIndexExclusive, str.Length)) - index;
            return calcLength <= 0 ? "" : str.Substring(index, calcLength);
        }

        private int ToRealIndex(int inputIndex, int length)
        {
            // Positive indexes count from the start and others from the end, clamped to 0..length.
            // For "abcdef", start 2 and end -1 give "cde". A start of 0 maps to 6, so a prefix
            // from the beginning needs OpenStart.
            return Math.Max(0, Math.Min(length, inputIndex > 0 ? inputIndex : length + inputIndex));
        }

        public object ConvertBack(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

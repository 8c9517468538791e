/*
 * Shows a string array as one line of quoted items and parses such a line back into an array, so
 * an argument list can be edited as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace GUILib.Converters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class StringArrayToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var arguments = value as string[];
            if (arguments == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            foreach (var item in arguments)
            {
                // Each item gets quotes and a trailing space, so {"a b", "c"} becomes "a b" "c"
                // with a final space. An empty array gives an empty string.
                sb.Append("\"" + item + "\" ");
            }

            return sb.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertValueBack(value as string);
        }

        public static string[] ConvertValueBack(string value)
        {
            // Null or empty text gives null rather than an empty array.
            if (string.IsNullOrEmpty(value))
            {
                // arguments are not defined
                return null;
            }

            // trim leading and trailing white spaces
            value = value.Trim();

            var tokens = new List<string>();
            // Splitting on quotes leaves the quoted items plus the whitespace between them, which
            // the filter drops. Unquoted text stays one token, and a quote inside an item splits
            // it.
            var arr = value.Split('\"');
            foreach (var item in arr)
            {
                if (string.IsNullOrWhiteSpace(item))
                {
                    // filter out empty items
                    continue;
                }

                tokens.Add(item);
            }

            return tokens.ToArray();
        }
    }
}

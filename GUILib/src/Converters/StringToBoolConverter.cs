/*
 * Reads loose yes/no style text as a bool and writes a bool back as lowercase true or false text.
 * The static methods hold the logic so other code can call them directly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace GUILib.Converters
{
    [ValueConversion(typeof(bool), typeof(string))]
    public class StringToBoolConverter : IValueConverter
    {
        static readonly string[] __TrueValues = { "on", "yes", "true", "y" };

        static readonly string[] __FalseValues = { "off", "no", "false", "n" };

        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            return Convert((value as string)?.Trim());
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            var val = value as IConvertible;

            // Only a bool produces text; any other value, including null, gives an empty string.
            if (val is bool)
            {
                var boolVal = (bool)val;

                return ConvertBack(boolVal);
            }

            return string.Empty;
        }

        public static bool Convert(string value)
        {
            if (value != null)
            {
                var trimmedValue = value.Trim();

                bool result;
                // bool.TryParse covers true and false in any letter case; after that, the word
                // lists are compared ignoring case.
                if (bool.TryParse(trimmedValue, out result))
                {
                    return result;
                }
                
                if (__TrueValues.Any(val => val.Equals(trimmedValue, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
                
                if (__FalseValues.Any(val => val.Equals(trimmedValue, StringComparison.OrdinalIgnoreCase)))
                { 
                    return false;
                }

                // Unrecognized text falls back to false, as null input does, so "maybe" gives
                // false.
                return false;
            }

            return false;
        }

        public static string ConvertBack(bool value)
        {
            // bool.ToString gives True or False, which is lowered to match the forms that Convert
            // accepts.
            return value.ToString().ToLower();
        }
    }
}

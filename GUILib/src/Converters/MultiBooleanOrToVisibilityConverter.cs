/*
 * Combines several bound booleans with a logical OR and maps the result to a Visibility. The
 * converter parameter can choose Hidden over Collapsed or invert the result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Linq;

namespace GUILib.Converters
{
    public class MultiBooleanOrToVisibilityConverter : IMultiValueConverter
    {
        private bool CheckParamTypes(object[] values)
        {
            return values.All(value => value is bool);
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or empty array gives null instead of a Visibility, and so does any value that
            // is not a bool, such as an unset binding.
            if (values == null || values.Length < 1 || 
                CheckParamTypes(values) == false)
            {
                return null;
            }

            // convert to visibility
            var booleanValue      = values.Any(value => (bool)value);
            var visibilityIfFalse = Visibility.Collapsed;
            if (parameter != null && parameter.ToString() == "hidden") { visibilityIfFalse = Visibility.Hidden; }
            // The parameter is matched exactly, so only one of hidden or reverse can apply. For
            // example, [false, true] gives Visible, or Collapsed with reverse.
            if (parameter != null && parameter.ToString() == "reverse") { booleanValue = !booleanValue; }

            return booleanValue 
                   ? Visibility.Visible
                   : visibilityIfFalse;
        }

        public object[] ConvertBack(
            object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

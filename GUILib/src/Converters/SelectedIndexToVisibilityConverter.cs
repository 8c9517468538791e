/*
 * Maps a selection index to Visibility: visible when something is selected (index 0 or more),
 * collapsed when nothing is. A reverse parameter swaps the two.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GUILib.Converters
{
    [ValueConversion(typeof(int), typeof(Visibility))]
    public class SelectedIndexToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int selectedIndex;
            // Input that is null or not an int is treated as no selection and always collapses,
            // even with reverse.
            if (value != null && value is int)
            {
                selectedIndex = (int)value;
            }
            else
            {
                return Visibility.Collapsed;
            }

            var reverse = parameter as string;
            if (reverse != null && reverse == "reverse")
            {
                // With reverse, the no-selection index -1 gives Visible.
                return (selectedIndex < 0) ? Visibility.Visible : Visibility.Collapsed;
            }

            return (selectedIndex >= 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

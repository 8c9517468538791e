/*
 * Converts numeric text to a double and formats a double back as a whole number with thousands
 * separators.
 */
namespace GUILib
{
    using System;
    using System.Windows.Data;


    [ValueConversion(typeof(double), typeof(String))]
    public class IntToLBAConv : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string  strVal = value as string;
            if (strVal is null)
                return 0;
            double dblOut;
            // NumberStyles.Number accepts group separators in the current culture, so "1,024"
            // parses to 1024. Text that fails to parse leaves the result at 0.
            double.TryParse(strVal, System.Globalization.NumberStyles.Number, null, out dblOut);
            return dblOut;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast truncates toward zero, so 1024.7 becomes "1,024" under a comma-grouping
            // culture.
            return ((Int64)(double)value).ToString("N0");
        }
    }
}

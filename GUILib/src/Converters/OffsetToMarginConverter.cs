/*
 * Turns a double offset into a Thickness with only a left or a right margin set, optionally adding
 * a base margin parsed from the converter parameter. NaN or infinite offsets are ignored, which
 * leaves just the base margin.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GUILib.Converters
{
    public class OffsetToMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any input that is not a double, including null, gives a zero margin.
            if (!(value is double))
            {
                return new Thickness(0);
            }

            var offSet = (double)value;
            var marginR = 0.0;
            var marginL = 0.0;

            var paramString = parameter as string;
            // Without a parameter, the offset alone becomes the right margin.
            if (string.IsNullOrWhiteSpace(paramString))
            {
                if (double.IsInfinity(offSet) || double.IsNaN(offSet))
                {
                    return new Thickness(0);
                }
                else
                {
                    return new Thickness(0, 0, offSet, 0);
                }
            }
            else
            {
                // A parameter ending in l puts the margin on the left. The text minus its last two
                // characters is parsed as the base, and a failed parse leaves the base at 0.
                if (paramString[paramString.Length-1] == 'l')
                {
                    double.TryParse(paramString.Substring(0, paramString.Length-2), out marginL);
                    if (!(double.IsInfinity(offSet) || double.IsNaN(offSet)))
                    {
                        marginL += offSet;
                    }

                    return new Thickness(marginL, 0, 0, 0);
                }
                else 
                {
                    if (paramString[paramString.Length-1] == 'r')
                    {
                        double.TryParse(paramString.Substring(0, paramString.Length-2), out marginR);
                    }
                    else
                    {
                        // A parameter with no side suffix is parsed whole as a right-margin base.
                        // For example, "4" with an offset of 10 gives a right margin of 14.
                        double.TryParse(paramString, out marginR);
                    }

                    if (!(double.IsInfinity(offSet) || double.IsNaN(offSet)))
                    {
                        marginR += offSet;
                    }

                    return new Thickness(0, 0, marginR, 0);
                }
            }
        }

        public object ConvertBack(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

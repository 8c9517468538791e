/*
 * Computes the size left for one grid element. The first value is the total, the second is a
 * fallback minimum, and each later value is a sibling size to subtract.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GUILib.Converters
{
    public class MultipleElementsGridSplitterSizeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 0)
            {
                return 0;
            }

            var value = 0d;
            double.TryParse(values[0].ToString() ?? "0", out value);

            // With fewer than three values there is no sibling to subtract, so the result is 0.
            if (values.Length <= 2)
            {
                return 0;
            }

            var minSize = 0d;
            double.TryParse(values[1]?.ToString() ?? "0", out minSize);

            var otherElementsSize = 0d;
            for (var i = 2; i < values.Length; i++)
            {
                var elementSize = 0d;
                double.TryParse(values[i]?.ToString() ?? "0", out elementSize);
                otherElementsSize += elementSize;
            }

            // With total 300, minimum 50 and siblings 100 and 80, 300 is greater than 180, so the
            // result is 120. With a total of 150 the minimum 50 is returned. Values that fail to
            // parse count as 0.
            return (value > otherElementsSize)
                ? (value - otherElementsSize)
                : minSize;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Not implemented");
        }
    }
}

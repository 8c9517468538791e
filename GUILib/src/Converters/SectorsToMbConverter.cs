/*
 * Converts a sector count into megabytes for display, using 512-byte sectors and the binary
 * megabyte multiplier from SizeType.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Common;

namespace GUILib.Converters
{
    [ValueConversion(typeof(long), typeof(long))]
    public class SectorsToMbConverter : IValueConverter
    {
        private const int SECTOR_SIZE = 512;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            long sectorCount;
            // Anything but a boxed long gives 0.
            if (value is long)
                sectorCount = (long)value;
            else
                return 0;

            // Integer division truncates, so counts below one megabyte show as 0.
            return (sectorCount * SECTOR_SIZE) / SizeType.MBytes.GetBinaryMultiplier();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

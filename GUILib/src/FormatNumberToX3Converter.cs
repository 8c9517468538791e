/*
 * Formats integer values as uppercase hexadecimal text padded to at least three digits. Other
 * values fall back to their own string form.
 */
namespace GUILib
{
    using System;
    using System.Windows.Data;

    public class FormatNumberToX3Converter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null input throws instead of producing text.
            if(value is null)
            {
                throw new ArgumentNullException("value");
            }

            // The X3 format only sets a minimum width: 10 becomes "00A", while 0x1234 stays
            // "1234". Negative signed values appear as two's complement at their type's width, so
            // an sbyte of -1 becomes "FF" and an int of -1 becomes "FFFFFFFF".
            if (value is byte)
            {
                return ((byte)value).ToString("X3");
            }
            else if (value is sbyte)
            {
                return ((sbyte)value).ToString("X3");
            }
            else if (value is Int16)
            {
                return ((Int16)value).ToString("X3");
            }
            else if (value is UInt16)
            {
                return ((UInt16)value).ToString("X3");
            }
            else if (value is int)
            {
                return ((int)value).ToString("X3");
            }
            else if (value is uint)
            {
                return ((uint)value).ToString("X3");
            }
            else if (value is long)
            {
                return ((long)value).ToString("X3");
            }
            else if (value is ulong)
            {
                return ((ulong)value).ToString("X3");
            }
            // Non-integer values such as double or string are returned unformatted through
            // ToString.
            return value.ToString();
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

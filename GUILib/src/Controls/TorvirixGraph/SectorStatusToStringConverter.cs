using System;
using System.Globalization;
using System.Windows.Data;

namespace GUILib.Controls.TorvirixGraph
{
    class SectorStatusToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not SectorStatus)
            {
                return "";
            }

            // value is typed as object, so this returns the enum member name, not the localised
            // text from SectorStatusExtensions.
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

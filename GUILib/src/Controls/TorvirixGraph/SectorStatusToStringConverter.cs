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

            // The enum's own ToString hides the extension, so it is called statically for the
            // localised text.
            return SectorStatusExtensions.ToString((SectorStatus)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

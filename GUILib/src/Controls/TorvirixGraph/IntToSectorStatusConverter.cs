/*
 * A one-way WPF value converter that sorts an integer time in milliseconds into a SectorStatus,
 * using the same thresholds as SectorStatusExtensions.ToStatus.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GUILib.Controls.TorvirixGraph
{
    [ValueConversion(typeof(int), typeof(SectorStatus))]
    class IntToSectorStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int time;
            if (value is int val)
            {
                time = val;
            }
            else
            {
                // Anything that is not a boxed int, null included, shows as Unreadable.
                return SectorStatus.Unreadable;
            }
            
            if (time < 0)
            {
                return SectorStatus.Unreadable;
            }

            if (time > 0 && time <= 10)
            {
                return SectorStatus.Good;
            }

            if (time > 10 && time < 100)
            {
                return SectorStatus.WithDelay;
            }
            // Zero matches none of the ranges and falls through to Unstable, as do values of 100
            // and above; e.g. 10 is Good and 11 is WithDelay.
            return SectorStatus.Unstable;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

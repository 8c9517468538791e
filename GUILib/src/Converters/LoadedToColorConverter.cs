/*
 * Picks a brush for a SpeedLevel: green for Fastest, orange for Average, red for Slowest and grey
 * for any other value. A new brush is created on every call.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

using GUILib.Enums;

namespace GUILib.Converters
{
	[ValueConversion(typeof(SpeedLevel), typeof(SolidColorBrush))]
	public class LoadedToColorConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The value must be a boxed SpeedLevel. For null or any other type, the unboxing cast
			// throws.
			switch ( (SpeedLevel)value )
			{
				case SpeedLevel.Fastest:
					return new SolidColorBrush(Color.FromRgb(23, 168, 41));
				case SpeedLevel.Average:
					return new SolidColorBrush(Color.FromRgb(230, 145, 30));
				case SpeedLevel.Slowest:
					return new SolidColorBrush(Color.FromRgb(220, 30, 30));
				default:
					return new SolidColorBrush(Color.FromRgb(100, 100, 100));
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}

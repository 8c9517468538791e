using System;
using System.Windows.Data;

namespace GUILib.Converters
{
	/// <summary>
	/// Converts a scale factor to whether zooming out is possible: ZoomableBorder never scales
	/// below 1, so only a scale above 1 can be reduced.
	/// </summary>
	[ValueConversion(typeof(double), typeof(bool))]
	public class ScalePointsToZoomOutEnablingConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return value is double scale && scale > 1;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}

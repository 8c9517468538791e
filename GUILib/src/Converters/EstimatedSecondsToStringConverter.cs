using System;
using System.Windows.Data;

namespace GUILib.Converters
{
	/// <summary>
	/// Shows a remaining time in seconds as localized hours, minutes and seconds
	/// (UIHelper.EstimatedSecondsToString).
	/// </summary>
	[ValueConversion(typeof(long), typeof(string))]
	public class EstimatedSecondsToStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return UIHelper.EstimatedSecondsToString((long)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}

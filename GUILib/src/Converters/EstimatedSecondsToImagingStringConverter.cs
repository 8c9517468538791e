/*
 * Formats an estimated time in seconds for display, taking the seconds and a second count from a
 * multi-binding. Only when the time exceeds 100 hours and the count exceeds 10 does it return a
 * fixed text. Otherwise it hands the seconds to an EstimatedSecondsToStringConverter built once
 * per instance.
 */
using System;
using System.Text;
using System.Windows.Data;

using GUILib.Extensions;

namespace GUILib.Converters
{
	[ValueConversion(typeof(long), typeof(string))]
	public class EstimatedSecondsToImagingStringConverter : IMultiValueConverter
	{
		public EstimatedSecondsToImagingStringConverter()
		{
			__EstimatedConverter = new EstimatedSecondsToStringConverter();
		}

		/// <summary>
		/// 360000 seconds is 100 hours (360000 / 3600).
		/// </summary>
		public const int HUNDED_HOURS = 360000;

		public const int ERRORS_COUNT = 10;

		#region IMultiValueConverter Members

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Both values must be boxed longs, or the unboxing casts throw InvalidCastException.
			long seconds = (long)values[0];
			
			if ( seconds > HUNDED_HOURS && (long)values[1] > ERRORS_COUNT )
			{
				return ">100 hours";
			}

			return __EstimatedConverter.Convert(seconds, targetType, null, culture);
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion

		private readonly EstimatedSecondsToStringConverter __EstimatedConverter;
	}
}

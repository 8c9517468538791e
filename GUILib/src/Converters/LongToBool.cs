using System;
using System.Windows.Data;

namespace GUILib.Converters
{
	/// <summary>
	///   Converts <see cref="Int64"/> to boolean and back.
	///   Boolean value is True if Int64 value is greater then zero.
	/// </summary>
	[ValueConversion(typeof(long), typeof(bool))]
	public class LongToBool : IValueConverter
	{
		/// <summary>
		/// Only a boxed long counts; int or other numeric types give false, null gives null.
		/// </summary>
		public object? Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
			{
				return null;
			}

			long longValue;
			if (value is long)
			{
				longValue = (long)value;
			}
			else
			{
				
				return false;
			}

			return longValue > 0;
		}

		/// <summary>
		///   Converts <see cref="Boolean"/> into <see cref="Int64"/>.
		///   If <paramref name="value"/> is true value will become '1', else '0'.
		/// </summary>
		public object? ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			bool boolValue = false;
			int passThroughValue;

			if (value is bool)
			{
				boolValue = (bool)value;
				passThroughValue = 1;
			}
			else
			{
				passThroughValue = 0;
			}

			// Non-bool input yields 0L, true yields 1L, false 0L; the result is always a long.
			return (passThroughValue & (boolValue ? 1 : 0)) == 0 ? 0L : 1L;
		}
	}
}

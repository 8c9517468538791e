/*
 * Turns a short or int into a bool that is true only for positive values. With the parameter
 * "SaveNonZeroState", Convert remembers the last non-zero value it saw, and ConvertBack returns
 * that value for true.
 */
using System;
using System.Windows.Data;

namespace GUILib.Converters
{
	[ValueConversion(typeof(int), typeof(bool))]
	public class IntToBoolConverter : IValueConverter
	{
		/// <summary>
		///   If value is True, previous non-zero value will be returned
		/// </summary>
		int __PreviousNonZeroValue = 0;

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if ( value == null )
			{
				return null;
			}

			int intValue;
			if ( value is short )
			{
				short shortValue = (short)value;
				intValue = shortValue;
			}
			else
			{
				// Any value other than a short must be a boxed int, or this cast throws.
				intValue = (int)value;
			}

			if ( parameter as string == "SaveNonZeroState" && intValue != 0 )
			{
				__PreviousNonZeroValue = intValue;
			}

			return intValue > 0;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			int parameterValue = 1;
			if ( parameter as string == "SaveNonZeroState" && __PreviousNonZeroValue != 0 )
			{
				parameterValue = __PreviousNonZeroValue;
			}

			// Example: Convert sees 5 with the parameter, then ConvertBack(true) returns 5.
			// Without the parameter, true gives 1. False always gives 0.
			return (bool)value ? parameterValue : 0;
		}
	}
}

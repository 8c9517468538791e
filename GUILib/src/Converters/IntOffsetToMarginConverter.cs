/*
 * Builds a Thickness from an int offset and a string parameter. A trailing 'l' puts the parameter
 * number plus the offset on the left. Any other parameter puts the sum on the right, and a missing
 * or blank parameter leaves just the offset on the right.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace GUILib.Converters
{
	public class IntOffsetToMarginConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			int offset;
			
			if ( value is int )
			{
				offset = (int)value;
			}
			else
			{
				// Non-int values, including null, give a zero margin.
				return new Thickness(0.0);
			}
			
			int rightSide = 0, leftSide = 0;

			string sParameter = parameter as string;

			bool isValid = !string.IsNullOrWhiteSpace(sParameter);

			if ( isValid == false )
			{
				return new Thickness(0.0, 0.0, offset, 0.0);
			}

			// Example: offset 5 with "10l" gives Thickness(15,0,0,0), while "10r" or "10" gives
			// (0,0,15,0).
			if (sParameter[sParameter.Length-1] == 'l')
			{
				// TryParse leaves 0 when the prefix is not a number, so "xl" yields only the
				// offset.
				int.TryParse(sParameter.Substring(0, sParameter.Length-1), out leftSide);
				leftSide += offset;
				return new Thickness(leftSide, 0, 0, 0);
			}

		
			if ( sParameter[sParameter.Length-1] == 'r' )
			{
				int.TryParse(sParameter.Substring(0, sParameter.Length-1), out rightSide);
			}
			else
			{
				int.TryParse(sParameter, out rightSide);
			}

			if ( double.IsInfinity(offset) == false && double.IsNaN(offset) == false )
			{
				rightSide += offset;
			}

			return new Thickness(0.0, 0.0, rightSide, 0.0);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}

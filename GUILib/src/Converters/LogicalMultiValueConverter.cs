/*
 * Combines the bools of a multi-binding with And, Or or Xor, chosen by a case-insensitive string
 * parameter, and uses And when no string is given. It returns null when there are no values or
 * when any value is not a bool. It stops early once And meets false or Or meets true.
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace GUILib.Converters
{
	public class LogicalMultiValueConverter : IMultiValueConverter
	{
		#region Nested Type: LogicalOperator

		private enum LogicalOperator { And, Or, Xor }

		#endregion

		public object? Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if ( values == null || values.Length < 1 )
			{
				return null;
			}

			bool[] booleanValues;

			try
			{
				// Cast is lazy, so ToArray forces the unboxing inside the try. A null or non-bool
				// element throws there, and the catch turns that into a null result.
				booleanValues = values.Cast<bool>().ToArray();
			}
			catch ( Exception )
			{
				return null;
			}

			LogicalOperator logicalOperator = LogicalOperator.And;
			
			string? stringParameter = parameter as string;
			if ( stringParameter != null )
			{
				stringParameter = stringParameter.ToLower();

				switch ( stringParameter )
				{
					case "and":
						logicalOperator = LogicalOperator.And;
						break;
					case "or":
						logicalOperator = LogicalOperator.Or;
						break;
					case "xor":
						logicalOperator = LogicalOperator.Xor;
						break;
					default:
						// Any other string, such as "nand", throws instead of falling back to And.
						throw new ArgumentOutOfRangeException();
				}
			}

			// Example: {true, false, true} gives false for And, true for Or, and false for Xor
			// (true^false is true, then ^true is false).
			bool resultValue = booleanValues[0];

			for ( int i = 1; i < booleanValues.Length; i++ )
			{
				switch ( logicalOperator )
				{
					case LogicalOperator.And:
						// The check looks at the running result before element i is folded in.
						// With {false, x}, And returns false without reading x.
						if ( resultValue == false )
						{
							return false;
						}

						resultValue &= booleanValues[i];
						break;
					case LogicalOperator.Or:
						if ( resultValue )
						{
							return true;
						}

						resultValue |= booleanValues[i];
						break;
					case LogicalOperator.Xor:
						resultValue ^= booleanValues[i];
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			return resultValue;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}

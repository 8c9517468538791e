/*
 * Maps EWF compression levels to a 0/1 index and back. Fast and Best read as 1, while every other
 * level, and any value that is not a level, reads as 0.
 */
using System;
using System.Windows.Data;

using EWFLib;

namespace GUILib.Converters
{
	public class EWFCompressionConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if ( value is EWFCompressionLevel )
			{
				EWFCompressionLevel level = (EWFCompressionLevel)value;

				return level == EWFCompressionLevel.Fast || level == EWFCompressionLevel.Best ? 1 : 0;
			}

			return 0;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if ( value is int )
			{
				// Only 1 maps back to a real level. A Fast level shown as 1 therefore returns as
				// Best after a round trip.
				if ( (int)value == 1 )
				{
					return EWFCompressionLevel.Best;
				}
			}

			return EWFCompressionLevel.None;
		}

		#endregion
	}
}

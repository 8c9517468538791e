/*
 * Holds a WPF font description that cannot be changed after construction. Family, size, style,
 * weight and stretch are set once by the constructor and then exposed only through getters.
 */
using System.Windows;
using System.Windows.Media;

namespace Common
{
	public class FontInformation
	{
		/// <summary>
		/// No checks are made, so a null family or a zero or negative size is stored as given.
		/// </summary>
		public FontInformation(FontFamily fontFamily, double fontSize, FontStyle fontStyle, FontWeight fontWeight, FontStretch fontStretch)
		{
			__FontFamily = fontFamily;
			__FontSize = fontSize;
			__FontStyle = fontStyle;
			__FontWeight = fontWeight;
			__FontStretch = fontStretch;
		}

		public FontFamily FontFamily
		{
			get { return __FontFamily; }
		}

		public double FontSize
		{
			get { return __FontSize; }
		}

		public FontStyle FontStyle
		{
			get { return __FontStyle; }
		}

		public FontWeight FontWeight
		{
			get { return __FontWeight; }
		}

		public FontStretch FontStretch
		{
			get { return __FontStretch; }
		}

		/// <summary>
		/// All the fields are readonly, so an instance keeps its values for its whole lifetime.
		/// </summary>
		private readonly FontFamily __FontFamily;
		private readonly double __FontSize;
		private readonly FontStyle __FontStyle;
		private readonly FontWeight __FontWeight;
		private readonly FontStretch __FontStretch;
	} // FontInformation
} // Common

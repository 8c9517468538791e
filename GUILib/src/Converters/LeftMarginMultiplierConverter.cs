/*
 * Indents a TreeViewItem by Length times its depth from TreeViewItemExtensions.GetDepth, as a
 * left-only margin. Anything that is not a TreeViewItem gets a zero margin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using GUILib.Extensions;

namespace GUILib.Converters
{
	public class LeftMarginMultiplierConverter : IValueConverter
	{
		/// <summary>
		/// Defaults to 0, which gives no indent. Example: Length 19 at depth 2 gives a left margin
		/// of 38.
		/// </summary>
		public double Length
		{ get; set; }

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			TreeViewItem? item = value as TreeViewItem;

			if (item == null)
			{
				return new Thickness(0);
			}

			return new Thickness(Length * TreeViewItemExtensions.GetDepth(item), 0, 0, 0);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new System.NotImplementedException();
		}
	}
}

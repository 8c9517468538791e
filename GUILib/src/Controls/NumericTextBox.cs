/*
 * A text box for 64-bit integers. The base class handles input, and this subclass supplies Int64
 * parsing and formatting plus Minimum and Maximum dependency properties. Those properties default
 * to the whole Int64 range and update bound sources on every change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GUILib.Controls
{
	public class NumericTextBox : NumericTextBoxBase<Int64> {
		public static readonly DependencyProperty MaximumProperty
			= DependencyProperty.Register("Maximum", typeof(Int64), typeof(NumericTextBox),
				new FrameworkPropertyMetadata(Int64.MaxValue) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

		public static readonly DependencyProperty MinimumProperty
			= DependencyProperty.Register("Minimum", typeof(Int64), typeof(NumericTextBox),
				new FrameworkPropertyMetadata(Int64.MinValue) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

		public override Int64 Maximum {
			get { return (Int64)GetValue(MaximumProperty); }
			set { SetValue(MaximumProperty, value); }
		}

		public override Int64 Minimum {
			get { return (Int64)GetValue(MinimumProperty); }
			set { SetValue(MinimumProperty, value); }
		}

		/// <summary>
		/// Parses with the stored culture and NumberStyles.Number, so group separators and a sign
		/// are accepted, then scales the value by the multiplier. Text that cannot be parsed gives
		/// null.
		/// </summary>
		protected override Int64? Parse(int multiplier, string text) {
			Int64 value;
			if (Int64.TryParse(text, System.Globalization.NumberStyles.Number, __Culture, out value)) {
				return multiplier == 1 ? value : value * multiplier;
			}
			return null;
		}

		protected override string GetFormattedText(Int64 value) {
			return value.ToString(Format);
		}
	}
}

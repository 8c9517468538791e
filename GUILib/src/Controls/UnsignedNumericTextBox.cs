/*
 * Specializes the numeric text box for ulong: Minimum and Maximum are dependency properties that
 * default to the full ulong range and push bound changes on every change. Parsing uses the base
 * number style and culture, and formatting uses the base Format string.
 */
using System.Windows;
using System.Windows.Data;

namespace GUILib.Controls
{
    public class UnsignedNumericTextBox : NumericTextBoxBase<ulong>
    {
        /// <summary>Максимальное значение</summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", 
            typeof(ulong), 
            typeof(UnsignedNumericTextBox),
            new FrameworkPropertyMetadata(ulong.MaxValue) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        /// <summary>Минимальное значение</summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", 
            typeof(ulong), 
            typeof(UnsignedNumericTextBox),
            new FrameworkPropertyMetadata(ulong.MinValue) { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        /// <summary>Максимальное значение</summary>
        public override ulong Maximum { get { return (ulong)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        /// <summary>Минимальное значение</summary>
        public override ulong Minimum { get { return (ulong)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }

        protected override ulong? Parse(int multiplier, string text)
        {
            ulong val;
            // NumberStyles.Number allows group separators, so N0 text such as "12,000" parses back
            // in a comma-grouping culture; a multiplier of 1 returns the parsed value unchanged,
            // otherwise it is multiplied, so "12" with 1000 gives 12000.
            if (ulong.TryParse(text, NUMBER_STYLE, __Culture, out val))
                return (ulong)(multiplier==1 ? (long)val : (long)val * multiplier);
            // Any text TryParse rejects, such as the empty string left when the input was only
            // "k", yields null.
            return null;
        }

        protected override string GetFormattedText(ulong value)
        {
            // Uses the instance Format, "N0" unless changed.
            return value.ToString(Format);
        }
    }
}

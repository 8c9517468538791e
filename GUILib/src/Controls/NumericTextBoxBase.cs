/*
 * Provides a TextBox base class for numbers of a struct type T, with range limits, optional
 * clamping and error colouring; subclasses supply parsing and formatting. Every text change runs
 * CheckValue. CheckValue parses the text through GetNumberValue, which strips spaces and a k/t, m
 * or g/b suffix into a multiplier, and then through the subclass Parse. It then applies or clears
 * the error brushes and message. On focus loss, or through Update, the value is clamped when the
 * Autofix flags are set and the text is rewritten with GetFormattedText, which triggers the
 * text-change check again.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUILib.Controls
{
    /// <summary>
    /// T must be comparable because every range check and clamp uses CompareTo.
    /// </summary>
    public abstract class NumericTextBoxBase<T> : TextBox where T:struct, IComparable<T>
    {
        /// <summary>
        /// When true, a value below Minimum is replaced by Minimum on focus loss; the default false
        /// leaves the value and only shows the error.
        /// </summary>
        public static readonly DependencyProperty AutofixMinConstraintProperty = DependencyProperty.Register("AutofixMinConstraint", typeof(bool), typeof(NumericTextBoxBase<T>), new UIPropertyMetadata(false));
        public static readonly DependencyProperty AutofixMaxConstraintProperty = DependencyProperty.Register("AutofixMaxConstraint", typeof(bool), typeof(NumericTextBoxBase<T>), new UIPropertyMetadata(false));

        /// <summary>
        /// Default error colours are red text and a red border over a transparent background;
        /// SetErrorStyle applies them as local values.
        /// </summary>
        public static readonly DependencyProperty ErrorForegroundProperty = DependencyProperty.Register("ErrorForeground", typeof(SolidColorBrush), typeof(NumericTextBoxBase<T>), new PropertyMetadata(new SolidColorBrush(Color.FromRgb(255, 0, 0))));
        public static readonly DependencyProperty ErrorBackgroundProperty = DependencyProperty.Register("ErrorBackground", typeof(SolidColorBrush), typeof(NumericTextBoxBase<T>), new PropertyMetadata(new SolidColorBrush(Colors.Transparent)));
        public static readonly DependencyProperty ErrorBorderBrushProperty = DependencyProperty.Register("ErrorBorderBrush", typeof(SolidColorBrush), typeof(NumericTextBoxBase<T>), new PropertyMetadata(new SolidColorBrush(Color.FromRgb(255, 0, 0))));

        /// <summary>
        /// Each change of the message is copied into ToolTip through ErrorMessageChanged.
        /// </summary>
        public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register("ErrorMessage", typeof(string), typeof(NumericTextBoxBase<T>), new PropertyMetadata(null, new PropertyChangedCallback(ErrorMessageChanged)));

        protected const NumberStyles NUMBER_STYLE = NumberStyles.Number;

        /// <summary>
        /// The largest multiplier, one billion, still fits in int, the multiplier type passed to
        /// Parse.
        /// </summary>
        private const int K_MULTIPLIER = 1000;
        private const int M_MULTIPLIER = 1000 * 1000;
        private const int G_MULTIPLIER = 1000 * 1000 * 1000;
        private static readonly string[] __KSuffixes = { "k", "t" };
        private static readonly string[] __GSuffixes = { "g", "b" };
        private const string M_SUFFIX = "m";

        /// <summary>
        /// Subclasses use this for parsing; it is captured once, when the control is created.
        /// </summary>
        protected readonly CultureInfo __Culture = CultureInfo.CurrentCulture;

        /// <summary>Конструктор</summary>
        public NumericTextBoxBase()
        {
            // Select-all on focus, clamp and reformat on focus loss, validate on every edit.
            GotFocus += GotFocus_Event;
            LostFocus += LostFocus_Event;
            TextChanged += NumericTextBox_TextChanged;
        }

        #region Свойства для привязки

        /// <summary>
        /// Abstract so each subclass can register its own typed dependency properties with its own
        /// defaults.
        /// </summary>
        public abstract T Maximum { get; set; }
        public abstract T Minimum { get; set; }

        public string ErrorMessage
        {
            get { return (string)GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }

        public bool AutofixMinConstraint
        {
            get { return (bool)GetValue(AutofixMinConstraintProperty); }
            set { SetValue(AutofixMinConstraintProperty, value); }
        }

        public bool AutofixMaxConstraint
        {
            get { return (bool)GetValue(AutofixMaxConstraintProperty); }
            set { SetValue(AutofixMaxConstraintProperty, value); }
        }

        /// <summary>
        /// Plain field, not a dependency property, so it cannot be bound; the default N0 writes
        /// group separators and no fraction digits.
        /// </summary>
        private string __Format = "N0";
        /// <summary>Числовой формат</summary>
        public string Format
        {
            get { return __Format; }
            set { __Format = value; }
        }
        #endregion

        /// <summary>На экране задано значение, некорректное с точки зрения заданных ограничений и/или типа переменной</summary>
        public bool WrongValue
        {
            // Reading this runs CheckValue, so it also updates the error style as a side effect.
            get { return !CheckValue(); }
        }

        /// <summary>Текущее числовое значение типа Nullable. Если значение определить не удалось или оно не попадает в диапазон, то - null</summary>
        public T? Value
        {
            // Returns the parsed value, or null when the text cannot be parsed; nothing here
            // compares it to Minimum or Maximum.
            get { return GetNumberValue(); }
        }

        /// <summary>Окраска при выходе за допустимый диапазон</summary>
        public SolidColorBrush ErrorForeground
        {
            get { return (SolidColorBrush)GetValue(ErrorForegroundProperty); }
            set { SetValue(ErrorForegroundProperty, value); }
        }
        /// <summary>Краска ошибки</summary>
        public SolidColorBrush ErrorBackground
        {
            get { return (SolidColorBrush)GetValue(ErrorBackgroundProperty); }
            set { SetValue(ErrorBackgroundProperty, value); }
        }
        /// <summary>Краска границы ошибки</summary>
        public SolidColorBrush ErrorBorderBrush
        {
            get { return (SolidColorBrush)GetValue(ErrorBorderBrushProperty); }
            set { SetValue(ErrorBorderBrushProperty, value); }
        }

        /// <summary>Событие получения фокуса
        /// Выделяет текст</summary>
        private void GotFocus_Event(object sender, RoutedEventArgs e)
        {
            // Any existing selection is dropped first, and SelectAll is queued on the dispatcher
            // so it runs after the current focus handling instead of inside it.
            if (SelectedText != "") Select(0, 0);
            Dispatcher.InvokeAsync(new Action(SelectAll));
        }

        /// <summary>Потеря фокуса</summary>
        private void LostFocus_Event(object sender, RoutedEventArgs e)
        {
            var value = GetNumberValue();
            // Unparseable text is left as typed and not reformatted; the message separates blank
            // text from text with other content.
            if (value == null)
            {
                SetErrorStyle(string.IsNullOrWhiteSpace(Text)
                    ? Common.Str.Get("ValidationError_IsRequired")
                    : Common.Str.Get("ValidationError_ContainsIllegalChars"));
                return;
            }
            // Example: Minimum 10, Maximum 100, AutofixMaxConstraint true, text "250": the value
            // becomes 100, passes the range check, and the text is rewritten as "100".
            value = AutofixValue(value.Value, Minimum, Maximum);
            // Without clamping, an out-of-range value keeps the error style set by IfValueInRange,
            // yet its text is still reformatted.
            if (IfValueInRange(value.Value, Minimum, Maximum)) ClearErrorStyle();
            // Setting Text raises TextChanged, so CheckValue runs again on the new text.
            Text = GetFormattedText(value.Value);
        }

        private T AutofixValue(T value, T min, T max)
        {
            var new_val = value;
            // Max is applied before min, so with both flags set and Maximum below Minimum the
            // result is Minimum: with min 50 and max 10, a value of 30 becomes 10 and then 50.
            if (AutofixMaxConstraint && new_val.CompareTo(max) > 0)
                new_val = max;
            if (AutofixMinConstraint && new_val.CompareTo(min) < 0)
                new_val = min;
            return new_val;
        }

        /// <summary>Проверяет, находится ли введенное значение в допустимом диапазоне.</summary>
        /// <param name="val">Проверяемое значение</param>
        /// <param name="min">Минимально допустимое значение</param>
        /// <param name="max">Максимально допустимое значение</param>
        /// <returns></returns>
        private bool IfValueInRange(T val, T min, T max)
        {
            // Sets the error style itself on failure, passing the violated bound to the message;
            // it never clears the style on success, so callers do that.
            if (val.CompareTo(min) < 0)
            {
                SetErrorStyle(Common.Str.Get("ValidationError_IsLessThanMin", min));
                return false;
            }
            if (val.CompareTo(max) > 0)
            {
                SetErrorStyle(Common.Str.Get("ValidationError_IsGreaterThanMax", max));
                return false;
            }
            return true;
        }
        private T? GetNumberValue()
        {
            int multiplier = 1;
            // Lowercasing makes suffixes case-insensitive, and removing spaces lets "12 K" become
            // "12k", which ends with k, giving multiplier 1000 and str "12"; the unsigned subclass
            // then returns 12000.
            string str = Text.ToLowerInvariant().Replace(" ", "");
            // Only one suffix is taken, checked in the order k, t, m, g, b; the first that matches
            // the end wins.
            if (str.EndsWith(__KSuffixes[0]))
            {
                multiplier = K_MULTIPLIER;
                str = str.Replace(__KSuffixes[0], "");
            }
            else if (str.EndsWith(__KSuffixes[1]))
            {
                multiplier = K_MULTIPLIER;
                str = str.Replace(__KSuffixes[1], "");
            }
            else
            if (str.EndsWith(M_SUFFIX))
            {
                multiplier = M_MULTIPLIER;
                str = str.Replace(M_SUFFIX, "");
            }
            else if (str.EndsWith(__GSuffixes[0]))
            {
                multiplier = G_MULTIPLIER;
                str = str.Replace(__GSuffixes[0], "");
            }
            else if (str.EndsWith(__GSuffixes[1]))
            {
                multiplier = G_MULTIPLIER;
                str = str.Replace(__GSuffixes[1], "");
            }
            // The multiplier is passed separately so each subclass decides how to apply it to its
            // own type.
            return Parse(multiplier, str);
        }
        protected abstract T? Parse(int multiplier, string text);

        /// <summary>Проверяет введенное значение.  true - значение корректно. false - ошибка значения</summary>
        private bool CheckValue()
        {
            var value = GetNumberValue();
            if (value == null)
            {
                // Same blank-versus-illegal split as on focus loss, but here the text is never
                // changed.
                SetErrorStyle(string.IsNullOrWhiteSpace(Text)
                    ? Common.Str.Get("ValidationError_IsRequired")
                    : Common.Str.Get("ValidationError_ContainsIllegalChars"));
                return false;
            }
            // IfValueInRange has already set the error style when this returns false.
            if (!IfValueInRange(value.Value, Minimum, Maximum)) return false;
            ClearErrorStyle();
            return true;
        }
        private void NumericTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckValue();
        }

        private static void ErrorMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Clearing the message back to null in ClearErrorStyle therefore also clears the
            // tooltip.
            d.SetValue(ToolTipProperty, e.NewValue);
        }

        protected void ClearErrorStyle()
        {
            // ClearValue removes the local values set by SetErrorStyle, so the brushes fall back
            // to style or inherited values.
            ClearValue(BorderBrushProperty);
            ClearValue(ForegroundProperty);
            ClearValue(BackgroundProperty);
            ClearValue(ErrorMessageProperty);
        }
        protected void SetErrorStyle(string errorMessage)
        {
            Foreground = ErrorForeground;
            Background = ErrorBackground;
            BorderBrush = ErrorBorderBrush;
            ErrorMessage = errorMessage;
        }

        /// <summary>Обновить данные с соблюдением ограничений во вводе</summary>
        public void Update()
        {
            // The focus-loss handler ignores its arguments, so passing null event args works here.
            LostFocus_Event(this, null);
        }

        /// <summary>Максимальное значение меньше минимального</summary>
        public bool IsMaximumLessThenMinimum()
        {
            // Equal bounds return false.
            return Maximum.CompareTo(Minimum) < 0;
        }
        protected abstract string GetFormattedText(T value);
    }
}

using System;

using System.Windows;

namespace GUILib.Controls.TreeListView
{
    /// <summary>
    /// Конвертер уровня в отступ
    /// </summary>
    public class LevelToIndentConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Размер отступа
        /// </summary>
        private const double INDENT_SIZE = 19;

        /// <summary>
        /// Конвертация лвла в сдвиг
        /// </summary>
        /// <param name="o"></param>
        /// <param name="type"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            if (o == null)
                throw new ArgumentNullException("o");

            // The level is unboxed directly, so the value must be a boxed int; any other type
            // throws. Example: level 2 gives a left margin of 38.
            return new Thickness((int)o * INDENT_SIZE, 0, 0, 0);
        }

        /// <summary>
        /// Конвертация сдвига в лвл не реализуется
        /// </summary>
        /// <param name="o"></param>
        /// <param name="type"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding is one-way only; converting back always throws.
            throw new NotSupportedException();
        }

    }
}

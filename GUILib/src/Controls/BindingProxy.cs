/*
 * Keeps one arbitrary object in the Data dependency property of a Freezable, and
 * CreateInstanceCore lets Freezable make new copies of the proxy.
 */
using System.Windows;

namespace GUILib.Controls
{
    public class BindingProxy : Freezable
    {
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// Data is untyped, defaults to null and has no change callback, so storing a value
        /// triggers nothing here.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new PropertyMetadata((PropertyChangedCallback)null));
    }
}

/*
 * An insight popup whose content is an OverloadViewer, with the Provider property passing straight
 * through to that viewer. When the provider holds more than one overload, Up and Down step through
 * them, and the popup then re-lays out and repositions itself. A value converter collapses an
 * element when the count it is given is below two.
 */
using GUILib.Controls.AvalonEdit.Editing;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace GUILib.Controls.AvalonEdit.CodeCompletion
{
    public class OverloadAvalonInsightWindow : AvalonInsightWindow
    {
        public OverloadAvalonInsightWindow(TextArea textArea) : base(textArea)
        {
            __OverloadViewer.Margin = new Thickness(2, 0, 0, 0);
            Content = __OverloadViewer;
        }

        private OverloadViewer __OverloadViewer = new();
        public IOverloadProvider Provider {
            set {
                __OverloadViewer.Provider = value;
            }
            get {
                return __OverloadViewer.Provider;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Only keys the base class left unhandled are considered, and only when there are two
            // or more overloads. With a null provider, zero overloads or one overload, the arrow
            // keys are left unhandled here.
            if (e.Handled == false && Provider != null && Provider.Count > 1) {
                switch (e.Key) {
                    case Key.Up:
                        e.Handled = true;
                        __OverloadViewer.ChangeIndex( -1);
                        break;
                    case Key.Down:
                        e.Handled = true;
                        __OverloadViewer.ChangeIndex(+1);
                        break;
                }

                // A different overload can change the content size, so layout is refreshed first
                // and the position is then computed from the new size.
                if(e.Handled) {
                    UpdateLayout();
                    UpdatePosition();
                }
            }
        }
 
    }

    internal sealed class CollapseIfSingleOverloadConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed int, or the cast throws. A count of 1 gives Collapsed; a
            // count of 2 gives Visible.
            return ((int)value) < 2 ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

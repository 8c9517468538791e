/*
 * A WPF MenuItem subclass that adds two dependency properties, an image source and a visibility
 * value for a drop-down part, so that a style or template can bind to them. The constructor loads
 * the XAML markup paired with this class.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUILib.Controls
{
    /// <summary>
    /// Menu item with an image source and a drop-down visibility
    /// </summary>
    public partial class ActionMenuItem : MenuItem
    {
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource",
                typeof(ImageSource),
                typeof(ActionMenuItem),
                new PropertyMetadata());

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
        
        /// <summary>
        /// This is registered under the name DropDownVisibility, the name that bindings use.
        /// Because the metadata is empty, its default is Visibility.Visible, the zero value of the
        /// enum.
        /// </summary>
        public static readonly DependencyProperty IsDropDownProperty =
            DependencyProperty.Register("DropDownVisibility",
                typeof(Visibility),
                typeof(ActionMenuItem),
                new PropertyMetadata());

        public Visibility DropDownVisibility
        {
            get { return (Visibility)GetValue(IsDropDownProperty); }
            set { SetValue(IsDropDownProperty, value); }
        }
        /// <summary>
        /// Create a new ActionMenuItem instance
        /// </summary>
        public ActionMenuItem()
        {
            InitializeComponent();
        }
    }
}

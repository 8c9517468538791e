/*
 * Tooltip subclass with five dependency properties: a tail margin, two corner radii, and tail
 * height and width. No code here reads them, and the static constructor points default style
 * lookup at this type. The constructor subscribes an Opened handler with an empty body.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls
{
    public class TorvirixToolTip : System.Windows.Controls.ToolTip
    {
        #region Dependency properties
        /// <summary>
        /// Defaults to a zero thickness on all four sides.
        /// </summary>
        public static readonly DependencyProperty TailMarginProperty =
            DependencyProperty.Register(
                "TailMargin",
                typeof(Thickness),
                typeof(TorvirixToolTip),
                new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// Defaults are written as 4.0 and 20.0 because a metadata default must match the
        /// registered double type; an int literal would make registration throw.
        /// </summary>
        public static readonly DependencyProperty RadiusXProperty =
            DependencyProperty.Register(
                "RadiusX",
                typeof(double),
                typeof(TorvirixToolTip),
                new PropertyMetadata(4.0));

        public static readonly DependencyProperty RadiusYProperty =
            DependencyProperty.Register(
                "RadiusY",
                typeof(double),
                typeof(TorvirixToolTip),
                new PropertyMetadata(4.0));

        /// <summary>
        /// Tail height and width each default to 20.0.
        /// </summary>
        public static readonly DependencyProperty TailHeightProperty =
            DependencyProperty.Register(
                "TailHeight",
                typeof(double),
                typeof(TorvirixToolTip),
                new PropertyMetadata(20.0));

        public static readonly DependencyProperty TailWidthProperty =
            DependencyProperty.Register(
                "TailWidth",
                typeof(double),
                typeof(TorvirixToolTip),
                new PropertyMetadata(20.0));

        #endregion

        #region CTORs

        public TorvirixToolTip()
        {
            // Subscribed per instance; the handler runs nothing when the tooltip opens.
            Opened += ToolTipOpenedHandler;
        }

        static TorvirixToolTip()
        {
            // Points the default style lookup at TorvirixToolTip, so it does not reuse the plain
            // ToolTip style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TorvirixToolTip), new FrameworkPropertyMetadata(typeof(TorvirixToolTip)));
        }

        #endregion

        #region Properties

        /// <summary>
        /// The wrappers hold no logic, which matters because XAML and bindings set the dependency
        /// properties directly without calling them.
        /// </summary>
        public Thickness TailMargin
        {
            get { return (Thickness)GetValue(TailMarginProperty); }
            set { SetValue(TailMarginProperty, value); }
        }

        public double RadiusX
        {
            get { return (double)GetValue(RadiusXProperty); }
            set { SetValue(RadiusXProperty, value); }
        }
        public double RadiusY
        {
            get { return (double)GetValue(RadiusYProperty); }
            set { SetValue(RadiusYProperty, value); }
        }

        public double TailHeight
        {
            get { return (double)GetValue(TailHeightProperty); }
            set { SetValue(TailHeightProperty, value); }
        }

        public double TailWidth
        {
            get { return (double)GetValue(TailWidthProperty); }
            set { SetValue(TailWidthProperty, value); }
        }

        #endregion 

        /// <summary>
        /// Empty body: opening the tooltip runs no code of its own.
        /// </summary>
        private void ToolTipOpenedHandler(object sender, RoutedEventArgs e)
        {
        }
    }
}

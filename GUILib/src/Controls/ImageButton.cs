/*
 * Defines a WPF button that carries an image source, image size and margin, a corner radius and a
 * visual-focus flag as dependency properties, so styles and bindings can set them. Changing
 * CornerRadius runs a static callback that derives InnerBorderCornerRadius through UIHelper and
 * stores it on the same button. The static constructor makes the control look up its default style
 * under its own type rather than Button's.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GUILib;

namespace GUILib.Controls
{
    /// <summary>
    /// Provides methods for interaction with image button
    /// </summary>
    public class ImageButton : Button
    {
        #region Dependency Properties
        /// <summary>
        /// Defaults to a zero margin on all four sides.
        /// </summary>
        public static readonly DependencyProperty ImageMarginProperty =
            DependencyProperty.Register("ImageMargin", typeof(Thickness), typeof(ImageButton), new UIPropertyMetadata(new Thickness(0)));

        /// <summary>
        /// The change callback runs only when the value actually changes, so a button whose
        /// CornerRadius stays at the default of 0 never runs it, and InnerBorderCornerRadius keeps
        /// its own default of 0.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(ImageButton), new UIPropertyMetadata(new CornerRadius(0), OnCornerRadiusChanged));

        /// <summary>
        /// With no default value given, the property defaults to null, so the button has no image
        /// until one is set.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(ImageButton),
            new FrameworkPropertyMetadata((PropertyChangedCallback)null));
        /// <summary>
        /// No default value is given, so the double takes its type default of 0 until a value is
        /// set.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty =
            DependencyProperty.Register("ImageWidth", typeof(double), typeof(ImageButton),
            new FrameworkPropertyMetadata((PropertyChangedCallback)null));
        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register("ImageHeight", typeof(double), typeof(ImageButton),
            new FrameworkPropertyMetadata((PropertyChangedCallback)null));
        /// <summary>
        /// Off by default; a style or a caller must set it to true.
        /// </summary>
        public static readonly DependencyProperty VisualFocusEnabledProperty =
            DependencyProperty.Register("VisualFocusEnabled", typeof(Boolean), typeof(ImageButton),
            new UIPropertyMetadata(false));
        /// <summary>
        /// The CornerRadius callback writes this property through SetValue.
        /// </summary>
        public static readonly DependencyProperty InnerBorderCornerRadiusProperty =
            DependencyProperty.Register("InnerBorderCornerRadius", typeof(CornerRadius), typeof(ImageButton),
            new UIPropertyMetadata(new CornerRadius(0)));
        #endregion

        #region Init
        /// <summary>
        /// Points the default style lookup at ImageButton, so the control takes its template from
        /// the theme style for this type rather than from Button.
        /// </summary>
        static ImageButton()
        {
            // This must run before any instance is created, which a static constructor guarantees,
            // or the first buttons would resolve Button's style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageButton),
                new FrameworkPropertyMetadata(typeof(ImageButton)));
        }

        #endregion

        #region Methods

        private static void OnCornerRadiusChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // The property is registered on ImageButton, so sender is an ImageButton or a
            // subclass, and the null-conditional call below only guards the cast.
            var imageButton = sender as ImageButton;
            // The inner border radius is derived from the outer one whenever CornerRadius changes,
            // which keeps the two in step. InnerBorderCornerRadius has no public setter.
            var innerCornerRadius = UIHelper.GetNewInnerCornerRadius((CornerRadius)e.NewValue);
            // SetValue stores a local value, so a later CornerRadius change overwrites whatever
            // InnerBorderCornerRadius held before.
            imageButton?.SetValue(InnerBorderCornerRadiusProperty, innerCornerRadius);
        }
        #endregion
        #region Properties
        public ImageSource ImageSource
        {
            get
            {
                return (ImageSource)GetValue(ImageSourceProperty);
            }
            set
            {
                SetValue(ImageSourceProperty, value);
            }
        }
        public double ImageWidth
        {
            get
            {
                return (double)GetValue(ImageWidthProperty);
            }
            set
            {
                SetValue(ImageWidthProperty, value);
            }
        }

        public double ImageHeight
        {
            get
            {
                return (double)GetValue(ImageHeightProperty);
            }
            set
            {
                SetValue(ImageHeightProperty, value);
            }
        }
        public CornerRadius CornerRadius
        {
            get
            {
                return (CornerRadius)GetValue(CornerRadiusProperty);
            }
            set
            {
                SetValue(CornerRadiusProperty, value);
            }
        }
        public Thickness ImageMargin
        {
            get
            {
                return (Thickness)GetValue(ImageMarginProperty);
            }
            set
            {
                SetValue(ImageMarginProperty, value);
            }
        }
        public Boolean VisualFocusEnabled
        {
            get
            {
                return (Boolean)GetValue(VisualFocusEnabledProperty);
            }
            set
            {
                SetValue(VisualFocusEnabledProperty, value);
            }
        }
        /// <summary>
        /// Read-only from outside. It is set only through OnCornerRadiusChanged.
        /// </summary>
        public CornerRadius InnerBorderCornerRadius
        {
            get
            {
                // The getter reads whatever value the CornerRadius callback last stored, or 0 if
                // it has never run.
                return (CornerRadius)GetValue(InnerBorderCornerRadiusProperty);
            }
        }
        #endregion
    }
}

/*
 * A Button subclass that exposes image, margin, alignment, corner-radius and focus settings as
 * dependency properties, so a style or template can bind to them. The static constructor points
 * the default style key at this type, so a theme style keyed by VectorImageButton is applied
 * without each button naming a style. Each CLR property is only a thin wrapper over
 * GetValue/SetValue. The one piece of logic is the CornerRadius change callback, which derives
 * InnerBorderCornerRadius from the new outer radius through UIHelper, so the two radii stay in
 * step whenever CornerRadius changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls
{
    /// <summary>
    /// Кнопка с вектроным изображением
    /// </summary>
    public class VectorImageButton : Button
    {
        /// <summary>
        /// Привзяка свойства отступов от изображения
        /// </summary>
        public static readonly DependencyProperty ImageMarginProperty =
            DependencyProperty.Register("ImageMargin", typeof(Thickness), typeof(VectorImageButton),
                new UIPropertyMetadata(new Thickness(0))
            );

        /// <summary>
        /// Привзяка свойства радиуса закргления углов
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(VectorImageButton),
                new UIPropertyMetadata(new CornerRadius(0), OnCornerRadiusChanged)
            );

        /// <summary>
        /// Наименование привязки изображения
        /// </summary>
        public static readonly DependencyProperty ImageControlTemplateProperty =
            DependencyProperty.Register("ImageControlTemplate", typeof(ControlTemplate), typeof(VectorImageButton),
                new UIPropertyMetadata(null)
            );

        /// <summary>
        /// Наименование привязки ширины изображения
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty =
            DependencyProperty.Register("ImageWidth", typeof(double), typeof(VectorImageButton),
                new FrameworkPropertyMetadata(null)
            );

        /// <summary>
        /// Наименование привязки высоты изображения
        /// </summary>
        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register("ImageHeight", typeof(double), typeof(VectorImageButton),
                new FrameworkPropertyMetadata(null)
            );

        /// <summary>
        /// Разрешение точек фокуса
        /// </summary>
        public static readonly DependencyProperty VisualFocusEnabledProperty =
            DependencyProperty.Register("VisualFocusEnabled", typeof(bool), typeof(VectorImageButton),
                new UIPropertyMetadata(false)
            );

        /// <summary>
        /// Радиус закругление внутренней границы
        /// </summary>
        public static readonly DependencyProperty InnerBorderCornerRadiusProperty =
            DependencyProperty.Register("InnerBorderCornerRadius", typeof(CornerRadius), typeof(VectorImageButton),
                new UIPropertyMetadata(new CornerRadius(0))
            );

        /// <summary>
        /// Отступы содержимого кнопки
        /// </summary>
        public static readonly DependencyProperty ContentMarginProperty =
            DependencyProperty.Register("ContentMargin", typeof(Thickness), typeof(VectorImageButton),
                new UIPropertyMetadata(new Thickness(0))
            );

        /// <summary>
        /// Горизонтальное позиционирование изображения
        /// </summary>
        public static readonly DependencyProperty ImageHorizontalAlignmentProperty =
            DependencyProperty.Register("ImageHorizontalAlignment", typeof(HorizontalAlignment), typeof(VectorImageButton),
                new UIPropertyMetadata(HorizontalAlignment.Center)
            );

        /// <summary>
        /// Вертикальное позиционирование изображения
        /// </summary>
        public static readonly DependencyProperty ImageVerticalAlignmentProperty =
            DependencyProperty.Register("ImageVerticalAlignment", typeof(VerticalAlignment), typeof(VectorImageButton),
                new UIPropertyMetadata(VerticalAlignment.Center)
            );

        /// <summary>
        /// Runs once per type, before any instance exists; overriding the DefaultStyleKey metadata
        /// makes WPF look up the implicit style registered for typeof(VectorImageButton) rather
        /// than the one for Button.
        /// </summary>
        static VectorImageButton()
        {
            //Убирем необходимость писать отдельный стиль для кнопки
            DefaultStyleKeyProperty.OverrideMetadata(typeof(VectorImageButton), new FrameworkPropertyMetadata(typeof(VectorImageButton)));
        }

        #region CLR properies
        /// <summary>
        /// Шаблон изображения
        /// </summary>
        public ControlTemplate ImageControlTemplate
        {
            // Default is null, set in the registration metadata; the property holds a
            // ControlTemplate object rather than a drawn image.
            get { return (ControlTemplate)GetValue(ImageControlTemplateProperty); }
            set { SetValue(ImageControlTemplateProperty, value); }
        }

        /// <summary>
        /// Ширина изображения
        /// </summary>
        public double ImageWidth
        {
            // The cast unboxes whatever the property store holds, so the stored value must be a
            // boxed double.
            get { return (double)GetValue(ImageWidthProperty); }
            set { SetValue(ImageWidthProperty, value); }
        }

        /// <summary>
        /// Высота изображения
        /// </summary>
        public double ImageHeight
        {
            get { return (double)GetValue(ImageHeightProperty); }
            set { SetValue(ImageHeightProperty, value); }
        }

        /// <summary>
        /// Радиус закругления края
        /// </summary>
        public CornerRadius CornerRadius
        {
            // Default is CornerRadius(0), which yields an InnerBorderCornerRadius of
            // UIHelper.GetNewInnerCornerRadius(0) once the callback fires.
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            // WPF bindings and styles set the value through the dependency property and skip this
            // setter, so the inner-radius update lives in OnCornerRadiusChanged rather than here;
            // any extra logic added to this setter would not run for values set from XAML
            // bindings.
            set { SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Отступы вектрного изображение
        /// </summary>
        public Thickness ImageMargin
        {
            // Default is Thickness(0), so with no setting the image sits flush against its
            // container.
            get { return (Thickness)GetValue(ImageMarginProperty); }
            set { SetValue(ImageMarginProperty, value); }
        }

        /// <summary>
        /// Разрешение поиска фокуса
        /// </summary>
        public bool VisualFocusEnabled
        {
            // Default is false, as registered above.
            get { return (bool)GetValue(VisualFocusEnabledProperty); }
            set { SetValue(VisualFocusEnabledProperty, value); }
        }

        /// <summary>
        /// Радиус закругления внутренней границы
        /// </summary>
        public CornerRadius InnerBorderCornerRadius
        {
            // There is no setter: the value is written only by OnCornerRadiusChanged through
            // SetValue, so it follows CornerRadius rather than being set directly from code
            // through this wrapper.
            get { return (CornerRadius)GetValue(InnerBorderCornerRadiusProperty); }
        }

        /// <summary>
        /// Отступы содержимого кнопки
        /// </summary>
        public Thickness ContentMargin
        {
            get { return (Thickness)GetValue(ContentMarginProperty); }
            set { SetValue(ContentMarginProperty, value); }
        }

        /// <summary>
        /// Горизонтальное позиционирование изображения
        /// </summary>
        public HorizontalAlignment ImageHorizontalAlignment
        {
            // Default is HorizontalAlignment.Center, as is the vertical alignment below.
            get { return (HorizontalAlignment)GetValue(ImageHorizontalAlignmentProperty); }
            set { SetValue(ImageHorizontalAlignmentProperty, value); }
        }

        /// <summary>
        /// Вертикальное позиционирование изображения
        /// </summary>
        public VerticalAlignment ImageVerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(ImageVerticalAlignmentProperty); }
            set { SetValue(ImageVerticalAlignmentProperty, value); }
        }
        #endregion

        /// <summary>
        /// Registered as the PropertyChangedCallback of CornerRadiusProperty, so WPF calls it after
        /// every effective change of CornerRadius on any instance, including changes made by styles
        /// and bindings, but not when the value stays the same.
        /// </summary>
        private static void OnCornerRadiusChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // The callback is attached only to a property owned by VectorImageButton, so sender is
            // the button (or a subclass) whose CornerRadius changed, and e.NewValue is that new
            // CornerRadius.
            VectorImageButton button = sender as VectorImageButton;
            //Получаем новое значение радиуса закругления внутренней границы
            var innerRadius = UIHelper.GetNewInnerCornerRadius((CornerRadius)e.NewValue);
            //Устанавливаем новое значение радиуса закругления внутренней границы
            button.SetValue(InnerBorderCornerRadiusProperty, innerRadius);
        }
    }
}

using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using GUILib.Converters;

namespace GUILib.Controls
{
    /// <summary>
    /// Перемещаемая и маштабируемная граница
    /// </summary>
    public class ZoomableBorder : Border
    {
        /// <summary>
        /// Разрешение масштабирования элемента
        /// </summary>
        public static readonly DependencyProperty IsZoomOutEnabledProperty =
            DependencyProperty.Register("IsZoomOutEnabled", typeof(bool), typeof(ZoomableBorder), new PropertyMetadata(false));

        /// <summary>
        /// Стартовая позиция для перемещения элемента
        /// </summary>
        private Point __Start;

        /// <summary>
        /// Изначальный центр элемента
        /// </summary>
        private Point __Origin;

        /// <summary>
        /// Перемещаемый и маштабируемый элемент
        /// </summary>
        private FrameworkElement __Child;

        /// <summary>
        /// Перемещаемый и маштабируемый элемент
        /// </summary>
        public override UIElement Child
        {
            get
            {
                return base.Child;
            }

            set
            {
                // Re-assigning the same child, or assigning null, skips Initialize, so handlers
                // and bindings are not wired a second time for one element.
                if (value != null && !value.Equals(base.Child))
                {
                    var frameworkElement = value as FrameworkElement;
                    // Only a FrameworkElement gets zoom and pan, because ActualWidth and
                    // ActualHeight are needed; any other UIElement is placed without them.
                    if (frameworkElement != null)
                    {
                        Initialize(frameworkElement);
                    }
                }
                // The base child is always set, even when no zoom support was wired up.
                base.Child = value;
            }
        }

        /// <summary>
        /// Разрешение масштабирования элемента
        /// </summary>
        public bool IsZoomOutEnabled
        {
            get { return (bool)GetValue(IsZoomOutEnabledProperty); }
            set { SetValue(IsZoomOutEnabledProperty, value); }
        }

        /// <summary>
        /// Installs a scale followed by a translate transform on the child and hooks the mouse
        /// handlers. Each new child adds another set of handlers to this border without removing
        /// the earlier ones.
        /// </summary>
        private void Initialize(FrameworkElement value)
        {
            __Child = value;

            if (__Child == null)
            {
                return;
            }

            // The Get*Transform helpers below assume RenderTransform is exactly this
            // TransformGroup; replacing the child's RenderTransform elsewhere makes those casts
            // throw.
            var group = new TransformGroup();
            //КОСТЫЛЬ: Установка способа масштабирования (Высокое качество)
            var scaleTransform = new ScaleTransform();
            RenderOptions.SetBitmapScalingMode(scaleTransform, BitmapScalingMode.HighQuality);
            group.Children.Add(scaleTransform);
            //КОСТЫЛЬ: Установка способа масштабирования (Высокое качество)
            var translateTransform = new TranslateTransform();
            RenderOptions.SetBitmapScalingMode(translateTransform, BitmapScalingMode.HighQuality);
            group.Children.Add(translateTransform);
            __Child.RenderTransform = group;
            // The origin starts at the top left; Zoom later moves it to the cursor or to the
            // centre.
            __Child.RenderTransformOrigin = new Point(0.0, 0.0);

            //Окно...перехватываем события
            //..масштабирования
            this.MouseWheel += Child_MouseWheel;
            //..перемещения
            this.MouseLeftButtonDown += Child_MouseLeftButtonDown;
            // Capture is released on button up, which ends a drag that started in the down
            // handler.
            this.MouseLeftButtonUp += Child_MouseLeftButtonUp;
            this.MouseMove += Child_MouseMove;
            //..возращения в изначальное сотстояние
            this.PreviewMouseRightButtonDown += Child_PreviewMouseRightButtonDown;
            //Привязка разрешения масштабирования
            Binding bindingScaleX = new Binding("ScaleX");
            // Binds IsZoomOutEnabled to ScaleX through the converter, so it follows the zoom level
            // without manual updates.
            bindingScaleX.Source = GetScaleTransform(__Child);
            bindingScaleX.Converter = new ScalePointsToZoomOutEnablingConverter();
            bindingScaleX.NotifyOnSourceUpdated = true;
            SetBinding(IsZoomOutEnabledProperty, bindingScaleX);
        }

        /// <summary>
        /// Получаем сдвиги перемещаемого и маштабируемого элемента
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private TranslateTransform GetTranslateTransform(UIElement element)
        {
            return (TranslateTransform)((TransformGroup)element.RenderTransform)
              .Children.First(tr => tr is TranslateTransform);
        }

        /// <summary>
        /// Получаем масштабирование перемещаемого и маштабируемого элемента
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private ScaleTransform GetScaleTransform(UIElement element)
        {
            return (ScaleTransform)((TransformGroup)element.RenderTransform)
              .Children.First(tr => tr is ScaleTransform);
        }

        /// <summary>
        /// Обработчик масштабирования
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Child_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (__Child != null)
            {
                // The wheel position is taken relative to the child, so Zoom can turn it into a
                // fraction of the child's size for the origin.
                Zoom(e.Delta, false, e.GetPosition(__Child));
            }
        }

        /// <summary>
        /// Перв начало перемещения элемента
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Child_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (__Child == null)
            {
                return;
            }

            var scaleTransform = GetScaleTransform(__Child);
            // Panning only starts when zoomed in; at scale 1 or below there is nothing outside the
            // view to move to.
            if (scaleTransform.ScaleX <= 1 || scaleTransform.ScaleY <= 1)
            {
                return;
            }

            var translateTransform = GetTranslateTransform(__Child);

            // The start point is taken in border coordinates, so it stays fixed while the child
            // moves under the cursor.
            __Start = e.GetPosition(this);
            __Origin = new Point(translateTransform.X, translateTransform.Y);
            this.Cursor = Cursors.Hand;
            // Capturing the mouse on the child keeps move events coming when the cursor leaves the
            // border; MouseMove checks this capture.
            __Child.CaptureMouse();
        }

        /// <summary>
        /// Перемещаем изображение - проверка на выход за флажки.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Child_MouseMove(object sender, MouseEventArgs e)
        {
            if (__Child == null || !__Child.IsMouseCaptured)
            {
                return;
            }

            var translateTransform = GetTranslateTransform(__Child);
            var scaleTransform = GetScaleTransform(__Child);
            // The drag vector is the start point minus the current point, so the translation moves
            // the opposite way from v and follows the cursor.
            Vector v = __Start - e.GetPosition(this);
            double renderWidth = __Child.ActualWidth * (scaleTransform.ScaleX);
            double renderHeight = __Child.ActualHeight * (scaleTransform.ScaleY);
            double renderTransformOriginX = __Child.RenderTransformOrigin.X;
            double renderTransformOriginY = __Child.RenderTransformOrigin.Y;
            // Extra size added on the origin side by scaling. Example: width 100, scale 1.4,
            // origin 0.5 gives 140*0.5-100*0.5 = 20.
            double offsetX = renderWidth * renderTransformOriginX - __Child.ActualWidth * renderTransformOriginX;
            double offsetY = renderHeight * renderTransformOriginY - __Child.ActualHeight * renderTransformOriginY;
            //Верхня граница
            double topX = -(renderWidth - __Child.ActualWidth - offsetX);
            // The lowest allowed translation, so the far edge cannot come inside the viewport.
            // With the example above, -(140-100-20) = -20, giving a range from -20 to 20.
            double topY = -(renderHeight - __Child.ActualHeight - offsetY);
            double tempX = __Origin.X - v.X;
            double tempY = __Origin.Y - v.Y;
            // Clamps the translation so no blank area shows beyond the edges of the scaled
            // content.
            if (tempX > offsetX)
            {
                tempX = offsetX;
            }
            else if (tempX < topX)
            {
                tempX = topX;
            }
            if (tempY > offsetY)
            {
                tempY = offsetY;
            }
            else if (tempY < topY)
            {
                tempY = topY;
            }
            translateTransform.X = tempX;
            translateTransform.Y = tempY;
        }

        /// <summary>
        /// Останавливаем перемещение
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Child_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (__Child != null)
            {
                __Child.ReleaseMouseCapture();
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Обработчик r-клика
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Child_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right click in preview runs before the children handle it, so it always resets
            // zoom and pan.
            Reset();
        }

        /// <summary>
        /// Вернутьть изображение в изначальное сотстояние
        /// </summary>
        public void Reset()
        {
            if (__Child == null)
            {
                return;
            }

            // reset zoom
            var scaleTransform = GetScaleTransform(__Child);
            // Only scale and translation are reset; RenderTransformOrigin keeps whatever the last
            // Zoom set.
            scaleTransform.ScaleX = 1.0;
            scaleTransform.ScaleY = 1.0;

            // reset pan
            var translateTransform = GetTranslateTransform(__Child);
            translateTransform.X = 0.0;
            translateTransform.Y = 0.0;
        }

        /// <summary>
        /// Перемасштабировать
        /// </summary>
        /// <param name="delta"></param>
        /// <param name="centerZoom"></param>
        /// <param name="positionOfCursor"></param>
        public void Zoom(int delta, bool centerZoom, Point positionOfCursor = new Point())
        {
            if (__Child == null)
            {
                return;
            }

            //Получаем маштабированние перемещаемого изображения
            var scaleTransform = GetScaleTransform(__Child);
            //Получаем смещение перемещаемого изображения
            var translateTransform = GetTranslateTransform(__Child);
            //!!!Сбрасываем смещение перемещаемого изображения (что бы зум масштабировался относительно центра области просмотра)
            translateTransform.X = 0;
            // Clearing the pan before rescaling makes the new origin point relative to the
            // unshifted content.
            translateTransform.Y = 0;
            //Определяем шаг масштабирования
            double step = delta > 0 ? 0.2 : -0.2;
            //Определяем новый коэффициент X масштабирования
            double x = scaleTransform.ScaleX + step;
            //Определяем новый коэффициент Y масштабирования
            double y = scaleTransform.ScaleY + step;
            //ЗУММАУТ...Прохведение границ зум аута
            if (delta < 0)
            {
                //!!!Меньше исходного масштаба не уменьшаем
                if (x < 1 || y < 1)
                {
                    // Zooming out below 1 snaps to exactly 1 and a centred origin, so the content
                    // never becomes smaller than its original size.
                    __Child.RenderTransformOrigin = new Point(0.5, 0.5);
                    scaleTransform.ScaleX = 1;
                    scaleTransform.ScaleY = 1;
                    return;
                }
            }
            //ЗУММИН
            //Масштабировать относительно курсора
            if (!centerZoom)
            {
                //Устанавливаем позицию при изменении масштаба
                if (x > 1 || y > 1)
                {
                    // The origin is the cursor position as a fraction of the child's size.
                    // Example: cursor at (50,30) on a 200x100 child gives (0.25,0.3). If the child
                    // has zero size this divides by zero.
                    __Child.RenderTransformOrigin = new Point(positionOfCursor.X / __Child.ActualWidth,
                      positionOfCursor.Y / __Child.ActualHeight);
                }
                else
                {
                    __Child.RenderTransformOrigin = new Point(0.5, 0.5);
                }
            }
            //Масштабировать относительно центра
            else
            {
                //Устанавливаем позицию при изменении масштаба
                __Child.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            //Устанавливаем новое маштабирование
            scaleTransform.ScaleX = x;
            // Each wheel notch changes the scale by 0.2 no matter how large Delta is. Zooming in
            // has no upper limit.
            scaleTransform.ScaleY = y;
        }
    }
}

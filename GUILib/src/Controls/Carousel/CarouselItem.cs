/*
 * A container for one carousel entry that is expanded or collapsed through its IsExpanded property
 * or the class-wide ExpandCommand. Turning IsExpanded on writes the item into its owning
 * Carousel's ExpandedItem. The carousel's callback then turns off the item expanded before it.
 * Each change of IsExpanded also raises a bubbling Expanded or Collapsed routed event. The width,
 * template and brush properties are not read by the code here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace GUILib.Controls.Carousel
{
    public class CarouselItem : HeaderedContentControl
    {
        #region DEPENDENCY PROPERTIES

        /// <summary>
        /// Defaults to false. The callback fires only when the value actually changes, so setting
        /// true twice expands once.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded",
            typeof(bool), typeof(CarouselItem), new PropertyMetadata(false, OnIsExpandedChanged));

        /// <summary>
        /// NaN, the default for both widths, is what WPF treats as automatic sizing when bound to
        /// Width; no code here reads either value.
        /// </summary>
        public static readonly DependencyProperty CollapsedWidthProperty =
                   DependencyProperty.Register("CollapsedWidth", typeof(double), typeof(CarouselItem),
                       new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty ExpandedWidthProperty =
            DependencyProperty.Register("ExpandedWidth", typeof(double), typeof(CarouselItem),
                new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty CollapsedItemTemplateProperty = DependencyProperty.Register("CollapsedItemTemplate",
                   typeof(DataTemplate), typeof(CarouselItem), new PropertyMetadata(null));

        /// <summary>
        /// Both events bubble, so a handler on the Carousel or any ancestor sees the expansions and
        /// collapses of every item.
        /// </summary>
        public static RoutedEvent ExpandedEvent =
            EventManager.RegisterRoutedEvent("Expanded", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                typeof(CarouselItem));

        public static RoutedEvent CollapsedEvent =
            EventManager.RegisterRoutedEvent("Collapsed", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                typeof(CarouselItem));

        /// <summary>
        /// Handled by the class binding registered in the static constructor, so any CarouselItem
        /// can execute it without its own CommandBinding.
        /// </summary>
        public static RoutedCommand ExpandCommand = new RoutedCommand("Expand", typeof(CarouselItem));

        public static readonly DependencyProperty CollapsedItemBorderBrushProperty =
            DependencyProperty.Register("CollapsedItemBorderBrush",
                                 typeof(Brush), typeof(CarouselItem), new PropertyMetadata(null));

        #endregion

        #region CLR PROPERTIES

        public bool IsExpanded
        {
            get
            {
                return (bool)GetValue(IsExpandedProperty);
            }
            set
            {
                SetValue(IsExpandedProperty, value);
            }
        }

        public DataTemplate CollapsedItemTemplate
        {
            get
            {
                return (DataTemplate)GetValue(CollapsedItemTemplateProperty);
            }
            set
            {
                SetValue(CollapsedItemTemplateProperty, value);
            }
        }


        public double ExpandedWidth
        {
            get
            {
                return (double)GetValue(ExpandedWidthProperty);
            }
            set
            {
                SetValue(ExpandedWidthProperty, value);
            }
        }

        public double CollapsedWidth
        {
            get
            {
                return (double)GetValue(CollapsedWidthProperty);
            }
            set
            {
                SetValue(CollapsedWidthProperty, value);
            }
        }

        /// <summary>
        /// Returns the ItemsControl that owns this container, cast to Carousel. It is null when the
        /// item is not hosted in a Carousel, and then expansion only raises the event.
        /// </summary>
        private Carousel ParentCarousel
        {
            get
            {
                return ItemsControl.ItemsControlFromItemContainer(this) as Carousel;
            }
        }

        public Brush CollapsedItemBorderBrush
        {
            get
            {
                return (Brush)GetValue(CollapsedItemBorderBrushProperty);
            }
            set
            {
                SetValue(CollapsedItemBorderBrushProperty, value);
            }
        }

        #endregion

        #region EVENTS

        public event RoutedEventHandler Expanded
        {
            add
            {
                AddHandler(ExpandedEvent, value);
            }
            remove
            {
                RemoveHandler(ExpandedEvent, value);
            }
        }

        public event RoutedEventHandler Collapsed
        {
            add
            {
                AddHandler(CollapsedEvent, value);
            }
            remove
            {
                RemoveHandler(CollapsedEvent, value);
            }
        }

        #endregion

        static CarouselItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CarouselItem),
                new FrameworkPropertyMetadata(null));

            // A class command binding applies to every CarouselItem, and routed execution from an
            // element inside the item's template bubbles up to it.
            CommandBinding expandCommandBinding =
                new CommandBinding(ExpandCommand, OnExecuteExpand, CanExecuteExpand);
            CommandManager.RegisterClassCommandBinding(typeof(CarouselItem), expandCommandBinding);
        }

        #region PROTECTED

        /// <summary>
        /// Receives only real changes, so true always means the item has just expanded and false
        /// that it has just collapsed.
        /// </summary>
        protected virtual void OnIsExpandedChanged(DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                OnExpanded();
            }
            else
            {
                OnCollapsed();
            }
        }

        protected virtual void OnExpanded()
        {
            Carousel? parentCarousel = this.ParentCarousel;
            if (parentCarousel != null)
            {
                // Setting ExpandedItem makes the carousel collapse the previous item and update
                // SelectedItem. If ExpandedItem already refers to this item, as after collapsing
                // and re-expanding it, no change fires and SelectedCommand does not run again.
                parentCarousel.ExpandedItem = this;
            }
            // Raised after the parent has been updated, so by then the previous item has already
            // raised its Collapsed event.
            RaiseEvent(new RoutedEventArgs(ExpandedEvent, this));
        }

        /// <summary>
        /// Collapsing does not clear the parent's ExpandedItem; it only raises the event.
        /// </summary>
        protected virtual void OnCollapsed()
        {
            RaiseEvent(new RoutedEventArgs(CollapsedEvent, this));
        }
        #endregion

        #region EVENT HANDLERS

        private static void OnIsExpandedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            CarouselItem? carouselItem = sender as CarouselItem;
            if (carouselItem != null)
            {
                carouselItem.OnIsExpandedChanged(e);
            }
        }

        private static void OnExecuteExpand(object sender, ExecutedRoutedEventArgs e)
        {
            CarouselItem carouselItem = sender as CarouselItem;
            // Items that are already expanded are left alone; the property callback would ignore
            // the same value anyway.
            if (carouselItem != null && !carouselItem.IsExpanded)
            {
                carouselItem.IsExpanded = true;
            }
        }

        private static void CanExecuteExpand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled for any CarouselItem sender, whether expanded or not.
            e.CanExecute = (sender is CarouselItem);
        }
        #endregion
    }
}

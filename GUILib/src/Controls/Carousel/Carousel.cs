/*
 * A Selector that wraps each item in a CarouselItem container and scrolls the items sideways
 * inside a templated TorvirixScrollViewer. When the control loads, it looks up its named template
 * parts and hooks their size, scroll, wheel and click events. From then on it shows the left and
 * right scroll buttons only while the content panel overflows, and enables each only while the
 * viewer can still scroll that way. Expansion comes in from the items: a CarouselItem that expands
 * writes itself into ExpandedItem. That property's change callback collapses the previous item,
 * copies the new item's DataContext into SelectedItem and runs SelectedCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


namespace GUILib.Controls.Carousel
{
    /// <summary>
    /// Carousel control derived from standard WPF control Selector. Takes list of items and positions them in horizontal
    /// container with left and right buttons that allows for listing items back and forth.
    /// </summary>
    public class Carousel : Selector
    {


        #region FIELDS

        /// <summary>
        /// Found inside the scroll viewer's own template, not this control's. While it is null,
        /// UpdateHorizontalScrollBarButtons returns at once, so both scroll buttons stay at their
        /// Collapsed default.
        /// </summary>
        ScrollBar? __HorizontalScrollBar;
        RepeatButton? __LeftButton;
        RepeatButton? __RightButton;

        /// <summary>
        /// Named template parts resolved in Carousel_Loaded. They are null until the first Loaded
        /// event, and after any Loaded where the template lacks them.
        /// </summary>
        TorvirixScrollViewer? __ScrollViewer;
        CarouselPanel? __ContentPanel;

        #endregion

        #region DEPENDENCY PROPERTIES

        /// <summary>
        /// Holds the expanded container itself, not its data item. Every change runs
        /// OnExpandedItemChanged through the static callback at the end of the class.
        /// </summary>
        public static readonly DependencyProperty ExpandedItemProperty = DependencyProperty.Register("ExpandedItem",
            typeof(object), typeof(Carousel), new UIPropertyMetadata(null, OnExpandedItemChanged));

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(Carousel),
                new PropertyMetadata(Orientation.Horizontal));

        /// <summary>
        /// Run after an expansion with the new SelectedItem as parameter and the carousel as
        /// target, and only when CanExecute allows it.
        /// </summary>
        public static readonly DependencyProperty SelectedCommandProperty = DependencyProperty.Register("SelectedCommand", typeof(RoutedCommand), typeof(Carousel),
        new PropertyMetadata(null));

        /// <summary>
        /// Both scroll button visibilities start Collapsed and are always switched together by
        /// UpdateHorizontalScrollBarButtons. A value set from outside can be overwritten on the
        /// next size change.
        /// </summary>
        public static readonly DependencyProperty LeftScrollButtonVisibilityProperty =
          DependencyProperty.Register("LeftScrollButtonVisibility", typeof(Visibility), typeof(Carousel),
              new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty RightScrollButtonVisibilityProperty =
          DependencyProperty.Register("RightScrollButtonVisibility", typeof(Visibility), typeof(Carousel),
              new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty AddNewItemCommandProperty = DependencyProperty.Register("AddNewItemCommand", typeof(RoutedCommand), typeof(Carousel),
        new PropertyMetadata(null));

        /// <summary>
        /// These two only carry default sizes of 20 wide by 100 high; the code in this class never
        /// reads them.
        /// </summary>
        public static readonly DependencyProperty ScrollButtonWidthProperty = DependencyProperty.Register("ScrollButtonWidth", typeof(double), typeof(Carousel),
            new PropertyMetadata(20.0));

        public static readonly DependencyProperty ScrollButtonHeightProperty = DependencyProperty.Register("ScrollButtonHeight", typeof(double), typeof(Carousel),
            new PropertyMetadata(100.0));

        public static readonly DependencyProperty CommandTargetProperty = DependencyProperty.Register("CommandTarget", typeof(object), typeof(Carousel),
      new PropertyMetadata(null));

        public static readonly DependencyProperty ScrollStepProperty = DependencyProperty.Register("ScrollStep", typeof(double), typeof(Carousel),
            new PropertyMetadata(16.0));

        public static readonly DependencyProperty ShowInfoCommandProperty = DependencyProperty.Register("ShowInfoCommand", typeof(RoutedCommand), typeof(Carousel),
    new PropertyMetadata(null));
        #endregion

        #region CLR PROPERTIES

        public double ScrollButtonWidth
        {
            get
            {
                return (double)GetValue(ScrollButtonWidthProperty);
            }
            set
            {
                SetValue(ScrollButtonWidthProperty, value);
            }
        }

        public double ScrollButtonHeight
        {
            get
            {
                return (double)GetValue(ScrollButtonHeightProperty);
            }
            set
            {
                SetValue(ScrollButtonHeightProperty, value);
            }
        }


        public object ExpandedItem
        {
            get
            {
                return GetValue(ExpandedItemProperty);
            }
            set
            {
                SetValue(ExpandedItemProperty, value);
            }
        }

        public Orientation Orientation
        {
            get
            {
                return (Orientation)GetValue(OrientationProperty);
            }
            set
            {
                SetValue(OrientationProperty, value);
            }
        }

        public RoutedCommand AddNewItemCommand
        {
            get
            {
                return (RoutedCommand)GetValue(AddNewItemCommandProperty);
            }
            set
            {
                SetValue(AddNewItemCommandProperty, value);
            }
        }

        public RoutedCommand SelectedCommand
        {
            get
            {
                return (RoutedCommand)GetValue(SelectedCommandProperty);
            }
            set
            {
                SetValue(SelectedCommandProperty, value);
            }
        }

        public Visibility LeftScrollButtonVisibility
        {
            get
            {
                return (Visibility)GetValue(LeftScrollButtonVisibilityProperty);
            }
            set
            {
                SetValue(LeftScrollButtonVisibilityProperty, value);
            }
        }

        public Visibility RightScrollButtonVisibility
        {
            get
            {
                return (Visibility)GetValue(RightScrollButtonVisibilityProperty);
            }
            set
            {
                SetValue(RightScrollButtonVisibilityProperty, value);
            }
        }

        public object CommandTarget
        {
            get
            {
                return GetValue(CommandTargetProperty);
            }
            set
            {
                SetValue(CommandTargetProperty, value);
            }
        }

        public double ScrollStep
        {
            get
            {
                return (double)GetValue(ScrollStepProperty);
            }
            set
            {
                SetValue(ScrollStepProperty, value);
            }
        }

        public RoutedCommand ShowInfoCommand
        {
            get
            {
                return (RoutedCommand)GetValue(ShowInfoCommandProperty);
            }
            set
            {
                SetValue(ShowInfoCommandProperty, value);
            }
        }
        #endregion


        /// <summary>
        /// Overrides the default style key metadata for this type once, before any instance exists.
        /// </summary>
        static Carousel()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Carousel),
                new FrameworkPropertyMetadata(null));
        }

        public Carousel()
        {
            // Template parts are looked up on Loaded, which can fire more than once for the same
            // instance, so the handler first detaches from any parts it found earlier.
            Loaded += Carousel_Loaded;
        }


        #region PROTECTED

        /// <summary>
        /// Example: with item A expanded, expanding item B changes ExpandedItem from A to B.
        /// A.IsExpanded becomes false and A raises Collapsed, then SelectedItem becomes B's
        /// DataContext. Values that are not CarouselItem are ignored on either side, so setting
        /// ExpandedItem to null only collapses the old item and leaves SelectedItem as it was.
        /// </summary>
        protected virtual void OnExpandedItemChanged(object oldValue, object newValue)
        {
            CarouselItem? oldCarouselItem = oldValue as CarouselItem;
            if (oldCarouselItem != null)
            {
                oldCarouselItem.IsExpanded = false;
            }

            if (newValue is CarouselItem newCarouselItem)
            {
                // For a generated container the DataContext is the data item it displays, so
                // SelectedItem ends up as an entry of the item list rather than the container.
                SelectedItem = newCarouselItem.DataContext;
                if (SelectedCommand != null && SelectedCommand.CanExecute(SelectedItem, this))
                    SelectedCommand.Execute(SelectedItem, this);
            }
        }

        /// <summary>
        /// Every item that is not already a CarouselItem gets a fresh CarouselItem as its
        /// container; this pairs with IsItemItsOwnContainerOverride below.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new CarouselItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is CarouselItem;
        }

        #endregion


        #region PRIVATE

        /// <summary>
        /// Detaching first keeps a repeated Loaded from subscribing the same handler twice, which
        /// would make each click scroll twice.
        /// </summary>
        private void Carousel_Loaded(object sender, RoutedEventArgs e)
        {
            if (__ContentPanel != null)
                __ContentPanel.SizeChanged -= __ContentPanel_SizeChanged;
            if (__LeftButton != null)
                __LeftButton.Click -= LeftButton_Click;
            if (__RightButton != null)
                __RightButton.Click -= RightButton_Click;
            if (__ScrollViewer != null)
            {
                __ScrollViewer.SizeChanged -= ScrollViewer_SizeChanged;
                __ScrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
                __ScrollViewer.PreviewMouseWheel -= __ScrollViewer_PreviewMouseWheel;
            }

            // FindName returns null when the template has no part of that name, and the as-cast
            // also yields null for a part of another type. Either way, the matching wiring below
            // is skipped.
            __ScrollViewer = Template.FindName("ScrollViewer", this) as TorvirixScrollViewer;
            __ContentPanel = Template.FindName("ContentPanel", this) as CarouselPanel;

            if (__ContentPanel != null)
            {
                __ContentPanel.SizeChanged += __ContentPanel_SizeChanged;
            }

            if (__ScrollViewer != null)
            {
                // Looked up in the viewer's template, which must already be applied for the scroll
                // bar to be found.
                __HorizontalScrollBar = __ScrollViewer.Template.FindName("PART_HorizontalScrollBar", __ScrollViewer) as ScrollBar;

                // The buttons are only looked up when a scroll viewer exists, because their click
                // handlers scroll that viewer.
                __LeftButton = Template.FindName("LeftButton", this) as RepeatButton;
                if (__LeftButton != null)
                {
                    __LeftButton.Click += LeftButton_Click;
                }
                __RightButton = Template.FindName("RightButton", this) as RepeatButton;
                if (__RightButton != null)
                {
                    __RightButton.Click += RightButton_Click;
                }


                // SizeChanged re-decides visibility, ScrollChanged only re-decides the enabled
                // state, and the wheel handler turns vertical wheel motion into sideways
                // scrolling.
                __ScrollViewer.SizeChanged += ScrollViewer_SizeChanged;
                __ScrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                __ScrollViewer.PreviewMouseWheel += __ScrollViewer_PreviewMouseWheel;
            }
            // Runs once per load so the buttons start in the right state before any size or scroll
            // event arrives.
            UpdateHorizontalScrollBarButtons();
        }

        /// <summary>
        /// A wheel turn away from the user by more than 10 units scrolls left, and a turn toward
        /// the user scrolls right. A standard notch of 120 triggers one call; deltas from -10 to 10
        /// do nothing. The event is not marked handled, so the viewer's own wheel handling still
        /// runs afterwards.
        /// </summary>
        private void __ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta>10)
            {
                __ScrollViewer.ScrollToTheLeft();
                return;
            }

            if (e.Delta<-10)
            {
                __ScrollViewer.ScrollToTheRight();
                return;
            }
        }

        private void __ContentPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHorizontalScrollBarButtons();
        }


        /// <summary>
        /// Refreshes the buttons right after scrolling rather than waiting for ScrollChanged, which
        /// refreshes them as well.
        /// </summary>
        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            __ScrollViewer.ScrollToTheRight();
            UpdateIsEnabledForHorizontalScrollButtons();
        }

        /// <summary>
        /// A button is disabled once the viewer reports it cannot scroll further that way; a
        /// missing button is skipped.
        /// </summary>
        private void UpdateIsEnabledForHorizontalScrollButtons()
        {
            if (__LeftButton != null)
                __LeftButton.IsEnabled = __ScrollViewer.CanScrollToTheLeft();
            if (__RightButton != null)
                __RightButton.IsEnabled = __ScrollViewer.CanScrollToTheRight();
        }


        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            __ScrollViewer.ScrollToTheLeft();
            UpdateIsEnabledForHorizontalScrollButtons();
        }

        private void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHorizontalScrollBarButtons();
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateIsEnabledForHorizontalScrollButtons();
        }


        /// <summary>
        /// Decides whether the content overflows; requiredWidth works out to twice the panel width
        /// minus the carousel width. With a 500 wide carousel and a 400 wide panel it is 400 - 100
        /// = 300, so a viewer 350 wide hides both buttons. With an 800 wide panel it is 800 -
        /// (-300) = 1100, and the buttons show.
        /// </summary>
        private void UpdateHorizontalScrollBarButtons()
        {
            if (__HorizontalScrollBar == null) return;

            double contentPanelWidth = __ContentPanel.ActualWidth;
            double carouselControlOuterWidth = this.ActualWidth - __ContentPanel.ActualWidth;

            double requiredWidth = contentPanelWidth - carouselControlOuterWidth;

            // Equal widths count as fitting, so the buttons stay hidden.
            if (__ScrollViewer.ActualWidth >= requiredWidth)
            {
                LeftScrollButtonVisibility = Visibility.Collapsed;
                RightScrollButtonVisibility = Visibility.Collapsed;
            }
            else
            {
                LeftScrollButtonVisibility = Visibility.Visible;
                RightScrollButtonVisibility = Visibility.Visible;

                // Enabled state is only refreshed while the buttons are visible; hidden buttons
                // keep whatever state they last had.
                UpdateIsEnabledForHorizontalScrollButtons();
            }
        }
        #endregion

        #region EVENT HANDLERS

        /// <summary>
        /// Static property callback that forwards to the instance method, which subclasses can
        /// override.
        /// </summary>
        private static void OnExpandedItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            Carousel? carousel = sender as Carousel;
            if (carousel != null)
            {
                carousel.OnExpandedItemChanged(e.OldValue, e.NewValue);
            }
        }
        #endregion


    }
}

/*
 * Wraps content in a templated horizontal strip with left and right repeat buttons, a side content
 * panel and a custom scroll viewer. When the control loads, it finds these parts in its template
 * by name and hooks their click, size, scroll and mouse-wheel events. Size changes decide whether
 * the two buttons are shown. Clicks and scroll changes keep each button enabled only while the
 * viewer reports it can move that way. Button visibility is written to dependency properties
 * rather than to the buttons themselves, so it reaches them only through the template's bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GUILib.Controls;

public sealed class TorvirixScroll : ContentControl
{
    #region Fields

    /// <summary>
    /// Only checked for null: until the viewer's own template yields this part,
    /// UpdateHorizontalScrollButtons does nothing.
    /// </summary>
    private ScrollBar __TorvirixHorizontalScrollBar;
    private RepeatButton __TorvirixScrollLeftButton;
    private RepeatButton __TorvirixScrollRightButton;
    private TorvirixScrollViewer __ScrollViewerControl;
    private ContentPresenter __LeftContentPanel;

    #endregion

    #region ctor

    /// <summary>
    /// Defaults are horizontal orientation, both scrolling buttons collapsed until sizes are
    /// compared, scrolling allowed and a step of 16.
    /// </summary>
    static TorvirixScroll()
    {
        OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(TorvirixScroll), new PropertyMetadata(Orientation.Horizontal));
        LeftScrollingButtonVisibilityProperty = DependencyProperty.Register("LeftScrollingButtonVisibility", typeof(Visibility), typeof(TorvirixScroll), new PropertyMetadata(Visibility.Collapsed));
        RightScrollingButtonVisibilityProperty = DependencyProperty.Register("RightScrollingButtonVisibility", typeof(Visibility), typeof(TorvirixScroll), new PropertyMetadata(Visibility.Collapsed));
        TorvirixScrollStepProperty = DependencyProperty.Register(nameof(TorvirixScrollStep), typeof(double), typeof(TorvirixScroll), new PropertyMetadata(16d));
        LeftSideContentProperty = DependencyProperty.Register(nameof(LeftSideContent), typeof(object), typeof(TorvirixScroll), new PropertyMetadata(null));
        RightSideContentProperty = DependencyProperty.Register(nameof(RightSideContent), typeof(object), typeof(TorvirixScroll));
        CanScrollProperty = DependencyProperty.Register(nameof(CanScroll), typeof(bool), typeof(TorvirixScroll), new PropertyMetadata(true));
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TorvirixScroll),
            new FrameworkPropertyMetadata(null));
    }

    public TorvirixScroll()
    {
        // Template parts can only be found once the template is applied, so all lookups and event
        // hooks wait for Loaded.
        Loaded += (TorvirixScrollLoaded);
    }

    #endregion

    #region Public properties

    public object LeftSideContent
    {
        get => GetValue(LeftSideContentProperty);
        set => SetValue(LeftSideContentProperty, value);
    }

    public object RightSideContent
    {
        get => GetValue(RightSideContentProperty);
        set => SetValue(RightSideContentProperty, value);
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public Visibility LeftScrollingButtonVisibility
    {
        get => (Visibility)GetValue(LeftScrollingButtonVisibilityProperty);
        set => SetValue(LeftScrollingButtonVisibilityProperty, value);
    }

    public Visibility RightScrollingButtonVisibility
    {
        get => (Visibility)GetValue(RightScrollingButtonVisibilityProperty);
        set => SetValue(RightScrollingButtonVisibilityProperty, value);
    }

    public bool CanScroll
    {
        get => (bool)GetValue(CanScrollProperty);
        set => SetValue(CanScrollProperty, value);
    }

    public double TorvirixScrollStep
    {
        get => (double)GetValue(TorvirixScrollStepProperty);
        set => SetValue(TorvirixScrollStepProperty, value);
    }

    public static readonly DependencyProperty OrientationProperty;
    public static readonly DependencyProperty LeftScrollingButtonVisibilityProperty;
    public static readonly DependencyProperty RightScrollingButtonVisibilityProperty;
    public static readonly DependencyProperty TorvirixScrollStepProperty;
    public static readonly DependencyProperty LeftSideContentProperty;
    public static readonly DependencyProperty RightSideContentProperty;
    public static readonly DependencyProperty CanScrollProperty;

    #endregion

    #region Handlers

    /// <summary>
    /// Loaded can fire again, for example after re-entering the visual tree. Each
    /// detach-then-attach pair keeps exactly one subscription per handler. Any part the template
    /// lacks is skipped.
    /// </summary>
    private void TorvirixScrollLoaded(object sender, RoutedEventArgs e)
    {
        __TorvirixScrollLeftButton = Template.FindName("LeftButton", this) as RepeatButton;
        if (__TorvirixScrollLeftButton != null)
        {
            __TorvirixScrollLeftButton.Click -= (TorvirixScrollLeftButtonClick);
            __TorvirixScrollLeftButton.Click += (TorvirixScrollLeftButtonClick);
        }

        __TorvirixScrollRightButton = Template.FindName("RightButton", this) as RepeatButton;
        if (__TorvirixScrollRightButton != null)
        {
            __TorvirixScrollRightButton.Click -= (TorvirixScrollRightButtonClick);
            __TorvirixScrollRightButton.Click += (TorvirixScrollRightButtonClick);
        }

        __ScrollViewerControl = Template.FindName("ScrollViewer", this) as TorvirixScrollViewer;
        __LeftContentPanel = Template.FindName("ContentPanel", this) as ContentPresenter;
        if (__LeftContentPanel != null)
        {
            __LeftContentPanel.SizeChanged -= (LeftContentPanel__SizeChanged);
            __LeftContentPanel.SizeChanged += (LeftContentPanel__SizeChanged);
        }

        if (__ScrollViewerControl != null)
        {
            // Looked up inside the viewer's own template, so it stays null if that template has
            // not been applied by the time this runs.
            __TorvirixHorizontalScrollBar = __ScrollViewerControl.Template.FindName("PART_HorizontalScrollBar", __ScrollViewerControl) as ScrollBar;
            __ScrollViewerControl.SizeChanged -= (ScrollViewerControlSizeChanged);
            __ScrollViewerControl.ScrollChanged -= (ScrollViewerControlScrollChanged);
            __ScrollViewerControl.PreviewMouseWheel -= (ScrollViewerControl__PreviewMouseWheel);
            __ScrollViewerControl.SizeChanged += (ScrollViewerControlSizeChanged);
            __ScrollViewerControl.ScrollChanged += (ScrollViewerControlScrollChanged);
            __ScrollViewerControl.PreviewMouseWheel += (ScrollViewerControl__PreviewMouseWheel);
        }

        // Sets the initial button visibility before any size or scroll event arrives.
        UpdateHorizontalScrollButtons();
    }

    private void ScrollViewerControl__PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the mouse wheel honours CanScroll; the button click handlers scroll regardless.
        if (!CanScroll)
        {
            return;
        }

        // Small deltas are ignored as noise. A notch of +120 calls ScrollToTheLeft, -120 calls
        // ScrollToTheRight, and values from -10 to 10 do nothing. e.Handled is left false, so the
        // wheel event still travels on to later handlers.
        if (e.Delta > 10)
        {
            __ScrollViewerControl.ScrollToTheLeft();
        }
        else if (e.Delta < -10)
        {
            __ScrollViewerControl.ScrollToTheRight();
        }
    }

    private void LeftContentPanel__SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHorizontalScrollButtons();
    }

    private void TorvirixScrollRightButtonClick(object sender, RoutedEventArgs e)
    {
        __ScrollViewerControl.ScrollToTheRight();
        // Refreshes the enabled state right after the call instead of relying only on the
        // ScrollChanged handler.
        UpdateIsEnabledForHorizontalScrollButtons();
    }

    /// <summary>
    /// Dereferences both buttons and the viewer, so all three must have been found in the template.
    /// </summary>
    private void UpdateIsEnabledForHorizontalScrollButtons()
    {
        __TorvirixScrollLeftButton.IsEnabled = __ScrollViewerControl.CanScrollToTheLeft();
        __TorvirixScrollRightButton.IsEnabled = __ScrollViewerControl.CanScrollToTheRight();
    }

    private void TorvirixScrollLeftButtonClick(object sender, RoutedEventArgs e)
    {
        __ScrollViewerControl.ScrollToTheLeft();
        UpdateIsEnabledForHorizontalScrollButtons();
    }

    private void ScrollViewerControlSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHorizontalScrollButtons();
    }

    private void ScrollViewerControlScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateIsEnabledForHorizontalScrollButtons();
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Shows both buttons when the viewer is narrower than a threshold derived from the content
    /// panel and the control width; otherwise hides them.
    /// </summary>
    private void UpdateHorizontalScrollButtons()
    {
        if (__TorvirixHorizontalScrollBar == null)
        {
            return;
        }

        // The threshold is twice the panel width minus the control width. With a 300 panel in a
        // 500 control it is 100, so a 50-wide viewer shows the buttons. With a 100 panel it is
        // -300, so the buttons always stay collapsed.
        var minActiveTabListSize = __LeftContentPanel.ActualWidth - (ActualWidth - __LeftContentPanel.ActualWidth);
        if (__ScrollViewerControl.ActualWidth >= minActiveTabListSize)
        {
            LeftScrollingButtonVisibility = Visibility.Collapsed;
            RightScrollingButtonVisibility = Visibility.Collapsed;
        }
        else
        {
            LeftScrollingButtonVisibility = Visibility.Visible;
            RightScrollingButtonVisibility = Visibility.Visible;
            // Enabled state is recomputed only when the buttons become visible; collapsed buttons
            // keep whatever IsEnabled they last had.
            UpdateIsEnabledForHorizontalScrollButtons();
        }
    }

    #endregion
}

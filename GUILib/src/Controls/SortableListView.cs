/*
 * Extends ListView with column-header sorting and automatic scrolling to the last item. A timer
 * started in the constructor scrolls the last item into view every 100 ms. It keeps going until
 * the user scrolls up, selects an item, the control unloads, or StopAutoScroll is called. Header
 * clicks arrive as bubbling ButtonBase clicks registered in OnInitialized. Each click picks a
 * property name and direction, sorts the default collection view of ItemsSource, and marks the
 * header with the SortDirection attached property. __LastHeaderClicked and __LastDirection carry
 * the toggle state between clicks, and on load they are seeded from columns that already carry a
 * SortDirection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GUILib.Controls;

public class SortableListView : ListView
{
    /// <summary>
    /// Tick interval of the auto-scroll timer, in milliseconds.
    /// </summary>
    private const int SCROLL_DOWN_TIME = 100;
    /// <summary>
    /// Header that currently carries the sort marker; null until a header is clicked or a sorted
    /// column is found on load.
    /// </summary>
    private GridViewColumnHeader? __LastHeaderClicked;
    /// <summary>
    /// Direction of the current sort; it is flipped when the same header is clicked again.
    /// </summary>
    private ListSortDirection __LastDirection;

    #region Dependency Properties

    /// <summary>
    /// Set on column headers by this class and read from GridViewColumns on load; null means
    /// unsorted.
    /// </summary>
    public static readonly DependencyProperty SortDirectionProperty =
        DependencyProperty.RegisterAttached("SortDirection",
            typeof(ListSortDirection?),
            typeof(SortableListView), new PropertyMetadata(null));

    #endregion

    /// <summary>
    /// Started only in the constructor, so once it is stopped, auto-scroll stays off for the life
    /// of the control.
    /// </summary>
    private readonly DispatcherTimer __TimerToScrollDown = new DispatcherTimer();

    #region Methods

    public SortableListView()
    {
        __TimerToScrollDown.Interval = TimeSpan.FromMilliseconds(SCROLL_DOWN_TIME);
        __TimerToScrollDown.Tick += TimerToScrollDownOnTick;
        __TimerToScrollDown.Start();

        // Unloading stops the timer so it no longer ticks against a detached control.
        Unloaded += OnUnloaded;
        SelectionChanged += OnSelectionChanged;

        __LastDirection = ListSortDirection.Ascending;

        // Display formatting mode lays text out with pixel-aligned metrics.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
    }

    public void StopAutoScroll()
    {
        __TimerToScrollDown.Stop();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopAutoScroll();
    }

    private void TimerToScrollDownOnTick(object? sender, EventArgs e)
    {
        ScrollToBottom();
    }

    /// <summary>
    /// Runs for every ScrollChanged that bubbles up from the template's ScrollViewer. A negative
    /// VerticalChange means the content moved toward the top, so auto-scroll ends and the handler
    /// unregisters itself. Zero or positive changes, including those from ScrollToBottom, are
    /// ignored.
    /// </summary>
    private void ScrollViewerOnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange >= 0)
        {
            return;
        }

        StopAutoScroll();
        // A fresh delegate with the same target and method compares equal, so this removes the
        // handler added in OnInitialized.
        RemoveHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(ScrollViewerOnScrollChanged));
    }

    /// <summary>
    /// The first selection that adds at least one item stops auto-scroll and unsubscribes, so later
    /// selections do nothing here; selections that only remove items are ignored.
    /// </summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!(sender is SortableListView sortableListView) || e.AddedItems.Count <= 0)
        {
            return;
        }

        StopAutoScroll();
        SelectionChanged -= OnSelectionChanged;
    }

    /// <summary>
    /// Replaces any previous sort with one SortDescription on sortBy and refreshes the view.
    /// __LastDirection is set first, so the toggle state follows the click even when ItemsSource
    /// yields no CollectionView and nothing is sorted.
    /// </summary>
    private void Sort(string sortBy, ListSortDirection direction)
    {
        __LastDirection = direction;

        if (CollectionViewSource.GetDefaultView(ItemsSource) is not CollectionView dataView)
        {
            return;
        }

        dataView.SortDescriptions.Clear();
        SortDescription sd = new SortDescription(sortBy, direction);
        dataView.SortDescriptions.Add(sd);
        dataView.Refresh();
    }

    /// <summary>
    /// Used when no property name is known: an empty property path sorts the items by their own
    /// values, which requires them to be comparable.
    /// </summary>
    private void ChangeSortDirection(ListSortDirection direction)
    {
        __LastDirection = direction;

        if (CollectionViewSource.GetDefaultView(ItemsSource) is not CollectionView dataView)
        {
            return;
        }

        try
        {
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(string.Empty, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }
        catch
        {
            // The items cannot be compared directly, so the view is left unsorted.
            dataView.SortDescriptions.Clear();
            dataView.Refresh();
        }
    }

    /// <summary>
    /// Depth-first walk that appends each descendant of type T in tree order. Recursion stops at a
    /// match, so a T nested inside another T is not collected.
    /// </summary>
    private static void GetVisualChildCollection<T>(DependencyObject? parent, List<T> visualCollection)
        where T : Visual
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < count; i++)
        {
            DependencyObject? child = VisualTreeHelper.GetChild(parent, i);
            if (child is T visualChild)
            {
                visualCollection.Add(visualChild);
            }
            else if (child != null)
            {
                GetVisualChildCollection(child, visualCollection);
            }
        }
    }

    /// <summary>
    /// Returns the first descendant of type T in depth-first order, or default when there is none.
    /// Each child is tested before its subtree is searched, and the loop breaks on the first hit.
    /// </summary>
    private T? GetVisualChild<T>(DependencyObject? parent) where T : Visual
    {
        T? child = default(T);
        int numVisuals = VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < numVisuals; i++)
        {
            Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
            child = v as T;

            if (child == null)
            {
                child = this.GetVisualChild<T>(v);
            }

            if (child != null)
            {
                break;
            }
        }

        return child;
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Receives every ButtonBase.Click that bubbles up to the list, so OriginalSource is checked
    /// and clicks from other buttons return at once.
    /// </summary>
    private void GridViewColumnHeaderClickedHandler(object sender,
        RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader headerClicked)
        {
            return;
        }

        // The Padding header fills the space right of the last column and has no column to sort
        // by.
        if (headerClicked.Role == GridViewColumnHeaderRole.Padding)
        {
            return;
        }

        // Clears the marker on the previous header; the clicked header gets it at the end.
        if (__LastHeaderClicked != null)
        {
            SetSortDirection(__LastHeaderClicked, null);
        }

        ListSortDirection direction;
        // A new header starts ascending, and the same header flips the last direction: Ascending,
        // then Descending, then Ascending.
        if (headerClicked != __LastHeaderClicked)
        {
            direction = ListSortDirection.Ascending;
        }
        else
        {
            if (__LastDirection == ListSortDirection.Ascending)
            {
                direction = ListSortDirection.Descending;
            }
            else
            {
                direction = ListSortDirection.Ascending;
            }
        }

        // Lookup order is SortByField, then the DisplayMemberBinding path, then the header's Tag,
        // then the column's Header text. A Tag or Header that is not a string yields null.
        string sortingPropertyName = GetSortPropertyName(headerClicked.Column);

        if (string.IsNullOrEmpty(sortingPropertyName))
        {
            sortingPropertyName = headerClicked.Tag == null
                ? headerClicked.Column.Header as string
                : headerClicked.Tag as string;
        }

        // With no name at all, the items themselves are sorted by value.
        if (sortingPropertyName != null)
        {
            Sort(sortingPropertyName, direction);
        }
        else
        {
            ChangeSortDirection(direction);
        }

        __LastHeaderClicked = headerClicked;
        SetSortDirection(__LastHeaderClicked, direction);
    }

    /// <summary>
    /// Restores sort state declared on the columns. Every header whose GridViewColumn has
    /// SortDirection set gets the marker, and the last such header in tree order becomes
    /// __LastHeaderClicked along with its direction. No SortDescription is added here.
    /// </summary>
    private void ListViewLoadedHandler(object sender, RoutedEventArgs routedEventArgs)
    {
        if (routedEventArgs.OriginalSource is not ListView listViewSource)
        {
            return;
        }

        // search only the GridViewColumnHeaders which has a corresponding GridViewColumn
        var headers = this.GetVisualChildCollection<GridViewColumnHeader>(listViewSource)
            .Where(columnHeader => columnHeader.Column != null);

        foreach (var currColumnHeader in headers)
        {
            ListSortDirection? currSortingDirection = GetSortDirection(currColumnHeader.Column);
            if (currSortingDirection.HasValue)
            {
                __LastDirection = currSortingDirection.Value;
                __LastHeaderClicked = currColumnHeader;
                SetSortDirection(__LastHeaderClicked, __LastDirection);
            }
        }
    }

    #endregion

    #region Attached DependencyProperty for the Column Headers

    /// <summary>
    /// A SortableViewColumn with a non-empty SortByField wins. Otherwise the path of
    /// DisplayMemberBinding, cast to Binding, is used, or an empty string when no binding is set; a
    /// column bound to {Binding Name} returns Name.
    /// </summary>
    public static string GetSortPropertyName(GridViewColumn obj)
    {
        return obj is SortableViewColumn column && !string.IsNullOrEmpty(column.SortByField)
            ? column.SortByField
            : obj.DisplayMemberBinding == null ? string.Empty : ((Binding)obj.DisplayMemberBinding).Path.Path;
    }

    /// <summary>
    /// Collects all T descendants into a new list; a parent that is not a DependencyObject is
    /// passed on as null.
    /// </summary>
    public List<T> GetVisualChildCollection<T>(object parent) where T : Visual
    {
        List<T> visualCollection = new List<T>();
        GetVisualChildCollection(parent as DependencyObject, visualCollection);
        return visualCollection;
    }

    public static ListSortDirection? GetSortDirection(DependencyObject obj)
    {
        return (ListSortDirection?)obj.GetValue(SortDirectionProperty);
    }

    public static void SetSortDirection(DependencyObject obj, ListSortDirection? value)
    {
        obj.SetValue(SortDirectionProperty, value);
    }

    #endregion

    /// <summary>
    /// Called on each timer tick; an empty list is left alone.
    /// </summary>
    public void ScrollToBottom()
    {
        if (Items.Count < 1)
        {
            return;
        }

        ItemCollection items = Items;
        ScrollIntoView(items[items.Count - 1]!);
    }

    /// <summary>
    /// Hit-tests the point relative to this control and walks up the visual parents to the nearest
    /// ListViewItem. Points over headers, scroll bars or empty space return null.
    /// </summary>
    protected ListViewItem? GetItemAt(Point clientRelativePosition)
    {
        HitTestResult result = VisualTreeHelper.HitTest(this, clientRelativePosition);
        if (result == null)
        {
            return null;
        }

        DependencyObject? d = result.VisualHit;
        while (d != null)
        {
            if (d is ListViewItem item)
            {
                return item;
            }

            d = VisualTreeHelper.GetParent(d);
        }

        return (ListViewItem?)d;
    }

    /// <summary>
    /// Handlers are attached to this control so they catch ScrollChanged from the inner
    /// ScrollViewer, Click from the column headers, and Loaded.
    /// </summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);

        AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(ScrollViewerOnScrollChanged));
        AddHandler(ButtonBase.ClickEvent,
            new RoutedEventHandler(GridViewColumnHeaderClickedHandler));
        AddHandler(FrameworkElement.LoadedEvent,
            new RoutedEventHandler(ListViewLoadedHandler));
    }

    /// <summary>
    /// Base handling runs only when the double-click lands on an item, so double-clicks on headers,
    /// scroll bars or empty space are swallowed.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
    {
        Point p = e.GetPosition(this);
        if (GetItemAt(p) != null)
        {
            base.OnMouseDoubleClick(e);
        }
    }

    /// <summary>
    /// Reports that the control does not handle scrolling itself, which lets the template's
    /// ScrollViewer process scrolling keys.
    /// </summary>
    protected override bool HandlesScrolling => false;
}

/*
 * Provides attached properties that make a ListView's GridView columns share its width. When
 * Stretch is coerced to true, OnCoerceStretch hooks the view's Loaded and SizeChanged events, and
 * both handlers call SetColumnWidths. AutoWidth, set on individual columns, decides which columns
 * keep their own width and which get an equal share of the rest.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls.ListViewExtensions
{
    public class ListViewColumns : DependencyObject
    {
        #region public bool Stretch

        /// <summary>
        /// The coerce callback hooks Loaded and SizeChanged when the value is true and unhooks them
        /// when it is false. Coercion runs only when the property is set, so a ListView that only
        /// has the default value gets no stretching.
        /// </summary>
        public static readonly DependencyProperty StretchProperty = DependencyProperty.RegisterAttached("Stretch",
            typeof(bool), typeof(ListViewColumns), new UIPropertyMetadata(true, null, OnCoerceStretch));
 
        public static void SetStretch(DependencyObject obj, bool value)
        {
            obj.SetValue(StretchProperty, value);
        }
 
        public static bool GetStretch(DependencyObject obj)
        {
            return (bool)obj.GetValue(StretchProperty);
        }

        #endregion

        #region public bool AutoWidth

        /// <summary>
        /// Read from GridViewColumn objects: a column set to true with a non-negative Width keeps
        /// its width, and its ActualWidth is subtracted before the remaining space is shared out.
        /// </summary>
        public static readonly DependencyProperty AutoWidthProperty = DependencyProperty.RegisterAttached("AutoWidth",
            typeof(bool), typeof(ListViewColumns), new UIPropertyMetadata(false));

        public static void SetAutoWidth(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoWidthProperty, value);
        }

        public static bool GetAutoWidth(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoWidthProperty);
        }

        #endregion

        #region public static object OnCoerceStretch(DependencyObject source, object value)

        public static object OnCoerceStretch(DependencyObject source, object value)
        {
            // Only ListViews may carry Stretch. The handlers are hooked only while the value is
            // true, and the value is returned unchanged.
            if (!(source is ListView))
            {
                throw new ArgumentException("This property may only be used on ListViews");
            }

            ListView lv = source as ListView;
            // Removing both handlers before adding them back keeps a repeated true from
            // subscribing twice.
            lv.Loaded -= ListView_Loaded;
            lv.SizeChanged -= ListView_SizeChanged;
            if ((bool)value)
            {
                lv.Loaded += ListView_Loaded;
                lv.SizeChanged += ListView_SizeChanged;
            }
            return value;
        }

        #endregion

        #region private static void ListView_SizeChanged(object sender, SizeChangedEventArgs e)

        /// <summary>
        /// Resizes happen only after load; before that, ListView_Loaded does the first layout.
        /// </summary>
        private static void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ListView listView = sender as ListView;
            if (listView.IsLoaded)
            {
                SetColumnWidths(listView);
            }
        }

        #endregion
        #region private static void ListView_Loaded(object sender, RoutedEventArgs e)

        private static void ListView_Loaded(object sender, RoutedEventArgs e)
        {
            SetColumnWidths(sender as ListView);
        }

        #endregion

        #region private static void SetColumnWidths(ListView listView)

        /// <summary>
        /// Columns with a negative Width, or without AutoWidth, share the width left after the
        /// fixed columns. For example, a 600-pixel view with one fixed 100-pixel column and two
        /// shared columns gives each shared column (600 − 100) / 2 = 250.
        /// </summary>
        private static void SetColumnWidths(ListView listView)
        {
            double exterior = 0;
            GridView grid = listView.View as GridView;
            List<GridViewColumn> columns = new List<GridViewColumn>();
            if (grid != null)
            {
                foreach (GridViewColumn column in grid.Columns)
                {
                    if (column.Width < 0 || !GetAutoWidth(column))
                    {
                        columns.Add(column);
                    }
                    else
                    {
                        exterior += column.ActualWidth;
                    }
                }
            }

            // With no shared columns the loop body never runs, so there is no division by zero. A
            // negative share, which happens when the fixed columns are wider than the view, leaves
            // the widths unchanged.
            foreach (GridViewColumn column in columns)
            {
                double newWidth = (listView.ActualWidth - exterior) / columns.Count;
                if (newWidth >= 0)
                    column.Width = newWidth;
            }
        }
        #endregion
    }
}

/*
 * Wraps an inner SortableListView named Log in a control with an optional bar of error, warning
 * and message toggles. It forwards View, ContextMenu and ItemsSource as dependency properties and
 * passes several presentation properties straight to Log. When filtering is enabled, __Filter
 * holds the shown line types as flags and is installed as a predicate on the default collection
 * view of Log's ItemsSource. The toggle handlers change one flag and apply the filter again, and
 * the Filter setter only syncs the toggle states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom.Compiler;


using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GUILib.Controls;
using System.Windows.Markup;
using System.Windows.Data;
using System.ComponentModel;
using System.Windows.Threading;

namespace GUILib.Controls.LogListView
{
    /// <summary>
    /// Interaction logic for LogListView.xaml
    /// </summary>
    public partial class LogListView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// AddOwner reuses the existing ListView, FrameworkElement and ItemsControl properties, so
        /// their metadata and value types carry over to this control.
        /// </summary>
        public static DependencyProperty ViewProperty = ListView.ViewProperty.AddOwner(typeof(LogListView));
        public static DependencyProperty ContextMenuProperty = FrameworkElement.ContextMenuProperty.AddOwner(typeof(LogListView));
        public static DependencyProperty ItemsSourceProperty = ItemsControl.ItemsSourceProperty.AddOwner(typeof(LogListView));

        private LogLineType __Filter;

        public LogListView()
        {
            InitializeComponent();

            // Starts with all three line types shown.
            this.__Filter = LogLineType.Error | LogLineType.Warning | LogLineType.Message;

            this.PreviewKeyDown += LogListView_PreviewKeyDown;
        }

        void LogListView_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Swallows every key pressed while Shift is the only modifier held, so Shift-based
            // selection keys never reach the list.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
            {
                e.Handled = true;
                return;
            }

            // End and Home jump to the last and first item and mark the key handled. On an empty
            // list they pass through unhandled.
            if (e.Key == Key.End && Log.Items.Count > 0)
            {
                Log.ScrollIntoView(Log.Items[Log.Items.Count - 1]);
                e.Handled = true;
            }
            
            if (e.Key == Key.Home && Log.Items.Count > 0)
            {
                Log.ScrollIntoView(Log.Items[0]);
                e.Handled = true;
            }
        }

        #region public bool IsFilteringEnabled

        // использовать только при создании объекта
        public bool IsFilteringEnabled
        {
            get
            {
                return FilterPanel.Visibility == System.Windows.Visibility.Visible;
            }
            set
            {
                var visibility = (value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
                FilterPanel.Visibility = visibility;
                FilterPanelBorder.Visibility = visibility;
            }
        }

        #endregion

        #region public SelectionMode SelectionMode

        public SelectionMode SelectionMode
        {
            get
            {
                return Log.SelectionMode;
            }
            set
            {
                Log.SelectionMode = value;
            }
        }

        #endregion
        #region public Thickness BorderThickness

        public Thickness BorderThickness
        {
            get
            {
                return Log.BorderThickness;
            }
            set
            {
                Log.BorderThickness = value;
            }
        }

        #endregion
        #region public Style ItemContainerStyle

        public Style ItemContainerStyle
        {
            get
            {
                return Log.ItemContainerStyle;
            }
            set
            {
                Log.ItemContainerStyle = value;
            }
        }

        #endregion
        #region public SortableListView ChildListView

        public SortableListView ChildListView { get { return this.Log; } }

        #endregion
        #region public ViewBase View

        public ViewBase View
        {
            get
            {
                return (ViewBase)GetValue(ViewProperty);
            }
            set
            {
                SetValue(ViewProperty, value);
            }
        }

        #endregion
        #region public ContextMenu ContextMenu
        public ContextMenu ContextMenu
        {
            get
            {
                return (ContextMenu)GetValue(ContextMenuProperty);
            }
            set
            {
                SetValue(ContextMenuProperty, value);
            }
        }

        #endregion

        #region public IEnumerable ItemsSource

        public IEnumerable ItemsSource
        {
            get
            {
                return (IEnumerable)GetValue(ItemsSourceProperty);
            }
            set
            {
                // With filtering enabled, every element is checked before the value is stored,
                // because the filter predicate casts each item to ITypedLogLine. A single element
                // of another type throws, and the property keeps its old value.
                if (value != null && this.IsFilteringEnabled)
                {
                    foreach (var elem in value)
                    {
                        if (!(elem is ITypedLogLine))
                        {
                            throw new System.NotSupportedException("ItemsSource: !(elem is ITypedLogLine)");
                        }
                    }
                }

                SetValue(ItemsSourceProperty, value);

                // FilterListView reads Log.ItemsSource, not this control's property, so it does
                // nothing until the inner list has a source.
                if (this.IsFilteringEnabled)
                {
                    this.FilterListView();
                }
            }
        }

        #endregion

        #region public LogLineType Filter

        /// <summary>
        /// Setting Filter stores the flags and syncs the toggle buttons. It does not call
        /// FilterListView itself.
        /// </summary>
        public LogLineType Filter
        {
            get
            {
                return this.__Filter;
            }
            set
            {
                this.__Filter = value;

                this.UpdateButtons();
            }
        }

        #endregion

        private void UpdateButtons()
        {
            // Invoke runs the update synchronously on the control's dispatcher thread, so the
            // setter can be called from another thread.
            Dispatcher.Invoke(DispatcherPriority.Normal, (System.Windows.Forms.MethodInvoker)(() =>
            {
                Errors.IsChecked = ((this.__Filter & LogLineType.Error) == LogLineType.Error);
                Warnings.IsChecked = ((this.__Filter & LogLineType.Warning) == LogLineType.Warning);
                Information.IsChecked = ((this.__Filter & LogLineType.Message) == LogLineType.Message);
            } ));
        }

        private void FilterListView()
        {
            if (this.Log == null || this.Log.ItemsSource == null)
            {
                return;
            }

            // The default view belongs to the collection, so the predicate affects every list that
            // shows the same collection through its default view.
            var view = CollectionViewSource.GetDefaultView(this.Log.ItemsSource);

            // A line is shown only if every flag in its Type is also in the filter. For example,
            // with a filter of Error | Warning, a Message line gives Message & filter = 0, which
            // differs from Message, so the line is hidden. A Type with no flags always passes.
            view.Filter = i => (((ITypedLogLine)i).Type & this.__Filter) == ((ITypedLogLine)i).Type;
        }

        private void Errors_Checked(object sender, RoutedEventArgs e)
        {
            this.__Filter |= LogLineType.Error;

            this.FilterListView();
        }

        private void Warnings_Checked(object sender, RoutedEventArgs e)
        {
            this.__Filter |= LogLineType.Warning;

            this.FilterListView();
        }

        private void Information_Checked(object sender, RoutedEventArgs e)
        {
            this.__Filter |= LogLineType.Message;

            this.FilterListView();
        }

        private void Errors_Unchecked(object sender, RoutedEventArgs e)
        {
            // Masking with the other two flags clears Error, and it also clears any flag outside
            // the three known types.
            this.__Filter = this.__Filter & (LogLineType.Warning | LogLineType.Message);

            this.FilterListView();
        }

        private void Warnings_Unchecked(object sender, RoutedEventArgs e)
        {
            this.__Filter = this.__Filter & (LogLineType.Error | LogLineType.Message);

            this.FilterListView();
        }


        private void Information_Unchecked(object sender, RoutedEventArgs e)
        {
            this.__Filter = this.__Filter & (LogLineType.Error | LogLineType.Warning);

            this.FilterListView();
        }

        public void StopAutoScroll()
        {
            this.Log.StopAutoScroll();
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}

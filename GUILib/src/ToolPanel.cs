/*
 * A WPF content control that two routed commands, detach and close, can hide. Both commands are
 * bound at class level in the static constructor, so any instance handles them when they route to
 * it. The handlers call virtual hooks that by default collapse the control, and Closed reads and
 * drives that same Visibility state. Caption is an attached string property that can sit on any
 * element, with an instance wrapper.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUILib
{
    public class ToolPanel : ContentControl
    {
        static ToolPanel()
        {
            // Points default style lookup at a style keyed by the ToolPanel type, so the theme's
            // ToolPanel template applies instead of ContentControl's.
            DefaultStyleKeyProperty.OverrideMetadata( typeof(ToolPanel), new FrameworkPropertyMetadata( typeof(ToolPanel) ) );

            CaptionProperty = DependencyProperty.RegisterAttached( "Caption", typeof(string), typeof(ToolPanel),
                new PropertyMetadata() );

            InitializeCommands();
        }

        #region Commands    
        public static readonly DependencyProperty CaptionProperty;
        private static RoutedCommand __DetachCommand;
        private static RoutedCommand __CloseCommand;

        public static RoutedCommand DetachCommand
        {
            get { return __DetachCommand; }
        }

        public static RoutedCommand CloseCommand
        {
            get { return __CloseCommand; }
        }

        private static void InitializeCommands()
        {
            __DetachCommand = new RoutedCommand( "DetachCommand", typeof(ToolPanel) );
            CommandManager.RegisterClassCommandBinding( typeof(ToolPanel), new CommandBinding( __DetachCommand, OnDetachCommand ) );

            __CloseCommand = new RoutedCommand( "CloseCommand", typeof(ToolPanel) );
            CommandManager.RegisterClassCommandBinding( typeof(ToolPanel), new CommandBinding( __CloseCommand, OnCloseCommand ) );
        }

        /// <summary>
        /// Only ToolPanel senders are acted on; any other sender is ignored.
        /// </summary>
        private static void OnDetachCommand( Object sender, ExecutedRoutedEventArgs e )
        {
            ToolPanel ctl = sender as ToolPanel;
            if( ctl is not null )
                ctl.OnDetach();
        }

        private static void OnCloseCommand( Object sender, ExecutedRoutedEventArgs e )
        {
            ToolPanel ctl = sender as ToolPanel;
            if( ctl is not null )
                ctl.OnClose();
        }

        /// <summary>
        /// Subclasses can override this to do more than hide the panel.
        /// </summary>
        protected virtual void OnDetach()
        {
            Visibility = Visibility.Collapsed;
        }

        protected virtual void OnClose()
        {
            Visibility = Visibility.Collapsed;
        }
        #endregion

        /// <summary>
        /// Any Collapsed visibility counts as closed, including after detach. Setting true calls
        /// OnClose only when not already collapsed, so an override is not rerun. Setting false just
        /// makes the panel Visible without calling any hook.
        /// </summary>
        public bool Closed
        {
            get { return Visibility == Visibility.Collapsed; }
            set
            {
                if( value && Visibility != Visibility.Collapsed )
                    OnClose();
                if( !value )
                    Visibility = Visibility.Visible;
            }
        }

        public static void SetCaption( DependencyObject element, string value )
        {
            element.SetValue( CaptionProperty, value );
        }
        /// <summary>
        /// Returns null when no caption was set, since the metadata gives no default.
        /// </summary>
        public static string GetCaption( DependencyObject element )
        {
            return (string)element.GetValue( CaptionProperty );
        }

        public string Caption
        {
            get { return GetCaption( this ); }
            set { SetCaption( this, value ); }
        }
    }
}

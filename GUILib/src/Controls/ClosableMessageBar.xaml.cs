/*
 * Shows a message as a hyperlink, with a close button and a close-all link. Text and Url write
 * straight into the hyperlink's inlines and NavigateUri, and both reject empty values. A link
 * click is passed on as Click. Closing collapses the control and raises the instance Close event.
 * Close-all first asks a yes/no question, then raises the static CloseAll event that all instances
 * share. Install sets the starting visibility and attaches the caller's Close handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GUILib.Controls
{
    /// <summary>
    /// Interaction logic for ClosableMessageBar.xaml
    /// </summary>
    public partial class ClosableMessageBar : UserControl
    {
        /// <summary>
        /// The event that gets fired when this control is closed.
        /// </summary>
        public event EventHandler Close;
        /// <summary>
        /// Static, so a single subscription hears a close-all request from any bar, and its
        /// handlers stay referenced until they are removed.
        /// </summary>
        public static event EventHandler CloseAll;
        public event EventHandler Click;

        #region Constructors

        /// <summary>
        /// Default Ctor.
        /// </summary>
        public ClosableMessageBar()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The Text string
        /// </summary>
        public string Text
        {
            // Gives "" when the hyperlink has no inlines; otherwise a TextRange joins every inline
            // between content start and end into one string.
            get
            {
                // Returns the plain text held by the hyperlink's inlines.
                if (this.LinkUrl.Inlines.FirstInline != null)
                    return new TextRange(this.LinkUrl.ContentStart, this.LinkUrl.ContentEnd).Text;
                else
                    return "";
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(null, "value");

                // Clearing first replaces the content rather than adding to it, so setting "Hi"
                // twice shows "Hi", not "HiHi".
                this.LinkUrl.Inlines.Clear();
                this.LinkUrl.Inlines.Add(value);
            }
        }

        /// <summary>
        /// The URL string.
        /// </summary>
        public string Url
        {
            get
            {
                return this.LinkUrl.NavigateUri.AbsoluteUri;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(null, "value");
                // Relative values such as "page.html" fail here, so only absolute URIs reach the
                // Uri constructor.
                if (!Uri.IsWellFormedUriString(value, UriKind.Absolute))
                    throw new ArgumentException("URI is not well formed: " + value);

                this.LinkUrl.NavigateUri = new Uri(value);
            }
        }

        #endregion

        #region Event Methods

        void LinkUrl_Click(object sender, RoutedEventArgs e)
        {
            if (Click != null)
            {
                // Sender is the hyperlink, not this control.
                Click(sender, e);
            }
        }

        void CloseAllLink_Click(object sender, RoutedEventArgs e)
        {
            // Message and caption are resources looked up by key; only a Yes answer hides the bar
            // and broadcasts.
            if (MessageBox.Show((string)TryFindResource("MB_AreYouSureToCloseAllMessageBars"), (string)TryFindResource("MB_AreYouSureToCloseAllMessageBars_Caption"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                this.Visibility = Visibility.Collapsed;
                if (CloseAll != null)
                {
                    CloseAll(sender, e);                    
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The bar hides even when nothing has subscribed to Close.
            this.Visibility = Visibility.Collapsed;

            if (Close != null)
            {
                //raise event
                Close(sender, e);
            }
        }

        #endregion

        /// <summary>
        /// Installs the Closeable MessageBar.
        /// </summary>
        /// <param name="isVisible">Sets whether this is supposed to be visible.</param>
        /// <param name="onCloseHandler">The mandatory <see cref="EventHandler" />
        /// for closing menu.</param>
        public void Install(bool isVisible, EventHandler onCloseHandler)
        {
            if (onCloseHandler == null)
                throw new ArgumentNullException("onCloseHandler");


            // When isVisible is false the handler is checked but not attached, so Close never
            // calls it.
            if (isVisible)
            {
                this.Visibility = Visibility.Visible;
                this.Close += onCloseHandler;
            }
            else
            {
                this.Visibility = Visibility.Collapsed;
            }
        }
    }
}

/*
 * Shows a modal WPF message box built from a caption, one or more message lines, an optional
 * system icon and a list of buttons, and returns the result chosen. Every Show overload leads into
 * the IEnumerable overload, which builds a new window, stores it and the pending result in static
 * fields, adds one button per requested type and blocks in ShowDialog. CreateButton decides from
 * the buttons present whether the Close command stays grayed, and the window hook and btn_Click
 * read and reset that shared flag. Because all of this state is static, each Show call replaces
 * the window and result of the previous one.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GUILib.Windows
{
    public partial class MessageBoxExtended
    {
        /// <summary>
        /// Returned by Show: set from defaultResult, possibly overwritten while buttons are
        /// created, then set by the clicked button.
        /// </summary>
        protected static MessageBoxExtendedResult __Result;
        protected static MessageBoxExtended __Window;
        /// <summary>
        /// Cleared before the dialog opens and set once ShowDialog returns.
        /// </summary>
        protected static bool __IsClosed;
        /// <summary>
        /// While true, the system-menu Close item is grayed on show and WM_CLOSE is marked handled.
        /// It starts true and, being static, keeps its value between Show calls.
        /// </summary>
        private static bool __Grayed = true;

        public MessageBoxExtended () : base ()
        {
            this.InitializeComponent ();
            // Resets the result for each new window; Show assigns defaultResult only after
            // construction, so that order matters.
            __Result = MessageBoxExtendedResult.None;
        }

        /// <summary>
        /// Message hook that grays the system Close item when the window is shown and swallows
        /// WM_CLOSE while __Grayed is set; it returns zero for every message.
        /// </summary>
        private nint WindowHandleSourceHook (nint hwnd, int msg, ref bool handled)
        {
            switch (msg)
            {
                case WM_CLOSE:
                    {
                        // Marking the message handled stops default close processing, so closing
                        // from the title bar or system menu does nothing while the flag is set.
                        if (__Grayed)
                            handled = true;
                        return System.IntPtr.Zero;
                    }
                case WM_SHOWWINDOW:
                    {
                        // With bRevert false the call returns the window's own copy of the system
                        // menu, which can then be changed.
                        nint SystemMenu = GetSystemMenu (hwnd, false);
                        // The Close item is grayed or enabled to match __Grayed, so the menu state
                        // agrees with the WM_CLOSE handling above.
                        if (SystemMenu != System.IntPtr.Zero)
                            EnableMenuItem (SystemMenu, SC_CLOSE, MF_BYCOMMAND | (__Grayed ? MF_GRAYED : MF_ENABLED));
                        return System.IntPtr.Zero;
                    }
                default:
                    {
                        return System.IntPtr.Zero;
                    }
            }
        }

        /// <summary>
        /// Builds one button and, as a side effect, updates __Result and __Grayed from its label
        /// and the buttons already added, so buttons must be created in display order. The first
        /// button added becomes the default button activated by Enter.
        /// </summary>
        private static Button CreateButton (string content)
        {
            Button button = new Button { Content = content, Margin = new Thickness (8, 0, 0, 0), Width = System.Double.NaN };
            button.IsDefault = MessageBoxExtended.__Window.__ButtonsStackPanel.Children.Count == 0;
            button.Click += new RoutedEventHandler (btn_Click);
            // Worked cases: OK alone sets the result to OK and enables Close. OK then Cancel ends
            // with the result Cancel and Close enabled. Yes then No leaves Close grayed. OK then
            // Yes sets OK, then the Yes button grays Close again because the result is not Cancel.
            if (MessageBoxExtended.__Window.__ButtonsStackPanel.Children.Count == 0 && content.Equals (MessageBoxExtended.__Window.FindResource ("MessageBoxExtended_Button_OK").ToString ()))
            {
                __Result = MessageBoxExtendedResult.OK;
                __Grayed = false;
            }
            else if (content.Equals (MessageBoxExtended.__Window.FindResource ("MessageBoxExtended_Button_Cancel").ToString ()))
            {
                // A Cancel button in any position makes Cancel the result of closing without a
                // click, replacing defaultResult.
                __Result = MessageBoxExtendedResult.Cancel;
                __Grayed = false;
            }
            else if (__Result != MessageBoxExtendedResult.Cancel)
                __Grayed = true;
            return button;
        }

        /// <summary>
        /// Maps the enum to a stock System.Drawing icon, using the application icon for unlisted
        /// values, and converts it to a WPF image by round-tripping through an in-memory PNG.
        /// </summary>
        private static ImageSource CreateImage (MessageBoxExtendedImage icon)
        {
            System.Drawing.Icon systemIcon;
            switch (icon)
            {
                case MessageBoxExtendedImage.Asterisk:
                    systemIcon = System.Drawing.SystemIcons.Asterisk;
                    break;

                case MessageBoxExtendedImage.Error:
                    systemIcon = System.Drawing.SystemIcons.Error;
                    break;

                case MessageBoxExtendedImage.Exclamation:
                    systemIcon = System.Drawing.SystemIcons.Exclamation;
                    break;

                case MessageBoxExtendedImage.Hand:
                    systemIcon = System.Drawing.SystemIcons.Hand;
                    break;

                case MessageBoxExtendedImage.Information:
                    systemIcon = System.Drawing.SystemIcons.Information;
                    break;

                case MessageBoxExtendedImage.Question:
                    systemIcon = System.Drawing.SystemIcons.Question;
                    break;

                case MessageBoxExtendedImage.Shield:
                    systemIcon = System.Drawing.SystemIcons.Shield;
                    break;

                case MessageBoxExtendedImage.Warning:
                    systemIcon = System.Drawing.SystemIcons.Warning;
                    break;

                default:
                    systemIcon = System.Drawing.SystemIcons.Application;
                    break;
            }
            System.Drawing.Bitmap Bitmap = systemIcon.ToBitmap ();
            MemoryStream MS = new MemoryStream ();
            Bitmap.Save (MS, System.Drawing.Imaging.ImageFormat.Png);
            // Rewinds the stream so the decoder reads the PNG from its start.
            MS.Seek (0, SeekOrigin.Begin);
            // The encoded PNG holds a single frame, which is returned as the image source.
            return new PngBitmapDecoder (MS, BitmapCreateOptions.None, BitmapCacheOption.Default).Frames[0];
        }

        /// <summary>
        /// Overloads that take no button list show OK and Cancel, and they pass a null owner or an
        /// empty caption for any argument they omit.
        /// </summary>
        public static MessageBoxExtendedResult Show (string messageBoxText)
        {
            return Show (null, messageBoxText, "", MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, MessageBoxExtendedButton.OK, MessageBoxExtendedButton.Cancel);
        }

        public static MessageBoxExtendedResult Show (string messageBoxText, string caption)
        {
            return Show (null, messageBoxText, caption, MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, MessageBoxExtendedButton.OK, MessageBoxExtendedButton.Cancel);
        }

        public static MessageBoxExtendedResult Show (Window owner, string messageBoxText)
        {
            return Show (owner, messageBoxText, "", MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, MessageBoxExtendedButton.OK, MessageBoxExtendedButton.Cancel);
        }

        public static MessageBoxExtendedResult Show (string messageBoxText, string caption, params MessageBoxExtendedButton[] buttons)
        {
            return Show (null, messageBoxText, caption, MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, buttons);
        }

        public static MessageBoxExtendedResult Show (Window owner, string messageBoxText, string caption)
        {
            return Show (owner, messageBoxText, caption, MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, MessageBoxExtendedButton.OK, MessageBoxExtendedButton.Cancel);
        }

        public static MessageBoxExtendedResult Show (Window owner, IEnumerable<string> messageBoxText, string caption, MessageBoxExtendedImage icon, params MessageBoxExtendedButton[] buttons)
        {
            return Show (owner, messageBoxText, caption, icon, MessageBoxExtendedResult.None, buttons);
        }

        public static MessageBoxExtendedResult Show (string messageBoxText, string caption, MessageBoxExtendedImage icon, params MessageBoxExtendedButton[] buttons)
        {
            return Show (null, messageBoxText, caption, icon, MessageBoxExtendedResult.None, buttons);
        }

        public static MessageBoxExtendedResult Show (Window owner, string messageBoxText, string caption, params MessageBoxExtendedButton[] buttons)
        {
            return Show (owner, messageBoxText, caption, MessageBoxExtendedImage.None, MessageBoxExtendedResult.None, buttons);
        }

        public static MessageBoxExtendedResult Show (string messageBoxText, string caption, MessageBoxExtendedImage icon, MessageBoxExtendedResult defaultResult, params MessageBoxExtendedButton[] buttons)
        {
            return Show (null, messageBoxText, caption, icon, defaultResult, buttons);
        }

        public static MessageBoxExtendedResult Show (Window owner, string messageBoxText, string caption, MessageBoxExtendedImage icon, params MessageBoxExtendedButton[] buttons)
        {
            return Show (owner, messageBoxText, caption, icon, MessageBoxExtendedResult.None, buttons);
        }

        public static MessageBoxExtendedResult Show (Window owner, string messageBoxText, string caption, MessageBoxExtendedImage icon, MessageBoxExtendedResult defaultResult, params MessageBoxExtendedButton[] buttons)
        {
            // Empty text is rejected here, while the list overload accepts any sequence, including
            // an empty one.
            if (string.IsNullOrEmpty (messageBoxText))
                throw new System.ArgumentException ("MessageBoxExtended::Show() - messageBoxText is null or empty");
            // Wraps the single message so that it binds as one item of __Messages.
            return Show (owner, new List<string> { messageBoxText }, caption, icon, defaultResult, buttons);
        }

        /// <summary>
        /// Each string in the sequence becomes one item of __Messages. A null caption or buttons
        /// argument throws before any window is created.
        /// </summary>
        public static MessageBoxExtendedResult Show (Window owner, IEnumerable<string> messageBoxText, string caption, MessageBoxExtendedImage icon, MessageBoxExtendedResult defaultResult, params MessageBoxExtendedButton[] buttons)
        {
            if (caption == null)
                throw new System.ArgumentNullException (nameof (caption));
            if (buttons == null)
                throw new System.ArgumentNullException (nameof (buttons));

            __IsClosed = false;
            __Window = new MessageBoxExtended ();
            __Window.Title = caption;
            __Window.__Messages.ItemsSource = messageBoxText;
            // Set after construction because the constructor resets __Result to None; CreateButton
            // may still replace it below.
            __Result = defaultResult;
            if (owner != null)
                __Window.Owner = owner;
            // Without an icon the first grid column is removed so the text takes its place.
            if (icon == MessageBoxExtendedImage.None)
                __Window.__ContentGrid.ColumnDefinitions.RemoveAt (0);
            else
                __Window.__MessageImage.Source = CreateImage (icon);
            // The resource key is the enum name added to the prefix; for example, OK gives
            // MessageBoxExtended_Button_OK. A missing key makes FindResource throw, and the
            // resource's text becomes the button content.
            foreach (MessageBoxExtendedButton buttonType in buttons)
                __Window.__ButtonsStackPanel.Children.Add (
                    CreateButton (__Window.FindResource ("MessageBoxExtended_Button_" + buttonType.ToString ()).ToString ()
                   )
                );
            // An empty buttons array makes this index throw.
            __Window.__ButtonsStackPanel.Children[0].Focus ();
            // Blocks until the window closes; __Result then holds the clicked button's result or
            // the value left by CreateButton and defaultResult.
            __Window.ShowDialog ();
            __IsClosed = true;
            return __Result;
        }

        /// <summary>
        /// Maps the clicked button back to a result by comparing its content with each label
        /// resource in turn.
        /// </summary>
        private static void btn_Click (object sender, RoutedEventArgs e)
        {
            object Content = ((Button)sender).Content;

            // This == compares object references. It matches because the content is the ToString
            // of the same resource, which for a string resource is that same instance. Content
            // that matches no label yields None.
            if (Content == __Window.FindResource ("MessageBoxExtended_Button_Yes"))
                __Result = MessageBoxExtendedResult.Yes;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_No"))
                __Result = MessageBoxExtendedResult.No;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_Cancel"))
                __Result = MessageBoxExtendedResult.Cancel;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_OK"))
                __Result = MessageBoxExtendedResult.OK;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_YesToAll"))
                __Result = MessageBoxExtendedResult.YesToAll;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_NoToAll"))
                __Result = MessageBoxExtendedResult.NoToAll;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_GoToImaging"))
                __Result = MessageBoxExtendedResult.GoToImaging;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_SelectTarget"))
                __Result = MessageBoxExtendedResult.SelectTarget;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_Continue"))
                __Result = MessageBoxExtendedResult.Continue;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_ContinueAnyway"))
                __Result = MessageBoxExtendedResult.ContinueAnyway;
            else if (Content == __Window.FindResource ("MessageBoxExtended_Button_OpenFolder"))
                __Result = MessageBoxExtendedResult.OpenFolder;
            else
                __Result = MessageBoxExtendedResult.None;
            // Cleared before Close so the hook does not mark the resulting WM_CLOSE as handled.
            __Grayed = false;
            __Window.Close ();
        }

        /// <summary>
        /// Escape closes the shared __Window without changing __Result, so Show returns the value
        /// set by defaultResult or CreateButton.
        /// </summary>
        private void Window_KeyDown (object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case System.Windows.Input.Key.Escape:
                    {
                        __Window.Close ();
                        break;
                    }
            }
        }
    }
}

/*
 * Confirmation dialog that enables OK only after the user types "yes", in any letter case and with
 * exactly three characters. The window is its own DataContext and each property setter raises
 * PropertyChanged, so bound controls follow IsOkButtonEnabled, DeviceName, Message and
 * WindowTitle. The static ShowDialog fills in localized defaults for a blank title or message and
 * returns true only when the user confirms with OK or Enter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;

namespace GUILib
{
    /// <summary>
    /// Interaction logic for YesMessageBox.xaml
    /// </summary>
    public partial class YesMessageBox : Window, INotifyPropertyChanged
    {
        private bool __IsOkButtonEnabled;
        private string __DeviceName;
        private string __Message;
        private string __WindowTitle;

        /// <summary>
        /// ShorterFileName shortens any entry of this length or longer to exactly this many
        /// characters.
        /// </summary>
        private const short __MaxNameLength = 53;
		
		public event PropertyChangedEventHandler PropertyChanged;

        public YesMessageBox(string deviceName = "", string message = "")
        {
            InitializeComponent();
            DataContext = this;

            DeviceName = deviceName;
            Message = string.IsNullOrWhiteSpace(message) ? Common.Str.Get("YesMessageBox_DataDetected_Message"):message;
            Keyboard.Focus((IInputElement)InputTextBox);
        }

        public bool IsOkButtonEnabled
        {
            get { return __IsOkButtonEnabled; }
            set
            {
                __IsOkButtonEnabled = value;
                OnPropertyChanged();
            }
        }

        public string DeviceName
        {
            get { return __DeviceName; }
            set
            {
                // Each line of the value is shortened on its own, so the stored name can differ
                // from the value assigned.
                __DeviceName = ShorterFileNameDevices(value);
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get { return __Message; }
            set
            {
                __Message = value;
                OnPropertyChanged();
            }
        }

        public string WindowTitle
        {
            get { return __WindowTitle; }
            set
            {
                __WindowTitle = value;
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void YesMessageBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
            }

            // Enter closes the dialog with true only while OK is enabled, and is marked handled;
            // Escape closes it with false in any case.
            if (e.Key == Key.Enter && IsOkButtonEnabled)
            {
                this.DialogResult = true;
                e.Handled = true;
            }
        }

        private void InputTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only a three-character text is checked, so "yes " or " yes" never enables OK.
            if (InputTextBox.Text.Length == 3)
            {
                // Check text.
                IsOkButtonEnabled = CheckValidateText(InputTextBox.Text);
                return;
            }

            IsOkButtonEnabled = false;
        }

        /// <summary>
        /// Besides returning the result, this sets IsOkButtonEnabled on success and on input that
        /// is too short, but leaves it unchanged for a wrong three-letter word.
        /// </summary>
        private bool CheckValidateText(string inputText)
        {
            // Null or empty.
            if (inputText.Length < 3)
            {
                IsOkButtonEnabled = false;
                return false;
            }

            if (inputText[0].Equals('y') || inputText[0].Equals('Y'))
            {
                if (inputText[1].Equals('e') || inputText[1].Equals('E'))
                {
                    if (inputText[2].Equals('s') || inputText[2].Equals('S'))
                    {
                        if (inputText.Length == 3)
                        {
                            IsOkButtonEnabled = true;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private string ShorterFileNameDevices(string fileNames)
        {
            string result = "";
            if (String.IsNullOrEmpty(fileNames))
                return result;
            // Splits on '\n' and drops empty lines, shortens each entry, then joins them with
            // '\n'; the final Remove strips the trailing separator.
            var list = fileNames.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach(var file in list)
            {
                result += ShorterFileName(file) + "\n";
            }
            return result.Remove(result.Length - 1) ;
        }

        private string ShorterFileName(string fileName)
        {
            var length = fileName.Length;

            if (length < __MaxNameLength)
                return fileName;

            string dots = "...";
            string SeparatorOfPart = @":\";

            // Removes partToRemove + 3 characters and inserts "...", so the result is exactly 53
            // characters long. The cut ends just before the last backslash, which keeps the file
            // name whole. For a 60-character path with its last backslash at 50, indDots is 10, so
            // characters 40 to 49 become "...".
            var partToRemove = length - __MaxNameLength;

            var indLastSeparator = fileName.LastIndexOf('\\');

            var indDots = partToRemove + dots.Length;

            var indStart = indLastSeparator - indDots;

            if (indStart > SeparatorOfPart.Length)
            {
                fileName = fileName.Remove(indStart, indDots);

                fileName = fileName.Insert(indStart, dots);
            }
            else
            {
                // When the cut would start at index 2 or earlier, either arm brings indStart to 3,
                // so the cut begins just after a prefix such as "C:\".
                if (indDots - indLastSeparator > 0)
                    indStart += indDots - indLastSeparator + SeparatorOfPart.Length + 1;
                else
                    indStart += indDots - indLastSeparator + SeparatorOfPart.Length + 1;

                fileName = fileName.Remove(indStart, indDots);

                fileName = fileName.Insert(indStart, dots);
            }

            return fileName;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = CheckValidateText(InputTextBox.Text);
        }

        public static bool ShowDialog(Window owner, string deviceName = "", string title = "", string message = "")
        {
            Common.Check.Requires(owner != null, "owner");

            var form = new YesMessageBox(deviceName, message)
            {
                WindowTitle = string.IsNullOrWhiteSpace(title) ? Common.Str.Get("YesMessageBox_DataDetected_Title") : title,
                Owner = owner
            };

            return form.ShowDialog().Value;
        }
    }
}

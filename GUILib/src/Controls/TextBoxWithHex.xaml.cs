/*
 * Wraps a text box and a hex check box so that input can be entered either as plain text or as hex
 * digit pairs and turned into bytes. On each text change, the text is checked against hex rules
 * when the check box is checked and against ASCII when ASCIIOnly is set. A rejected change is
 * handed to the TextBoxTextUnchanger's UndoChange, which receives the current text through
 * UpdatePrevious after every change. GetBytes parses the text into a byte array, converting plain
 * text with GetPatternFromText first. The indexer supplies IDataErrorInfo length errors in
 * password use, and most failures show a message box with strings looked up from resources.
 */
using Common;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUILib.Controls;

public partial class TextBoxWithHex : UserControl, INotifyPropertyChanged, IDataErrorInfo
{
    /// <summary>
    /// Turns on the ASCII-only check in PerformInputValidation.
    /// </summary>
    private bool __AsciiOnly;
    /// <summary>
    /// Created after InitializeComponent because it needs the tbText element.
    /// </summary>
    private TextBoxTextUnchanger __Unchanger;
    public event PropertyChangedEventHandler? PropertyChanged = null;
    /// <summary>
    /// Backing value for Text; null reads as an empty string.
    /// </summary>
    private string? __Text;
    private string __Error = string.Empty;

    #region Dependency Properties

    public static readonly DependencyProperty IsPasswordProperty = DependencyProperty.Register(
        "IsPassword",
        typeof(bool),
        typeof(TextBoxWithHex),
        new PropertyMetadata(false));

    /// <summary>
    /// Registered without metadata, so it defaults to 0, which the Text setter treats as no limit.
    /// </summary>
    public static readonly DependencyProperty MaxBytesLengthProperty = DependencyProperty.Register(
        "MaxBytesLength",
        typeof(int),
        typeof(TextBoxWithHex));

    public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
        "Watermark",
        typeof(string),
        typeof(TextBoxWithHex),
        new PropertyMetadata(string.Empty));

    #endregion

    public TextBoxWithHex()
    {
        InitializeComponent();
        __Unchanger = new TextBoxTextUnchanger(tbText);
    }

    public bool IsPassword
    {
        get => (bool)GetValue(IsPasswordProperty);
        set => SetValue(IsPasswordProperty, value);
    }

    public int MaxBytesLength
    {
        get => (int)GetValue(MaxBytesLengthProperty);
        set => SetValue(MaxBytesLengthProperty, value);
    }

    public string Watermark
    {
        get => (string)GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    [System.ComponentModel.Bindable(true)]
    public string Text
    {
        get => __Text ?? string.Empty;
        set
        {
            // In hex mode each byte takes two characters, so the limit doubles: MaxBytesLength 4
            // allows 8 characters in hex mode and 4 otherwise, with spaces counted.
            int maxLength = IsHex ? MaxBytesLength * 2 : MaxBytesLength;
            // A longer value is dropped without notice, and the old text is kept.
            if (value.Length <= maxLength || MaxBytesLength == 0)
            {
                __Text = value;
                OnPropertyChanged();
            }
        }
    }

    [System.ComponentModel.Bindable(true)]
    public string Error
    {
        get => __Error;
        set
        {
            __Error = value;
            OnPropertyChanged();
        }
    }

    [System.ComponentModel.Bindable(true)]
    public bool ASCIIOnly
    {
        get => __AsciiOnly;
        set
        {
            this.__AsciiOnly = value;
            OnPropertyChanged();
        }
    }

    public TextBox TextBox => tbText;
    
    private void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Reads and writes the check box directly, so setting it raises the Checked or Unchecked
    /// handler when the state changes.
    /// </summary>
    public bool IsHex
    {
        get => cbHex.IsChecked == true;
        set
        {
            cbHex.IsChecked = value;
            OnPropertyChanged();
        }
    }

    [System.ComponentModel.Bindable(true)]
    public bool OnlyHex
    {
        // The hidden check box is the stored form of OnlyHex.
        get => cbHex.Visibility == Visibility.Hidden;
        set
        {
            cbHex.Visibility = value ? Visibility.Hidden : Visibility.Visible;
            // Forces hex mode on; setting OnlyHex back to false shows the check box but leaves
            // IsHex as it is.
            if (value)
            {
                IsHex = true;
            }
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Empty text always passes. Otherwise SegmentPatternFill.ValidatePattern decides, and a
    /// failure shows a message box unless silent is true.
    /// </summary>
    private bool IsStringValid(string text, bool silent)
    {
        bool result = true;
        if (text.Length > 0)
        {
            if (!SegmentPatternFill.ValidatePattern(text))
            {
                if (!silent)
                {
                    MessageBox.Show(
                        TryFindResource("MB_SymbolsAllowedInHex") as string,
                        TryFindResource("MB_WrongInput_Caption") as string,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                result = false;
            }
        }
        return result;
    }

    /// <summary>
    /// Does nothing unless hex mode is on. On invalid text it shows a message, marks the event
    /// handled and, when uncehck is true, turns hex mode off again, which raises the Unchecked
    /// handler.
    /// </summary>
    private bool PerformHexValidation(RoutedEventArgs e, bool uncehck = true)
    {
        if (cbHex.IsChecked == true && !IsStringValid(Text, false))
        {
            e.Handled = true;
            if (uncehck)
            {
                cbHex.IsChecked = false;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// A hex failure, or a non-ASCII character when ASCIIOnly is set, reverts the edit through
    /// UndoChange and returns focus to the text box. The hex check passes false so the check box
    /// stays checked while the user types.
    /// </summary>
    private void PerformInputValidation(TextChangedEventArgs e)
    {
        if (!PerformHexValidation(e, false))
        {
            __Unchanger.UndoChange(e);
            Keyboard.Focus(tbText);
            e.Handled = true;
            return;
        }

        if (ASCIIOnly)
        {
            if (!UIHelper.HasAsciiOnly(Text))
            {
                MessageBox.Show(
                    TryFindResource("MB_SymbolsAllowedASCII") as string,
                    TryFindResource("MB_WrongInput_Caption") as string,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                __Unchanger.UndoChange(e);
                Keyboard.Focus(tbText);
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Focus landing on the user control is passed on to the inner text box.
    /// </summary>
    protected override void OnGotFocus(RoutedEventArgs e)
    {
        base.OnGotFocus(e);
        tbText.Focus();
        Keyboard.Focus(tbText);
    }

    /// <summary>
    /// Checks tbText.Text without message boxes; the even-length rule applies only in hex mode.
    /// </summary>
    public bool IsValidHexTextSilent()
    {
        if (!IsStringValid(tbText.Text, true))
        {
            return false;
        }
        if (IsHex && !IsValidHexLength(true))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Shows a message on failure and applies the even-length rule whatever the mode.
    /// </summary>
    public bool IsValidHexText()
    {
        if (!IsStringValid(tbText.Text, false))
        {
            return false;
        }

        return IsValidHexLength(false);
    }

    private bool IsValidHexLength(bool silent)
    {
        // Spaces are ignored, so every byte needs exactly two digits: "0A 1F" has 4 digits and
        // passes, while "0A 1" has 3 and fails.
        if (Text.Replace(" ", "").Length % 2 != 0)
        {
            if (!silent)
            {
                MessageBox.Show(
                    TryFindResource("MB_EvenAmountOfNumbers") as string,
                    TryFindResource("MB_WrongInput_Caption") as string,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null when hex text fails validation or when the resulting digit string is empty.
    /// </summary>
    public byte[]? GetBytes()
    {
        string byteStr = "";

        if (IsHex)
        {
            if (!IsValidHexText())
            {
                return null;
            }
            // Spaces between byte pairs are removed before parsing.
            byteStr = tbText.Text.Replace(" ", "");
        }
        else
        {
            byteStr = this.GetPatternFromText();
        }

        if (byteStr.Length == 0)
        {
            return null;
        }

        // Takes every even index and parses the two characters there as one base-16 byte: "0A1F"
        // gives indices 0 and 2, and so the bytes 0x0A and 0x1F.
        byte[] result = Enumerable.Range(0, byteStr.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(byteStr.Substring(x, 2), 16)).ToArray();
        return result;
    }

    /// <summary>
    /// Empty text returns as is with an error message. Plain text is converted by
    /// Helper.ConvertStringToHexByteString with no separator. Hex text is returned as typed, spaces
    /// kept, or as an empty string with an error when ValidatePattern rejects it.
    /// </summary>
    public string GetPatternFromText()
    {
        string gtext = tbText.Text;
        string msgError = "";
        if (string.IsNullOrEmpty(gtext))
        {
            msgError = TryFindResource("MB_DestinationFillPatternEmpty") as string;
        }
        else if (!IsHex)
        {
            gtext = Helper.ConvertStringToHexByteString(gtext, "");
        }
        else
        {
            if (!SegmentPatternFill.ValidatePattern(gtext))
            {
                gtext = "";
                msgError = TryFindResource("MB_DestinationFillPatternError") as string;
            }
        }

        if (!string.IsNullOrEmpty(msgError))
        {
            MessageBox.Show(msgError,
                TryFindResource("MB_DestinationFillPatternError_Caption") as string,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        return gtext;
    }

    /// <summary>
    /// Checking the box validates the current text as hex and unchecks the box again on failure;
    /// HexModeChanged runs in both cases.
    /// </summary>
    private void cbHex_Checked(object sender, RoutedEventArgs e)
    {
        PerformHexValidation(e);
        HexModeChanged();
    }

    /// <summary>
    /// Re-announces Text and IsHex so listeners re-read both values after a mode switch.
    /// </summary>
    private void HexModeChanged()
    {
        OnPropertyChanged("Text");
        OnPropertyChanged("IsHex");
        Keyboard.Focus(tbText);
    }

    private void cbHex_Unchecked(object sender, RoutedEventArgs e)
    {
        HexModeChanged();
    }

    /// <summary>
    /// Validation runs before UpdatePrevious, so UndoChange still has the text from before this
    /// edit.
    /// </summary>
    private void tbText_TextChanged(object sender, TextChangedEventArgs e)
    {
        PerformInputValidation(e);
        __Unchanger.UpdatePrevious(tbText.Text);
    }

    /// <summary>
    /// IDataErrorInfo indexer: the same check runs for any column name, and only when IsPassword is
    /// set. Plain text may hold up to 32 characters and hex up to 64 digits, spaces ignored. A
    /// 33-character plain entry yields Tooltip_IncorrectLength formatted with 32.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            string error = string.Empty;
            if (!IsPassword)
            {
                return error;
            }
            const int w10Length = 32;
            const int w10DoubleLength = w10Length * 2;
            string str = Text;
            if (str is { Length: > 0 })
            {
                if (!IsHex && str.Length > w10Length)
                {
                    error = string.Format(TryFindResource("Tooltip_IncorrectLength") as string, w10Length);
                }
                if (IsHex && str.Replace(" ", "").Length > w10DoubleLength)
                {
                    error = string.Format(TryFindResource("Tooltip_IncorrectLength") as string, w10DoubleLength);
                }
                // Error is updated only for non-empty text, so clearing the box keeps the previous
                // message.
                Error = error;
            }
            return error;
        }
    }

    /// <summary>
    /// When focus reaches a TextBox, any existing selection is cleared, then SelectAll is queued on
    /// the dispatcher so it runs after the current focus handling completes.
    /// </summary>
    private void OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not TextBox textBox)
        {
            return;
        }
        if (textBox.SelectedText != "")
        {
            textBox.Select(0, 0);
        }
        textBox.Dispatcher.InvokeAsync(textBox.SelectAll);
    }
}

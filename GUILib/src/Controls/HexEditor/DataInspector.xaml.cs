/*
 * Shows the bytes at the start of a hex editor selection as signed and unsigned integers of 1, 2,
 * 3, 4 and 8 bytes, plus the first byte's eight bits, and lets the user edit them. Setting
 * SelectionBytes stores the selection and derives the length flags. Each flag setter re-runs
 * InvalidateVisible, so only the widths the selection can fill are enabled, and the fill methods
 * then redraw the values in the chosen byte order. An edit in a number box (on Enter or focus
 * loss) or in a bit box becomes a modified copy of the selection handed out through
 * OnBytesChanged; the stored selection itself is never written. The search box, hover handlers and
 * offset box only raise Find, HoverBytes, ClearHoverBytes and GoToOffset.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CheckBox = System.Windows.Controls.CheckBox;
using System.Windows;
using Common;

namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// Interaction logic for DataInspector.xaml
    /// </summary>
    public partial class DataInspector
    {
        private const string ZERO = "0";

        public const byte BYTES_IN_ARRAY = 8;

        /// <summary>
        /// Byte order used for every multi-byte read and write. It starts as little endian, and
        /// InvalidateVisible mirrors it into the two radio buttons.
        /// </summary>
        private bool __IsLittleEndian = true;
        private bool __IsSelectionNotEmpty;
        private bool __IsMoreThen1Byte;
        private bool __IsMoreThen2Byte;
        private bool __IsMoreThen3Byte;
        private bool __IsMoreThen7Byte;
        private byte[] __SelectionBytes;
        /// <summary>
        /// Raised while Clear or FillBinnary set the bit boxes, so BitCheckBox_Changed can tell
        /// these programmatic changes from user clicks and does not echo them as OnBytesChanged.
        /// </summary>
        private bool __BitCheckBoxChangedByCode;
        private bool __NoSearchMode;
        private bool __ReadonlyMode;

        public DataInspector()
        {
            // Clear must follow InitializeComponent because it writes to the named XAML elements,
            // which are unassigned until then.
            InitializeComponent();
            Clear();
            // The search box's inner text box gets focus handlers here, so typing a search pattern
            // sets IsBlockHexEditorKeyHandle just as the number boxes do.
            __FindTextBox.tbText.GotFocus += FindTextBox_GotFocus;
            __FindTextBox.tbText.LostFocus += FindTextBox_LostFocus;
        }
        
        public event Action<byte[]> OnBytesChanged;

        public event Action<byte[], bool> Find;

        public event Action<int> HoverBytes;

        public event Action ClearHoverBytes;

        public event Action<ulong> GoToOffset; 

        /// <summary>
        /// True while a number box or the search box has keyboard focus. This control only sets it;
        /// it never reads it.
        /// </summary>
        public bool IsBlockHexEditorKeyHandle { get; private set; }

        public bool LittleEndian
        {
            get => __IsLittleEndian;
            set
            {
                // Changing the byte order redraws the number boxes. FillBinnary always shows byte
                // 0, so its output does not depend on this flag.
                __IsLittleEndian = value;
                FillNumberTextBoxes();
                FillBinnary();
            }
        }

        public bool IsSelectionNotEmpty
        {
            get => __IsSelectionNotEmpty;
            set
            {
                __IsSelectionNotEmpty = value;
                InvalidateVisible();
            }
        }

        /// <summary>
        /// Each IsMoreThenN flag means the selection holds more than N bytes, which is enough for
        /// the next width: 1 allows 2-byte values, 2 allows 3-byte, 3 allows 4-byte and 7 allows
        /// 8-byte values.
        /// </summary>
        public bool IsMoreThen1Byte
        {
            get => __IsMoreThen1Byte;
            set
            {
                __IsMoreThen1Byte = value;
                InvalidateVisible();
            }
        }

        public bool IsMoreThen2Byte
        {
            get => __IsMoreThen2Byte;
            set
            {
                __IsMoreThen2Byte = value;
                InvalidateVisible();

            }
        }

        public bool IsMoreThen3Byte
        {
            get => __IsMoreThen3Byte;
            set
            {
                __IsMoreThen3Byte = value;
                InvalidateVisible();
            }
        }

        public bool IsMoreThen7Byte
        {
            get => __IsMoreThen7Byte;
            set
            {
                __IsMoreThen7Byte = value;
                InvalidateVisible();

            }
        }

        public bool NoSearchMode
        {
            get => __NoSearchMode;
            set
            {
                __NoSearchMode = value;
                InvalidateVisible();
            }
        }

        public bool ReadOnlyMode
        {
            get => __ReadonlyMode;
            set
            {
                __ReadonlyMode = value;
                InvalidateVisible();
            }
        }

        public byte[] SelectionBytes
        {
            get => __SelectionBytes;

            set
            {
                __SelectionBytes = value;

                // Null and empty arrays are handled alike. Example: a 3-byte selection sets
                // not-empty, >1 and >2 to true and >3 and >7 to false, which enables the 1-, 2-
                // and 3-byte boxes. Each flag assignment calls InvalidateVisible again.
                if (__SelectionBytes != null && __SelectionBytes.Length != 0)
                {
                    IsSelectionNotEmpty = true;
                    IsMoreThen1Byte = __SelectionBytes.Length > 1;
                    IsMoreThen2Byte = __SelectionBytes.Length > 2;
                    IsMoreThen3Byte = __SelectionBytes.Length > 3;
                    IsMoreThen7Byte = __SelectionBytes.Length > 7;
                }
                else
                {
                    IsMoreThen1Byte = false;
                    IsMoreThen2Byte = false;
                    IsMoreThen3Byte = false;
                    IsMoreThen7Byte = false;
                    IsSelectionNotEmpty = false;
                }
                FillNumberTextBoxes();
                FillBinnary();
            }
        }

        public ulong CurrentOffset 
        { 
            set
            {
                // The offset is shown as uppercase hex without a prefix, so 255 becomes FF.
                // GoToSectorInFocus parses this same text back with HexNumber.
                __CurrentOffset.Text = value.ToString("X");
            }
        }

        public TextBoxWithHex FindTextBox => __FindTextBox;


        /// <summary>
        /// Returns a fresh array, so edits built from it never alter __SelectionBytes. Select
        /// throws on a null source, so callers need a non-null selection.
        /// </summary>
        private byte[] SelectionBytesCopy => __SelectionBytes.Select(x => x).ToArray();

        private void Clear()
        {
            __SignedByteValue.Text = ZERO;
            __UnsignedByteValue.Text = ZERO;

            __SignedShortValue.Text = ZERO;
            __UnsignedShortValue.Text = ZERO;

            __SignedOneAndHalfShortValue.Text = ZERO;
            __UnsignedOneAndHalfShortValue.Text = ZERO;

            __SignedIntValue.Text = ZERO;
            __UnsignedIntValue.Text = ZERO;

            __SignedInt64Value.Text = ZERO;
            __UnsignedInt64Value.Text = ZERO;

            // The guard around the bit resets keeps the unchecks from being reported as user
            // edits.
            __BitCheckBoxChangedByCode = true;
            __Bit0.IsChecked = false;
            __Bit1.IsChecked = false;
            __Bit2.IsChecked = false;
            __Bit3.IsChecked = false;
            __Bit4.IsChecked = false;
            __Bit5.IsChecked = false;
            __Bit6.IsChecked = false;
            __Bit7.IsChecked = false;
            __BitCheckBoxChangedByCode = false;
        }

        private void EndianRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Both radio buttons share this handler. A checked Little sets LittleEndian to true,
            // and a checked Big sets it to false.
            if (!(sender is RadioButton rb)) return;
            if (rb == __LittleEndianRadioButton) LittleEndian = rb.IsChecked.Value;
            else if (rb == __BigEndianRadioButton) LittleEndian = !rb.IsChecked.Value;
        }

        private void NumericTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not (NumericTextBox or UnsignedNumericTextBox)) return;
            // While any value box has focus, IsBlockHexEditorKeyHandle stays true.
            IsBlockHexEditorKeyHandle = true;
        }

        private void NumericTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not (NumericTextBox or UnsignedNumericTextBox)) return;
            IsBlockHexEditorKeyHandle = false;
            // Leaving a box commits its typed value, the same as pressing Enter in
            // NumericTextBox_KeyUp.
            if (sender is NumericTextBox or UnsignedNumericTextBox) NumericTextBoxApply(sender);
        }

        private void FillNumberTextBoxes()
        {
            // Returns quietly while any value box is still unassigned, such as when a setter runs
            // before InitializeComponent has connected the XAML names.
            if (__SignedByteValue == null || __UnsignedByteValue == null || 
                __SignedShortValue == null || __UnsignedShortValue == null ||
                __SignedOneAndHalfShortValue == null || __UnsignedOneAndHalfShortValue == null ||
                __SignedIntValue == null || __UnsignedIntValue == null ||
                __SignedInt64Value == null || __UnsignedInt64Value == null) return;
            if (__SelectionBytes == null || __SelectionBytes.Length == 0)
            {
                Clear();
                return;
            }
            var arr = SelectionBytesCopy;
            // Every width is decoded from the start of the same copy. A width the selection is too
            // short for shows ZERO instead of reading past the array.
            __SignedByteValue.Text = IsSelectionNotEmpty ? BytesToInteger(arr, LittleEndian, true, 1).ToString() : ZERO;
            __UnsignedByteValue.Text = IsSelectionNotEmpty ? BytesToInteger(arr, LittleEndian, false, 1).ToString() : ZERO;

            __SignedShortValue.Text = IsMoreThen1Byte ? BytesToInteger(arr, LittleEndian, true, 2).ToString() : ZERO;
            __UnsignedShortValue.Text = IsMoreThen1Byte ? BytesToInteger(arr, LittleEndian, false, 2).ToString() : ZERO;

            __SignedOneAndHalfShortValue.Text = IsMoreThen2Byte ? BytesToInteger(arr, LittleEndian, true, 3).ToString() : ZERO;
            __UnsignedOneAndHalfShortValue.Text = IsMoreThen2Byte ? BytesToInteger(arr, LittleEndian, false, 3).ToString() : ZERO;

            __SignedIntValue.Text = IsMoreThen3Byte ? BytesToInteger(arr, LittleEndian, true, 4).ToString() : ZERO;
            __UnsignedIntValue.Text = IsMoreThen3Byte ? BytesToInteger(arr, LittleEndian, false, 4).ToString() : ZERO;

            __SignedInt64Value.Text = IsMoreThen7Byte ? BytesToInteger(arr, LittleEndian, true, 8).ToString() : ZERO;
            __UnsignedInt64Value.Text = IsMoreThen7Byte ? BytesToInteger(arr, LittleEndian, false, 8).ToString() : ZERO;
        }

        private void FillBinnary()
        {
            if (__Bit0 == null || __Bit1 == null || __Bit2 == null || __Bit3 == null || __Bit4 == null || __Bit5 == null || __Bit6 == null || __Bit7 == null) return;
            // Only the first selected byte is shown as bits; an empty selection shows all bits
            // clear.
            byte value = (__SelectionBytes != null && __SelectionBytes.Length != 0) ? __SelectionBytes[0] : (byte)0;
            __BitCheckBoxChangedByCode = true;
            __Bit0.IsChecked = Helper.GetBit(value, 0);
            __Bit1.IsChecked = Helper.GetBit(value, 1);
            __Bit2.IsChecked = Helper.GetBit(value, 2);
            __Bit3.IsChecked = Helper.GetBit(value, 3);
            __Bit4.IsChecked = Helper.GetBit(value, 4);
            __Bit5.IsChecked = Helper.GetBit(value, 5);
            __Bit6.IsChecked = Helper.GetBit(value, 6);
            __Bit7.IsChecked = Helper.GetBit(value, 7);
            __BitCheckBoxChangedByCode = false;
        }

        /// <summary>
        /// Builds a decimal from the first bytesCount bytes, since decimal holds both the full
        /// signed and the full unsigned 64-bit range. The array must hold at least bytesCount
        /// bytes.
        /// </summary>
        private static decimal BytesToInteger(byte[] bytes, bool isLittleEndian, bool signed, int bytesCount)
        {
            int bits = bytesCount * 8;//for bits little endian order always
            decimal value = 0;
            // Bits are stored least significant first. In little endian, byte i supplies bits 8i
            // to 8i+7; in big endian, the last of the bytesCount bytes supplies bits 0 to 7.
            bool[] bits_decimal = new bool[bits];
            for (int byteIndx = 0; byteIndx < bytesCount; byteIndx++)
            {
                for (byte bitIndx = 0; bitIndx < 8; bitIndx++)
                {
                    bits_decimal[byteIndx * 8 + bitIndx] = isLittleEndian ?
                        Helper.GetBit(bytes[byteIndx], bitIndx) :
                        Helper.GetBit(bytes[bytesCount - byteIndx - 1], bitIndx);
                }
            }
            for (int bitIndx = 0; bitIndx < bits; bitIndx++)
            {
                // This is two's complement: each set bit adds 2^index, except the top bit of a
                // signed value, which subtracts it. Example, taking GetBit index 0 as the lowest
                // bit: {0xFE, 0xFF}, little endian, 2 bytes sets bits 1 to 15. Signed, that gives
                // 32766 − 32768 = −2; unsigned, it gives 65534.
                if ((bitIndx == bits - 1 & signed) == false) { value += (bits_decimal[bitIndx] == false) ? 0 : (ulong)1 << bitIndx; }
                else { value -= (bits_decimal[bitIndx] == false) ? 0 : (ulong)1 << bitIndx; }
            }

            return value;

        }

        private void BitCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Programmatic updates set __BitCheckBoxChangedByCode and are ignored here.
            if (!(sender is CheckBox) || __BitCheckBoxChangedByCode) return;
            var arr = SelectionBytesCopy;
            // BitArray.CopyTo puts element 0 into the lowest bit of arr[0], so __Bit0 is the least
            // significant bit. Only arr[0] is overwritten; the other selected bytes pass through
            // unchanged.
            BitArray bitArray = new(new[]
            {
                __Bit0.IsChecked.Value, __Bit1.IsChecked.Value, __Bit2.IsChecked.Value, __Bit3.IsChecked.Value,
                __Bit4.IsChecked.Value, __Bit5.IsChecked.Value, __Bit6.IsChecked.Value, __Bit7.IsChecked.Value
            });
            bitArray.CopyTo(arr, 0);
            OnBytesChanged?.Invoke(arr);
        }

        private void NumericTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Enter commits; other keys leave the typed text pending until Enter or focus
            // loss.
            if (e.Key != Key.Enter) return;
            if (sender is NumericTextBox or UnsignedNumericTextBox) NumericTextBoxApply(sender);
        }
    
        /// <summary>
        /// Writes the first bytesCount bytes of a value into a copy of the selection, reversed for
        /// big endian; bytes past bytesCount keep their selected values. Example: value bytes
        /// {0x34, 0x12}, count 2, big endian, over selection {AA, BB, CC} gives {12, 34, CC}.
        /// </summary>
        private byte[] ConvertBytesByEndianness(byte[] bytes, int bytesCount, bool isLittleEndian)
        {
            var arr = SelectionBytesCopy;
            for (int i = 0; i < bytesCount; i++)
            {
                arr[i] = isLittleEndian ? bytes[i] : bytes[bytesCount - 1 - i];
            }
            return arr;
        }

        private Tuple<byte[], int> GetValueInBytesOfNumericTextBox(object numericTextBox)
        {
            // Signed and unsigned boxes are told apart by type, and the matching branch then reads
            // that box's value.
            bool isSigned = numericTextBox is NumericTextBox;

            // A box that matches no branch returns this empty array with count 0, so the later
            // copy leaves every selected byte as it was.
            byte[] valueInBytesBigEndian = Array.Empty<byte>();
            int bytesCount = 0;

            if (Equals(numericTextBox, __SignedByteValue) || Equals(numericTextBox, __UnsignedByteValue))
            {
                // A single byte is cast directly, so no byte order applies to it.
                valueInBytesBigEndian = isSigned ?  new[]{(byte) __SignedByteValue.Value.Value} : new[]{(byte) __UnsignedByteValue.Value.Value};
                bytesCount = 1;
            }
            else if (Equals(numericTextBox, __SignedShortValue) || Equals(numericTextBox, __UnsignedShortValue))
            {
                // Each wider branch returns null when the selection is too short for its width,
                // and NumericTextBoxApply then does nothing.
                if (!IsMoreThen1Byte) return null;
                // BitConverter.GetBytes emits the bytes in the machine's native order.
                valueInBytesBigEndian = BitConverter.GetBytes(isSigned ?  (short)__SignedShortValue.Value.Value : (short)__UnsignedShortValue.Value.Value);
                bytesCount = 2;
            }
            else if (Equals(numericTextBox, __SignedOneAndHalfShortValue) || Equals(numericTextBox, __UnsignedOneAndHalfShortValue))
            {
                if (!IsMoreThen2Byte) return null;
                // The 3-byte value is converted as a 4-byte int, and with a count of 3 only its
                // first three bytes are used.
                valueInBytesBigEndian = BitConverter.GetBytes(isSigned ? (int) __SignedOneAndHalfShortValue.Value.Value : (int) __UnsignedOneAndHalfShortValue.Value.Value);
                bytesCount = 3;
            }
            else if (Equals(numericTextBox, __SignedIntValue) || Equals(numericTextBox, __UnsignedIntValue))
            {
                if (!IsMoreThen3Byte) return null;
                valueInBytesBigEndian = BitConverter.GetBytes(isSigned ? (int) __SignedIntValue.Value.Value : (int) __UnsignedIntValue.Value.Value);
                bytesCount = 4;
            }
            else if (Equals(numericTextBox, __SignedInt64Value) || Equals(numericTextBox, __UnsignedInt64Value))
            {
                if (!IsMoreThen7Byte) return null;
                valueInBytesBigEndian = isSigned
                    ? BitConverter.GetBytes(__SignedInt64Value.Value.Value)
                    : BitConverter.GetBytes(__UnsignedInt64Value.Value.Value);
                bytesCount = 8;
            }

            return new Tuple<byte[], int>(valueInBytesBigEndian, bytesCount);
        }

        private void NumericTextBoxApply(object numericTextBox)
        {
            if (numericTextBox is not (NumericTextBox or UnsignedNumericTextBox)) return;
            // A box flagged WrongValue, an empty selection, or a width the selection cannot hold
            // stops the edit before any bytes are produced.
            if (numericTextBox is NumericTextBox {WrongValue: true} or UnsignedNumericTextBox {WrongValue: true}) return;
            if (!IsSelectionNotEmpty) return;
                
            var valueInBytesTuple = GetValueInBytesOfNumericTextBox(numericTextBox);

            if (valueInBytesTuple == null) return;

            var bytes = ConvertBytesByEndianness(valueInBytesTuple.Item1, valueInBytesTuple.Item2, LittleEndian);

            // Carries the whole selection copy, not just the edited width.
            OnBytesChanged?.Invoke(bytes);
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            // FindClickPrecondition checks the pattern and styles the box, and Find is then raised
            // with a fresh read of the same box. Previous passes false; Next passes true.
            if (FindClickPrecondition(out var bytes))
            {
                Find?.Invoke(FindTextBox.GetBytes(), false);
            }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (FindClickPrecondition(out var bytes))
            {
                Find?.Invoke(FindTextBox.GetBytes(), true);
            }
        }

        private bool FindClickPrecondition(out byte[] bytes)
        {
            bytes = FindTextBox.GetBytes();
            // A null pattern is treated as invalid: the box switches to its error style and no
            // search is raised.
            ChangeFindTextBoxStyle(bytes == null);
            return bytes != null;
        }

        private void ChangeFindTextBoxStyle(bool error)
        {
            if (error)
            {
                // The error style is red border and text on a pink background, and focus returns
                // to the box.
                __FindTextBox.tbText.BorderBrush = new SolidColorBrush(Color.FromRgb(0xff, 0x00, 0x00));
                __FindTextBox.tbText.Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xCC, 0xDD));
                __FindTextBox.tbText.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x00, 0x00));
                __FindTextBox.Focus();
            }
            else
            {
                // The neutral style is a grey border, white background and black text.
                __FindTextBox.tbText.BorderBrush = new SolidColorBrush(Color.FromRgb(0xAB, 0xAD, 0xB3));
                __FindTextBox.tbText.Background = new SolidColorBrush(Color.FromRgb(0xff, 0xff, 0xff));
                __FindTextBox.tbText.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
            }
        }

        private void FindTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            IsBlockHexEditorKeyHandle = true;
        }

        private void FindTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            IsBlockHexEditorKeyHandle = false;
            // Leaving the box clears any error styling along with the key-blocking flag.
            ChangeFindTextBoxStyle(false);
        }
        
        /// <summary>
        /// Recomputes all visibility and enablement from the current flags, so repeated calls give
        /// the same result. Setting the radio buttons may raise EndianRadioButton_Checked, which
        /// only re-sets LittleEndian; that setter does not call back here.
        /// </summary>
        public void InvalidateVisible()
        {
            __FindTextPanel.Visibility = NoSearchMode ? Visibility.Collapsed : Visibility.Visible;
            __PreviousFindButton.Visibility = NoSearchMode ? Visibility.Collapsed : Visibility.Visible;
            __NextFindButton.Visibility = NoSearchMode ? Visibility.Collapsed : Visibility.Visible;
            __AfterFindSeparator.Visibility = NoSearchMode ? Visibility.Collapsed : Visibility.Visible;
            __LittleEndianRadioButton.IsChecked = LittleEndian;
            __BigEndianRadioButton.IsChecked = !LittleEndian;
            // Each signed/unsigned pair shares one enabled state. A width is editable only outside
            // read-only mode and when the selection covers it.
            __UnsignedByteValue.IsEnabled = !ReadOnlyMode && IsSelectionNotEmpty;
            __SignedByteValue.IsEnabled = __UnsignedByteValue.IsEnabled;

            __UnsignedShortValue.IsEnabled = !ReadOnlyMode && IsMoreThen1Byte;
            __SignedShortValue.IsEnabled = __UnsignedShortValue.IsEnabled;

            __UnsignedOneAndHalfShortValue.IsEnabled = !ReadOnlyMode && IsMoreThen2Byte;
            __SignedOneAndHalfShortValue.IsEnabled = __UnsignedOneAndHalfShortValue.IsEnabled;


            __UnsignedIntValue.IsEnabled = !ReadOnlyMode && IsMoreThen3Byte;
            __SignedIntValue.IsEnabled = __UnsignedIntValue.IsEnabled;

            __UnsignedInt64Value.IsEnabled = !ReadOnlyMode && IsMoreThen7Byte;
            __SignedInt64Value.IsEnabled = __UnsignedInt64Value.IsEnabled;


            // The bit boxes follow the 1-byte rule, since they edit only the first byte.
            __Bit0.IsEnabled = !ReadOnlyMode && IsSelectionNotEmpty;
            __Bit1.IsEnabled = !ReadOnlyMode && IsSelectionNotEmpty;
            __Bit2.IsEnabled = !ReadOnlyMode && IsSelectionNotEmpty;
            __Bit3.IsEnabled = !ReadOnlyMode && IsSelectionNotEmpty;
            __Bit4.IsEnabled = !ReadOnlyMode && IsSelectionNotEmpty;
            __Bit5.IsEnabled = !ReadOnlyMode && IsSelectionNotEmpty;
            __Bit6.IsEnabled = !ReadOnlyMode && IsSelectionNotEmpty;
            __Bit7.IsEnabled = !ReadOnlyMode && IsSelectionNotEmpty;
        }

        private void FindTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Any key clears a previous error style, so the red highlight goes away as soon as the
            // user types.
            ChangeFindTextBoxStyle(false);
            
            if (e.Key == Key.Enter && FindTextBox.tbText.IsFocused)
            {
                // Enter in the search text acts as Next. Next_Click ignores its arguments, so
                // nulls are passed.
                Next_Click(null, null);
            }
        }

        /// <summary>
        /// Maps a signed value box to its width in bytes; any other box yields 0.
        /// </summary>
        private int GetBytesCount(NumericTextBox numericTextBox)
        {
            int bytesCount = 0;
            if (numericTextBox == __SignedByteValue)
            {
                bytesCount = 1;
            }
            else if (numericTextBox == __SignedShortValue)
            {
                bytesCount = 2;
            }
            else if (numericTextBox == __SignedOneAndHalfShortValue)
            {
                bytesCount = 3;
            }
            else if (numericTextBox == __SignedIntValue)
            {
                bytesCount = 4;
            }
            else if (numericTextBox == __SignedInt64Value)
            {
                bytesCount = 8;
            }

            return bytesCount;
        }

        private void EventSetter_OnHandler(object sender, MouseEventArgs e)
        {
            // Raises HoverBytes once for each NumericTextBox child of the hovered panel, passing
            // that box's width; children of other types are skipped.
            if(sender is not StackPanel stackPanel) return;
            foreach (var element in stackPanel.Children)
            {
                if(element is not NumericTextBox ntb) continue;
                int bytesCount = GetBytesCount(ntb);
                HoverBytes?.Invoke(bytesCount);
            }
        }

        private void MouseLeaveEventSetter_OnHandler(object sender, MouseEventArgs e)
        {
            // The mouse-leave counterpart of EventSetter_OnHandler; it raises ClearHoverBytes with
            // no width.
            ClearHoverBytes?.Invoke();
        }

        private void GoToSectorInFocus(object sender, RoutedEventArgs e)
        {
            // Text that is not valid hex, or too large for a ulong, is ignored, and no GoToOffset
            // is raised.
            if (!ulong.TryParse(__CurrentOffset.Text, System.Globalization.NumberStyles.HexNumber, null,
                    out ulong offset)) return;
            GoToOffset?.Invoke(offset);
        }
    }
}

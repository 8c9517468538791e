/*
 * Splits a recovery key into six text boxes of four characters each and joins them into one key.
 * Each box's change handler calls NavigateAndUpdateKey with its neighbours. That method strips
 * characters that are not ASCII letters or digits, trims the box to four characters, moves focus
 * forward or back, hands overflow to the next box and rebuilds the key. UpdateRecoveryKey raises
 * OnRecoveryKeyTyped for a complete key and OnRecoveryKeyCleared when a complete key stops being
 * complete, using __IsKeyTyped to remember the previous state.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls.Encryption
{
    public partial class RecoveryKeyInput
    {
        #region Constants
        
        private const String FIELDS_SEPARATOR = "-";
        private const String NOT_VALID_SYMBOLS_PATTERT = "(?![a-zA-Z0-9]+).";
        /// <summary>
        /// Six four-character fields plus five separators: 6 × 4 + 5 = 29.
        /// </summary>
        private const Int32 RECOVERY_KEY_LENGTH = 29;
        private const Int32 FIELD_LENGTH = 4;

        #endregion
        
        #region Fields
        
        /// true if the whole key is typed
        private Boolean __IsKeyTyped;

        #endregion

        #region Events
        
        public event EventHandler<String> OnRecoveryKeyTyped;

        /// <summary>
        /// Raised only on the change from a complete key to an incomplete one, not on every edit of
        /// an incomplete key.
        /// </summary>
        public event EventHandler OnRecoveryKeyCleared;

        #endregion

        #region Constructors
        
        public RecoveryKeyInput()
        {
            InitializeComponent();

            DataContext = this;
        }

        #endregion

        #region Methods
        
        private void UpdateRecoveryKey()
        {
            // Invoke event, if key is OK
            String Key = Field1.Text + FIELDS_SEPARATOR + Field2.Text + FIELDS_SEPARATOR + Field3.Text + FIELDS_SEPARATOR +
                Field4.Text + FIELDS_SEPARATOR + Field5.Text + FIELDS_SEPARATOR + Field6.Text;

            // Only the length is checked; since each box holds at most four characters, a length
            // of 29 means every box is full.
            if (Key.Length == RECOVERY_KEY_LENGTH)
            {
                OnRecoveryKeyTyped?.Invoke(this, Key);
            }
            else if (__IsKeyTyped)
            {
                OnRecoveryKeyCleared?.Invoke(this, EventArgs.Empty);
            }

            // Updated after the events so the else branch above sees the state left by the
            // previous call.
            __IsKeyTyped = Key.Length == RECOVERY_KEY_LENGTH;
        }

        /// <summary>
        /// Restrict all non valid symbols.
        /// </summary>
        private String RestrictInvalidChars(String text)
        {
            // The pattern matches one character that is not an ASCII letter or digit; only the
            // first match is taken, and every occurrence of its text is removed, so "ab-c" becomes
            // "abc".
            Match match = Regex.Match(text, NOT_VALID_SYMBOLS_PATTERT);
            String adjusted = text;
            if (match.Length > 0)
            {
                foreach (var group in match.Groups)
                {
                    adjusted = adjusted.Replace(group.ToString(), "");
                }
            }

            return adjusted;
        }

        private void NavigateAndUpdateKey(TextBox previousField, TextBox currentField, TextBox nextField)
        {
            String adjusted = RestrictInvalidChars(currentField.Text);

            // Captured before Text is reassigned, since that assignment moves the caret.
            Int32 caretIndex = currentField.CaretIndex;
            currentField.Text = adjusted.Substring(0, Math.Min(adjusted.Length, FIELD_LENGTH));
            currentField.CaretIndex = currentField.Text.Length;

            // After the reset just above, the caret is past zero exactly when the box has text, so
            // this block runs when the box has text or when the caret was at the start before
            // trimming.
            if (caretIndex <= 0 || currentField.CaretIndex > 0)
            {
                // Установка индекса курсора для редактированного поля
                currentField.CaretIndex = currentField.Text.Length;

                // Переход на предыдущий field после удаления последнего символа
                if (currentField.Text.Length == 0)
                {
                    previousField?.Focus();
                }
                // Переход на следующий field после ввода 4 символов
                else if (currentField.Text.Length == FIELD_LENGTH)
                {
                    nextField?.Focus();
                }
            }

            // Runs before overflow is passed on, so the key is built from this box's trimmed text
            // and what the later boxes hold at this moment.
            UpdateRecoveryKey();

            if (nextField == null) return;

            // Копирование одного или нескольких символов в следующий field
            if (currentField.Text.Length < adjusted.Length)
            {
                // Pasting "ABCDEFGH" into the first box leaves "ABCD" there and writes "EFGH" into
                // the second box.
                nextField.Text = adjusted.Substring(currentField.Text.Length);
            }
        }

        private void OnField1Changed(Object sender, RoutedEventArgs routedEventArgs)
        {
            NavigateAndUpdateKey(null, Field1, Field2);
        }

        private void OnField2Changed(Object sender, RoutedEventArgs routedEventArgs)
        {
            NavigateAndUpdateKey(Field1, Field2, Field3);
        }

        private void OnField3Changed(Object sender, RoutedEventArgs routedEventArgs)
        {
            NavigateAndUpdateKey(Field2, Field3, Field4);
        }

        private void OnField4Changed(Object sender, RoutedEventArgs routedEventArgs)
        {
            NavigateAndUpdateKey(Field3, Field4, Field5);
        }

        private void OnField5Changed(Object sender, RoutedEventArgs routedEventArgs)
        {
            NavigateAndUpdateKey(Field4, Field5, Field6);
        }

        private void OnField6Changed(Object sender, RoutedEventArgs routedEventArgs)
        {
            // The last box has no next box, so anything past four characters is dropped after
            // trimming.
            NavigateAndUpdateKey(Field5, Field6, null);
        }

        #endregion
    }
}

/*
 * Editable combo box that sends mouse wheel turns to line scrolling of its template text box once
 * that box holds more than MinLinesWheelActive lines, and skips the base preview handling of Up
 * and Down keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GUILib.Controls
{
    /// <summary>
    /// Editable combo box whose text scrolls line by line with the mouse wheel
    /// </summary>
    public class ComboBoxWithScrolling : ComboBox
    {
        public ComboBoxWithScrolling()
        {
            // Editing is switched on so the template supplies the PART_EditableTextBox that wheel
            // scrolling relies on.
            this.IsEditable = true;
        }

        /// <summary>
        /// No metadata is given, so the default is 0 and any text box with at least one line takes
        /// the wheel.
        /// </summary>
        public static readonly DependencyProperty MinLinesWheelActiveProperty =
            DependencyProperty.Register(
                "MinLinesWheelActive", 
                typeof(int),
                typeof(ComboBoxWithScrolling));

        #region Template Parts

        /// <summary>
        /// Set in OnApplyTemplate; it stays null if the template has no TextBox with that name.
        /// </summary>
        private TextBox __TextBox;

        #endregion

        #region Properties

        public int MinLinesWheelActive
        {
            get 
            { 
                return (int)GetValue(MinLinesWheelActiveProperty); 
            }
            set 
            {
                SetValue(MinLinesWheelActiveProperty, value); 
            }
        }

        #endregion
        #region Override Events
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            __TextBox = GetTemplateChild("PART_EditableTextBox") as TextBox;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Returning before base for Up and Down skips the combo box's own preview handling
                // of those keys; the event is not marked handled.
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            // TextBox.LineCount is -1 while layout is not current, which also leads to the base
            // handling here.
            if (__TextBox == null || __TextBox.LineCount <= MinLinesWheelActive)
            {
                base.OnMouseWheel(e);
                return;
            }
            // A positive Delta, the wheel turned away from the user, moves up one line; zero or
            // negative moves down.
            if (e.Delta > 0)
            {
                __TextBox.LineUp();
            }
            else
            {
                __TextBox.LineDown();
            }
            // Marking the event handled keeps the wheel from reaching other handlers once the text
            // box has scrolled.
            e.Handled = true;
        }
        #endregion
    }

}

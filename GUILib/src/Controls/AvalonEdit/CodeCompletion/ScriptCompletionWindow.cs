/*
 * A completion popup that hosts a CodeCompletionControl and opens and closes by animating its
 * height. The window starts at height 0. After Loaded, a deferred open animation grows it to the
 * control's ActualHeight, and the window then sizes itself to its content. A close request from
 * the control's Close callback or from Escape runs the reverse animation. Only when that animation
 * ends are the control's changes applied to the TextArea, OnApplyChanges raised and the window
 * closed. While the popup is open, it follows the caret.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GUILib.Controls.AvalonEdit.Editing;

namespace GUILib.Controls.AvalonEdit.CodeCompletion
{
    public class ScriptCompletionWindow : CompletionWindowBase
    {
        private readonly CodeCompletionControl __ControlToShow;

        public event Action? OnApplyChanges;

        public ScriptCompletionWindow(TextArea textArea, CodeCompletionControl userControl) : base(textArea)
        {
            // Zero height with width-only sizing keeps the window invisible until the open
            // animation takes over the Height property.
            Height             = 0;
            SizeToContent      = SizeToContent.Width;
            AllowsTransparency = true;
            Background         = Brushes.Transparent;

            __ControlToShow      = userControl;
            // The control's close request goes through the animated close instead of closing the
            // window at once.
            __ControlToShow.Close = CloseWindow;
            Content              = __ControlToShow;
            Loaded += OnLoaded;
            TextArea.Caret.PositionChanged += CaretOnPositionChanged;
        }

       

        /// <summary>
        /// Read when an animation starts, so both directions use the control's height at that
        /// moment.
        /// </summary>
        protected sealed override double FinalHeight => __ControlToShow.ActualHeight;

        protected sealed override bool CanChangeSize => false;

        private void CloseWindow()
        {
            // Undoes the WidthAndHeight sizing set after opening, so that content sizing does not
            // control the height the close animation drives.
            SizeToContent = SizeToContent.Width;
            StartAnimation(false);
        }

        private DoubleAnimation GetBaseAnimation()
        {
            var animation = new DoubleAnimation();
            // Each transition lasts 70 ms, with the first 80% of it accelerating.
            animation.Duration = TimeSpan.Parse("0:0:0.07");
            animation.AccelerationRatio = 0.8;
            return animation;
        }

        private void StartAnimation(bool isOpenAnimation = false)
        {
            DoubleAnimation animation = GetBaseAnimation();

            if (isOpenAnimation) {
                animation.Completed += (_, _) => { SizeToContent = SizeToContent.WidthAndHeight; };
                animation.From = 0;
                animation.To = FinalHeight;

            } else {
                animation.Completed+= (_, _) =>
                {
                    // The changes are applied and subscribers notified before Close, while the
                    // window and its TextArea are still in use.
                    __ControlToShow.ApplyChangesIfNeeded(TextArea);
                    OnApplyChanges?.Invoke();
                    Close();
                };
                animation.From = FinalHeight;
                animation.To = 0;
            }

                
            BeginAnimation(HeightProperty, animation);
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The open animation is queued on the dispatcher rather than run inside the Loaded
            // handler.
            Dispatcher.BeginInvoke(() => { StartAnimation(isOpenAnimation: true); });
        }

        protected sealed override void ActivateParentWindow()
        {
            // noop
        }

        protected void CaretOnPositionChanged(object sender, EventArgs eventArgs)
        {
            SetPosition(TextArea.Caret.Position);
        }

        protected override void DetachEvents()
        {
            base.DetachEvents();
            Loaded -= OnLoaded;
            // Removes the Loaded and caret subscriptions made in the constructor.
            TextArea.Caret.PositionChanged -= CaretOnPositionChanged;
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // An Escape the base class did not handle starts the animated close, and marking it
            // handled stops further processing of the key.
            if (e.Key == System.Windows.Input.Key.Escape && !e.Handled) {
                CloseWindow();
                e.Handled = true;
            }
        }
    }
}

/*
 * Scroll viewer that eases scrolling toward a target. Keyboard, wheel, scrollbar and internal
 * commands only set TargetVerticalOffset or TargetHorizontalOffset, whose change callbacks move
 * the template's animated scrollbars and start spline key-frame animations of VerticalScrollOffset
 * and HorizontalScrollOffset. Each animated value is passed to ScrollToVerticalOffset or
 * ScrollToHorizontalOffset, so the real offset glides to the target over ScrollingTime. The
 * scrollbars report back through ValueChanged, where ±1 and ±0.1 changes become page and step
 * moves, and tolerance checks end the echo between a target and its scrollbar.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace GUILib.Controls
{
    [TemplatePart(Name = "PART_AnimatedVerticalScrollBar", Type = typeof(ScrollBar))]
    [TemplatePart(Name = "PART_AnimatedHorizontalScrollBar", Type = typeof(ScrollBar))]
    public class TorvirixScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Doubles within this margin count as equal, which decides whether a target really moved
        /// and whether a scrollbar must be updated.
        /// </summary>
        private const double TOLERANCE = 0.0001;

        #region Containing Template Parts

        /// <summary>
        /// Both stay null if the template has no such parts; targets then still animate, but no
        /// scrollbar follows them.
        /// </summary>
        private ScrollBar __AnimatedVerticalScrollBar;
        private ScrollBar __AnimatedHorizontalScrollBar;

        #endregion

        #region Properties

        /// <summary>
        /// Distance for one arrow key or internal command step, 16 by default; the wheel does not
        /// use it.
        /// </summary>
        public double ScrollStep
        {
            get { return (double)GetValue(ScrollStepProperty); }
            set { SetValue(ScrollStepProperty, value); }
        }

        /// <summary>
        /// Setting this to a new value moves the vertical scrollbar and restarts the animation of
        /// both axes.
        /// </summary>
        public double TargetVerticalOffset
        {
            get { return (double)GetValue(TargetVerticalOffsetProperty); }
            set { SetValue(TargetVerticalOffsetProperty, value); }
        }

        public double TargetHorizontalOffset
        {
            get { return (double)GetValue(TargetHorizontalOffsetProperty); }
            set { SetValue(TargetHorizontalOffsetProperty, value); }
        }

        /// <summary>
        /// Driven by AnimateScroller; every value it takes is applied through
        /// ScrollToHorizontalOffset.
        /// </summary>
        public double HorizontalScrollOffset
        {
            get { return (double)GetValue(HorizontalScrollOffsetProperty); }
            set { SetValue(HorizontalScrollOffsetProperty, value); }
        }

        public double VerticalScrollOffset
        {
            get { return (double)GetValue(VerticalScrollOffsetProperty); }
            set { SetValue(VerticalScrollOffsetProperty, value); }
        }

        /// <summary>
        /// Length of each eased move, 500 ms by default.
        /// </summary>
        public TimeSpan ScrollingTime
        {
            get { return (TimeSpan)GetValue(ScrollingTimeProperty); }
            set { SetValue(ScrollingTimeProperty, value); }
        }

        public KeySpline ScrollingSpline
        {
            get { return (KeySpline)GetValue(ScrollingSplineProperty); }
            set { SetValue(ScrollingSplineProperty, value); }
        }

        public bool CanKeyboardScroll
        {
            get { return (bool)GetValue(CanKeyboardScrollProperty); }
            set { SetValue(CanKeyboardScrollProperty, value); }
        }

        public bool CanMouseWheelScroll
        {
            get { return (bool)GetValue(CanMouseWheelScrollProperty); }
            set { SetValue(CanMouseWheelScrollProperty, value); }
        }

        #endregion Properties

        #region Override Events

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_AnimatedVerticalScrollBar") is ScrollBar scrollBar)
            {
                __AnimatedVerticalScrollBar = scrollBar;
                __AnimatedVerticalScrollBar.ValueChanged += VerticalScrollBar_ValueChanged;
            }
            if (GetTemplateChild("PART_AnimatedHorizontalScrollBar") is ScrollBar horizontalScrollBar)
            {
                __AnimatedHorizontalScrollBar = horizontalScrollBar;
                __AnimatedHorizontalScrollBar.ValueChanged += HorizontalScrollBar_ValueChanged;
            }
            // Preview events let this control act on keys and wheel before the base ScrollViewer
            // and the content see them.
            PreviewMouseWheel += TorvirixScrollViewer_PreviewMouseWheel;
            PreviewKeyDown += TorvirixScrollViewer_PreviewKeyDown;
        }

        #endregion

        #region Dependency properties

        public static readonly DependencyProperty ScrollingSplineProperty =
            DependencyProperty.Register("ScrollingSpline", typeof(KeySpline), typeof(TorvirixScrollViewer),
        new PropertyMetadata(new KeySpline(0.024, 0.914, .717, 1)));

        public static readonly DependencyProperty CanKeyboardScrollProperty =
            DependencyProperty.Register("CanKeyboardScroll", typeof(bool), typeof(TorvirixScrollViewer),
            new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty ScrollingTimeProperty =
            DependencyProperty.Register("ScrollingTime", typeof(TimeSpan), typeof(TorvirixScrollViewer),
            new PropertyMetadata(new TimeSpan(0, 0, 0, 0, 500)));

        public static readonly DependencyProperty HorizontalScrollOffsetProperty =
            DependencyProperty.Register("HorizontalScrollOffset", typeof(double), typeof(TorvirixScrollViewer),
            new PropertyMetadata(0.0, OnHorizontalScrollOffsetChanged));

        public static readonly DependencyProperty VerticalScrollOffsetProperty =
            DependencyProperty.Register("VerticalScrollOffset", typeof(double), typeof(TorvirixScrollViewer),
            new PropertyMetadata(0.0, OnVerticalScrollOffsetChanged));

        public static readonly DependencyProperty TargetVerticalOffsetProperty =
            DependencyProperty.Register("TargetVerticalOffset", typeof(double), typeof(TorvirixScrollViewer),
            new PropertyMetadata(0.0, OnTargetVerticalOffsetChanged));

        public static readonly DependencyProperty TargetHorizontalOffsetProperty =
            DependencyProperty.Register("TargetHorizontalOffset", typeof(double), typeof(TorvirixScrollViewer),
            new PropertyMetadata(0.0, OnTargetHorizontalOffsetChanged));

        public static readonly DependencyProperty ScrollStepProperty =
            DependencyProperty.Register("ScrollStep", typeof(double), typeof(TorvirixScrollViewer),
            new PropertyMetadata(16.0));

        public static readonly DependencyProperty CanMouseWheelScrollProperty =
            DependencyProperty.Register("CanMouseWheelScroll", typeof(bool), typeof(TorvirixScrollViewer),
            new PropertyMetadata(true));

        #endregion

        #region CTORs

        public TorvirixScrollViewer() { }

        static TorvirixScrollViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TorvirixScrollViewer), new FrameworkPropertyMetadata(typeof(TorvirixScrollViewer)));
        }

        #endregion

        /// <summary>
        /// Both axes are animated each time, so an axis whose target did not change is just
        /// re-animated to the value it already has; BeginAnimation replaces any running animation
        /// and starts from the current animated value, so a new target mid-scroll continues
        /// smoothly.
        /// </summary>
        private void AnimateScroller()
        {
            // TimeSpan converts implicitly to a KeyTime at that time offset.
            KeyTime keyTime = ScrollingTime;
            KeySpline keySpline = ScrollingSpline;
            DoubleAnimationUsingKeyFrames horizontalAnimation = new DoubleAnimationUsingKeyFrames();
            DoubleAnimationUsingKeyFrames verticalAnimation = new DoubleAnimationUsingKeyFrames();
            SplineDoubleKeyFrame horizontalFrame = new SplineDoubleKeyFrame(TargetHorizontalOffset, keyTime, keySpline);
            SplineDoubleKeyFrame verticalFrame = new SplineDoubleKeyFrame(TargetVerticalOffset, keyTime, keySpline);
            horizontalAnimation.KeyFrames.Add(horizontalFrame);
            verticalAnimation.KeyFrames.Add(verticalFrame);
            BeginAnimation(HorizontalScrollOffsetProperty, horizontalAnimation);
            BeginAnimation(VerticalScrollOffsetProperty, verticalAnimation);
        }

        /// <summary>
        /// Clamps a proposed absolute offset to 0..ScrollableHeight or 0..ScrollableWidth of the
        /// given viewer, e.g. vertical with ScrollableHeight 300: -20 gives 0, 120 stays 120, 350
        /// gives 300.
        /// </summary>
        private double NormalizeScrollPosition(TorvirixScrollViewer scrollViewer, double scrollChange, Orientation orientation)
        {
            double newTargetOffset = scrollChange;
            if (scrollChange < 0)
            {
                newTargetOffset = 0;
            }
            if (orientation == Orientation.Vertical && scrollChange > scrollViewer.ScrollableHeight)
            {
                newTargetOffset = scrollViewer.ScrollableHeight;
            }
            else if (orientation == Orientation.Horizontal && scrollChange > scrollViewer.ScrollableWidth)
            {
                newTargetOffset = scrollViewer.ScrollableWidth;
            }
            return newTargetOffset;
        }

        #region Events processing

        /// <summary>
        /// New targets build on the current target, not the shown offset, so repeated presses
        /// during an animation add up; Up and Down move by ScrollStep, PageUp and PageDown by
        /// ViewportHeight, Left and Right by ScrollStep horizontally.
        /// </summary>
        private void TorvirixScrollViewer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TorvirixScrollViewer torvirixScrollViewer && torvirixScrollViewer.CanKeyboardScroll)
            {
                Key key = e.Key;
                double newVerticalTargetOffset = torvirixScrollViewer.TargetVerticalOffset;
                double newHorizontalTargetOffset = torvirixScrollViewer.TargetHorizontalOffset;
                bool scrolled = false;

                if (key == Key.Down)
                {
                    newVerticalTargetOffset = NormalizeScrollPosition(
                        torvirixScrollViewer,
                        newVerticalTargetOffset + ScrollStep,
                        Orientation.Vertical
                        );
                    scrolled = true;
                }
                else if (key == Key.PageDown)
                {
                    newVerticalTargetOffset = NormalizeScrollPosition(
                        torvirixScrollViewer,
                        newVerticalTargetOffset + torvirixScrollViewer.ViewportHeight,
                        Orientation.Vertical
                        );
                    scrolled = true;
                }
                else if (key == Key.Up)
                {
                    newVerticalTargetOffset = NormalizeScrollPosition(
                        torvirixScrollViewer,
                        newVerticalTargetOffset - ScrollStep,
                        Orientation.Vertical
                        );
                    scrolled = true;
                }
                else if (key == Key.PageUp)
                {
                    newVerticalTargetOffset = NormalizeScrollPosition(
                        torvirixScrollViewer,
                        newVerticalTargetOffset - torvirixScrollViewer.ViewportHeight,
                        Orientation.Vertical
                        );
                    scrolled = true;
                }

                // At an edge the clamped value equals the old target, so nothing is set and no
                // animation starts.
                if (Math.Abs(newVerticalTargetOffset - torvirixScrollViewer.TargetVerticalOffset) > TOLERANCE)
                {
                    torvirixScrollViewer.TargetVerticalOffset = newVerticalTargetOffset;
                }

                if (key == Key.Right)
                {
                    newHorizontalTargetOffset = NormalizeScrollPosition(
                        torvirixScrollViewer,
                        newHorizontalTargetOffset + ScrollStep,
                        Orientation.Horizontal
                        );
                    scrolled = true;
                }
                else if (key == Key.Left)
                {
                    newHorizontalTargetOffset = NormalizeScrollPosition(
                        torvirixScrollViewer,
                        newHorizontalTargetOffset - ScrollStep,
                        Orientation.Horizontal
                        );
                    scrolled = true;
                }
                if (Math.Abs(newHorizontalTargetOffset - torvirixScrollViewer.TargetHorizontalOffset) > TOLERANCE)
                {
                    torvirixScrollViewer.TargetHorizontalOffset = newHorizontalTargetOffset;
                }

                // Any of the six keys is marked handled even when clamped at an edge, so the base
                // ScrollViewer never acts on them; other keys pass through.
                e.Handled = scrolled;
            }
        }

        private void TorvirixScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            double mouseDelta = e.Delta;

            if (sender is TorvirixScrollViewer torvirixScrollViewer && torvirixScrollViewer.CanMouseWheelScroll)
            {
                // One standard notch of 120 moves the target by 40 units: from 100, a delta of 120
                // gives 60 (upward) and -120 gives 140.
                double newVerticalTargetOffset = torvirixScrollViewer.TargetVerticalOffset - (mouseDelta / 3);

                if (newVerticalTargetOffset < 0)
                {
                    torvirixScrollViewer.TargetVerticalOffset = 0;
                }
                else if (newVerticalTargetOffset > torvirixScrollViewer.ScrollableHeight)
                {
                    torvirixScrollViewer.TargetVerticalOffset = torvirixScrollViewer.ScrollableHeight;
                }
                else
                {
                    torvirixScrollViewer.TargetVerticalOffset = newVerticalTargetOffset;
                }
                // Marked handled whenever wheel scrolling is enabled, even at an edge, so the
                // wheel does not reach the content or the base ScrollViewer.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Also runs when OnTargetVerticalOffsetChanged moves the scrollbar; that echo carries the
        /// target itself and returns at the first check.
        /// </summary>
        private void VerticalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double oldValue = e.OldValue;
            double newValue = e.NewValue;
            if (Math.Abs(newValue - TargetVerticalOffset) < 0.001)
            {
                return;
            }
            // Rounding to 3 decimals picks out the command: from 50 with a viewport of 400, a
            // change to 51 sets the target to 450, a change of 0.1 to 66, and any other change,
            // such as a thumb drag, becomes the new target as it is.
            double delta = Math.Round(newValue - oldValue, 3);
            if (Math.Abs(delta - 1) < TOLERANCE)
            {
                TargetVerticalOffset = oldValue + ViewportHeight;
            }
            else if (Math.Abs(delta - -1) < TOLERANCE)
            {
                TargetVerticalOffset = oldValue - ViewportHeight;
            }
            else if (Math.Abs(delta - 0.1) < TOLERANCE)
            {
                TargetVerticalOffset = oldValue + 16;
            }
            else if (Math.Abs(delta - -0.1) < TOLERANCE)
            {
                TargetVerticalOffset = oldValue - 16;
            }
            else
            {
                TargetVerticalOffset = newValue;
            }
        }

        /// <summary>
        /// Same translation as the vertical handler, with ViewportWidth for page moves.
        /// </summary>
        private void HorizontalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double oldValue = e.OldValue;
            double newValue = e.NewValue;
            if (Math.Abs(newValue - TargetHorizontalOffset) < TOLERANCE)
            {
                return;
            }
            double delta = Math.Round(newValue - oldValue, 3);
            if (Math.Abs(delta - 1) < TOLERANCE)
            {
                TargetHorizontalOffset = oldValue + ViewportWidth;
            }
            else if (Math.Abs(delta - -1) < TOLERANCE)
            {
                TargetHorizontalOffset = oldValue - ViewportWidth;
            }
            else if (Math.Abs(delta - 0.1) < TOLERANCE)
            {
                TargetHorizontalOffset = oldValue + 16;
            }
            else if (Math.Abs(delta - -0.1) < TOLERANCE)
            {
                TargetHorizontalOffset = oldValue - 16;
            }
            else
            {
                TargetHorizontalOffset = newValue;
            }
        }

        /// <summary>
        /// Runs on every change of the vertical target, whatever set it: the scrollbar jumps to the
        /// target at once, and the content then animates toward it.
        /// </summary>
        private static void OnTargetVerticalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TorvirixScrollViewer instance)
            {
                double newValue = (double)e.NewValue;
                // Before the template is applied there is no scrollbar to keep in step yet.
                if (instance.__AnimatedVerticalScrollBar != null && Math.Abs(newValue - instance.__AnimatedVerticalScrollBar.Value) > TOLERANCE)
                {
                    instance.__AnimatedVerticalScrollBar.Value = newValue;
                }
                // The animation covers both axes, so the horizontal offset is re-targeted too.
                instance.AnimateScroller();
            }
        }

        private static void OnTargetHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TorvirixScrollViewer instance)
            {
                double newValue = (double)e.NewValue;
                if (instance.__AnimatedHorizontalScrollBar != null && Math.Abs(instance.__AnimatedHorizontalScrollBar.Value - newValue) > TOLERANCE)
                {
                    instance.__AnimatedHorizontalScrollBar.Value = newValue;
                }
                instance.AnimateScroller();
            }
        }

        /// <summary>
        /// Runs for each frame of the vertical animation and applies the animated value to the real
        /// offset.
        /// </summary>
        private static void OnVerticalScrollOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TorvirixScrollViewer instance)
            {
                instance.ScrollToVerticalOffset((double)e.NewValue);
            }
        }

        private static void OnHorizontalScrollOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TorvirixScrollViewer instance)
            {
                instance.ScrollToHorizontalOffset((double)e.NewValue);
            }
        }

        #endregion

        #region User commands

        /// <summary>
        /// Moves the target one ScrollStep, clamped, and changes it only if that moves it beyond
        /// TOLERANCE.
        /// </summary>
        internal void ScrollToTheLeft()
        {
            double newHorizontalTargetOffset = TargetHorizontalOffset;
            newHorizontalTargetOffset = NormalizeScrollPosition(
                this,
                newHorizontalTargetOffset - ScrollStep,
                Orientation.Horizontal
                );
            if (Math.Abs(newHorizontalTargetOffset - TargetHorizontalOffset) > TOLERANCE)
            {
                TargetHorizontalOffset = newHorizontalTargetOffset;
            }
        }

        internal void ScrollToTheRight()
        {
            double newHorizontalTargetOffset = TargetHorizontalOffset;
            newHorizontalTargetOffset = NormalizeScrollPosition(
                this,
                newHorizontalTargetOffset + ScrollStep,
                Orientation.Horizontal
                );
            if (Math.Abs(newHorizontalTargetOffset - TargetHorizontalOffset) > TOLERANCE)
            {
                TargetHorizontalOffset = newHorizontalTargetOffset;
            }
        }

        /// <summary>
        /// Like the other commands this moves only one ScrollStep up, not all the way to the top;
        /// ScrollToTheBottom likewise moves one step down.
        /// </summary>
        internal void ScrollToTheTop()
        {
            double newVerticalTargetOffset = TargetVerticalOffset;
            newVerticalTargetOffset = NormalizeScrollPosition(
                this,
                newVerticalTargetOffset - ScrollStep,
                Orientation.Vertical
                );
            if (Math.Abs(newVerticalTargetOffset - TargetVerticalOffset) > TOLERANCE)
            {
                TargetVerticalOffset = newVerticalTargetOffset;
            }
        }

        internal void ScrollToTheBottom()
        {
            double newVerticalTargetOffset = TargetVerticalOffset;
            newVerticalTargetOffset = NormalizeScrollPosition(
                this,
                newVerticalTargetOffset + ScrollStep,
                Orientation.Vertical
                );
            if (Math.Abs(newVerticalTargetOffset - TargetVerticalOffset) > TOLERANCE)
            {
                TargetVerticalOffset = newVerticalTargetOffset;
            }
        }

        /// <summary>
        /// Both checks use the target, not the shown offset, so they report where a running
        /// animation will end.
        /// </summary>
        internal bool CanScrollToTheLeft()
        {
            return TargetHorizontalOffset > 0;
        }

        internal bool CanScrollToTheRight()
        {
            // ScrollableWidth is the extent width minus the viewport width, so this is false once
            // the target reaches the right edge.
            return TargetHorizontalOffset < ScrollableWidth;
        }
        #endregion
    }
}

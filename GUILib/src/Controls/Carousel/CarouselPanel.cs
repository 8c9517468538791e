using System;
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls.Carousel
{
    /// <summary>
    /// This class represents a panel that displays its children in either a single column or a single row.
    /// One of its children can be the 'center item' which is sized and placed in between the previous and next items.
    /// </summary>
    public class CarouselPanel : StackPanel
    {
        /// <summary>
        /// The 'center' item of the CarouselPanel is the item between the next and the previous items.
        /// </summary>
        public UIElement ChildToFill
        {
            get => (UIElement)GetValue(ChildToFillProperty);
            set => SetValue(ChildToFillProperty, value);
        }

        /// <summary>
        /// Changing ChildToFill invalidates measure, so the panel is laid out again with the new
        /// fill item.
        /// </summary>
        public static readonly DependencyProperty ChildToFillProperty = DependencyProperty.Register(
            "ChildToFill",
            typeof(UIElement),
            typeof(CarouselPanel),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));


        #region Overrides

        /// <summary>
        /// Measures the children of a <see cref="CarouselPanel"/> to prepare for arranging them during the <see cref="M:System.Windows.Controls.StackPanel.ArrangeOverride(System.Windows.Size)"/> pass.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            UIElementCollection children = InternalChildren;

            Size actualSize = new Size();

            for (int i = 0; i < children.Count; i++)
            {
                // Null entries are skipped, so they add no size.
                if (children[i] == null)
                    continue;

                if (Orientation == Orientation.Horizontal)
                    actualSize = GetActualSizeForHorizontalOrientation(constraint, actualSize, children[i]);
                else
                    actualSize = GetActualSizeForVerticalOrientation(constraint, actualSize, children[i]);
            }
            // Clamping keeps the reported desired size non-negative.
            return new Size(Math.Max(0.0, actualSize.Width), Math.Max(0.0, actualSize.Height));
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            if (Orientation == Orientation.Horizontal)
                return ArrangeElementsHorizontally(arrangeSize);
            return ArrangeElementsVertically(arrangeSize);
        }
        #endregion Overrides
        /// <summary>
        /// Arranges the children of a <see cref="CarouselPanel"/> in a horizontal orientation.
        /// </summary>
        /// <param name="arrangeSize">Size available for the container.</param>
        private Size ArrangeElementsHorizontally(Size arrangeSize)
        {
            UIElementCollection children = InternalChildren;
            int childrenCount = children.Count;
            // When 'ChildToFill' is not set the center is all the way to the left meaning
            // No elements are shrinked or moved.
            int centerIndex = ChildToFill == null ? 0 : children.IndexOf(ChildToFill);
            double summedWidthFromLeft = 0;
            // A ChildToFill that is not among the children gives -1. Then nothing is arranged, and
            // children keep their previous placement.
            if (centerIndex == -1 || childrenCount == 0)
                return arrangeSize;
            Rect centerRect = new Rect(0, 0, arrangeSize.Width, arrangeSize.Height);
            Rect sizeRect;
            // Arrange the elements 0-centerIndex
            for (int i = 0; i < centerIndex + 1; i++)
            {
                UIElement child = children[i];
                if (child == null)
                    continue;

                // Clamping keeps the rectangle valid once the leading items are wider than the
                // panel.
                sizeRect = new Rect(summedWidthFromLeft, 0, Math.Max(0, arrangeSize.Width - summedWidthFromLeft), Math.Max(0, arrangeSize.Height));
                if (i < centerIndex)
                {
                    summedWidthFromLeft += child.DesiredSize.Width;
                    sizeRect.Width = child.DesiredSize.Width;
                    child.Arrange(sizeRect);
                }
                else
                {
                    // The fill item is only recorded here. It spans from the end of the leading
                    // items to the right edge, and is narrowed once the trailing widths are known.
                    centerRect = sizeRect;
                }

            }
            // Arrange the elements (centerIndex+1) - (childrenCount - 1)
            summedWidthFromLeft = 0;
            // Trailing items are placed from the right edge inward, starting with the last child,
            // so summedWidthFromLeft now counts width taken from the right. A last child of width
            // 40 lands at 260, and the one before it (width 60) at 200.
            for (int i = childrenCount - 1; i > centerIndex; i--)
            {
                UIElement child = children[i];
                if (child == null)
                    continue;
                Size childsDesired = child.DesiredSize;
                sizeRect = new Rect(arrangeSize.Width - summedWidthFromLeft - childsDesired.Width, 0, Math.Max(0, childsDesired.Width), Math.Max(0, arrangeSize.Height));

                child.Arrange(sizeRect);
                summedWidthFromLeft += childsDesired.Width;
            }
            // Arrange whatever remains where the elments 0-centerIndex arranged
            centerRect.Width -= summedWidthFromLeft;
            // The fill item is arranged last, because its width depends on the trailing items.
            // With width 300, leading widths 50 and 30 and trailing widths 60 and 40, it gets x =
            // 80 and width 300 - 80 - 100 = 120.
            InternalChildren[centerIndex].Arrange(centerRect);
            return arrangeSize;
        }

        /// <summary>
        /// Arranges the children of a <see cref="CarouselPanel"/> in a vertical orientation.
        /// </summary>
        /// <param name="arrangeSize">Size available for the container.</param>
        private Size ArrangeElementsVertically(Size arrangeSize)
        {
            UIElementCollection children = InternalChildren;
            int childrenCount = children.Count;
            // When 'ChildToFill' is not set the center is all the way to the top meaning
            // No elements are shrinked or moved.
            int centerIndex = ChildToFill == null ? 0 : children.IndexOf(ChildToFill);
            double summedHeightFromTop = 0;
            // Arrange the elements 0-centerIndex
            Rect centerRect = new Rect(0, 0, arrangeSize.Width, arrangeSize.Height);
            // Like the horizontal case, a ChildToFill that is not a child leaves every child
            // unarranged.
            if (centerIndex != -1 && childrenCount > 0)
            {
                for (int i = 0; i < centerIndex + 1; i++)
                {
                    UIElement child = children[i];
                    if (child == null)
                        continue;
                    Size childsDesired = child.DesiredSize;
                    Rect childRect = new Rect(0, summedHeightFromTop, Math.Max(0, arrangeSize.Width), Math.Max(0, arrangeSize.Height - summedHeightFromTop));
                    if (i < centerIndex)
                    {
                        childRect.Height = childsDesired.Height;
                        summedHeightFromTop += childsDesired.Height;
                        child.Arrange(childRect);
                    }
                    else
                    {
                        centerRect = childRect;
                    }
                }
                // Arrange the elements (centerIndex+1) - (childrenCount - 1)
                summedHeightFromTop = 0;
                // Trailing items stack upward from the bottom edge, starting with the last child.
                for (int i = childrenCount - 1; i > centerIndex; i--)
                {
                    UIElement child = children[i];
                    if (child == null)
                        continue;
                    Size childsDesired = child.DesiredSize;
                    Rect childsRect = new Rect(0, arrangeSize.Height - summedHeightFromTop - childsDesired.Height, Math.Max(0, arrangeSize.Width), Math.Max(0, childsDesired.Height));
                    child.Arrange(childsRect);
                    summedHeightFromTop += childsDesired.Height;
                }
                // Arrange whatever remains where the elments 0-centerIndex arranged
                centerRect.Height -= summedHeightFromTop;
                // The fill item receives the height between the leading and trailing items.
                InternalChildren[centerIndex].Arrange(centerRect);
            }
            return arrangeSize;
        }

        private Size GetActualSizeForHorizontalOrientation(Size constraint, Size actualSize, UIElement element)
        {
            // Each child is offered only the width that earlier children left over. With a
            // constraint of 200 and a first child of 150, the next child is measured against 50.
            Size sizeForLayout = new Size(Math.Max(0, constraint.Width - actualSize.Width), Math.Max(0, constraint.Height));
            element.Measure(sizeForLayout);
            actualSize.Width += element.DesiredSize.Width;
            // The row is as tall as its tallest child.
            actualSize.Height = Math.Max(actualSize.Height, element.DesiredSize.Height);
            return actualSize;
        }

        private Size GetActualSizeForVerticalOrientation(Size constraint, Size actualSize, UIElement element)
        {
            // Each child is offered only the height that earlier children left over.
            Size sizeForLayout = new Size(Math.Max(0, constraint.Width), Math.Max(0, constraint.Height - actualSize.Height));
            element.Measure(sizeForLayout);
            Size childSize = element.DesiredSize;
            actualSize.Width = Math.Max(actualSize.Width, childSize.Width);
            actualSize.Height += childSize.Height;
            return actualSize;
        }
    }
}

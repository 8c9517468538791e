/*
 * Draws a Border whose measured size is one device pixel on each axis, expressed in
 * device-independent units.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUILib.Controls
{
    /// <summary>Линия, имеющая ровно один пиксел (независимо от масштаба)</summary>
    public class PixelSeparator : Border
    {
        static PixelSeparator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PixelSeparator),
                new FrameworkPropertyMetadata(typeof(PixelSeparator)));
        }

        /// <summary>
        /// TransformFromDevice scales device pixels to DIPs: at 150% scaling M11 is about 0.667,
        /// giving a 0.667 by 0.667 size; without a presentation source, Identity gives 1 by 1.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            PresentationSource source = PresentationSource.FromVisual(this);
            Matrix fromDevice = source != null && source.CompositionTarget != null
                ? source.CompositionTarget.TransformFromDevice
                : Matrix.Identity;
            return new Size(
                fromDevice.M11,
                fromDevice.M22);
        }
    }
}

/*
 * Draws a horizontal size ruler whose captions run from sector 0 at the left edge to the value
 * given to SetMaximumSector at the right edge. OnRender draws ticks at both edges, then
 * DrawCenterLine repeatedly halves the width, putting a tick and a caption at each midpoint while
 * the spans stay wide enough and the part count does not exceed the maximum sector.
 * DrawSectorCaption turns a part index out of partCount into a sector number and places its text.
 * The pen is created on the first render, with its width scaled by the device DPI.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Globalization;

namespace GUILib.Controls
{
    public class FileMapSizeRuler : System.Windows.Controls.Control
    {
        /// <summary>
        /// Stays 0 until SetMaximumSector is called; then DrawCenterLine returns at once because 2
        /// exceeds 0, and every caption reads 0.
        /// </summary>
        private long __MaxSector = 0;
        private Pen __DrawPen = null;
        private readonly Typeface __TextTypeface;
        static FileMapSizeRuler()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FileMapSizeRuler),
                new FrameworkPropertyMetadata(typeof(FileMapSizeRuler)));
        }

        /// <summary>
        /// Stays 1.0 if no presentation source is available when the pen is first built.
        /// </summary>
        private double __DpiFactor = 1.0;

        public FileMapSizeRuler()
        {
            __TextTypeface = new Typeface("Verdana");

            VerticalAlignment = VerticalAlignment.Bottom;
            VerticalContentAlignment = VerticalAlignment.Bottom;


            // The width cap also limits how deep the halving in DrawCenterLine can go.
            MaxWidth = 2048;
            // Aliased edges draw the thin ticks without antialiasing.
            SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
            SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
        }


        /// <summary>
        /// TransformToDevice.M11 is the horizontal device scale, so at 120 DPI it is 1.25, the
        /// factor is 0.8 and the pen is 0.8 units, one device pixel, wide; this runs once and the
        /// pen is then reused.
        /// </summary>
        private void InitializeDrawingPen()
        {
            var presentationSource = PresentationSource.FromVisual(this);
            if (presentationSource != null && presentationSource.CompositionTarget != null)
            {

                Matrix m = presentationSource.CompositionTarget.TransformToDevice;
                __DpiFactor = 1.0 / m.M11;
            }
            __DrawPen = new Pen(Brushes.Black, 1.0 * __DpiFactor);
        }

        /// <summary>
        /// Captions and the number of ticks both depend on this value, so the ruler is redrawn.
        /// </summary>
        public void SetMaximumSector(long maxSector)
        {
            __MaxSector = maxSector;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var h = ActualHeight;
            // Ticks run from the bottom edge up 5 units.
            var h1 = h - 5;

            double start = 0;

            double end = ActualWidth;

            var r = new Rect(0, 0, ActualWidth - 1, ActualHeight - 1);
            if (__DrawPen == null)
            {
                InitializeDrawingPen();
            }
            // At a factor of 1 this is 0.5, which moves the guidelines onto pixel centres so the
            // one-pixel lines stay sharp.
            double offset = (__DrawPen.Thickness / 2) * __DpiFactor;
            var guidelines = new GuidelineSet();
            guidelines.GuidelinesX.Add(r.Left + offset);
            guidelines.GuidelinesX.Add(r.Right + offset);
            guidelines.GuidelinesY.Add(r.Top + offset);
            guidelines.GuidelinesY.Add(r.Bottom + offset);
            drawingContext.PushGuidelineSet(guidelines);

            drawingContext.DrawLine(__DrawPen,
                new Point(start, h), new Point(start, h1));
            // Part 0 of 1 always yields sector 0, which is drawn at x 0.
            DrawSectorCaption(drawingContext, 0, 0, 1);

            drawingContext.DrawLine(__DrawPen, new Point(end, h), new Point(end, h1));
            // Part 1 of 1 is the full maximum sector, whose text is right-aligned to end at the
            // right edge.
            DrawSectorCaption(drawingContext, end, 1, 1);
            DrawCenterLine(drawingContext, start, end);

            base.OnRender(drawingContext);

            // Pops the guideline set pushed above, which the base rendering also draws under.
            drawingContext.Pop();
        }

        private void DrawCenterLine(DrawingContext drawingContext,
            double start, double end, uint partCount = 2)
        {
            // Stops when a span is narrower than 192 units. For a width of 800: the centre 400 is
            // part 1 of 2; then 200 and 600 are parts 1 and 3 of 4; then 100, 300, 500 and 700 are
            // odd parts of 8; the next spans of 100 are too narrow.
            if ((end - start) / 2 < 96)
            {
                return;
            }
            // Also stops once there would be more parts than sectors, e.g. with a maximum of 3
            // only the centre tick (2 parts) is drawn.
            if (partCount > __MaxSector)
            {
                return;
            }
            var h = ActualHeight;
            var h1 = h - 5;

            var center = start + (end - start) / 2;
            // Divides by ActualWidth rather than the span, which gives the right index because the
            // first call starts at 0.
            uint sectorPart = (uint)Math.Round(center / ActualWidth * partCount);
            drawingContext.DrawLine(__DrawPen, new Point(center, h), new Point(center, h1));

            DrawSectorCaption(drawingContext, center, sectorPart, partCount);
            DrawCenterLine(drawingContext, start, center, partCount * 2);
            DrawCenterLine(drawingContext, center, end, partCount * 2);
        }

        private void DrawSectorCaption(DrawingContext drawingContext,
            double centeredAtX, uint partNumber, uint partCount)
        {
            long sector = 0;
            if (partNumber > 0)
            {
                // The integer division comes first, so with a maximum of 1003, part 3 of 4 gives
                // 250 * 3 = 750.
                sector = (__MaxSector / partCount) * partNumber;
            }
            // N0 adds current-culture group separators and no decimals, e.g. 12345 shows as 12,345
            // under en-US.
            var ft = new FormattedText(sector.ToString("N0"),
                CultureInfo.CurrentCulture,
                FlowDirection,
                __TextTypeface, 10,
                Brushes.Black);

            // Text is centred on its tick, except that sector 0 starts at x 0, the maximum sector
            // ends at its tick, and any caption that would start left of 0 is moved to 0.
            var x = centeredAtX - ft.Width / 2;
            if (sector == 0)
            {
                x = 0;
            }
            else if (__MaxSector == sector)
            {
                x = centeredAtX - ft.Width;
            }
            if (x < 0 && centeredAtX != 0)
            {
                x = 0;
            }
            // The text's top sits 4 units above the control's top edge.
            double y = -4;
            drawingContext.DrawText(ft, new Point(x, y));
        }
    }
}

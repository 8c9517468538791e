/*
 * Supplies the fixed pens and brushes for a dark theme through ISpeedGraphColorScheme: a black
 * background, grey hatched guides, a green graph line and white measurement text. Each drawing
 * object is a static field created once. Each property returns that same shared object, so every
 * instance of this class draws with identical objects.
 */
namespace GUILib
{
    public class BlackColorScheme : ISpeedGraphColorScheme
    {
        private static readonly System.Drawing.Brush __ColorBackground = System.Drawing.Brushes.Black;
        /// <summary>
        /// Grey (63,63,63) hatch lines over black; Hgb uses vertical hatching and feeds HGuidePen,
        /// while Vgb uses horizontal hatching and feeds VGuidePen.
        /// </summary>
        private static readonly System.Drawing.Drawing2D.HatchBrush __Hgb
            = new(System.Drawing.Drawing2D.HatchStyle.LightVertical, System.Drawing.Color.FromArgb(63, 63, 63), System.Drawing.Color.Black);
        private static readonly System.Drawing.Drawing2D.HatchBrush __Vgb
            = new(System.Drawing.Drawing2D.HatchStyle.LightHorizontal, System.Drawing.Color.FromArgb(63, 63, 63), System.Drawing.Color.Black);
        /// <summary>
        /// Pens built on a hatch brush draw patterned lines rather than solid ones.
        /// </summary>
        private static readonly System.Drawing.Pen __VGuidePen = new(__Vgb);
        private static readonly System.Drawing.Pen __HGuidePen = new(__Hgb);
        private static readonly System.Drawing.Pen __GraphPen = new(System.Drawing.Brushes.Green);
        private static readonly System.Drawing.Pen __DrawingRectPen = new(System.Drawing.Color.FromArgb(63, 63, 63));
        private static readonly System.Drawing.Pen __DrawingLinePen = new(System.Drawing.Color.FromArgb(42, 42, 42));
        private static readonly System.Drawing.Brush __GuideCaptionBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(128, 128, 128));
        private static readonly System.Drawing.Brush __MeasureBrush = System.Drawing.Brushes.White;

        /// <summary>
        /// Disposing an object returned here would break every other user, because all instances
        /// share it.
        /// </summary>
        public System.Drawing.Brush ColorBackground => __ColorBackground;
        public System.Drawing.Drawing2D.HatchBrush Hgb => __Hgb;
        public System.Drawing.Drawing2D.HatchBrush Vgb => __Vgb;
        public System.Drawing.Pen VGuidePen => __VGuidePen;
        public System.Drawing.Pen HGuidePen => __HGuidePen;
        public System.Drawing.Pen GraphPen => __GraphPen;
        public System.Drawing.Pen DrawingRectPen => __DrawingRectPen;
        public System.Drawing.Pen DrawingLinePen => __DrawingLinePen;
        public System.Drawing.Brush GuideCaptionBrush => __GuideCaptionBrush;
        public System.Drawing.Brush MeasureBrush => __MeasureBrush;
        /// <summary>
        /// Nothing to set up, since all state is static.
        /// </summary>
        public BlackColorScheme()
        {
        }

    }
}

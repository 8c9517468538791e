namespace GUILib
{
    /// <summary>
    /// Brushes and pens SpeedGraph paints with (WhiteColorScheme, BlackColorScheme).
    /// </summary>
    public interface ISpeedGraphColorScheme
    {
        System.Drawing.Brush ColorBackground { get; }
        System.Drawing.Pen VGuidePen { get; }
        System.Drawing.Pen HGuidePen { get; }
        System.Drawing.Pen GraphPen { get; }
        System.Drawing.Pen DrawingRectPen { get; }
        System.Drawing.Pen DrawingLinePen { get; }
        System.Drawing.Brush GuideCaptionBrush { get; }
        System.Drawing.Brush MeasureBrush { get; }
    }
}

/*
 * Builds a line chart of GraphDiagramPoint values on a GraphDiagram and can render it into a PNG
 * encoder. The constructor finds the data maxima, sizes the diagram for large screens and for
 * display scaling, then derives pixels-per-unit scale factors, which SizeChanged refreshes later.
 * DrawImage adds borders, dashed grid lines, axis captions and connecting lines as children of the
 * diagram, each shape placed through the scale factors and a Y flip. CreateImage runs DrawImage,
 * lays the diagram out off-screen and renders it at the device scale found during construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.ObjectModel;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System;
using System.Linq;
using System.Collections.Generic;
using Forms = System.Windows.Forms;
using System.Windows.Media.Effects;
using GUILib;

namespace GUILib.Controls
{
    public class GraphDrawer
    {
        protected readonly GraphDiagram __Canvas;

        protected readonly ObservableCollection<GraphDiagramPoint> __VisualData;

        public int XStep
        {
            set => __XStep = value;
            get => __XStep;
        }

        public byte ShowEachNXCaptions
        {
            set => __ShowEachNXCaptions= value;
            get => __ShowEachNXCaptions;
        }

        public IEnumerable<string> XAxisCaptions
        {
            get;
            set;
        }

        public byte YDisplayCaptionNumber
        {
            set => __YDisplayCaptionNumber= value;
            get => __YDisplayCaptionNumber;
        }

        public GraphDrawingScheme DrawingScheme 
        {
            get => __DrawingScheme;
            set => __DrawingScheme = value;
        }

        /// <summary>
        /// Ellipses made by DrawPoints, kept as a materialized list.
        /// </summary>
        protected IEnumerable<System.Windows.Shapes.Ellipse> __GraphPoints;

        /// <summary>
        /// Requested size passed to the constructor; the resize steps multiply these into new
        /// measurements but never change them.
        /// </summary>
        protected double __GraphWidth;
        protected double __GraphHeight;

        protected long __MaxX;

        /// <summary>
        /// Top of the Y range, set by SetMaxValues: the largest counted Y plus 30 percent headroom.
        /// </summary>
        protected long __MaxY;

        /// <summary>
        /// Data units between two neighbouring Y captions or grid lines.
        /// </summary>
        protected double __YStep;

        /// <summary>
        /// Pixels per data unit on each axis, set by SetScaleFactors.
        /// </summary>
        protected double __XScaleFactor;

        protected double __YScaleFactor;

        
        protected byte __ShowEachNXCaptions = 5;

        protected byte __YDisplayCaptionNumber = 3;


        protected int __XStep = 1;
        protected GraphDrawingScheme __DrawingScheme = new GraphDrawingScheme();


        /// <summary>
        /// Both arrays hold [width, height] multipliers. The screen factors come from
        /// ResizeForHighResolutionsIfNeeded. The display-scaling factors come from
        /// ResizeForScalingIfNeeded and also fix CreateImage's bitmap size and DPI.
        /// </summary>
        protected double[] __ScreenResizeKoefficients = new double[] {1, 1};
        protected double[] __ScaleResizeKoefficients = new double[] {1, 1};

        /// <summary>
        /// Maps a data Y to a canvas Y and flips the axis, because canvas Y grows downward. With a
        /// height of 200 and MaxY 130, Y 65 maps to 200 - 65 * 200/130 = 100.
        /// </summary>
        protected Func<double,double> TransformY
        {
            get => new Func<double, double> ((double inp) => 
            {
                return __Canvas.GraphDiagramCanvas.Height - inp * __YScaleFactor;
            });
        }

        protected Func<long, double> TransformX
        {
            get => new Func<long, double>((long X) =>
            {
                return X * __XScaleFactor;
            });
        }

        public GraphDrawer(int width, int height, string yAxisCaption, string xAxisCaption, ObservableCollection<GraphDiagramPoint> visualData)
        {
            __GraphWidth = width;
            __GraphHeight = height;
            __Canvas = new GraphDiagram(yAxisCaption, xAxisCaption, __GraphWidth, __GraphHeight);
            __VisualData = visualData;
            // Select is deferred, so the captions follow the collection's current contents each
            // time they are enumerated.
            XAxisCaptions = visualData.Select(p => Convert.ToString(p.X));
            __Canvas.SizeChanged += OnSizeChanged;
            // Order matters: SetScaleFactors divides by the maxima from SetMaxValues, and it reads
            // the canvas size after the resize steps have set the measurements.
            SetMaxValues();
            AdoptToScreenScalingAndResolution();
            SetScaleFactors(); 
        }

        /// <summary>
        /// Recomputes the scale factors only when the size really differs; shapes already on the
        /// canvas keep their old positions.
        /// </summary>
        protected void OnSizeChanged (object sender, SizeChangedEventArgs e)
        {
            var newWidth = e.NewSize.Width;
            var newHeight = e.NewSize.Height;
            if(newWidth != e.PreviousSize.Width || newHeight != e.PreviousSize.Height)
            {
                SetScaleFactors();
            }
        }

        /// <summary>
        /// visualData must hold at least one point, and at least one whose Y is not 0x80, because
        /// Max throws on an empty sequence. Points with Y equal to 0x80 are left out of the Y
        /// maximum. A largest Y of 100 gives MaxY 100 + 30 = 130 and, with three captions, a YStep
        /// of 43.33. __YStep uses the caption count as it is at this moment.
        /// </summary>
        protected void SetMaxValues()
        {
            __MaxX = __VisualData.Max(p => p.X);
            var realyMax = __VisualData.Where(p => p.Y != 0x80).Max(p => p.Y);
            __MaxY =  realyMax + (long)(realyMax* 0.3);
            __YStep = (double)__MaxY / (double)__YDisplayCaptionNumber;
        }

        /// <summary>
        /// The division is done in double, so a zero maximum yields an infinite or NaN factor
        /// rather than an exception. A 400-pixel-wide canvas with MaxX 20 gives 20 pixels per X
        /// unit.
        /// </summary>
        protected void SetScaleFactors()
        {
            __XScaleFactor =  __Canvas.GraphDiagramCanvas.Width / __MaxX;
            __YScaleFactor = __Canvas.GraphDiagramCanvas.Height / __MaxY;           
        }

        /// <summary>
        /// The high-resolution step must run first, because the scaling step reads the screen
        /// factors it stores.
        /// </summary>
        protected virtual void AdoptToScreenScalingAndResolution()
        {
            ResizeForHighResolutionsIfNeeded();
            ResizeForScalingIfNeeded();
        }

        protected virtual void ResizeForScalingIfNeeded()
        {
            // When the canvas has no presentation source yet, a temporary HwndSource is created
            // and disposed just to read the system DPI transform. M11 and M22 are the horizontal
            // and vertical device-pixel ratios, for example 1.25 at 120 DPI.
            var compositionTarget = PresentationSource.FromVisual(__Canvas);
            Matrix transformToDevice;
            if (compositionTarget != null)  
            {
                transformToDevice = compositionTarget.CompositionTarget.TransformToDevice;
            }
            else 
            {
                using (var source = new HwndSource(new HwndSourceParameters()))
                {
                    transformToDevice = source.CompositionTarget.TransformToDevice;
                }
            }
            __ScaleResizeKoefficients = new double[] {transformToDevice.M11, transformToDevice.M22};
            ResizeCaptionSections(transformToDevice.M11,transformToDevice.M22);
            // Dividing by the DPI ratio keeps the device-pixel size equal to the screen-scaled
            // size. Width 800 on a 2560-wide screen at 1.25 gives 800 * 1.333 / 1.25 ≈ 853 units,
            // about 1067 device pixels.
            __Canvas.SetMeasurements(__GraphWidth*__ScreenResizeKoefficients[0]/transformToDevice.M11, __GraphHeight*__ScreenResizeKoefficients[1]/transformToDevice.M22);
        }

        /// <summary>
        /// Multiplies in place, so each call compounds on the previous sizes.
        /// </summary>
        private void ResizeCaptionSections(double widthFactor, double heightFactor)
        {
            __Canvas.CaptionsColumnPartWidth *= widthFactor;
            __Canvas.XCaptionsRowPartHeight  *= heightFactor;
            __Canvas.RightMarginColumnWidth *= widthFactor;
        }

        protected void ResizeForHighResolutionsIfNeeded()
        {
            // Only the first entry of Screen.AllScreens is considered; with no screen both factors
            // stay 1. A 3840 × 2160 screen gives factors 2 and 2, and anything at or below 1920 ×
            // 1080 leaves 1.
            var screen = Forms.Screen.AllScreens.FirstOrDefault();
            var widthResizeKoefficient = 1d;
            var heightResizeKoefficient = 1d;
            if (screen?.Bounds.Width > 1920)
            {
                widthResizeKoefficient = screen?.Bounds.Width / 1920d ?? 1;
            }
            if (screen?.Bounds.Height > 1080)
            {
                heightResizeKoefficient = screen?.Bounds.Height / 1080d ?? 1;
            }
            __ScreenResizeKoefficients[0] = widthResizeKoefficient;
            __ScreenResizeKoefficients[1] = heightResizeKoefficient;
            
            // ResizeForScalingIfNeeded replaces these measurements when it runs afterwards.
            __Canvas.SetMeasurements(__GraphWidth*widthResizeKoefficient, __GraphHeight*heightResizeKoefficient);
        }

        /// <summary>
        /// Each call appends new shapes and captions without clearing earlier ones; DrawPoints is
        /// not part of this sequence.
        /// </summary>
        public void DrawImage()
        {
            DrawBorders();
            DrawGraphBackground();
            DrawAxisCaptions();
            DrawLines();
        }

        public PngBitmapEncoder CreateImage()
        {
            DrawImage();
            // Measure and Arrange give the diagram an ActualWidth and ActualHeight even when it is
            // not shown in a window.
            __Canvas.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            __Canvas.Arrange(new Rect(new Point(0, 0), __Canvas.DesiredSize));

            int width = (int)Math.Ceiling(__Canvas.ActualWidth);
            int height = (int)Math.Ceiling(__Canvas.ActualHeight);

            // RenderTargetBitmap needs positive pixel dimensions, so an empty layout still yields
            // a 1 × 1 image.
            width = width == 0 ? 1 : width;
            height = height == 0 ? 1 : height;

            float defaultDPI = 96f;

            float dpiX = defaultDPI;
            float dpiY = defaultDPI ;

            // Pixel size and DPI are both multiplied by the display-scaling ratios. An
            // 853-unit-wide layout at 1.25 becomes a 1067-pixel bitmap at 120 DPI, with the same
            // content density as on screen.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(width*__ScaleResizeKoefficients[0]), (int)Math.Ceiling(height*__ScaleResizeKoefficients[1]), dpiX * __ScaleResizeKoefficients[0], dpiY * __ScaleResizeKoefficients[1], PixelFormats.Default);
            bmp.Render(__Canvas);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            return encoder;
        }

        /// <summary>
        /// Judged by the coordinates, BordersVisibility index 0 is the left border, 1 the top, 2
        /// the right and 3 the bottom.
        /// </summary>
        protected virtual void DrawBorders()
        {
            if (__DrawingScheme.BordersVisibility[0])
            {
                __Canvas.GraphDiagramCanvas.Children.Add(new Line{X1 = 0, X2 =  0, Y1 = 0, Y2 = __Canvas.GraphDiagramCanvas.Height, Stroke = __DrawingScheme.BorderLineBrush, StrokeThickness = __DrawingScheme.BorderLineThickness});
            }
            if (__DrawingScheme.BordersVisibility[1])
            {
                __Canvas.GraphDiagramCanvas.Children.Add(new Line{X1 = 0, X2 =  __Canvas.GraphDiagramCanvas.Width, Y1 =  0, Y2 = 0, Stroke = __DrawingScheme.BorderLineBrush, StrokeThickness = __DrawingScheme.BorderLineThickness});
            }           
            if (__DrawingScheme.BordersVisibility[2])
            {
                __Canvas.GraphDiagramCanvas.Children.Add(new Line{X1 = __Canvas.GraphDiagramCanvas.Width, X2 = __Canvas.GraphDiagramCanvas.Width, Y1 = 0, Y2 = __Canvas.GraphDiagramCanvas.Height, Stroke = __DrawingScheme.BorderLineBrush, StrokeThickness = __DrawingScheme.BorderLineThickness});
            }            
            if (__DrawingScheme.BordersVisibility[3])
            {
                __Canvas.GraphDiagramCanvas.Children.Add(new Line{X1 = 0, X2 =  __Canvas.GraphDiagramCanvas.Width, Y1 =  __Canvas.GraphDiagramCanvas.Height, Y2 = __Canvas.GraphDiagramCanvas.Height, Stroke = __DrawingScheme.BorderLineBrush, StrokeThickness = __DrawingScheme.BorderLineThickness});
            }
        }

        protected virtual void DrawGraphBackground()
        {
            __Canvas.GraphDiagramCanvas.Background = __DrawingScheme.BackgroudBrush;
            // Grid lines are measured from the top. YStep times the Y scale equals the canvas
            // height divided by the caption count, provided the count has not changed since
            // SetMaxValues, so the lines match TransformY. Three captions draw two interior lines,
            // at one third and two thirds of the height.
            double markY = __YStep * __YScaleFactor;
            for (int i = 0; i < __YDisplayCaptionNumber-1; ++i)
            {
                var line = new System.Windows.Shapes.Line 
                { 
                    Stroke = __DrawingScheme.BackgroundLineBrush, 
                    StrokeDashArray = new DoubleCollection(__DrawingScheme.BackgroundLineDashRatio),
                    StrokeThickness = __DrawingScheme.BackgroundLineThickness, 
                    X1 = 0, 
                    X2 = __MaxX * __XScaleFactor, 
                    Y1 = markY, 
                    Y2 = markY
                };
                __Canvas.GraphDiagramCanvas.Children.Add(line);
                markY += __YStep * __YScaleFactor;
            }
        }

        protected void DrawAxisCaptions()
        {
            DrawAxisHeaders();
            DrawXAxisCaptions();
            DrawYAxisCaptions();
        }

        private void DrawAxisHeaders()
        {
            __Canvas.XCaption.FontFamily = new FontFamily(__DrawingScheme.CaptionsFontFamily);
            __Canvas.XCaption.FontSize = __DrawingScheme.CaptionsFontSize;
            __Canvas.XCaption.Foreground = __DrawingScheme.CaptionsFontBrush;
            __Canvas.YCaption.FontFamily = new FontFamily(__DrawingScheme.CaptionsFontFamily);
            __Canvas.YCaption.FontSize = __DrawingScheme.CaptionsFontSize;
            __Canvas.YCaption.Foreground = __DrawingScheme.CaptionsFontBrush;
        }

        /// <summary>
        /// Columns are created only once: count / ShowEachNXCaptions equal star columns, by integer
        /// division, so a ShowEachNXCaptions of 0 throws. Captions are then placed from the last
        /// point backwards, one per column from right to left, skipping ShowEachNXCaptions * XStep
        /// points each time. With 23 points, N 5 and XStep 1, the 4 columns get points 22, 17, 12
        /// and 7, and point 0 is added left-aligned in column 0 as well. XAxisCaptions needs at
        /// least as many entries as the data, because ElementAt is indexed by data position.
        /// </summary>
        protected virtual void DrawXAxisCaptions()
        {
            if(__Canvas.XAxisCaptions.ColumnDefinitions.Count == 0)
            {
                Enumerable.Range(0, __VisualData.Count / ShowEachNXCaptions).ToList().ForEach(_ =>
                {
                    __Canvas.XAxisCaptions.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(1, GridUnitType.Star)});
                });
            }

            var column = __Canvas.XAxisCaptions.ColumnDefinitions.Count-1;
            int index = __VisualData.Count-1;
            while (column >= 0 && index > 0)
            {
                var text = Convert.ToString(XAxisCaptions.ElementAt(index));
                DrawXCaption(text, column, HorizontalAlignment.Center);
                --column;
                index -= ShowEachNXCaptions*__XStep;
            }
            DrawXCaption(XAxisCaptions.ElementAt(0), 0, HorizontalAlignment.Left);
        }

        /// <summary>
        /// Puts one caption into row 0 and the given column of the X caption grid.
        /// </summary>
        protected void DrawXCaption(string text, int column, HorizontalAlignment alignment)
        {
            var textBlock = new TextBlock{Text = text, FontFamily = new FontFamily(__DrawingScheme.CaptionsFontFamily), FontSize = __DrawingScheme.CaptionsFontSize, 
                Foreground = __DrawingScheme.CaptionsFontBrush, VerticalAlignment = VerticalAlignment.Center, 
                HorizontalAlignment = alignment};
            Grid.SetRow(textBlock, 0);
            Grid.SetColumn(textBlock, column);
            __Canvas.XAxisCaptions.Children.Add(textBlock);
        }

        /// <summary>
        /// Rows are added top to bottom, and row N - i holds ceil(YStep * i), so the largest value
        /// is on top. Top alignment keeps each label level with the grid line at its row's upper
        /// edge. With YStep 40 and three captions the rows read 120, 80 and 40. Each call adds
        /// another set of rows.
        /// </summary>
        protected virtual void DrawYAxisCaptions()
        {
            var captionSize = new FormattedText("1",System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight, new Typeface(__DrawingScheme.CaptionsFontFamily) , __DrawingScheme.CaptionsFontSize, Brushes.Black);
            for (int i = __YDisplayCaptionNumber; i > 0; --i)
            {
                var textBlock = new TextBlock{Text = Convert.ToString(Math.Ceiling(__YStep * (double)i)), FontSize = __DrawingScheme.CaptionsFontSize, FontFamily = new FontFamily(__DrawingScheme.CaptionsFontFamily), Foreground = __DrawingScheme.CaptionsFontBrush, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness {Left = 0, Right = 0, Top =0, Bottom = 0}};
                __Canvas.YAxisCaptions.RowDefinitions.Add(new RowDefinition{Height = new GridLength(1, GridUnitType.Star)});
                Grid.SetRow(textBlock, __YDisplayCaptionNumber - i);
                __Canvas.YAxisCaptions.Children.Add(textBlock);
            }
        }

        /// <summary>
        /// ToList creates the ellipses once, here, rather than on every enumeration.
        /// </summary>
        protected virtual void DrawPoints()
        {
            __GraphPoints = __VisualData.Where(point => point.IsValid).Select(point => DrawPoint(point)).ToList();
        }

        /// <summary>
        /// Connects consecutive valid points in collection order, not sorted by X; fewer than two
        /// valid points draws nothing. Count and ElementAt re-run the filter on every call.
        /// </summary>
        protected virtual void DrawLines()
        {
            var points = __VisualData.Where(p => p.IsValid);
            if(points.Count() < 2)
                return;
            for(int i =1; i < points.Count(); ++i)
            {
                DrawLineBetweenPoints(points.ElementAt(i-1), points.ElementAt(i));
            }
        }

        /// <summary>
        /// Joins the top-left corners of two ellipses made by DrawPoint, read from their margins.
        /// </summary>
        protected virtual Line DrawLineBetweenPoints(Ellipse from, Ellipse to)
        {
            var line = new Line{X1 = from.Margin.Left, X2 = to.Margin.Left, Y1 = from.Margin.Top, Y2 = to.Margin.Top, Stroke = __DrawingScheme.GraphLineBrush, 
                StrokeThickness = __DrawingScheme.BackgroundLineThickness, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center};
            __Canvas.GraphDiagramCanvas.Children.Add(line);
            return line;
        }

        /// <summary>
        /// Takes its end points straight from data values through TransformX and TransformY instead
        /// of from ellipse margins.
        /// </summary>
        protected virtual Line DrawLineBetweenPoints(GraphDiagramPoint from, GraphDiagramPoint to)
        {
            var line = new Line{X1 = TransformX(from.X), X2 = TransformX(to.X), Y1 = TransformY((double)from.Y), Y2 = TransformY((double)to.Y), Stroke = __DrawingScheme.GraphLineBrush, 
                StrokeThickness = __DrawingScheme.BackgroundLineThickness, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center};
            __Canvas.GraphDiagramCanvas.Children.Add(line);
            return line;
        }

        protected virtual System.Windows.Shapes.Ellipse DrawPoint(GraphDiagramPoint point)
        {
            // The margin puts the ellipse's top-left corner, not its center, on the data position.
            var ellipse = new System.Windows.Shapes.Ellipse{Width = __DrawingScheme.GraphPointDiameter, Height = __DrawingScheme.GraphPointDiameter, Fill = __DrawingScheme.GraphPointBrush, 
                Margin = new Thickness{Left = ((double)point.X * __XScaleFactor), Top = TransformY((double)point.Y)}};
            __Canvas.GraphDiagramCanvas.Children.Add(ellipse);
            return ellipse;
        }

        /// <summary>
        /// Measures how large the text would render in the given font and size under the current
        /// culture, without adding anything to the canvas.
        /// </summary>
        protected Size CalculateDisplayedTextSize(string text, string fontName, double fontSize)
        {
            var formattedText = new FormattedText(Convert.ToString(text), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new System.Windows.Media.Typeface(fontName), fontSize,Brushes.Black);
            return new Size {Height = formattedText.Height, Width = formattedText.Width};
        }

    }

}

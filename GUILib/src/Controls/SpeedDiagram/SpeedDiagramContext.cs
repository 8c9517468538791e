using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Common;

namespace GUILib.Controls.SpeedDiagram 
{
    /// <summary>
    /// Контекст диаграммы
    /// </summary>
    public class SpeedDiagramContext
    {
        /// <summary>
        /// Максимально допустимое количество отображаемых графиков
        /// </summary>
        private const int MAX_RECORDS_COUNT = 3;
        /// <summary>
        /// Расстояние между графиками
        /// </summary>
        private const int GRAPH_GAP = 20;

        /// <summary>
        /// A fixed origin point used by DrawEmptyDiagram for a flat line at value 0.
        /// </summary>
        private readonly DataPoint ZERO_POINT = new DataPoint(0, 0);

        /// <summary>
        /// Holds one X span per record slot, indexed by the order of AddRecord calls.
        /// </summary>
        private long[] __DataRange = new long[SpeedDiagramContext.MAX_RECORDS_COUNT];
        /// <summary>
        /// The minimum speed scale is 5. It only grows as records are added.
        /// </summary>
        private int __MaxSpeed = 5;
        private long __MaxDataRange = 1;
        private SpeedDiagram __Diagram = new SpeedDiagram();
        private ObservableCollection<SpeedDiagramRecord> __GraphData = new ObservableCollection<SpeedDiagramRecord>();

        private int __RecordsCount;
        /// <summary>
        /// Количество записей в диаграмме
        /// </summary>
        public int RecordsCount
        {
            get { return __RecordsCount; }
        }
        public SpeedDiagramContext() {
            __RecordsCount = 0;
        }

        /// <summary>
        /// Добавить запись
        /// </summary>
        /// <param name="record"></param>
        public void AddRecord(SpeedDiagramRecord record) {
            // Records beyond the third are ignored without any error, matching the three caption
            // rows and the three zone labels.
            if (__RecordsCount < MAX_RECORDS_COUNT) {
                __GraphData.Add(record);
                // A record with no points still takes a slot and is counted, but adds nothing to
                // the range or the speed.
                if (record.VisualData.Count != 0) {
                    //Добавляем запись диапазона для расчета ширины элемента
                    __DataRange[__RecordsCount] =
                      record.VisualData[record.VisualData.Count - 1].X - record.VisualData[0].X;
                    //Получаем максимальный диапазон записей (для последующего подсчета самого большого графика)
                    if (__DataRange[__RecordsCount] > __MaxDataRange) {
                        // The largest X span seen so far; it starts at 1, never at 0.
                        __MaxDataRange = __DataRange[__RecordsCount];
                    }
                    //Получаем скорость
                    for (int i = 0; i < record.VisualData.Count; i++) {
                        if (__MaxSpeed < record.VisualData[i].Value) {
                            // Leaves 10 units of headroom above the peak. Example: a peak of 42
                            // makes the scale 52.
                            __MaxSpeed = record.VisualData[i].Value + 10;
                        }
                    }
                }
                __RecordsCount++;
            }
        }
        /// <summary>
        /// Отрисовать диаграмму
        /// </summary>
        /// <returns> Диаграмма в формате изображения </returns>
        public PngBitmapEncoder DrawImage() {
            //Устанавливаем максимальную скорость
            if (__MaxSpeed <= 0) {
                __MaxSpeed = 5;
            }
            // Integer division gives three label steps. Example: max 52 gives labels 51, 34 and 17
            // from top to bottom.
            int speedRange = __MaxSpeed / 3;
            for (int i = 0; i < MAX_RECORDS_COUNT; i++) {
                ((TextBlock)__Diagram.SpeedCaptions[i]).Text =
                  Convert.ToString(speedRange * (MAX_RECORDS_COUNT - i));
            }

            //Получаем ординату
            double ordinateBlockSize = __MaxSpeed / __Diagram.SpeedGraphDiagram.Height;
            double axisOffset = 0;
            for (int graphIndex = 0; graphIndex < __RecordsCount; graphIndex++) {
                ObservableCollection<DataPoint> visualData = __GraphData[graphIndex].VisualData;

                // Fewer than five points, or no positive value at all, draws a flat placeholder
                // line instead of a graph.
                if (visualData.Count >= 5 && !AreAllZeroes(visualData)) {
                    //Получаем обсцессу
                    double axisBlockSize = GetAxisBlockSize(graphIndex);
                    // Guards against dividing by zero or by a negative width in CalculateValueX.
                    if (axisBlockSize <= 0) {
                        axisBlockSize = 1;
                    }
                    double partialDataOffset = 0;
                    DataPoint previousPoint = visualData[0];
                    //Чтобы ось Х начиналась с 0
                    previousPoint.X = 0;
                    Line previousDataLine = null;
                    for (int dataIndex = 0; dataIndex < visualData.Count; dataIndex++) {
                        DataPoint currentDataPoint = visualData[dataIndex];
                        // Points are shifted so each graph starts at X = 0. DataPoint is assigned
                        // and then changed as a local value, which assumes it is a value type.
                        currentDataPoint.X -= visualData[0].X;

                        Line visualDataLine = new Line();
                        visualDataLine.X1 = CalculateValueX(previousPoint, axisBlockSize, axisOffset, partialDataOffset);
                        visualDataLine.Y1 = CalculateValueY(previousPoint, ordinateBlockSize, currentDataPoint);

                        if (previousPoint.Value < 0) {
                            // Negative values mark gaps; the X span of a gap is taken off later X
                            // values, so the gap takes no horizontal space.
                            partialDataOffset += currentDataPoint.X - previousPoint.X;
                        }

                        visualDataLine.X2 = CalculateValueX(currentDataPoint, axisBlockSize, axisOffset, partialDataOffset);
                        visualDataLine.Y2 = CalculateValueY(currentDataPoint, ordinateBlockSize, previousPoint);

                        if (previousDataLine == null) {
                            previousDataLine = visualDataLine;
                        }
                        else if (visualDataLine.X1 >= previousDataLine.X2) {
                            // A connecting segment is drawn only when the X positions do not go
                            // backwards, which removes overlaps after a gap.
                            previousDataLine = DrawLine(previousDataLine, visualDataLine);
                        }

                        previousPoint = currentDataPoint;

                        //Если закончился визуальный набор данных, то дорисовываем прямую до конца графика
                        if (dataIndex == visualData.Count - 1) {
                            DrawLine(visualDataLine);

                            AddCaption(graphIndex);

                            double lastX = visualDataLine.X2;
                            if (graphIndex < __RecordsCount - 1) {
                                // A gap strip goes between graphs but not after the last one,
                                // which matches GetTotalWidth.
                                axisOffset = DrawWhitespace(lastX);
                            }
                        }
                    }
                }
                else {
                    axisOffset = DrawEmptyDiagram(axisOffset, ordinateBlockSize, graphIndex);
                }
            }
            //Создаем диаграмму
            return CreateImage(__Diagram);
        }
        /// <summary>
        /// Построение пустой диаграммы
        /// </summary>
        /// <param name="axisOffset"></param>
        /// <param name="ordinateBlockSize"></param>
        /// <param name="recordNumber"></param>
        /// <returns> Смещение по оси X для следующего графика </returns>
        private double DrawEmptyDiagram(double axisOffset,double ordinateBlockSize,int recordNumber) {
            //Следующий график отображается
            bool nextGraphDisplay = recordNumber < __RecordsCount - 1;
            Line visualDataLine = new Line();
            visualDataLine.X1 = CalculateValueX(ZERO_POINT, 100, axisOffset, 0);
            visualDataLine.Y1 = CalculateValueY(ZERO_POINT, ordinateBlockSize, ZERO_POINT);
            visualDataLine.Y2 = visualDataLine.Y1;
            // The empty graph takes an equal share of the usable width.
            visualDataLine.X2 = visualDataLine.X1 + GetTotalWidth() / __RecordsCount;

            AddCaption(recordNumber);
            DrawLine(visualDataLine);
            return nextGraphDisplay ? DrawWhitespace(visualDataLine.X2) : visualDataLine.X2;
        }
        /// <summary>
        /// Проверка, что в наборе данных нет положительных значений
        /// </summary>
        /// <param name="visualData"></param>
        /// <returns></returns>
        private bool AreAllZeroes(ObservableCollection<DataPoint> visualData) {
            foreach (DataPoint dataPoint in visualData) {
                if (dataPoint.Value > 0) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Построение белого промежутка между графиками
        /// </summary>
        /// <param name="lastX"></param>
        /// <returns></returns>
        private double DrawWhitespace(double lastX) {
            Rectangle whiteSpace = new Rectangle();
            whiteSpace.Height = __Diagram.SpeedGraphDiagram.Height;
            whiteSpace.Width = GRAPH_GAP;
            //Фон зазора между графиками содержит легкую штриховку
            var resource = Application.GetResourceStream(new System.Uri("/GUILib;component/Images/speeddiagramspace-bg.png", System.UriKind.Relative));
            var src = new BitmapImage();
            src.BeginInit();
            if (resource != null)
            {
                // If the resource is missing the bitmap has no source; EndInit may then throw.
                src.StreamSource = resource.Stream;
            }

            src.EndInit();
            ImageBrush whiteSpaceBackground = new ImageBrush(src);
            whiteSpace.Fill = whiteSpaceBackground;
            whiteSpace.Margin = new Thickness(lastX, 0, 0, 0);
            __Diagram.SpeedGraphDiagram.Children.Add(whiteSpace);
            return lastX + GRAPH_GAP;
        }
        /// <summary>
        /// Метод является в первую очередь обработчиком для сглаживания перепадов
        /// из-за отличия ординаты реальных данных от ординаты диаграммы
        /// </summary>
        /// <param name="previousDataLine"></param>
        /// <param name="visualDataLine"></param>
        /// <returns></returns>
        private Line DrawLine(Line previousDataLine, Line visualDataLine = null) {
            Line line = new Line();
            // A segment touching a negative Y is made transparent, so gaps in the data stay
            // invisible.
            line.Stroke = DetermineLineColor(previousDataLine.Y2, visualDataLine == null ? 1 : visualDataLine.Y1); 
            line.StrokeThickness = 2;
            line.HorizontalAlignment = HorizontalAlignment.Left;
            line.VerticalAlignment = VerticalAlignment.Center;
            if (visualDataLine == null) {
                line.X1 = SafeGraphValue(previousDataLine.X1);
                line.Y1 = SafeGraphValue(previousDataLine.Y1);
                line.X2 = SafeGraphValue(previousDataLine.X2);
                line.Y2 = SafeGraphValue(previousDataLine.Y2);
            }
            else {
                line.X1 = SafeGraphValue(previousDataLine.X2);
                line.Y1 = SafeGraphValue(previousDataLine.Y2);
                line.X2 = SafeGraphValue(visualDataLine.X1);
                line.Y2 = SafeGraphValue(visualDataLine.Y1);
            }
            __Diagram.SpeedGraphDiagram.Children.Add(line);
            return line;
        }
        private double CalculateValueX(DataPoint point, double axisBlockSize, double axisOffset, double partialDataOffset) {
            // The block size is cast to long, so a fraction is dropped. Example: 2.9 becomes 2,
            // and a value below 1 becomes 0, which gives Infinity or NaN.
            return SafeGraphValue(((point.X - partialDataOffset) / (long)axisBlockSize) + axisOffset);
        }
        private double CalculateValueY(DataPoint currentPoint, double ordinateBlockSize, DataPoint otherPoint) {
            if (currentPoint.Value >= 0) {
                // The Y axis points down, so higher speeds sit closer to the top of the canvas.
                return SafeGraphValue(__Diagram.Diagram.Height - (double)currentPoint.Value / ordinateBlockSize);
            }
            // For a negative value the other point's pixel Y position is used; if that point is
            // negative too, its negative value is returned so the segment stays transparent.
            if (otherPoint.Value >= 0) {
                return SafeGraphValue(__Diagram.Diagram.Height - (double)otherPoint.Value / ordinateBlockSize);
            }
            return otherPoint.Value;
        }
        private static SolidColorBrush DetermineLineColor(double y1, double y2) {
            SolidColorBrush lineColor = Brushes.Blue;
            if (y1 < 0 || y2 < 0) {
                lineColor = Brushes.Transparent;
            }
            return lineColor;
        }
        /// <summary>
        /// При попытке рисования линии со значением X или Y равным NaN SpeedGraphCanvas,
        /// рисует линию с координатами 0,0. Метод убирает это поведение.
        /// </summary>
        /// <param name="graphValue"></param>
        /// <returns></returns>
        private double SafeGraphValue(double graphValue) {
            return double.IsNaN(graphValue) ? 0 : graphValue;
        }
        /// <summary>
        /// Единица X оси,которая является ширинной элементов коллекции в пикселях
        /// </summary>
        /// <param name="grapNumber"></param>
        /// <returns></returns>
        private double GetAxisBlockSize(int grapNumber) {
            ObservableCollection<DataPoint> visualData = __GraphData[grapNumber].VisualData;
            double totalWidth = GetTotalWidth();
            if (visualData.Count > 0) {
                // Source X units per pixel, scaled by the number of records. Example: span 1160,
                // width 560, 2 records gives (2.07+2)*2 ≈ 8.1.
                return ((visualData[visualData.Count - 1].X - visualData[0].X) / totalWidth + 2)*__RecordsCount;
            }
            return 100;
        }
        /// <summary>
        /// Считает ширину диаграммы из предположения, что промежутки присутствуют у каждого
        /// графика, в том числе последнего. Промежутки нужно вычесть, т.к. в них не
        /// отображаются графики.
        /// </summary>
        /// <returns></returns>
        private double GetTotalWidth() {
            return __Diagram.SpeedGraphDiagram.Width - (__RecordsCount - 1) * GRAPH_GAP;
        }
        /// <summary>
        /// Создать картинку в формате PNG
        /// </summary>
        /// <param name="diagram"></param>
        /// <returns></returns>
        private PngBitmapEncoder CreateImage(SpeedDiagram diagram) {
            // Measuring and arranging by hand is needed because the control is never placed in a
            // window; without it ActualWidth would be 0.
            diagram.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            diagram.Arrange(new Rect(new Point(0, 0), diagram.DesiredSize));
            int width = (int)Math.Ceiling(diagram.ActualWidth);
            int height = (int)Math.Ceiling(diagram.ActualHeight);
            //Высота и ширина не могут быть 0
            width = width == 0 ? 1 : width;
            height = height == 0 ? 1 : height;

            RenderTargetBitmap rtb = new RenderTargetBitmap(width, height,
              96, 96, PixelFormats.Default);
            rtb.Render(diagram);
            var result = new PngBitmapEncoder();
            result.Frames.Add(BitmapFrame.Create(rtb));
            return result;
        }
        /// <summary>
        /// Добавить подпись
        /// </summary>
        /// <param name="graphIndex"></param>
        private void AddCaption(int graphIndex) {
            string captionText = GetCaption(graphIndex);
            // Fixed pixel offsets place each zone caption under its section of the chart, assuming
            // the 600-pixel canvas.
            double margin = 82 + graphIndex * 209;
            TextBlock caption = new TextBlock()
            {
                Text = captionText,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FF7E6F6F"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(margin, 0, 0, 6),
            };
            __Diagram.XAxisCaptions.Children.Add(caption);
        }
        private string GetCaption(int graphIndex) {
            switch (graphIndex) {
                case 0:
                    return Str.Get("SpeedGraph_Outer");
                case 1:
                    return Str.Get("SpeedGraph_Middle");
                case 2:
                    return Str.Get("SpeedGraph_Inner");
            }
            // Any index past 2 gets no caption text.
            return "";
        }
    }
}

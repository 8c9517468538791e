/*
 * Draws a temperature series as separate filled segments split at zero readings, and labels the x
 * axis with bracketed length captions for a chosen subset of those segments. DrawXAxisCaptions
 * must run first: it builds __IntervalSections (segments keyed by length, longest first), which
 * DrawLines later reads. Caption selection keeps the earliest segment, then the latest-starting
 * segment long enough to be significant, and at most six in total, spreading picks across segments
 * of equal length. Each caption is centered under its segment, and a caption that would overlap an
 * existing one is dropped together with its bracket. TransformX, DrawLineBetweenPoints,
 * CalculateDisplayedTextSize and the __-prefixed base fields come from GraphDrawer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GUILib.Controls
{
    public class SMARTTemperatureGraphDrawer : GraphDrawer
    {
        /// <summary>
        /// Public marker value; this class detects gaps only by a zero Y, see IsValueAtIndexValid.
        /// </summary>
        public const byte INVALID_TEMPERATURE_VALUE = 128;

        /// <summary>
        /// A section is significant when its count times __XStep reaches this value; see
        /// GetLastSignificantIntervalSection.
        /// </summary>
        private const byte SIGNIFICANT_TIME_INTERVAL_IN_MINUTES = 10;

        /// <summary>
        /// Vertical depth in pixels of the bracket drawn under each captioned section.
        /// </summary>
        private const int X_INTERVAL_SECTION_HEIGHT = 5;
        /// <summary>
        /// Horizontal inset of the bracket's slanted ends for sections at least 20 pixels wide;
        /// narrower sections use a quarter of their width instead.
        /// </summary>
        private const int X_INTERVAL_SECTION_ANGLE = 5;

        /// <summary>
        /// Upper bound on how many sections receive a caption.
        /// </summary>
        private const int AMOUNT_OF_CAPTIONED_SECTIONS = 6;

        private const bool GRAPH_PATH_IS_STROKED = true;

        /// <summary>
        /// Prefix that marks the caption of the earliest section.
        /// </summary>
        private const string FIRST_INTERVAL_MARK = "*";

        /// <summary>
        /// Canvas width divided by the number of points, set in DrawXAxisCaptions.
        /// </summary>
        private double __XCaptionsColumnWidth;
        
        private Brush __SectionIntervalBrush;
        private Brush __GraphSectionBackgroundBrush;
        
        /// <summary>
        /// Sections keyed by count and ordered longest first by the comparer built in
        /// InitializeIntervals; several sections may share a key.
        /// </summary>
        private SortedList<int, IntervalSection> __IntervalSections;

        /// <summary>
        /// Lowest start index over all sections, set by InitializeIntervals.
        /// </summary>
        private int __MinX;

        /// <summary>
        /// Replaceable formatter that multiplies count by the step. For steps of 20 or less the
        /// product is shown as is; otherwise it is divided by 60 and shown with one optional
        /// decimal. Example: count 12, step 5 gives "60"; count 3, step 30 gives 90/60, "1.5". Both
        /// conversions use the current culture.
        /// </summary>
        public static Func<int, double, string> ConvertIntervalLengthToCaption = (count, interval) =>
        {
            if (interval <= 20)
            {
                return Convert.ToString(count * interval);
            }
            return (count * interval / 60d).ToString("0.#");
        };
        
        public SMARTTemperatureGraphDrawer(int width, int height, string yAxisCaption, string xAxisCaption,
            ObservableCollection<GraphDiagramPoint> visualData) :
            base(width, height, yAxisCaption, xAxisCaption, visualData)
        {
        }

        /// <summary>
        /// Sets __XStep explicitly; the other constructor leaves it as GraphDrawer sets it.
        /// </summary>
        public SMARTTemperatureGraphDrawer(int width, int height, string yAxisCaption, string xAxisCaption, int xStep,
            ObservableCollection<GraphDiagramPoint> visualData)
            : base(width, height, yAxisCaption, xAxisCaption, visualData)
        {
            __XStep = xStep;
        }

        /// <summary>
        /// Centers the Y caption vertically on the top margin line by lifting it half its measured
        /// height. It also lifts the X caption by half its height and moves it 5 pixels right.
        /// </summary>
        private void MoveAxisCaptions()
        {
            var yCaptionTextBlockSizeHeight = CalculateDisplayedTextSize(__Canvas.YAxisCaption,
                        __DrawingScheme.CaptionsFontFamily, __DrawingScheme.CaptionsFontSize).Height;
            var xCaptionTextBlockSize = CalculateDisplayedTextSize(__Canvas.XAxisCaption,
                __DrawingScheme.CaptionsFontFamily, __DrawingScheme.CaptionsFontSize);
            var xCaptionTextBlockSizeHeight = xCaptionTextBlockSize.Height;
            __Canvas.YCaption.Margin = new Thickness(0, __Canvas.TopMargin - yCaptionTextBlockSizeHeight / 2, 0, 0);
            __Canvas.XCaption.Margin = new Thickness(5, -(xCaptionTextBlockSizeHeight / 2), 0, 0);
        }
        
        /// <summary>
        /// Order matters: the brushes must exist before any bracket is built, and
        /// InitializeIntervals fills __IntervalSections, which DrawIntervalSections and later
        /// DrawLines read.
        /// </summary>
        protected override void DrawXAxisCaptions()
        {
            MoveAxisCaptions();
            SetSMARTGraphDrawerBrushes();
            
            // Adds one star-sized row to the caption grid; TryDrawSectionCaption places brackets
            // in row 0 and text in row 1.
            __Canvas.XAxisCaptions.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            
            __XCaptionsColumnWidth = __Canvas.GraphDiagramCanvas.Width / __VisualData.Count;
            
            InitializeIntervals();
            DrawIntervalSections();
        }

        /// <summary>
        /// Brushes are cloned so that changing Opacity leaves the scheme's shared brushes
        /// untouched, and a clone of a frozen brush can be modified. Brackets use the background
        /// line brush at half opacity; section fills use the graph line brush at 0.2.
        /// </summary>
        private void SetSMARTGraphDrawerBrushes()
        {
            __SectionIntervalBrush = __DrawingScheme.BackgroundLineBrush.Clone();
            __SectionIntervalBrush.Opacity = 0.5;
            __GraphSectionBackgroundBrush = __DrawingScheme.GraphLineBrush.Clone();
            __GraphSectionBackgroundBrush.Opacity = 0.2;
            __SectionIntervalBrush = __DrawingScheme.BackgroundLineBrush.Clone();
            __SectionIntervalBrush.Opacity = 0.5;
        }

        /// <summary>
        /// Scans the points once and records each run of consecutive non-zero Y values as an
        /// inclusive index pair. Example: Y values 5,5,0,7,7,7 close section (0,1) at index 2, and
        /// the trailing run (3,5) is added after the loop, giving keys 2 then 1.
        /// </summary>
        private void InitializeIntervals()
        {
            // The comparer never returns 0, so SortedList never treats two keys as equal: sections
            // of the same length can all be added, ordered by descending count. Key lookups will
            // never find an entry, so the list is only walked by position.
            __IntervalSections = new SortedList<int, IntervalSection>( 
                Comparer<int>.Create( (key1, key2) => key2 > key1 ? 1 : -1 ) );
            
            // Indexing element 0 throws on an empty collection, so at least one point is required.
            _ = __VisualData[0];
            // Holds the start and end of the run being tracked. It starts as the whole range, so
            // if no run is ever closed, 0 to Count - 1 becomes one section, even for all-zero
            // data.
            var firstElementBeingProcessedIndexes = new [] { 0, __VisualData.Count - 1 };
            for (int i = 1; i < __VisualData.Count; i++)
            {
                if (IsValueAtIndexValid(i))
                {
                    // A valid point after a gap opens a new run; a valid point after a valid one
                    // extends it.
                    if (!IsValueAtIndexValid(i - 1))
                    {
                        firstElementBeingProcessedIndexes[0] = i;
                    }
                    else
                    {
                        firstElementBeingProcessedIndexes[1] = i;
                    }
                } else if (IsValueAtIndexValid(i - 1))
                {
                    // The previous point ended a run, so the run closes at i - 1 and is stored.
                    firstElementBeingProcessedIndexes[1] = i - 1;
                    
                    AddToOrderedSectionList(
                        new IntervalSection(firstElementBeingProcessedIndexes[0], firstElementBeingProcessedIndexes[1]));
                }
            }
            // Adds the pending run when nothing was stored yet, or when it reaches the last index
            // and its end differs from the end of the shortest stored section, which is last in
            // list order.
            if (IsSectionLeftToAdd(firstElementBeingProcessedIndexes))
            {
                AddToOrderedSectionList(new IntervalSection(firstElementBeingProcessedIndexes[0],
                    firstElementBeingProcessedIndexes[1]));
            }
            __MinX = __IntervalSections.Min(kvPair => kvPair.Value.from);
        }

        private bool IsSectionLeftToAdd(int[] sectionIndexes)
            => __IntervalSections.Count == 0 ||
               sectionIndexes[1] == __VisualData.Count - 1 &&
               __IntervalSections.ElementAt(__IntervalSections.Count - 1).Value.to != sectionIndexes[1];

        private void AddToOrderedSectionList(IntervalSection section)
            => __IntervalSections.Add(section.count, section);

        /// <summary>
        /// A zero Y marks a gap; any other value, including a negative one, counts as a reading.
        /// </summary>
        private bool IsValueAtIndexValid(int index)
            => __VisualData[index].Y != 0;

        /// <summary>
        /// Builds the caption list: the earliest section first, then the latest significant one if
        /// it starts elsewhere, then FillIntervalSectionsList tops it up. Only list index 0 gets
        /// the first-mark prefix.
        /// </summary>
        private void DrawIntervalSections()
        {
            if (__IntervalSections.Count == 0)
            {
                return;
            }
            var intervalSectionsToDraw = new List<IntervalSection> { GetFirstIntervalSection() };
            var lastSignificantSection = GetLastSignificantIntervalSection();
            if (lastSignificantSection != null)
            {
                if (lastSignificantSection.from != intervalSectionsToDraw[0].from)
                {
                    intervalSectionsToDraw.Add(lastSignificantSection);
                }
            }
            
            // Groups sections that share a count. Because the list is sorted by count, equal
            // counts are adjacent, so one pass collecting runs of equal keys is enough. Only
            // groups with two or more members are kept.
            var duplicateIntervals = new Dictionary<int, List<IntervalSection>>();

            var key = __IntervalSections.ElementAt(0).Key;
            var values = new List<IntervalSection> { __IntervalSections.ElementAt(0).Value };
            for (int i = 1; i < __IntervalSections.Count; i++)
            {
                if (__IntervalSections.ElementAt(i).Key == key)
                { 
                    values.Add(__IntervalSections.ElementAt(i).Value);
                }
                else
                {
                    if (values.Count > 1) {
                        duplicateIntervals.Add(key, values);
                    }
                    key = __IntervalSections.ElementAt(i).Key;
                    values = new List<IntervalSection> { __IntervalSections.ElementAt(i).Value };
                }
            }
            if (values.Count > 1) {
                duplicateIntervals.Add(key, values);
            }
        
            FillIntervalSectionsList(intervalSectionsToDraw, duplicateIntervals);

            for (var i = 0; i < intervalSectionsToDraw.Count; i++)
            {
                TryDrawSectionCaption(intervalSectionsToDraw[i], i == 0);
            }
        }

        /// <summary>
        /// Picks the section with the lowest start index, whatever its place in list order.
        /// </summary>
        private IntervalSection GetFirstIntervalSection()
            => __IntervalSections.Aggregate((i1, i2) => i1.Value.from < i2.Value.from ? i1 : i2).Value;

        /// <summary>
        /// Fills up to min(section count, 6) captions in two passes. The first walks sections
        /// longest first and takes at most one section per count directly. When that count is
        /// shared, it also samples other members of the group, spaced by duplicatesPartStep. The
        /// second pass adds more only if room remains.
        /// </summary>
        private void FillIntervalSectionsList(List<IntervalSection> intervalSectionsToDraw, 
            Dictionary<int, List<IntervalSection>> duplicateIntervals)
        {
            var intervalsToDrawCount = Math.Min(__IntervalSections.Count, AMOUNT_OF_CAPTIONED_SECTIONS);
            var addedIntervalsCounts = new List<int>();
            for (var i = 0; intervalSectionsToDraw.Count < intervalsToDrawCount && i < __IntervalSections.Count;)
            {
                var section = __IntervalSections.ElementAt(i++).Value;
                if (!intervalSectionsToDraw.Any(s => s.from == section.from) && !addedIntervalsCounts.Contains(section.count))
                {
                    intervalSectionsToDraw.Add(section);
                    addedIntervalsCounts.Add(section.count);
                        if (duplicateIntervals.TryGetValue(section.count, out var duplicates))
                        {
                            if (intervalSectionsToDraw.Count < intervalsToDrawCount)
                            {
                                // With more duplicate groups than caption slots, only one extra is
                                // taken per group; otherwise as many as both the free room and the
                                // group size allow.
                                var amountOfDrawnDuplicates = duplicateIntervals.Count > intervalsToDrawCount ? 
                                    1 : 
                                    Math.Min(intervalsToDrawCount - intervalSectionsToDraw.Count, duplicates.Count);
                                // Integer stride through the group. Example: 5 duplicates, 2 to
                                // draw and the taken section at index 0 give stride 2. Index 0 is
                                // skipped by stride - 1 to index 1, so members 1 and 3 are added.
                                int duplicatesPartStep = amountOfDrawnDuplicates != 0 ? duplicates.Count / amountOfDrawnDuplicates : 0;
                            
                                int duplicatesDrawn = 0;
                                for (int j = 0; j < duplicates.Count && duplicatesDrawn < amountOfDrawnDuplicates;)
                                {
                                    var duplicate = duplicates[j];
                                    
                                    // Members already listed are stepped over: the section just
                                    // taken moves j by stride - 1 so sampling stays spread, and
                                    // any other listed member moves j by 1.
                                    if (intervalSectionsToDraw.Any(s => s.from == duplicate.from))
                                    {
                                        j += duplicate.from == section.from && duplicatesPartStep > 1 ?
                                            duplicatesPartStep - 1 :
                                            1;
                                    }
                                    else
                                    {
                                        intervalSectionsToDraw.Add(duplicate);
                                        duplicatesDrawn++;
                                        j += duplicatesPartStep;
                                    }
                                }
                            } 
                        }
                    }
            }
            // Second pass fills leftover slots in list order, skipping sections that start within
            // two indexes of a listed section's end.
            for (int i = 0; intervalSectionsToDraw.Count < intervalsToDrawCount && i < __IntervalSections.Count;)
            {
                var section = __IntervalSections.ElementAt(i++).Value;
                if (IsSimilarIntervalClose(section, intervalSectionsToDraw))
                {
                    continue;
                }
                intervalSectionsToDraw.Add(section);
            }
        }
        
        /// <summary>
        /// True when, for any listed section s, this section's start lies 1 or 2 indexes from s.to
        /// on either side; a distance of 0 or more than 2 doesn't count. Example: s.to 10 matches
        /// starts 8, 9, 11 and 12.
        /// </summary>
        private bool IsSimilarIntervalClose(IntervalSection intervalToCheck,
            List<IntervalSection> intervalSectionsToDraw)
            => intervalSectionsToDraw.Any(s =>
                intervalToCheck.from - s.to > 0 && intervalToCheck.from - s.to <= 2 ||
                s.to - intervalToCheck.from > 0 && s.to - intervalToCheck.from <= 2);

        /// <summary>
        /// Starts from the longest section and walks longest first. Among sections whose count
        /// times __XStep reaches 10, it keeps the greatest start index above 0, stopping at the
        /// first shorter section; if none qualifies, the longest is returned. Example: step 2 with
        /// (count 8, from 0), (6, from 20), (3, from 10): 16 qualifies but starts at 0, 12 wins, 6
        /// stops the walk.
        /// </summary>
        private IntervalSection GetLastSignificantIntervalSection()
        {
            IntervalSection lastSignificantSection = __IntervalSections.ElementAt(0).Value;
            for (int i = 0; i < __IntervalSections.Count; i++)
            {
                if (__IntervalSections.ElementAt(i).Value.count * __XStep >= SIGNIFICANT_TIME_INTERVAL_IN_MINUTES)
                {
                    if (__IntervalSections.ElementAt(i).Value.from > 0)
                    {
                        if (__IntervalSections.ElementAt(i).Value.from > lastSignificantSection?.from)
                        {
                            lastSignificantSection = __IntervalSections.ElementAt(i).Value; 
                        }
                    }
                }
                if (__IntervalSections.ElementAt(i).Value.count * __XStep < SIGNIFICANT_TIME_INTERVAL_IN_MINUTES)
                {
                    break;
                }
            }
            return lastSignificantSection;
        }

        /// <summary>
        /// The text block is built, and may throw, before anything is added to the grid, so a
        /// caption that would overlap is skipped together with its bracket.
        /// </summary>
        private void TryDrawSectionCaption(IntervalSection section, bool isFirst = false)
        {
            try
            {
                var measurements = GetCaptionSectionMeasurements(section);
                
                var textBlock = GetCaptionText(section, measurements, isFirst);
                Grid.SetRow(textBlock, 1);
                __Canvas.XAxisCaptions.Children.Add(textBlock);

                var captionPath = GetSectionGroupingPath(section, measurements);
                Grid.SetRow(captionPath, 0);
                __Canvas.XAxisCaptions.Children.Add(captionPath);
            }
            catch(CaptionOutOfBorderiesException) {}
        }
        
        /// <summary>
        /// Converts a section to pixels: width is count times __XScaleFactor, and offset is the
        /// start point's X scaled the same way. Below 20 pixels the slant is a quarter of the
        /// width, so the two slants can't meet; e.g., width 12 gives slant 3.
        /// </summary>
        private SectionCaptionMeasurements GetCaptionSectionMeasurements(IntervalSection section)
        {
            var intervalStartPoint = __VisualData[section.from];
            
            var sectionWidth = section.count * __XScaleFactor;
            var sectionOffset = intervalStartPoint.X * __XScaleFactor;
            var sectionAngle = 20d > sectionWidth ? sectionWidth / 4 : X_INTERVAL_SECTION_ANGLE;

            return new SectionCaptionMeasurements(sectionWidth, sectionOffset, sectionAngle);
        }
        
        /// <summary>
        /// Centers the caption under its section; e.g., offset 100, width 40 and text width 20 put
        /// it at 110. If text placed at the section offset would extend past GraphDiagramCanvas's
        /// width, it is right-aligned against Diagram's width instead. Throws
        /// CaptionOutOfBorderiesException when the position collides with a caption already in the
        /// grid.
        /// </summary>
        private TextBlock GetCaptionText(IntervalSection section, SectionCaptionMeasurements measurements,
            bool isFirst)
        {
            var sectionName = ConvertIntervalLengthToCaption(section.count, __XStep);

            if (isFirst)
            {
                sectionName = FIRST_INTERVAL_MARK + sectionName;
            }
            
            var textSize = CalculateDisplayedTextSize(sectionName, __DrawingScheme.CaptionsFontFamily,
                __DrawingScheme.CaptionsFontSize);
            var textWidth = textSize.Width;
            double textOffset = measurements.SectionOffset + (measurements.SectionWidth - textWidth) / 2;

            if (textWidth + measurements.SectionOffset > __Canvas.GraphDiagramCanvas.Width)
            {
                textOffset = __Canvas.Diagram.Width - textWidth;
            }
            
            
            
            if (!CaptionCanBeDrawn(textOffset, textWidth))
            {
                throw new CaptionOutOfBorderiesException();
            }

            return new TextBlock
            {
                Text = sectionName, FontFamily = new FontFamily(__DrawingScheme.CaptionsFontFamily),
                FontSize = __DrawingScheme.CaptionsFontSize, Foreground = __DrawingScheme.CaptionsFontBrush,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(textOffset, 0, 0, 0)
            };
        }

        /// <summary>
        /// Builds an open bracket: down along the slant from the section start to the bracket
        /// depth, across, and back up to the section end. The figure isn't closed or filled, so
        /// only the stroke shows.
        /// </summary>
        private Path GetSectionGroupingPath(IntervalSection section, SectionCaptionMeasurements measurements)
        {
            var convexCaptionPathFigure = new PathFigure
            {
                StartPoint = new Point(measurements.SectionOffset, 0)
            };
            var convexCaptionPathContour = new PathSegmentCollection
            {
                new LineSegment
                {
                    Point = new Point(measurements.SectionOffset + measurements.SectionAngle, X_INTERVAL_SECTION_HEIGHT)
                },
                new LineSegment
                {
                    Point = new Point(measurements.SectionOffset + measurements.SectionWidth - measurements.SectionAngle,
                        X_INTERVAL_SECTION_HEIGHT)
                },
                new LineSegment
                {
                    Point = new Point(measurements.SectionOffset + measurements.SectionWidth, 0)
                },
            };
            convexCaptionPathFigure.Segments = convexCaptionPathContour;

            var convexCaptionPathGeometry = new PathGeometry
            {
                Figures = new PathFigureCollection { convexCaptionPathFigure }
            };

            var sectionCaptionPath = new Path
            {
                Stroke = __SectionIntervalBrush,
                StrokeThickness = __DrawingScheme.BorderLineThickness,
                Data = convexCaptionPathGeometry
            };
            return sectionCaptionPath;
        }

        /// <summary>
        /// Rejects a caption whose span, padded by 5 pixels after it, overlaps any existing
        /// TextBlock in the caption grid, or whose start falls within 5 pixels after an existing
        /// caption's end. Existing widths are re-measured from their text. Example: an existing
        /// caption at 100, width 30, blocks a new one starting at 132 but allows one at 136.
        /// </summary>
        private bool CaptionCanBeDrawn(double captionOffset, double captionWidth)
        {
            var existingCaptions = __Canvas.XAxisCaptions.Children.OfType<TextBlock>();
            if (existingCaptions.Count() <= 0)
            {
                return true;
            }

            var spaceWidth = 5d;
            var existingTextBlocks = existingCaptions.Select(textBlock =>
                    new { 
                        TextBlockWidth = CalculateDisplayedTextSize(
                        textBlock.Text, __DrawingScheme.CaptionsFontFamily, __DrawingScheme.CaptionsFontSize).Width,
                        TextBlockOffset = textBlock.Margin.Left }
                );

            return !existingTextBlocks.Any(textBlock =>
                (captionOffset + captionWidth + spaceWidth > textBlock.TextBlockOffset && 
                 textBlock.TextBlockOffset + textBlock.TextBlockWidth > captionOffset) ||
                (textBlock.TextBlockOffset < captionOffset &&
                 captionOffset < textBlock.TextBlockOffset + textBlock.TextBlockWidth + spaceWidth));
        }

        /// <summary>
        /// Draws every section in list order, longest first; gaps between sections get nothing.
        /// __IntervalSections is null until DrawXAxisCaptions has run, so this relies on that
        /// order.
        /// </summary>
        protected override void DrawLines()
        {
            __IntervalSections.Values.ToList().ForEach(interval => DrawSection(interval));
        }

        /// <summary>
        /// True only when both points report IsValid.
        /// </summary>
        private bool LineIsValid(GraphDiagramPoint p1, GraphDiagramPoint p2) => p1.IsValid && p2.IsValid;

        /// <summary>
        /// Takes count + 1 points because from and to are both inclusive; e.g., section (3,5) uses
        /// points 3, 4 and 5. The fill is added to the canvas before the line is drawn, so anything
        /// added to the canvas later renders above it.
        /// </summary>
        private void DrawSection(IntervalSection section)
        {
            var sectionX = TransformX(__VisualData[section.from].X);
            var sectionPointsCount = section.count + 1;
            var sectionPoints = __VisualData
                .ToList()
                .GetRange(section.from, sectionPointsCount);
                
            DrawSectionBackgroundPath(sectionPoints);
            DrawSectionGraphLine(sectionPoints);   
        }

        /// <summary>
        /// previousPoint starts at the first point, so the first call pairs that point with itself;
        /// each later call joins consecutive points.
        /// </summary>
        private void DrawSectionGraphLine(List<GraphDiagramPoint> sectionPoints)
        {
            GraphDiagramPoint previousPoint = sectionPoints.ElementAt(0);
            sectionPoints.ForEach(point =>
            {
                DrawLineBetweenPoints(previousPoint, point);
                previousPoint = point;
            }
            );
        }
        
        /// <summary>
        /// Builds a closed shape that runs from the canvas bottom under the first point, through
        /// every point, and down to the bottom under the last point. A one-point section, as from Y
        /// values 0,5,0, has no area, so its stroke is widened to __XScaleFactor to show as a bar.
        /// </summary>
        private Path DrawSectionBackgroundPath(List<GraphDiagramPoint> sectionPoints)
        {
            GraphDiagramPoint firstPoint = sectionPoints.First();
            GraphDiagramPoint lastPoint = sectionPoints.Last();
            
            var sectionStart = TransformX(firstPoint.X);
            var sectionGraphPathFigure = new PathFigure
            {
                StartPoint = new Point(sectionStart, __Canvas.GraphDiagramCanvas.Height),
                IsClosed = true
            };
            var sectionGraphPathSegments = GetGraphSectionPathSegments(sectionStart, sectionPoints);
            sectionGraphPathSegments.Add(new LineSegment(new Point(TransformX(lastPoint.X),
                __Canvas.GraphDiagramCanvas.Height), GRAPH_PATH_IS_STROKED));
            sectionGraphPathFigure.Segments = sectionGraphPathSegments;

            var sectionGraphPathGeometry = new PathGeometry
            {
                Figures = new PathFigureCollection { sectionGraphPathFigure }
            };

            var sectionGraphPath = new Path
            {
                Stroke = __GraphSectionBackgroundBrush,
                StrokeThickness = sectionPoints.Count() == 1 ? __XScaleFactor : 1,
                Data = sectionGraphPathGeometry,
                Fill = __GraphSectionBackgroundBrush
            };
            __Canvas.GraphDiagramCanvas.Children.Add(sectionGraphPath);
            return sectionGraphPath;
        }

        /// <summary>
        /// Maps each point, in input order, to a stroked line segment at its transformed
        /// coordinates.
        /// </summary>
        private PathSegmentCollection GetGraphSectionPathSegments(double sectionOffset,
             IEnumerable<GraphDiagramPoint> graphPoints)
            => new PathSegmentCollection(graphPoints.Select(point =>
                new LineSegment(new Point(TransformX(point.X),
                    TransformY(point.Y)), GRAPH_PATH_IS_STROKED)));

        /// <summary>
        /// Inclusive index range into the visual data. count is to - from, the number of steps, so
        /// a section has count + 1 points. Only the two-argument constructor sets count, and it
        /// isn't updated when from or to change; the parameterless constructor leaves all three at
        /// zero.
        /// </summary>
        public class IntervalSection
        {
            public int count { get; set; }
            public int from { get; set; }
            public int to { get; set; }

            public IntervalSection() { }
            public IntervalSection(int from, int to)
            {
                this.from = from;
                this.to = to;
                this.count = to - from;
            }
        }
        
        /// <summary>
        /// Pixel geometry of one caption: its offset and width along the x axis, and the inset of
        /// the bracket's slanted ends.
        /// </summary>
        private class SectionCaptionMeasurements
        {
            public readonly double SectionAngle;
            public readonly double SectionOffset;
            public readonly double SectionWidth;

            public SectionCaptionMeasurements(double sectionWidth, double sectionOffset,
                double sectionAngle)
            {
                SectionAngle = sectionAngle;
                SectionOffset = sectionOffset;
                SectionWidth = sectionWidth;
            }
        } 
        
        /// <summary>
        /// Signals that a caption would overlap another; thrown by GetCaptionText and caught in
        /// TryDrawSectionCaption.
        /// </summary>
        private class CaptionOutOfBorderiesException : Exception { }
    }
}

/*
 * Lays out a graph area in a grid whose rows and columns are sized by star weights. The
 * constructor stores the axis captions, makes the control its own data context, loads the markup
 * and sizes everything through SetMeasurements. The weight and margin properties only store
 * values, so they take effect at the next SetMeasurements call. Internal properties expose the
 * diagram canvas and the caption grids to drawing code.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls
{
    public partial class GraphDiagram : UserControl
    {
        public GraphDiagram(string yAxisCaption, string xAxisCaption, double width, double height)
        {
            YAxisCaption = yAxisCaption;
            XAxisCaption = xAxisCaption;
            // Set before InitializeComponent so any bindings in the markup resolve against this
            // control from the start.
            DataContext = this;
            InitializeComponent();
            SetMeasurements(width, height);
        }

        /// <summary>
        /// With the default weights the columns total 1+8+2 = 11 and the rows 9+2 = 11. For width
        /// 550, height 220 and TopMargin 10, the control is 550 by 240 and the diagram is 550*8/11
        /// = 400 wide and 220*9/11-10 = 170 high. Both totals must be nonzero.
        /// </summary>
        public void SetMeasurements(double width, double height)
        {
            Width = width;
            // Adds room for TopMargin above and below the graph, matching DiagramMargin.
            Height = height + 2 * TopMargin;
            GraphRow.Height = new GridLength(__GraphRowPartHeight, GridUnitType.Star);
            XCaptionsRow.Height = new GridLength(__XCaptionsRowPartHeight, GridUnitType.Star);
            CaptionsColumn.Width = new GridLength(__CaptionsColumnPartWidth, GridUnitType.Star);
            GraphColumn.Width = new GridLength(__GraphColumnPartWidth, GridUnitType.Star);
            RightMarginColumn.Width = new GridLength(__RightMarginColumnWidth, GridUnitType.Star);
            var widthSum = __CaptionsColumnPartWidth + __GraphColumnPartWidth + __RightMarginColumnWidth;
            var heightSum = __GraphRowPartHeight + __XCaptionsRowPartHeight;
            Diagram.Width = width * (__GraphColumnPartWidth / widthSum);
            // The diagram takes its share of the given height, not of the padded control height,
            // minus one top margin.
            Diagram.Height = (height * (__GraphRowPartHeight / heightSum)) - TopMargin;
            YRanges.Margin = new Thickness(0, 0, 10, 0);
            // Keeping the y-caption grid as tall as the diagram lines its captions up with the
            // plot.
            YRanges.Height = Diagram.Height;
        }

        public double CaptionsColumnPartWidth
        {
            get
            {
                return __CaptionsColumnPartWidth;
            }
            set
            {
                __CaptionsColumnPartWidth = value;
            }
        }

        public double GraphColumnPartWidth
        {
            get
            {
                return __GraphColumnPartWidth;
            }
            set
            {
                __GraphColumnPartWidth = value;
            }
        }

        public double RightMarginColumnWidth
        {
            get
            {
                return __RightMarginColumnWidth;
            }
            set
            {
                __RightMarginColumnWidth = value;
            }
        }

        public double GraphRowPartHeight
        {
            get
            {
                return __GraphRowPartHeight;
            }
            set
            {
                __GraphRowPartHeight = value;
            }
        }

        public double XCaptionsRowPartHeight
        {
            get
            {
                return __XCaptionsRowPartHeight;
            }
            set
            {
                __XCaptionsRowPartHeight = value;
            }
        }

        public int TopMargin
        {
            get
            {
                return __TopMargin;
            }
            set
            {
                __TopMargin = value;
            }
        }

        public string YAxisCaption { get; set; }
        public string XAxisCaption { get; set; }

        /// <summary>
        /// The setter only replaces the field that refers to the canvas; it does not move any
        /// element in the visual tree.
        /// </summary>
        internal Canvas GraphDiagramCanvas
        {
            get
            {
                return Diagram;
            }
            set
            {
                Diagram = value;
            }
        }
        internal Grid XAxisCaptions
        {
            get
            {
                return Captions;
            }
            set
            {
                Captions = value;
            }
        }
        internal Grid YAxisCaptions => YRanges;

        /// <summary>
        /// Builds a new Thickness on each call from the current TopMargin.
        /// </summary>
        public Thickness DiagramMargin => new(0, __TopMargin, 0, __TopMargin);

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private double __CaptionsColumnPartWidth = 1;

        /// <summary>
        /// Weights are relative, so only their ratios to each other matter.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private double __GraphColumnPartWidth = 8;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private double __RightMarginColumnWidth = 2;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private double __GraphRowPartHeight = 9;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private double __XCaptionsRowPartHeight = 2;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private int __TopMargin = 10;

    }
}

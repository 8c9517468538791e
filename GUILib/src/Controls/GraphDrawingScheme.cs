/*
 * Carries the styling settings for drawing a graph: background, borders, dashed background lines,
 * point and line look, and caption font. Each property is a plain get and set over a private field
 * with a default, and the class has no logic of its own. Field initializers run for each instance,
 * so every new scheme gets its own brushes and arrays. The getters hand out those same objects, so
 * changing an array element or a mutable brush obtained through a getter changes the scheme
 * itself.
 */
using System.Windows.Media;

namespace GUILib.Controls
{
    public class GraphDrawingScheme
    {
        public Brush BackgroudBrush
        {
            get
            {
                return __BackgroudBrush;
            }
            set
            {
                __BackgroudBrush = value;
            }
        }

        /// <summary>
        /// This is an int, while the other thickness, size and diameter settings are bytes limited
        /// to 0 to 255.
        /// </summary>
        public int BorderLineThickness
        {
            get
            {
                return __BorderLineThickness;
            }
            set
            {
                __BorderLineThickness = value;
            }
        }

        public Brush BorderLineBrush
        {
            get
            {
                return __BorderLineBrush;
            }
            set
            {
                __BorderLineBrush = value;
            }
        }

        /// <summary>
        /// The setter accepts an array of any length, or null, without checks.
        /// </summary>
        public bool[] BordersVisibility
        {
            get
            {
                return __BordersVisibility;
            }
            set
            {
                __BordersVisibility = value;
            }
        }

        /// <summary>
        /// The setter stores the given array itself rather than a copy.
        /// </summary>
        public double[] BackgroundLineDashRatio
        {
            get
            {
                return __BackgroundLineDashRatio;
            }
            set
            {
                __BackgroundLineDashRatio = value;
            }
        }

        public byte BackgroundLineThickness
        {
            get
            {
                return __BackgroundLineThickness;
            }
            set
            {
                __BackgroundLineThickness = value;
            }
        }

        public Brush BackgroundLineBrush
        {
            get
            {
                return __BackgroundLineBrush;
            }
            set
            {
                __BackgroundLineBrush = value;
            }
        }

        public Brush GraphPointBrush
        {
            get
            {
                return __GraphPointBrush;
            }
            set
            {
                __GraphPointBrush = value;
            }
        }

        public Brush GraphLineBrush
        {
            get
            {
                return __GraphLineBrush;
            }
            set
            {
                __GraphLineBrush = value;
            }
        }

        public byte GraphPointDiameter
        {
            get
            {
                return __GraphPointDiameter;
            }
            set
            {
                __GraphPointDiameter = value;
            }
        }

        public byte GraphLineThickness
        {
            get
            {
                return __GraphLineThickness;
            }
            set
            {
                __GraphLineThickness = value;
            }
        }

        /// <summary>
        /// Stored as a family name string rather than a FontFamily object.
        /// </summary>
        public string CaptionsFontFamily
        {
            get
            {
                return __CaptionsFontFamily;
            }
            set
            {
                __CaptionsFontFamily = value;
            }
        }

        /// <summary>
        /// Being a byte, the size cannot exceed 255.
        /// </summary>
        public byte CaptionsFontSize
        {
            get
            {
                return __CaptionsFontSize;
            }
            set
            {
                __CaptionsFontSize = value;
            }
        }

        public Brush CaptionsFontBrush
        {
            get
            {
                return __CaptionsFontBrush;
            }
            set
            {
                __CaptionsFontBrush = value;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private Brush __BackgroudBrush = new SolidColorBrush(Colors.White);

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private int __BorderLineThickness = 1;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private Brush __BorderLineBrush = new SolidColorBrush(Colors.Gray);

        /// <summary>
        /// Four flags, with the first and third on by default.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private bool[] __BordersVisibility = new bool[4] { true, false, true, false };

        /// <summary>
        /// Defaults to two entries, the first twice the second.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private double[] __BackgroundLineDashRatio = new double[] { 2, 1 };

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private byte __BackgroundLineThickness = 1;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private Brush __BackgroundLineBrush = new SolidColorBrush(Colors.LightGray);

        /// <summary>
        /// Point and line brushes are separate objects with the same colour, so changing one does
        /// not change the other.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private Brush __GraphPointBrush = new SolidColorBrush(Colors.Blue);

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private Brush __GraphLineBrush = new SolidColorBrush(Colors.Blue);

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private byte __GraphPointDiameter = 1;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private byte __GraphLineThickness = 1;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private string __CaptionsFontFamily = "Times New Roman";

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private byte __CaptionsFontSize = 10;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006")]
        private Brush __CaptionsFontBrush = new SolidColorBrush(Colors.Gray);

        /// <summary>
        /// Parameterless, so a scheme can be created with all defaults and then adjusted through
        /// the setters, including in an object initializer.
        /// </summary>
        public GraphDrawingScheme() { }
    }
}

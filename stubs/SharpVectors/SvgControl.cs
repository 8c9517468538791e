// Stand-in for SvgControl of the SharpVectors library, which is not served: it loads an SVG file
// (from a pack URI, as CaptionLine gives it) and turns its <path> elements into a WPF drawing.
// Only the members GUILib calls; paths are drawn with their fill colour, other SVG elements are
// not drawn.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace SharpVectors.Converters
{
    public class SvgControl : ISupportInitialize
    {
        /// <summary>
        /// Moves the drawing so that the viewBox origin is at (0, 0).
        /// </summary>
        public bool EnsureViewboxPosition { get; set; }

        public Uri Source { get; set; }

        public DrawingGroup Drawings { get; private set; } = new DrawingGroup();

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            XDocument svg;
            using (Stream stream = Application.GetResourceStream(Source).Stream)
                svg = XDocument.Load(stream);

            var drawings = new DrawingGroup();
            foreach (XElement path in svg.Descendants().Where(e => e.Name.LocalName == "path"))
            {
                string data = (string)path.Attribute("d");
                if (string.IsNullOrEmpty(data))
                    continue;
                string fill = (string)path.Attribute("fill") ?? "#000000";
                Brush brush = fill == "none" ? null : (Brush)new BrushConverter().ConvertFromInvariantString(fill);
                drawings.Children.Add(new GeometryDrawing(brush, null, Geometry.Parse(data)));
            }

            string viewBox = (string)svg.Root.Attribute("viewBox");
            if (EnsureViewboxPosition && viewBox != null)
            {
                double[] box = viewBox.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                drawings.Transform = new TranslateTransform(-box[0], -box[1]);
            }

            Drawings = drawings;
        }
    }
}

/*
 * Copies WPF objects by writing them to XAML in a memory stream and parsing the result back, and
 * builds a FlowDocument from a XAML string. Every reader turns off character checking, so
 * characters that are invalid in XML do not stop the parse.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.IO;
using System.Xml;

namespace GUILib
{
    public static class XamlHelpers
    {
        public static FlowDocument CopyFlowDocument(FlowDocument documentToCopy)
        {
            using (var mem = new MemoryStream())
            {
                XamlWriter.Save(documentToCopy, mem);
                // Rewinding is required, because after the write the position is at the end and
                // the reader would find no content.
                mem.Seek(0, SeekOrigin.Begin);

                var settings = new XmlReaderSettings();
                settings.CheckCharacters = false;

                // The as cast yields null when the parsed root is not a FlowDocument.
                var doc = XamlReader.Load(XmlReader.Create(mem, settings)) as FlowDocument;
                return doc;
            }
        }

        public static object CopyObject(object objectToCopy)
        {
            using (var mem = new MemoryStream())
            {
                XamlWriter.Save(objectToCopy, mem);
                mem.Seek(0, SeekOrigin.Begin);

                var settings = new XmlReaderSettings();
                settings.CheckCharacters = false;

                var doc = XamlReader.Load(XmlReader.Create(mem, settings));
                return doc;
            }
        }

        /// <summary>
        /// Creates a new FlowDocument from a XAML String.
        /// </summary>
        /// <param name="documentXaml">String containing a XAML FlowDocument.</param>
        /// <returns>NULL if the string is null or empty, otherwise the resulting FlowDocument</returns>
        public static FlowDocument FlowDocumentFromString(string documentXaml)
        {
            var settings = new XmlReaderSettings();
            settings.CheckCharacters = false;

            using (var xr = XmlReader.Create(new StringReader(documentXaml), settings))
            {
                // The direct cast throws InvalidCastException when the root element is not a
                // FlowDocument.
                return (FlowDocument)XamlReader.Load(xr);
            }
        }
    }
}

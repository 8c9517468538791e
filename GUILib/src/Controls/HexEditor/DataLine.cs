/*
 * Draws one row of a hex editor: the row's offset, the hex bytes and their character form, with
 * template, selection and hover highlights painted under the text. FillDataLine loads the row's
 * bytes and builds an HexEditorLineTextData holding an original layer and a modified layer.
 * CreateAllFormattedText turns those layers into FormattedText objects, which OnRender draws at a
 * common origin. SetModified and SetModifiedAllLine move an edited byte's hex and character
 * between the layers, depending on whether it differs from the loaded data, and then rebuild the
 * text. SelectRange and Clear store or drop the descriptor pairs that OnRender turns into
 * highlight geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace GUILib.Controls.HexEditor
{
    internal class DataLine : HexEditorLine
    {
        /// <summary>
        /// Bytes of this row as loaded. A null array is shown as zero hex bytes and dots.
        /// </summary>
        private byte[] __Data;
        /// <summary>
        /// Brush for the original hex and character text. OnStateChanged sets it, so it goes grey
        /// while the row's sector is not READY.
        /// </summary>
        private Brush __HexDataForeground;
        /// <summary>
        /// Number of bytes this row really holds. It sizes the placeholder text and is the upper
        /// bound for selection indexes.
        /// </summary>
        private byte __RealBytesPerLine;
        private HexEditorElementDescriptor __SelectionStart = null;
        private HexEditorElementDescriptor __SelectionEnd = null;
        private HexEditorElementDescriptor __TemplateSelectionStart = null;
        private HexEditorElementDescriptor __TemplateSelectionEnd = null;
        private HexEditorElementDescriptor __HoverStart = null;
        private HexEditorElementDescriptor __HoverEnd = null;
        private FormattedText __OffsetText = null;
        private FormattedText __FormattedText = null;
        private FormattedText __FormattedTextModified = null;
        private HexEditorLineTextData __TextData = null;
        /// <summary>
        /// Hex text of the row with all whitespace removed. GetHexString fills it.
        /// </summary>
        private string __HexString = null;

        public override bool IsCaptionLine => false;

        public string HexString
        {
            // Built lazily, so the first read after a fill or Free computes it.
            get
            {
                if (string.IsNullOrEmpty(__HexString))
                    GetHexString();
                return __HexString;
            }
        }

        /// <summary>
        /// Unmodified positions in the modified layer hold only spaces, so any non-whitespace there
        /// means at least one byte was edited.
        /// </summary>
        public bool IsModified => (__TextData != null && !string.IsNullOrWhiteSpace(__TextData.GetText(false, false)));

        #region Public methods

        /// <summary>
        /// Every highlight is reset here, because the old descriptors refer to the previous content
        /// of the row. __HexString is cleared so it is rebuilt for the new data.
        /// </summary>
        public void FillDataLine(long lineOffset, byte offsetSectionSize, uint sectorSize, byte[] data, byte bytesPerLine, byte realBytesPerLine, SectorState state)
        {
            FillLine(lineOffset, offsetSectionSize, bytesPerLine, sectorSize, state);
            __Data = data;
            __HexString = null;
            __RealBytesPerLine = realBytesPerLine;
            __SelectionStart = null;
            __SelectionEnd = null;
            __TemplateSelectionStart = null;
            __TemplateSelectionEnd = null;
            __HoverStart = null;
            __HoverEnd = null;

            Height = HexEditorContainer.CharSize.Height;
            Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
            CreateTextObjects();
        }

        #endregion

        #region Base methods

        /// <summary>
        /// Layers paint in order: background, then template, selection and hover highlights, each
        /// over the one before, then the offset, original and modified texts. The formatted text is
        /// rebuilt on each render from the __TextData that FillDataLine created.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Point drawPOint = new Point(0, 0);

            CreateAllFormattedText();

            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));

            SelectContentIfNeeded(__TemplateSelectionStart, __TemplateSelectionEnd, HexTemplateSelectionBrush, DataTemplateSelectionBrush, drawingContext, drawPOint);
            SelectContentIfNeeded(__SelectionStart, __SelectionEnd, HexSelectionBrush, DataSelectionBrush, drawingContext, drawPOint);
            SelectContentIfNeeded(__HoverStart, __HoverEnd, HexHoverBrush, HexHoverBrush, drawingContext, drawPOint);

            drawingContext.DrawText(__OffsetText, drawPOint);
            drawingContext.DrawText(__FormattedText, drawPOint);
            drawingContext.DrawText(__FormattedTextModified, drawPOint);
        }

        private void CreateTextObjects()
        {
            // The hex text is drawn at the same origin as the offset text. Padding it with as many
            // spaces as the offset string is long puts the hex column just after the offset
            // column.
            string lineBackground = new string(GetLineOffsetString().Select(_ => ' ').ToArray());
            string hexAndModifiedString = lineBackground + GetSectionOffsetString() + GetHexString();
            string dataString = GetSectionOffsetString() + GetDataString();

            __TextData = new HexEditorLineTextData(hexAndModifiedString, dataString);

            CreateAllFormattedText();
        }

        private void CreateAllFormattedText()
        {
            // All three texts use size 14 with the current culture. The original layer takes
            // __HexDataForeground and the modified layer takes ModifiedBrush, so edited bytes
            // stand out.
            __OffsetText = new FormattedText(GetLineOffsetString(),
                                            CultureInfo.CurrentCulture,
                                            FlowDirection,
                                            Typeface,
                                            14,
                                            Foreground);
            __FormattedText = new FormattedText(__TextData.GetText(true, true),
                                                CultureInfo.CurrentCulture,
                                                FlowDirection,
                                                Typeface,
                                                14,
                                                __HexDataForeground);
            __FormattedTextModified = new FormattedText(__TextData.GetText(false, true),
                                                        CultureInfo.CurrentCulture,
                                                        FlowDirection,
                                                        Typeface,
                                                        14,
                                                        ModifiedBrush);

            // Width is recomputed here because the element count can change when text is rebuilt.
            Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
        }

        private string GetLineOffsetString()
        {
            // Builds a format such as "{0:X8}" from OffsetSectionSize. For example, LineOffset
            // 0x1A0 with size 8 gives "000001A0".
            return string.Format("{0:X" + OffsetSectionSize.ToString() + "}", LineOffset);
        }

        private string GetSectionOffsetString()
        {
            string result = "";
            for (var i = 0; i < HexEditorContainer.SectionOffset; i++)
                result += " ";
            return result;
        }

        private string GetHexString()
        {
            // When there is no data, the helper gets __RealBytesPerLine zero bytes, so a loading
            // row still shows a full-width hex column.
            string result = HexEditorHelper.GetHexString((__Data != null && __Data.Length > 0) ? __Data : Enumerable.Repeat((byte)0, __RealBytesPerLine).ToArray(), (byte)BytesPerLine);
            if (result == "")
            {
                __HexString = Regex.Replace(result, @"\s", "");
                return result;
            }
            // The whitespace-free copy is cached only on the first call after each fill, and HexString rebuilds it
            // only while it is null or empty.
            if (string.IsNullOrEmpty(__HexString))
                __HexString = Regex.Replace(result, @"\s", "");

            return result;
        }

        private string GetDataString()
        {
            // A row with no data shows one dot per real byte. A non-null empty array gives an
            // empty string.
            if (__Data == null)
                return new string(Enumerable.Repeat('.', __RealBytesPerLine).ToArray());

            string result = "";
            for (int i = 0; i < __Data.Length; i++)
                result += ByteToChar(__Data[i]).ToString();

            return result;
        }

        /// <summary>
        /// Nothing is drawn unless both ends are set. The length counts both ends, so start 3 and
        /// end 7 highlight 5 characters. Hex geometry comes from the original text and character
        /// geometry from the modified text. If building the character geometry throws, only that
        /// highlight is skipped and the hex highlight stays.
        /// </summary>
        private void SelectContentIfNeeded(HexEditorElementDescriptor start, HexEditorElementDescriptor end, Brush hexBrush, Brush dataBrush, DrawingContext drawingContext, Point drawPoint)
        {
            if (start == null || end == null)
                return;

            int hexDataStart = start.HexSelectionStart;
            int hexDataLenght = end.HexSelectionEnd - hexDataStart + 1;
            Geometry hexGeometry = __FormattedText.BuildHighlightGeometry(drawPoint, hexDataStart, hexDataLenght);
            drawingContext.DrawGeometry(hexBrush, null, hexGeometry);

            int dataStart = start.DataSelectionStart;
            int dataLenght = end.DataSelectionEnd - dataStart + 1;
            try
            {
                Geometry dataGeometry = __FormattedTextModified.BuildHighlightGeometry(drawPoint, dataStart, dataLenght);
                drawingContext.DrawGeometry(dataBrush, null, dataGeometry);
            }
            catch { }
        }

        private char ByteToChar(byte b)
        {
            if (b == 0xAD) //soft-hyphon calculate JMP length, so we add this char to breaklines
                return '.';
            // Control bytes 0x00–0x1F and 0x7F–0x9F show as dots. Any other byte becomes the char
            // with the same code, so 0x41 shows as 'A' and 0xE9 as 'é'.
            if (b <= 0x1F || (b > 0x7E && b < 0xA0)) return '.';
            else return (char)b;
        }

        /// <summary>
        /// The bounds are ordered first, then clamped to the last real byte. For example, startByte
        /// 20 and endByte 3 on a 16-byte row select descriptors 3 to 15. Only the given kind of
        /// highlight changes.
        /// </summary>
        public void SelectRange(IReadOnlyList<HexEditorElementDescriptor> desctiptors, int startByte, int endByte, SelectionType selectionType)
        {
            int start = startByte < endByte ? startByte : endByte;
            int end = startByte < endByte ? endByte : startByte;

            start = start < __RealBytesPerLine ? start : __RealBytesPerLine - 1;
            end = end < __RealBytesPerLine ? end : __RealBytesPerLine - 1;

            switch (selectionType)
            {
                case SelectionType.Template:
                    __TemplateSelectionStart = desctiptors[start];
                    __TemplateSelectionEnd = desctiptors[end];
                    break;
                case SelectionType.Selection:
                    __SelectionStart = desctiptors[start];
                    __SelectionEnd = desctiptors[end];
                    break;
                case SelectionType.Hover:
                    __HoverStart = desctiptors[start];
                    __HoverEnd = desctiptors[end];
                    break;
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Drops only the given kind of highlight and leaves the others.
        /// </summary>
        public void Clear(SelectionType selectionType)
        {
            switch (selectionType)
            {
                case SelectionType.Template:
                    __TemplateSelectionStart = null;
                    __TemplateSelectionEnd = null;
                    break;
                case SelectionType.Selection:
                    __SelectionStart = null;
                    __SelectionEnd = null;
                    break;
                case SelectionType.Hover:
                    __HoverStart = null;
                    __HoverEnd = null;
                    break;
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Text objects are created on demand when they are missing, for example after Free. The
        /// formatted text is rebuilt after the change so the next render shows it.
        /// </summary>
        public void SetModified(HexEditorElementDescriptor descriptor, byte value)
        {
            if (__FormattedText == null || __FormattedTextModified == null)
                CreateTextObjects();

            SetModifiedByte(descriptor, value);

            CreateAllFormattedText();
        }

        /// <summary>
        /// descriptors and values are matched by index. The loop runs over values.Length, so
        /// descriptors needs at least that many entries.
        /// </summary>
        public void SetModifiedAllLine(HexEditorElementDescriptor[] descriptors, byte[] values)
        {
            if (__FormattedText == null || __FormattedTextModified == null)
                CreateTextObjects();

            for (int i = 0; i < values.Length; i++)
            {
                SetModifiedByte(descriptors[i], values[i]);
            }
            CreateAllFormattedText();
        }

        /// <summary>
        /// Edits are ignored unless the row's sector is READY. A value of 10 is shown as "0A". The
        /// byte counts as modified only when it differs from the loaded byte at
        /// descriptor.ByteNumber, so writing back the original value restores the original look.
        /// </summary>
        private void SetModifiedByte(HexEditorElementDescriptor descriptor, byte value)
        {
            if (State != SectorState.READY)
                return;

            string hex = string.Format("{0:X2}", value);
            string data = "";
            data += ByteToChar(value).ToString();

            ModifiedByteInLine(__Data[descriptor.ByteNumber] != value, descriptor.HexSelectionStart, descriptor.DataSelectionStart, hex, data);
        }

        /// <summary>
        /// Hex takes two characters and the character column takes one. A modified byte is blanked
        /// in the original layer and written into the modified layer. An unmodified byte goes the
        /// other way. Hex and character positions are both replaced in the same two layers.
        /// </summary>
        private void ModifiedByteInLine(bool modified, int hexStart, int dataStart, string hex, string data)
        {
            string clear = "  ";
            string clearSingle = " ";

            if (modified)
            {
                __TextData.ReplaceText(true, hexStart, clear);
                __TextData.ReplaceText(false, hexStart, hex);
                __TextData.ReplaceText(true, dataStart, clearSingle);
                __TextData.ReplaceText(false, dataStart, data);
            }
            else
            {
                __TextData.ReplaceText(true, hexStart, hex);
                __TextData.ReplaceText(false, hexStart, clear);
                __TextData.ReplaceText(true, dataStart, data);
                __TextData.ReplaceText(false, dataStart, clearSingle);
            }
        }

        protected override void OnStateChanged()
        {
            base.OnStateChanged();

            if (State != SectorState.READY)
            {
                // Translucent light grey marks rows whose sector is still loading or bad.
                __HexDataForeground = new SolidColorBrush(new Color()
                {
                    A = 0xC0,
                    R = 0xC0,
                    G = 0xC0,
                    B = 0xC0
                });
            }
            else
            {
                __HexDataForeground = Foreground;
            }
        }

        #endregion

        /// <summary>
        /// Releases the row's data and text. The line must be filled again, or text objects
        /// recreated through SetModified, before it renders.
        /// </summary>
        public void Free()
        {
            __Data = null;
            __RealBytesPerLine = 0;
            __HexString = null;
            __TextData = null;

            __OffsetText = null;
            __FormattedText = null;
            __FormattedTextModified = null;
        }
    }
}

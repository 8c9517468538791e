/*
 * Draws the header row above the hex lines: a localized offset caption, hex column numbers from 00
 * up to BytesPerLine − 1, and a localized data caption when DrawDataRepresentation is true. Each
 * caption starts where the previous one's reserved slot ends, with slot widths counted in
 * CharSize.Width cells like the hex lines. Width is recomputed on every render.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Common;

// Класс строки заголовка отрисовывает понятие "Offset", номера столбцов в Hex и понятие "Data".

namespace GUILib.Controls.HexEditor
{
    public class HexEditorOffsetCaptionLine : Control
    {
        private const int CAPTION_ALIGNMENT = 100;

        public static readonly DependencyProperty DrawDataRepresentationProperty;
        public static readonly DependencyProperty BytesPerLineProperty;

        /// <summary>
        /// Both properties affect render, so changing the byte count or toggling the data caption
        /// redraws the header.
        /// </summary>
        static HexEditorOffsetCaptionLine()
        {
            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(true);
            metadata.AffectsRender = true;
            DrawDataRepresentationProperty = DependencyProperty.Register("DrawDataRepresentation", typeof(bool), typeof(HexEditorOffsetCaptionLine), metadata);

            FrameworkPropertyMetadata metadataBytesPerLine = new FrameworkPropertyMetadata((byte)16);
            metadataBytesPerLine.AffectsRender = true;
            BytesPerLineProperty = DependencyProperty.Register("BytesPerLine", typeof(byte), typeof(HexEditorOffsetCaptionLine), metadataBytesPerLine);
        }

        public HexEditorOffsetCaptionLine() : base()
        {
            // Устанавливаем высоту контрола
            this.Height = HexEditorContainer.CharSize.Height;
        }

        public bool DrawDataRepresentation
        {
            get
            {
                return (bool)GetValue(DrawDataRepresentationProperty);
            }
            set
            {
                SetValue(DrawDataRepresentationProperty, value);
            }
        }

        public byte BytesPerLine
        {
            get
            {
                return (byte)GetValue(BytesPerLineProperty);
            }
            set
            {
                SetValue(BytesPerLineProperty, value);
            }
        }

        // Not dependency property
        public byte OffsetSectionSize
        {
            get
            {
                return __OffsetSectionSize;
            }

            set
            {
                // This is a plain field, so assigning it does not redraw; set it before the header
                // renders or invalidate it afterwards.
                __OffsetSectionSize = value;
            }
        }

        private byte __OffsetSectionSize;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            string offset = Str.Get("HexEditor_Caption_Offset");
            string dataRepresentationCaption = Str.Get("HexEditor_Caption_Data");

            //outputDataRepresentation - главная строка, для которой рассчитывается длина отступа
            string outputDataRepresentation = "";
            // Puts one space between columns and two at subsection boundaries. For n columns with
            // b boundaries the string has 3n − 1 + b characters, so 16 columns with one boundary
            // give 48.
            for (int i = 0; i < BytesPerLine; i++)
            {
                if (i > 0 && i % HexEditorContainer.BytesPerSubsection == 0)
                {
                    outputDataRepresentation += "  ";
                }
                else if (i > 0)
                {
                    outputDataRepresentation += " ";
                }
                outputDataRepresentation += string.Format("{0:X2}", i);
            }

            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));

            double offsetCaptionEnd = DrawMultiLanguageTextToPosition(drawingContext, offset, OffsetSectionSize + HexEditorContainer.SectionOffset);
            // Reserves the larger of BytesPerLine × 3 and the string length. With 16 columns, 48
            // wins for zero or one boundary, and the string wins from two boundaries on.
            double hexCaptionEnd = DrawMultiLanguageTextToPosition(drawingContext, outputDataRepresentation, Math.Max(BytesPerLine * 3, outputDataRepresentation.Length) + HexEditorContainer.SectionOffset, offsetCaptionEnd);

            double captionsEnd = hexCaptionEnd;
            if (DrawDataRepresentation)
            {
                captionsEnd = DrawMultiLanguageTextToPosition(drawingContext, dataRepresentationCaption, dataRepresentationCaption.Length + HexEditorContainer.SubsectionOffset, hexCaptionEnd);
            }
            // Adds a fixed margin of 100 device-independent units after the last caption.
            Width = captionsEnd + CAPTION_ALIGNMENT;
        }

        /// <summary>
        /// Draws the text at x = textOffset and returns where the next caption starts. That
        /// position comes from the reserved cell count, not the measured text, so a longer
        /// translated caption overruns its slot instead of shifting later columns.
        /// </summary>
        private double DrawMultiLanguageTextToPosition(DrawingContext drawingContext, string text, int textLength, double textOffset = 0)
        {
            System.Windows.Media.FormattedText formattedText = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection, new Typeface("Courier New"), 14, Foreground);

            drawingContext.DrawText(formattedText, new Point(textOffset, 0));

            return textOffset + (textLength * HexEditorContainer.CharSize.Width);
        }
    }
}

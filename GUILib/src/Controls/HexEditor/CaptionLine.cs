/*
 * Draws and handles the header row shown above each sector in the hex editor, as a line that
 * reports IsCaptionLine as true. FillCaptionLine stores the sector's template root or signature
 * text, sizes the row and builds the caption and label texts that OnRender later draws: the sector
 * number, an optional locate-sector button, and either a template label or a round question-mark
 * badge. Mouse handlers hit-test the rectangles that OnRender last stored, change the current
 * brushes and cursor, and raise SelectTemplateCaptionItem or LocateSector. OnStateChanged picks
 * the label's background and text for the READY, LOADING and BAD states.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GUILib.SectorTemplates;

namespace GUILib.Controls.HexEditor
{
    class CaptionLine : HexEditorLine
    {
        /// <summary>
        /// Text colour for the template name and the "loading" label; the "bad sector" label is
        /// drawn in white instead.
        /// </summary>
        private SolidColorBrush __TemplateTextBrush = Brushes.Blue;
        private SolidColorBrush __DefaultTemplateTextBackgroundBrush = new SolidColorBrush(new Color() { A = 255, R = 255, G = 246, B = 0 });
        private SolidColorBrush __HoveredTemplateTextBackgroundBrush = new SolidColorBrush(new Color() { A = 255, R = 255, G = 255, B = 180 });
        /// <summary>
        /// Current fill of the template label. OnStateChanged sets it from the sector state, and
        /// SetTemplateStyle swaps it between the default and hovered brushes.
        /// </summary>
        private SolidColorBrush __TempateTextBackgroundBrush;

        private SolidColorBrush __HoveredLocateSectorBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCFDFF"));
        private SolidColorBrush __DefaultLocateSectorBackgroundBrush = Brushes.Transparent;
        /// <summary>
        /// Current fill behind the locate-sector button. It is set only by SetTemplateStyle and
        /// OnMouseDown, so it stays null until the first mouse event over a line that has locating
        /// enabled.
        /// </summary>
        private SolidColorBrush __LocateSectorBackgroundBrush;

        private SolidColorBrush __BadSectorTemplateTextBackgroundBrush = new SolidColorBrush(new Color() { A = 255, R = 205, G = 75, B = 50 });
        private SolidColorBrush __LoadingTemplateTextBackgroundBrush = new SolidColorBrush(new Color() { A = 255, R = 255, G = 255, B = 255 });

        private ITemplateNode __RootNode;

        private FormattedText __TemplateText;

        private string __SignatureInfo;

        /// <summary>
        /// Hit-test rectangles are rebuilt on every render and read by the mouse handlers, so
        /// clicks and hovers always use the layout of the last frame drawn.
        /// </summary>
        private Rect __QuestionMarkRect;
        private ToolTip __QuestionMarkToolTip;

        private ToolTip __LocateSectorsToolTip;

        private Rect __TemplateTextBackgroundRect;
        private Rect __LocateSectorBackgroundRect;

        private FormattedText __CaptionText;

        public event EventHandler SelectTemplateCaptionItem;

        public event Action<long> LocateSector;

        public override bool IsCaptionLine
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The base FillLine runs first so that LineOffset, SectorSize and State are set before the
        /// caption and label texts are built from them. Signature text is kept only when no
        /// template root is given, so a line shows at most one of the template label and the
        /// question-mark badge.
        /// </summary>
        public void FillCaptionLine(long lineOffset, byte offsetSectionSize, int bytesPerLine, uint sectorSize, ITemplateNode root, string signatureInfo, SectorState state)
        {
            FillLine(lineOffset, offsetSectionSize, bytesPerLine, sectorSize, state);
            this.__RootNode = root;
            if (!string.IsNullOrEmpty(signatureInfo) && root == null)
            {
                this.__SignatureInfo = Common.Str.Get("HexEditorCaption_SignatureInfo", signatureInfo);
            }
            else
            {
                this.__SignatureInfo = null;
            }

            // The row is four pixels taller than one character and as wide as the line's character
            // count, which leaves two pixels above and below the text.
            this.Height = HexEditorContainer.CharSize.Height + 4;
            this.Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
            this.Focusable = false;
            this.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            CreateCaptionText();
            UpdateTemplateText();
        }

        /// <summary>
        /// Chooses the label text in priority order: the template root's name, then the localized
        /// bad-sector text, then the loading text. When none of these applies the label is null,
        /// which lets OnRender fall back to the question-mark badge.
        /// </summary>
        private void UpdateTemplateText()
        {
            if (this.__RootNode != null)
            {
                this.__TemplateText = new FormattedText(this.__RootNode.Name, CultureInfo.CurrentCulture, FlowDirection, Typeface, 12,
                                                __TemplateTextBrush);
            }
            else if (this.State == SectorState.BAD)
            {
                this.__TemplateText = new FormattedText(Common.Str.Get("DiskEditor_BadSector"), CultureInfo.CurrentCulture, FlowDirection, Typeface, 12, Brushes.White);
            }
            else if (this.State == SectorState.LOADING)
            {
                this.__TemplateText = new FormattedText(Common.Str.Get("DiskEditor_Loading"), CultureInfo.CurrentCulture, FlowDirection, Typeface, 12, __TemplateTextBrush);
            }
            else
            {
                this.__TemplateText = null;
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            Point p = new Point(0, 0);

            drawingContext.DrawRoundedRectangle(this.Background, null, new Rect(p, new Size(this.Width, this.Height)), 3.5, 3.5);

            // The button width grows with the number of digits in the sector number. For sector
            // 1234 that is 4 digits, giving 94 + 4 × 8.7 = 128.8 pixels.
            if (IsLocateSectorsEnabled)
            {
                int length = (LineOffset / (long)this.SectorSize).ToString().Length;
                double width = 94 + length * 8.7;
                this.__LocateSectorBackgroundRect = new Rect(11, 2, width, 16);

                drawingContext.DrawRoundedRectangle(this.__LocateSectorBackgroundBrush, null,
                   this.__LocateSectorBackgroundRect, 3.5, 3.5);
            }

            drawingContext.DrawText(__CaptionText, new Point(p.X, p.Y + 2));

            // The locate tooltip is created once, on the first render. SetTemplateStyle and the
            // final block below rely on it already existing.
            if (this.__LocateSectorsToolTip == null)
            {
                this.__LocateSectorsToolTip = new ToolTip()
                {
                    Content = Common.Str.Get("HexEditorCaption_LocateSectorToolTip")
                };
            }

            if (this.__TemplateText != null)
            {
                // The label's preferred left edge is a character count converted to pixels: the
                // offset section, twice SectionOffset, and three characters for each byte on the
                // line.
                double minX = HexEditorContainer.CharSize.Width * (this.OffsetSectionSize + HexEditorContainer.SectionOffset * 2 + this.BytesPerLine * 3);
                double textWidth = __TemplateText.Width + 8;
                // If the label would run past the right edge, it is shifted left so it ends flush
                // with the row. For example, with Width 800, a label 100 wide (108 with padding)
                // and minX 720, 828 exceeds 800, so minX becomes 692.
                if (this.Width < minX + textWidth)
                {
                    minX = this.Width - textWidth;
                }

                var textRect = new Rect(minX, 3, __TemplateText.Width, __TemplateText.Height);

                // The background starts 4 pixels left of the text, is 1 pixel taller on each side,
                // and reaches to 2 pixels short of the row's right edge.
                this.__TemplateTextBackgroundRect = new Rect(textRect.Left - 4 , textRect.Top - 1,
                    this.Width - textRect.Left + 4 - 2, textRect.Height + 2);

                drawingContext.DrawRoundedRectangle(this.__TempateTextBackgroundBrush, null,
                    this.__TemplateTextBackgroundRect, 3.5, 3.5);

                drawingContext.DrawText(__TemplateText, textRect.TopLeft);
            }
            else if (!string.IsNullOrEmpty(this.__SignatureInfo))
            {
                // The badge is a circle whose diameter is the row height minus 4, placed 2 pixels
                // from the right edge. A light grey disc one pixel smaller on each side sits on a
                // grey disc, which gives the grey ring.
                double diameter = this.Height - 4;

                double x = p.X + this.Width - diameter - 2;
                double y = p.Y + 2;

                this.__QuestionMarkRect = new Rect(x, y, diameter, diameter);

                drawingContext.DrawRoundedRectangle(Brushes.Gray, null,
                    this.__QuestionMarkRect, diameter / 2, diameter / 2);

                var innerRectDim = diameter - 2;

                var innerRect = new Rect(x + 1, y + 1, innerRectDim, innerRectDim);


                drawingContext.DrawRoundedRectangle(Brushes.LightGray, null,
                   innerRect, innerRectDim / 2, innerRectDim / 2);

                FormattedText questionMark = new FormattedText("?", CultureInfo.CurrentCulture, FlowDirection, Typeface, 14, 
                                                       Brushes.Gray);

                // Centres the "?" glyph inside the circle using the glyph's measured width and
                // height.
                Point textPoint = new Point(x + diameter / 2 - questionMark.Width / 2, p.Y + this.Height / 2 - questionMark.Height / 2);

                drawingContext.DrawText(questionMark, textPoint);

                if (this.__QuestionMarkToolTip == null)
                {
                    this.__QuestionMarkToolTip = new ToolTip();
                }

                // The tooltip text is refreshed on every render, so it follows any new signature
                // set by FillCaptionLine.
                this.__QuestionMarkToolTip.Content = this.__SignatureInfo;
            }

            // The SVG icon is loaded and drawn again on each render of a visible line. The
            // tooltip's open state is then synced to whether the pointer is currently over the
            // button.
            if (IsLocateSectorsEnabled && this.IsVisible)
            {
                CreateLocateSectorImage(drawingContext);
                Point mousePosition = Mouse.PrimaryDevice.GetPosition(this);
                this.__LocateSectorsToolTip.IsOpen = __LocateSectorBackgroundRect.Contains(mousePosition);
            }
        }

        /// <summary>
        /// Builds four spaces plus the localized sector label with the index LineOffset /
        /// SectorSize. For example, offset 1024 with 512-byte sectors gives "#2".
        /// </summary>
        private string GetSectorCaptionString()
        {
            string res = "    ";
            res += string.Format("{0} #{1}", Common.Str.Get("HexEditorCaption_Sector"), LineOffset / (long)this.SectorSize);


            int maxCount = GetCharElementsCount();

            string templateString = "";

            // When the badge is going to be drawn, two characters are reserved for it and the
            // signature is trimmed to what remains after the sector text and three spare
            // characters, with a cap of 35.
            if (this.__TemplateText == null && !string.IsNullOrEmpty(this.__SignatureInfo))
            {
                maxCount -= 2;
                int leftChars = Math.Min(maxCount - res.Length - 3, 35);

                templateString = GUILib.Converters.StringToTrimmedStringConverter.ConvertValue(__SignatureInfo, leftChars);

            }

            int countOfSpaces = maxCount - templateString.Length;

            // Pads the sector text so that the signature ends at the right edge of the row. For
            // any language other than en-US the padding is four characters shorter.
            res = res.PadRight(Common.LanguageOverride.Language == "en-US" ? countOfSpaces : countOfSpaces - 4);

            res += templateString;

            return res;
        }

        private void CreateCaptionText()
        {
            this.__CaptionText = new FormattedText(GetSectorCaptionString(), CultureInfo.CurrentCulture, FlowDirection, Typeface, 14,
                                                       Foreground);
        }

        /// <summary>
        /// Builds an SvgControl from the packed icon resource each time it is called and draws its
        /// drawings directly into the render context.
        /// </summary>
        private void CreateLocateSectorImage(DrawingContext drawingContext)
        {
            var vector = new SharpVectors.Converters.SvgControl();

            vector.EnsureViewboxPosition = true;

            string imagePath = "pack://application:,,,/Icons/DiskEditor/LocateSectorsIcon.svg"; 
            
            vector.BeginInit();

            vector.Source = new Uri(imagePath);

            vector.EndInit();

            drawingContext.DrawDrawing(vector.Drawings);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            try
            {
                // Both hit tests use the rectangles stored by the last OnRender. A click raises
                // SelectTemplateCaptionItem only when a template root exists.
                if (this.__RootNode != null && this.__TemplateTextBackgroundRect.Contains(e.GetPosition(this)))
                {
                    SelectTemplateCaptionItem?.Invoke(this, EventArgs.Empty);
                }

                if (IsLocateSectorsEnabled && this.__LocateSectorBackgroundRect.Contains(e.GetPosition(this)))
                {
                    // The event receives the sector index, computed the same way as the number
                    // shown in the caption.
                    long sector = LineOffset / (long)this.SectorSize;

                    this.__LocateSectorBackgroundBrush = new SolidColorBrush(Colors.Transparent);

                    LocateSector?.Invoke(sector);
                }

                // Any click closes both tooltips, and the redraw that follows paints the changed
                // brushes.
                if (this.__QuestionMarkToolTip != null)
                {
                    this.__QuestionMarkToolTip.IsOpen = false;
                }

                if (this.__LocateSectorsToolTip != null)
                {
                    this.__LocateSectorsToolTip.IsOpen = false;
                }

                this.InvalidateVisual();
            }
            catch
            {

            }


            
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The locate-button hover is handled first. When a template root exists, the template
            // hover is applied next and the method returns, so the question-mark tooltip is
            // toggled only on lines without a root.
            if (IsLocateSectorsEnabled)
            {
                Point p = e.GetPosition(this);

                bool mouseOver = this.__LocateSectorBackgroundRect.Contains(p);

                SetTemplateStyle(mouseOver, true);
            }

            if (this.__RootNode != null)
            {
                Point p = e.GetPosition(this);

                bool mouseOver = this.__TemplateTextBackgroundRect.Contains(p);

                SetTemplateStyle(mouseOver, false);
                return;
            }

            if (this.__QuestionMarkToolTip != null)
            {
                if (this.__QuestionMarkRect.Contains(e.GetPosition(this)))
                {
                    this.__QuestionMarkToolTip.IsOpen = true;
                }
                else
                {
                    this.__QuestionMarkToolTip.IsOpen = false;
                }
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (this.__RootNode != null)
            {
                SetTemplateStyle(false, false);
            }

            // The locate highlight is cleared only if the leave position lies outside the button's
            // rectangle.
            if (IsLocateSectorsEnabled && !this.__LocateSectorBackgroundRect.Contains(e.GetPosition(this)))
            {
                SetTemplateStyle(false, true);
            }

            if (this.__QuestionMarkToolTip != null)
            {
                this.__QuestionMarkToolTip.IsOpen = false;
            }
        }

        /// <summary>
        /// The locate branch sets the button fill and opens or closes its tooltip. The other branch
        /// highlights the template label only when SelectTemplateCaptionItem has a subscriber.
        /// </summary>
        private void SetTemplateStyle(bool mouseOver, bool IsLocateSector)
        {
            if (IsLocateSector)
            {
                this.__LocateSectorBackgroundBrush = mouseOver ? this.__HoveredLocateSectorBackgroundBrush :
                                this.__DefaultLocateSectorBackgroundBrush;

                this.__LocateSectorsToolTip.IsOpen = mouseOver;
            }
            else
            {
                this.__TempateTextBackgroundBrush = (mouseOver && this.SelectTemplateCaptionItem != null ?
                                this.__HoveredTemplateTextBackgroundBrush : this.__DefaultTemplateTextBackgroundBrush);
            }


            // The hand cursor appears only when the pointer is over the target and
            // SelectTemplateCaptionItem has a subscriber. This applies to the locate button as
            // well.
            this.Cursor = mouseOver && this.SelectTemplateCaptionItem != null ? Cursors.Hand : Cursors.Arrow;

            this.InvalidateVisual();
        }

        protected override void OnStateChanged()
        {
            base.OnStateChanged();

            // States other than READY, LOADING and BAD keep the previous label background. The
            // label text is then rebuilt to match the new state.
            switch (this.State)
            {
                case SectorState.READY:
                    {
                        this.__TempateTextBackgroundBrush = this.__DefaultTemplateTextBackgroundBrush;
                        break;
                    }
                case SectorState.LOADING:
                    {
                        this.__TempateTextBackgroundBrush = this.__LoadingTemplateTextBackgroundBrush;
                        break;
                    }
                case SectorState.BAD:
                    {
                        this.__TempateTextBackgroundBrush = this.__BadSectorTemplateTextBackgroundBrush;
                        break;
                    }
            }

            UpdateTemplateText();
        }
    }
}

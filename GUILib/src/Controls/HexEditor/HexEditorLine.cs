/*
 * Defines the common base for rendered hex editor lines, plus a helper that keeps a line's text.
 * HexEditorLine holds the layout values stored by FillLine and the brushes exposed as dependency
 * properties. It also holds a State whose changes reach subclasses through OnStateChanged. On
 * render it sizes its width as a character count times the container's character width. The worker
 * obtains lines from a pool and subscribes to OnFree, which fires when IsFree is set to true.
 * HexEditorLineTextData keeps original and modified text of equal length, hex part first and data
 * part after it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using static System.Math;
using System.Text;

// Hex-строка состоит из 4 основных частей: байты в Hex-представлении, разделители между ними, отступы от разделителей между секциями блоков по 8 байт и отступ перед началом данных
namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// Subclasses only have to say whether they are caption lines; the state and the width
    /// calculation are shared here.
    /// </summary>
    public abstract class HexEditorLine : Control
    {
        public bool IsLocateSectorsEnabled
        {
            get; set;
        }

        public abstract bool IsCaptionLine
        {
            get;
        }

        public static readonly DependencyProperty NonReadyBrushProperty;
        public static readonly DependencyProperty ModifiedBrushProperty;
        public static readonly DependencyProperty HexSelectionBrushProperty;
        public static readonly DependencyProperty HexHoverBrushProperty;
        public static readonly DependencyProperty HexTemplateSelectionBrushProperty;
        public static readonly DependencyProperty DataSelectionBrushProperty;
        public static readonly DependencyProperty DataTemplateSelectionBrushProperty;

        /// <summary>
        /// Registers the brush properties with their defaults. Only ModifiedBrush is registered
        /// with AffectsRender, so changing it triggers a re-render, while changing the other
        /// brushes does not by itself redraw the line.
        /// </summary>
        static HexEditorLine()
        {
            FrameworkPropertyMetadata NonReadyBrushMetadata = new FrameworkPropertyMetadata(Brushes.Gray);
            NonReadyBrushProperty = DependencyProperty.Register("NonReadyBrush", typeof(Brush), typeof(HexEditorLine), NonReadyBrushMetadata);

            FrameworkPropertyMetadata ModifiedBrushMetadata = new FrameworkPropertyMetadata(Brushes.Red) { AffectsRender = true };
            ModifiedBrushProperty = DependencyProperty.Register("ModifiedBrush", typeof(Brush), typeof(HexEditorLine), ModifiedBrushMetadata);

            FrameworkPropertyMetadata HexSelectionBrushMetadata = new FrameworkPropertyMetadata(Brushes.LightBlue);
            HexSelectionBrushProperty = DependencyProperty.Register("HexSelectionBrush", typeof(Brush), typeof(HexEditorLine), HexSelectionBrushMetadata);

            FrameworkPropertyMetadata HexHoverBrushMetadata = new FrameworkPropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A6E0A6")));
            HexHoverBrushProperty = DependencyProperty.Register("HexHoverBrush", typeof(Brush), typeof(HexEditorLine), HexHoverBrushMetadata);

            FrameworkPropertyMetadata HexTemplateSelectionBrushMetadata = new FrameworkPropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC4AD")));
            HexTemplateSelectionBrushProperty = DependencyProperty.Register("HexTemplateSelectionBrush", typeof(Brush), typeof(HexEditorLine), HexTemplateSelectionBrushMetadata);

            FrameworkPropertyMetadata DataSelectionBrushMetadata = new FrameworkPropertyMetadata(Brushes.LightBlue);
            DataSelectionBrushProperty = DependencyProperty.Register("DataSelectionBrush", typeof(Brush), typeof(HexEditorLine), DataSelectionBrushMetadata);

            FrameworkPropertyMetadata DataTemplateSelectionBrushMetadata = new FrameworkPropertyMetadata(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC4AD")));
            DataTemplateSelectionBrushProperty = DependencyProperty.Register("DataTemplateSelectionBrush", typeof(Brush), typeof(HexEditorLine), DataTemplateSelectionBrushMetadata);
        }
        public HexEditorLine() : base()
        {
            // The font is monospaced, which matches OnRender multiplying a character count by a
            // single CharSize.Width.
            __Typeface = new Typeface("Courier New");
            this.Focusable = false;
            HorizontalAlignment = HorizontalAlignment.Left;
        }

        public Brush ModifiedBrush
        {
            get
            {
                return (Brush)GetValue(ModifiedBrushProperty);
            }
            set
            {
                SetValue(ModifiedBrushProperty, value);
            }
        }

        public Brush HexSelectionBrush
        {
            get
            {
                return (Brush)GetValue(HexSelectionBrushProperty);
            }
            set
            {
                SetValue(HexSelectionBrushProperty, value);
            }
        }

        public Brush HexHoverBrush
        {
            get
            {
                return (Brush)GetValue(HexHoverBrushProperty);
            }
            set
            {
                SetValue(HexHoverBrushProperty, value);
            }
        }

        public Brush HexTemplateSelectionBrush
        {
            get
            {
                return (Brush)GetValue(HexTemplateSelectionBrushProperty);
            }
            set
            {
                SetValue(HexTemplateSelectionBrushProperty, value);
            }
        }

        public Brush DataSelectionBrush
        {
            get
            {
                return (Brush)GetValue(DataSelectionBrushProperty);
            }
            set
            {
                SetValue(DataSelectionBrushProperty, value);
            }
        }

        public Brush DataTemplateSelectionBrush
        {
            get
            {
                return (Brush)GetValue(DataTemplateSelectionBrushProperty);
            }
            set
            {
                SetValue(DataTemplateSelectionBrushProperty, value);
            }
        }

        public long LineOffset
        {
            get
            {
                return __LineOffset;
            }
        }

        protected byte OffsetSectionSize
        {
            get
            {
                return __OffsetSectionSize;
            }
        }

        public SectorState State
        {
            get
            {
                return __State;
            }
            set
            {
                // The value is stored before the hook runs, so an OnStateChanged override sees the
                // new state. The worker relies on this setter to switch a line from READY to
                // LOADING when its timer fires.
                __State = value;
                OnStateChanged();
            }
        }

        protected Typeface Typeface
        {
            get
            {
                return __Typeface;
            }
        }

        protected uint SectorSize
        {
            get
            {
                return __SectorSize;
            }
        }

        protected int BytesPerLine
        {
            get
            {
                return __BytesPerLine;
            }
        }

        /// <summary>
        /// Линия отмечена как свободная в пулле объектов <see cref="HexEditorLinesPool"/>.<br/>
        /// 
        /// Данная информация будет необходима в <see cref="HexEditorContainerWorker"/>
        /// для того, чтобы не зайти таймером, которого быть не должно.
        /// Поскольку, если линия уже отмечена как свободная - её сигнализация больше не нужна
        /// </summary>
        public bool IsFree
        {
            get
            {
                return __IsFree;
            }
            set
            {
                __IsFree = value;
                // Only assigning true raises OnFree; assigning false raises nothing.
                if (value)
                {
                    OnFree?.Invoke();
                }
            }
        }

        private long __LineOffset;
        private byte __OffsetSectionSize;
        private Typeface __Typeface;
        private SectorState __State;
        private int __BytesPerLine;
        private uint __SectorSize;
        private bool __IsFree;

        public event Action OnFree;

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Draws nothing itself and only sizes the control from the values set by FillLine. For
            // example, 60 character cells at a character width of 8 give a width of 480.
            base.Width = (GetCharElementsCountWithoutModifyingInternalDrawDataRepresentation() * HexEditorContainer.CharSize.Width);
        }

        protected void FillLine(long lineOffset, byte offsetSectionSize, int bytesPerLine, uint sectorSize, SectorState state)
        {
            __LineOffset = lineOffset;
            __BytesPerLine = bytesPerLine;
            __SectorSize = sectorSize;
            // State is assigned through its property, so OnStateChanged fires. This happens before
            // __OffsetSectionSize is updated, so an override that reads OffsetSectionSize at that
            // point still sees the previous value.
            State = state;
            __OffsetSectionSize = offsetSectionSize;
        }

        /// <summary>
        /// Counts character cells across the whole line. In order: the offset column and a section
        /// gap; two hex digits per byte, with one space between bytes or SubsectionOffset spaces at
        /// each subsection boundary; one extra cell when the number of 8-byte groups is odd; a
        /// second section gap; and one cell per byte for the data text.
        /// </summary>
        private int GetCharElementsCountWithoutModifyingInternalDrawDataRepresentation()
        {
            int charElementsCount = 0;

            charElementsCount += OffsetSectionSize;
            charElementsCount += HexEditorContainer.SectionOffset;

            for (int i = 0; i < BytesPerLine; i++)
            {
                if (i > 0 && i % HexEditorContainer.BytesPerSubsection == 0)
                {
                    charElementsCount += HexEditorContainer.SubsectionOffset;
                }
                else if (i > 0)
                {
                    charElementsCount++;
                }

                charElementsCount += 2;  // 2 символа для представления [00-FF]
            }

            // BytesPerLine / 8 counts whole 8-byte groups. 8 bytes give 1 group and add a cell, 16
            // give 2 and add none, 24 give 3 and add one, and 4 give 0 and add none.
            if (BytesPerLine / 8 % 2 != 0)
            {
                // Если представлено нечетное количество секций байт - добавляем лишний пробел
                charElementsCount += 1;
            }

            charElementsCount += HexEditorContainer.SectionOffset;

            // The data text takes one cell per byte and is counted in every case.
            charElementsCount += BytesPerLine;
            return charElementsCount;
        }

        /// <summary>
        /// Gives subclasses the same count, since they cannot call the private method.
        /// </summary>
        protected int GetCharElementsCount()
        {
            return GetCharElementsCountWithoutModifyingInternalDrawDataRepresentation();
        }

        /// <summary>
        /// Empty hook called from the State setter, including from FillLine, so that a subclass can
        /// react to a state change.
        /// </summary>
        protected virtual void OnStateChanged()
        {
        }
    }

    // Хранит исходный текст строки (Hex и данные) и текст изменений той же длины.
    // Индекс начала данных вычисляется с помощью DataStart
    internal class HexEditorLineTextData
    {
        private StringBuilder OriginalText { get; }
        private StringBuilder ModifiedText { get; }

        /// <summary>
        /// Index where the data part starts, equal to the hex text length. It is stored in a byte,
        /// so it stays correct only for hex text of up to 255 characters.
        /// </summary>
        private byte __DataStart;

        public HexEditorLineTextData(string originalHexText, string originalDataText)
        {
            __DataStart = (byte)originalHexText.Length;  // start from hex text
            OriginalText = new StringBuilder(originalHexText + originalDataText);
            // The modified text starts as spaces of the same total length, so both builders share
            // the same indexes.
            ModifiedText = new StringBuilder(new string(' ', OriginalText.Length));
        }

        /// <summary>
        /// withData false returns only the hex part, the first DataStart characters; true returns
        /// the hex and data parts together.
        /// </summary>
        public string GetText(bool original, bool withData)
        {
            if (withData)
            {
                return original ? OriginalText.ToString() : ModifiedText.ToString();
            }

            return original ? OriginalText.ToString().Substring(0, __DataStart) : ModifiedText.ToString().Substring(0, __DataStart);
        }

        // ReplaceText заменяет часть текста строки, сохраняя её длину.
        // original - true, если надо заменить исходный текст, false - если текст изменений
        // start - от какого символа
        // text - на какую строку
        public void ReplaceText(bool original, int start, string text)
        {
            StringBuilder editableText = original ? OriginalText : ModifiedText;
            // Removing exactly text.Length characters before inserting keeps the total length and
            // the shared indexes intact. A range that runs past the end makes StringBuilder.Remove
            // throw ArgumentOutOfRangeException before anything is inserted.
            RemoveText(editableText, start, text.Length);
            InsertText(editableText, start, text);
        }

        private void RemoveText(StringBuilder builder, int start, int count)
        {
            builder.Remove(start, count);
        }

        private void InsertText(StringBuilder builder, int start, string text)
        {
            builder.Insert(start, text);
        }
    }
}

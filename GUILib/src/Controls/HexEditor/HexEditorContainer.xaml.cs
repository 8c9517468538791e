/*
 * Shows an IDataSource as a hex view in which each sector is a caption line followed by
 * ceil(SectorSize/16) data lines. It converts between byte offsets, real data lines, visual lines
 * (captions counted) and indexes into the visible __Lines. Mouse and keys move three Selection
 * objects, which ApplySelection paints onto DataLine objects. Edits made here go into WriteCache
 * with undo and redo records, and DataWasSaved or GetAllModifiedBlocks later turn that cache into
 * written bytes or sector segments. A per-frame Rendering handler refills the lines when the
 * source sets IsDataChanged, and scrolling works by changing DataSource.FromOffset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GUILib.SectorTemplates;
using ATADevices;
using Common;
using Application = System.Windows.Application;
using ApplicationCommands = System.Windows.Input.ApplicationCommands;
using Brushes = System.Windows.Media.Brushes;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using Keyboard = System.Windows.Input.Keyboard;
using TextBox = System.Windows.Controls.TextBox;
using ToolBar = System.Windows.Controls.ToolBar;
using UserControl = System.Windows.Controls.UserControl;
using WinForm = System.Windows.Forms;

namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// Логика взаимодействия для HexEditorContainer.xaml
    /// </summary>
    public partial class HexEditorContainer : UserControl
    {
        /// <summary>
        /// Default for TemplatesPanelWidth; it is typed long because a dependency property's
        /// default value must match the registered property type exactly.
        /// </summary>
        public const long TEMPLATE_DEFAULT_WIDTH = 350;
        /// <summary>
        /// The two MBR boot-signature bytes; a valid signature is 0x55 at offset 510 followed by
        /// 0xAA at offset 511.
        /// </summary>
        private const byte BYTE_55 = 0x55;
        private const byte BYTE_AA = 0xAA;
        private const int OFFSET_MBR_SIGNATURE = 510;
        /// <summary>
        /// Every data line shows 16 bytes; BytesPerLine returns this, and all offset-to-line
        /// arithmetic divides by it.
        /// </summary>
        private const int BYTES_PER_LINE = 16;
        /// <summary>
        /// Converted to a visual line number and passed to each new Selection when the DataSource
        /// setter creates the three selections.
        /// </summary>
        private const int MAX_LINES_COUNT = 8192;
        /// <summary>
        /// LineOnLocateSector drops caption-line locate requests that arrive within this many
        /// milliseconds of the last forwarded one.
        /// </summary>
        private const int LOCATE_SECTORS_TIMEOUT_MS = 500;

        /// <summary>
        /// Anchor (visual line, element) of the left-button press that started a drag; (-1, -1)
        /// means no anchor, and OnMouseMove then extends from the caret instead.
        /// </summary>
        private ValueTuple<long, sbyte> __LastMouseClick = new ValueTuple<long, sbyte>(-1L, -1);

        /// <summary>
        /// User selection and caret; null until a DataSource is assigned, which is why
        /// NothingSelected treats null as empty.
        /// </summary>
        private Selection __Selection;
        /// <summary>
        /// Highlights the byte range of the template field chosen in ParsedDataControl.
        /// </summary>
        private Selection __TemplateSelection;
        /// <summary>
        /// Highlights the bytes the DataInspector is hovering over.
        /// </summary>
        private Selection __HoverSelection;
        /// <summary>
        /// Width in hex digits of the offset column; it shifts every later column, so
        /// BuildElementToByteTable and BuildDataMapping must be rerun after it changes.
        /// </summary>
        private byte __OffsetSectionSize = BYTES_PER_LINE;

        private readonly LinesPool __LinesPool;
        /// <summary>
        /// Indexes into __Lines (not visual line numbers) currently painted for each selection
        /// kind; ApplySelection prunes and refills these sets.
        /// </summary>
        private readonly HashSet<int> __SelectedLines;
        private readonly HashSet<int> __HoverLines;
        private readonly HashSet<int> __SelectedTemplateLines;

        private double __LastScrollbarValue;

        /// <summary>
        /// One descriptor per byte column (16 entries) giving its hex and text character columns;
        /// its InProcess flag is per column, not per line, and marks a byte whose first nibble has
        /// been typed.
        /// </summary>
        private readonly List<HexEditorElementDescriptor> __DataVisualMapping;
        /// <summary>
        /// One entry per character column of a line: the byte index 0..15 for hex or text cells, or
        /// -1 for offset column and gaps; GetByteNumber hit-tests against it.
        /// </summary>
        private readonly List<int> __ElementToByteTable;

        /// <summary>
        /// Visible lines, mixing CaptionLine and DataLine objects; index 0 is the line at the top
        /// of the view, bound to the Lines items control.
        /// </summary>
        private readonly ObservableCollection<HexEditorLine> __Lines;

        private ScrollBar __ScrollBar;

        /// <summary>
        /// Data lines per sector, rounded up: 512-byte sectors give 32, 520-byte sectors give 33,
        /// the last one holding only 8 bytes.
        /// </summary>
        private long __LinesPerSector;
        /// <summary>
        /// L/(L+1), used to drop caption lines when turning a visual line into a real line; with L
        /// = 32, visual 34 gives floor(34*32/33) = 32, the first line of sector 1.
        /// </summary>
        private double __RealLinesToVisualLinesRatio;

        /// <summary>
        /// Both stacks are created with a limit of 2048 actions in the constructor; a new edit
        /// clears the redo stack.
        /// </summary>
        private readonly LimitedStack<UndoRedoAction> __UndoStack;
        private readonly LimitedStack<UndoRedoAction> __RedoStack;
        /// <summary>
        /// Used by Undo and Redo as the upper bound when deciding whether a changed byte lies on a
        /// visible line.
        /// </summary>
        private uint __LinesPerContainer;
        /// <summary>
        /// Read in a loop by the background SlowlyScrollDown/SlowlyScrollUp threads;
        /// EnableAutoScrolling(false) clears it and ends those loops.
        /// </summary>
        private bool __IsMouseAutoscroll;
        private ContextMenu __ContextMenu;
        /// <summary>
        /// True from a left-button press inside the lines until release; OnMouseMove extends the
        /// selection only while this is set.
        /// </summary>
        private bool __SelectingWithMouse;
        /// <summary>
        /// Whether bytes 510–511 of sector 0 read 0x55 0xAA, as set by CheckMbrOnLoad.
        /// </summary>
        private bool __IsMbr;
        /// <summary>
        /// True when bytes 510–511 hold either the valid signature or its swapped form 0xAA 0x55;
        /// MBR change notifications are raised only while this is set.
        /// </summary>
        private bool __IsMbrSector;
        private SignatureFinder __SignatureFinder;
        private IDataSource __DataSource;
        private readonly RoutedCommand __CalculateHashCommand;
        private DateTime __LocateSectorsLastClick;

        public static readonly DependencyProperty ModifiedBrushProperty;
        public static readonly DependencyProperty HexSelectionBrushProperty;
        public static readonly DependencyProperty DataSelectionBrushProperty;
        public static readonly DependencyProperty DrawDataRepresentationProperty;
        public static readonly DependencyProperty ShowTemplatesProperty;
        public static readonly DependencyProperty TemplatesPanelWidthProperty;
        public static readonly DependencyProperty SectorCaptionBackgroundProperty;
        public static readonly DependencyProperty SectorCaptionForegroundProperty;
        public static readonly DependencyProperty ReadOnlyModeProperty;
        public static readonly DependencyProperty ImagingModeProperty;
        public static readonly DependencyProperty ControlVisulHeightProperty;
        public static readonly RoutedCommand CopySectorCommand = new RoutedCommand();

        /// <summary>
        /// Size of one monospace character cell; all mouse hit testing and line counting divides
        /// pixel positions by it.
        /// </summary>
        public static Size CharSize;
        /// <summary>
        /// Extra gap after each group of 8 bytes in the hex column; SectionOffset is the gap
        /// between offset, hex and text columns, SubsectionOffset the width of the group gap.
        /// </summary>
        public static int BytesPerSubsection = 8;
        public static byte SectionOffset = 4;
        public static byte SubsectionOffset = 2;
        /// <summary>
        /// Fills __Lines from a byte buffer through a worker that shares this control and the same
        /// collection.
        /// </summary>
        private readonly HexEditorControl __HexEditorControl;

        public delegate void LinkTemplateWasClickedEvent(params object[] args);

        public event EventHandler TemplatesWidthChanged;
        /// <summary>
        /// Raised when WriteCache refuses a value during typing or paste.
        /// </summary>
        public event EventHandler OnOverflowed;
        /// <summary>
        /// Carries true when, after an edit, bytes 510–511 form 0x55 0xAA.
        /// </summary>
        public event EventHandler<bool> MbrChanged;
        public event LinkTemplateWasClickedEvent TemplateLinkClicked;
        public event Action<long> SectorChanged;
        /// <summary>
        /// Forwarded from caption lines through the 500 ms throttle in LineOnLocateSector.
        /// </summary>
        public event Action<long> LocateSector;
        public event Action OnFindStart;
        /// <summary>
        /// Raised as (true, true) when a match is found, (false, false) when nothing is found, and
        /// (true, false) by StopFinder.
        /// </summary>
        public event Action<bool, bool> OnFindEnd;
        public event Action<int> OnTabChanged;

        #region Constructors and Destructors

        /// <summary>
        /// Registers the dependency properties and measures the character cell once for all
        /// instances; properties marked AffectsRender repaint the control on change.
        /// </summary>
        static HexEditorContainer()
        {
            ControlVisulHeightProperty =
                DependencyProperty.Register(nameof(ControlVisulHeight), typeof(double), typeof(HexEditorContainer));
            DrawDataRepresentationProperty = DependencyProperty.Register(nameof(DrawDataRepresentation), typeof(bool),
                typeof(HexEditorContainer),
                new FrameworkPropertyMetadata(true)
                {
                    AffectsRender = true,
                    PropertyChangedCallback = OnDrawDataRepresentationChanged
                });
            ShowTemplatesProperty = DependencyProperty.Register(nameof(ShowTemplates), typeof(bool),
                typeof(HexEditorContainer),
                new FrameworkPropertyMetadata(false)
                {
                    AffectsRender = true,
                    PropertyChangedCallback = OnShowTemplatesChanged
                });
            // Plain metadata without a callback: the column width is applied by the CLR setter and
            // by OnShowTemplatesChanged, not by the property system.
            TemplatesPanelWidthProperty = DependencyProperty.Register(nameof(TemplatesPanelWidth), typeof(long),
                typeof(HexEditorContainer),
                new FrameworkPropertyMetadata(TEMPLATE_DEFAULT_WIDTH));
            HexSelectionBrushProperty = DependencyProperty.Register(nameof(HexSelectionBrush), typeof(Brush),
                typeof(HexEditorContainer), new FrameworkPropertyMetadata(Brushes.LightBlue)
                {
                    AffectsRender = true
                });
            DataSelectionBrushProperty = DependencyProperty.Register(nameof(DataSelectionBrush), typeof(Brush),
                typeof(HexEditorContainer), new FrameworkPropertyMetadata(Brushes.LightBlue)
                {
                    AffectsRender = true
                });
            ModifiedBrushProperty = DependencyProperty.Register(nameof(ModifiedBrush), typeof(Brush),
                typeof(HexEditorContainer), new FrameworkPropertyMetadata(Brushes.Red)
                {
                    AffectsRender = true
                });
            SectorCaptionBackgroundProperty = DependencyProperty.Register(nameof(SectorCaptionBackground),
                typeof(Brush), typeof(HexEditorContainer), new FrameworkPropertyMetadata(Brushes.PowderBlue)
                {
                    AffectsRender = true
                });
            SectorCaptionForegroundProperty = DependencyProperty.Register(nameof(SectorCaptionForeground),
                typeof(Brush), typeof(HexEditorContainer), new FrameworkPropertyMetadata(Brushes.SlateGray)
                {
                    AffectsRender = true
                });
            ReadOnlyModeProperty = DependencyProperty.Register(nameof(ReadOnlyMode), typeof(bool),
                typeof(HexEditorContainer),
                new FrameworkPropertyMetadata(false, OnReadOnlyModeChanged));
            ImagingModeProperty = DependencyProperty.Register(nameof(ImagingMode), typeof(bool),
                typeof(HexEditorContainer),
                new FrameworkPropertyMetadata(false, OnImagingModeChanged));
            // The width and height of "F" in 14-point Courier New become the cell size; since the
            // font is monospaced, every hex and text column has this width.
            FormattedText formattedText = new FormattedText("F", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Courier New"), 14, Brushes.Black);
            CharSize = new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Wires commands, key gestures and side-panel events; no data is shown until DataSource is
        /// assigned.
        /// </summary>
        public HexEditorContainer()
        {
            // Must come first: DataControl, DataInspector, Lines and MainGrid are XAML-named parts
            // that exist only after this call.
            InitializeComponent();
            IsLocateSectorsEnabled = false;
            DataControl.ParsedSectorChanged += this.ParsedDataControlOnParsedSectorChanged;
            __DataVisualMapping = new List<HexEditorElementDescriptor>();
            __ElementToByteTable = new List<int>();
            __SelectedLines = new HashSet<int>();
            __HoverLines = new HashSet<int>();
            __SelectedTemplateLines = new HashSet<int>();
            __Lines = new ObservableCollection<HexEditorLine>();
            __LinesPool = new LinesPool(this);
            __UndoStack = new LimitedStack<UndoRedoAction>(2048);
            __RedoStack = new LimitedStack<UndoRedoAction>(2048);
            __SelectingWithMouse = false;
            __IsMouseAutoscroll = false;
            __CalculateHashCommand = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyData, CanCopy));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PasteData, CanPaste));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, Undo, CanUndo));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, Redo, CanRedo));
            CommandBindings.Add(new CommandBinding(__CalculateHashCommand, CalculateHash, CanCalculateHash));
            InputBindings.Add(new KeyBinding(__CalculateHashCommand,
                new KeyGesture(Key.H, ModifierKeys.Control)));
            // The worker receives the same __Lines collection, so lines it adds appear in the
            // bound list without further copying.
            __HexEditorControl =
                new HexEditorControl(new HexEditorContainerWorker(this, __Lines));
            UpdateColumnsWidthIfNeeded();
            DataInspector.OnBytesChanged += DataInspector_OnBytesChanged;
            DataInspector.Find += this.StartFinder;
            DataInspector.HoverBytes += HoverBytes;
            DataInspector.ClearHoverBytes += this.ClearHoverSelection;
            // Passes ignoreSamePage so the target offset is recentred even when it is already on
            // screen.
            DataInspector.GoToOffset += offset => { Autoscroll(GetVisualLineNumberFromOffset(offset), true); };

            // Copies the current value because OnReadOnlyModeChanged fires only on a later change.
            DataInspector.ReadOnlyMode = this.ReadOnlyMode;
            Lines.ItemsSource = __Lines;
            // Rendering is hooked on Loaded and removed on Unloaded so the per-frame update runs
            // only while the control is in a visual tree.
            Loaded += HexEditorContainer_Loaded;
            Unloaded += HexEditorContainer_Unloaded;
            this.__LocateSectorsLastClick = DateTime.Now;
        }

        private void ParsedDataControlOnParsedSectorChanged(long sector)
        {
            SectorChanged?.Invoke(sector);
        }

        /// <summary>
        /// Wires caption lines to template selection and sector location; called again after each
        /// refill, since the line objects may be new or reused from the pool.
        /// </summary>
        private void ApplyEventForCaptionLines()
        {
            IEnumerable<CaptionLine> caprionLines = from l in __Lines
                where l.IsCaptionLine
                select l as CaptionLine;
            foreach (CaptionLine line in caprionLines)
            {
                if (ShowTemplates)
                {
                    // Removing before adding keeps a reused line from holding the same handler
                    // twice and firing it twice per click.
                    line.SelectTemplateCaptionItem -= this.CaptionLineWithTemplateWasChecked;
                    line.SelectTemplateCaptionItem += this.CaptionLineWithTemplateWasChecked;
                }

                if (IsLocateSectorsEnabled)
                {
                    line.IsLocateSectorsEnabled = true;
                    line.LocateSector -= this.LineOnLocateSector;
                    line.LocateSector += this.LineOnLocateSector;
                }
            }
        }

        public bool IsLocateSectorsEnabled { get; set; }

        /// <summary>
        /// Forwards a locate request only if more than LOCATE_SECTORS_TIMEOUT_MS passed since the
        /// last forwarded one; ignored clicks do not reset the timer.
        /// </summary>
        private void LineOnLocateSector(long sector)
        {
            if ((DateTime.Now - this.__LocateSectorsLastClick).TotalMilliseconds > LOCATE_SECTORS_TIMEOUT_MS)
            {
                this.__LocateSectorsLastClick = DateTime.Now;
                this.LocateSector?.Invoke(sector);
            }
        }

        /// <summary>
        /// A click on a caption line switches to tab 0 and selects the root template that starts at
        /// that line's offset.
        /// </summary>
        private void CaptionLineWithTemplateWasChecked(object sender, EventArgs eventArgs)
        {
            if (!ShowTemplates)
            {
                return;
            }

            __TabControl.SelectedIndex = 0;
            long lineOffset = (sender as HexEditorLine)!.LineOffset;
            DataControl.SelectRootTemplateByOffset(lineOffset);
        }

        /// <summary>
        /// Column 1 is a 4-unit gap column and column 2 the templates panel; hidden templates
        /// collapse both to zero, while the shown panel's width is set elsewhere from
        /// TemplatesPanelWidth.
        /// </summary>
        private void UpdateColumnsWidthIfNeeded()
        {
            if (!ShowTemplates)
            {
                MainGrid.ColumnDefinitions[1].Width = new GridLength(0);
                MainGrid.ColumnDefinitions[2].Width = new GridLength(0);
                MainGrid.ColumnDefinitions[2].MinWidth = 0;
                return;
            }

            MainGrid.ColumnDefinitions[1].Width = new GridLength(4);
            MainGrid.ColumnDefinitions[2].MinWidth = 180;
        }

        /// <summary>
        /// Picks the offset-column width in hex digits from the data size: for c = 2..8 the
        /// threshold is 2L &lt;&lt; (8*c), and the first threshold the count is below gives 2*c
        /// digits.
        /// </summary>
        private byte CalculateOffsetSectionSize(ulong bytesCount)
        {
            for (byte c = 2; c < 9; c++)
            {
                // For 100,000 bytes, c = 2 gives 2 << 16 = 131,072, so 4 digits; for 1,000,000
                // bytes c = 3 gives 2 << 24 = 33,554,432, so 6 digits.
                if (bytesCount < (ulong)(2L << 8 * c))
                {
                    return (byte)(c * 2);
                }
            }

            // Counts past every threshold fall through to 16 digits.
            return BYTES_PER_LINE;
        }

        #endregion

        #region Properties

        public static Thickness InternalScrollBarMargin => new Thickness(0, -CharSize.Height, 0, 0);

        public bool IsMbr
        {
            get { return __IsMbr; }
            set { __IsMbr = value; }
        }

        public ParsedDataControl DataControl => __ParsedDataControl;

        public DataInspector DataInspector => __DataInspector;

        /// <summary>
        /// Holds every edited byte keyed by absolute offset; reads elsewhere check it before the
        /// source, and DataWasSaved empties it.
        /// </summary>
        public WriteCache WriteCache { get; } = new WriteCache();

        public double ControlVisulHeight
        {
            get { return (double)GetValue(ControlVisulHeightProperty); }
            set { SetValue(ControlVisulHeightProperty, value); }
        }

        /// <summary>
        /// Assigning a source recomputes the geometry and replaces all three selections, so any
        /// previous selection is lost.
        /// </summary>
        public IDataSource DataSource
        {
            get { return __DataSource; }
            set
            {
                __DataSource = value;
                if (value != null)
                {
                    // Disk sources scroll through the custom scrollbar: the predefined-data scroll
                    // host is emptied and hidden, and Lines moves into ScrollbarOwnerGrid once.
                    if (value is DiskData)
                    {
                        PredefinedDataScrollBar.Content = null;
                        PredefinedDataScrollBar.Visibility = Visibility.Collapsed;
                        if (!ScrollbarOwnerGrid.Children.Contains(Lines))
                        {
                            ScrollbarOwnerGrid.Children.Add(Lines);
                        }
                    }

                    // Reading SectorSize and BytesPerLine below requires the new source, which is
                    // why this runs after the field is set.
                    OffsetSectionSize = CalculateOffsetSectionSize(value.BytesCount);
                    // Ceiling division; 512/16 gives 32, while 520/16 gives 32 remainder 8, so 33.
                    __LinesPerSector = SectorSize % BytesPerLine == 0
                        ? SectorSize / BytesPerLine
                        : SectorSize / BytesPerLine + 1;

                    // Must be recomputed with __LinesPerSector, as GetRealLineNumber reads only
                    // this ratio.
                    __RealLinesToVisualLinesRatio = (double)__LinesPerSector / (__LinesPerSector + 1L);

                    // New selections are empty; the MAX_LINES_COUNT argument is converted to a
                    // visual line first.
                    __Selection = new Selection(GetVisualLineNumber(MAX_LINES_COUNT));
                    // The inspector hook is attached only if ShowTemplates is already true at this
                    // moment; it pushes up to 8 bytes and the start offset of each new selection
                    // to DataInspector.
                    if (ShowTemplates)
                    {
                        __Selection.OnSelectionChanged += () =>
                        {
                            DataInspector.SelectionBytes = this.GetBytesAfterSelection(8);
                            DataInspector.CurrentOffset = DataSource == null
                                ? 0
                                : GetSelectionOffset(__Selection, start: true);
                        };
                    }

                    __TemplateSelection = new Selection(GetVisualLineNumber(MAX_LINES_COUNT));
                    __HoverSelection = new Selection(GetVisualLineNumber(MAX_LINES_COUNT));
                    // The finder type depends on the source, so it is rebuilt with every new
                    // source.
                    InitializeFinder();
                }

                // Called even for a null source; it returns early unless the source is a DiskData.
                SetScrollBarProperties();
            }
        }

        /// <summary>
        /// Dereferences the current source, so this and every geometry helper built on it need a
        /// DataSource.
        /// </summary>
        public uint SectorSize => __DataSource.SectorSize;

        public byte BytesPerLine => BYTES_PER_LINE;

        public Brush ModifiedBrush
        {
            get { return (Brush)GetValue(ModifiedBrushProperty); }
            set { SetValue(ModifiedBrushProperty, value); }
        }

        public Brush HexSelectionBrush
        {
            get { return (Brush)GetValue(HexSelectionBrushProperty); }
            set { SetValue(HexSelectionBrushProperty, value); }
        }

        public Brush DataSelectionBrush
        {
            get { return (Brush)GetValue(DataSelectionBrushProperty); }
            set { SetValue(DataSelectionBrushProperty, value); }
        }

        public Brush SectorCaptionBackground
        {
            get { return (Brush)GetValue(SectorCaptionBackgroundProperty); }
            set { SetValue(SectorCaptionBackgroundProperty, value); }
        }

        public Brush SectorCaptionForeground
        {
            get { return (Brush)GetValue(SectorCaptionForegroundProperty); }
            set { SetValue(SectorCaptionForegroundProperty, value); }
        }

        public bool DrawDataRepresentation
        {
            get { return (bool)GetValue(DrawDataRepresentationProperty); }
            set { SetValue(DrawDataRepresentationProperty, value); }
        }

        /// <summary>
        /// WPF bindings call SetValue directly and skip this setter, which is why
        /// OnShowTemplatesChanged assigns the property again to get the column update.
        /// </summary>
        [Bindable(true)]
        public bool ShowTemplates
        {
            get { return (bool)GetValue(ShowTemplatesProperty); }
            set
            {
                SetValue(ShowTemplatesProperty, value);
                UpdateColumnsWidthIfNeeded();
            }
        }

        /// <summary>
        /// The stored width is applied to column 2 only while templates are shown; otherwise the
        /// column stays at zero.
        /// </summary>
        public long TemplatesPanelWidth
        {
            get { return (long)GetValue(TemplatesPanelWidthProperty); }
            set
            {
                SetValue(TemplatesPanelWidthProperty, value);
                if (ShowTemplates)
                {
                    MainGrid.ColumnDefinitions[2].Width = new GridLength(value);
                }
            }
        }

        public bool ReadOnlyMode
        {
            get { return (bool)GetValue(ReadOnlyModeProperty); }
            set { SetValue(ReadOnlyModeProperty, value); }
        }

        public bool ImagingMode
        {
            get { return (bool)GetValue(ImagingModeProperty); }
            set { SetValue(ImagingModeProperty, value); }
        }

        /// <summary>
        /// True while any edited byte is waiting in the cache.
        /// </summary>
        public bool HasModifiedValues => this.WriteCache.Size != 0;

        public SignatureFinder SignatureFinder
        {
            get { return __SignatureFinder; }
            set { __SignatureFinder = value; }
        }

        public HexEditorFinder HexEditorFinder { get; private set; }

        public ITemplateProperties TemplateProperties { get; set; }

        public uint LinesPerContainer
        {
            get { return __LinesPerContainer; }
            set { __LinesPerContainer = value; }
        }

        /// <summary>
        /// Index of the first sector in the current view by integer division: FromOffset 1536 with
        /// 512-byte sectors gives 3.
        /// </summary>
        public long DataStartsFrom => (long)(DataSource.FromOffset / SectorSize);

        /// <summary>
        /// Mirrors the value onto the scrollbar only when it differs, and only once the scrollbar
        /// has been found.
        /// </summary>
        private double LastScrollbarValue
        {
            get { return __LastScrollbarValue; }
            set
            {
                if (LastScrollbarValue != value)
                {
                    __LastScrollbarValue = value;
                    if (__ScrollBar != null)
                    {
                        __ScrollBar.Value = value;
                    }
                }
            }
        }

        public long LinesPerSector => __LinesPerSector;

        /// <summary>
        /// Receives the selected bytes, the selection start offset (plus FromOffset for predefined
        /// data) and the end offset; null disables the hash command and omits its menu item.
        /// </summary>
        public Func<byte[], ulong, ulong, Window> CalculateHashWindowFactory { get; set; }

        internal LinesPool LinesPool => __LinesPool;

        /// <summary>
        /// Also updates the header line; callers must rebuild the element table and data mapping,
        /// which OnDataChanged and ApplyChanges do.
        /// </summary>
        internal byte OffsetSectionSize
        {
            get { return __OffsetSectionSize; }
            set
            {
                __OffsetSectionSize = value;
                OffsetCaptionLine.OffsetSectionSize = value;
            }
        }

        /// <summary>
        /// StartFinder calls this without a null check, so it must be assigned before a search;
        /// returning false cancels the search.
        /// </summary>
        public Func<bool> PrepareDeviceForReading { get; set; }

        #endregion

        /// <summary>
        /// The context menu is built here rather than in the constructor, so it sees
        /// CalculateHashWindowFactory as assigned by then.
        /// </summary>
        private void HexEditorContainer_Loaded(object sender, RoutedEventArgs e)
        {
            CreateContextMenu();
            DataInspector.InvalidateVisible();
            // Runs HexEditorContainer_Update once per rendered frame until Unloaded.
            CompositionTarget.Rendering += this.HexEditorContainer_Update;
        }

        private void HexEditorContainer_Unloaded(object sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering -= this.HexEditorContainer_Update;
        }

        /// <summary>
        /// Per-frame poll: resizes the scrollbar, refills lines when the source reports new data,
        /// and repaints captions.
        /// </summary>
        private void HexEditorContainer_Update(object sender, EventArgs e)
        {
            if (DataSource is null)
            {
                return;
            }

            SetScrollBarProperties();
            if (DataSource.IsDataChanged && DataSource.Data is not null && DataSource.Data.Length != 0)
            {
                // While a search runs, IsDataChanged stays set, so the refill happens on the first
                // frame after the search stops.
                if (this.HexEditorFinder?.IsStarted != true)
                {
                    // Predefined data may start mid-stream, so the offset width covers FromOffset
                    // + BytesCount and the template roots are reset for the new bytes.
                    if (DataSource is PredefinedData data)
                    {
                        OffsetSectionSize = CalculateOffsetSectionSize(data.FromOffset + data.BytesCount);
                        DataControl.InitializeRootCollection();
                    }

                    DataSource.IsDataChanged = false;
                    OnDataChanged();
                }
            }

            // Captions are invalidated each frame regardless of whether data changed.
            __Lines.Where(line => line is CaptionLine)
                .Cast<CaptionLine>()
                .ToList()
                .ForEach(line => line.InvalidateVisual());
        }

        /// <summary>
        /// Looks up the scrollbar by name; SetScrollBarProperties retries this while __ScrollBar is
        /// still null.
        /// </summary>
        private void InitializeCustomScrollBar()
        {
            if (ScrollbarOwnerGrid?.FindName(nameof(VerticalScrollBar)) is ScrollBar bar)
            {
                __ScrollBar = bar;
            }
        }

        #region Command Handlers

        /// <summary>
        /// Проверка на возможность выполнения команды копирования.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void CanCopy(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !this.NothingSelected(__Selection);
        }

        /// <summary>
        /// Загрузка данных в буфер обмена.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void CopyData(object sender, ExecutedRoutedEventArgs e)
        {
            // Puts the raw bytes under the custom "ByteData" format, which paste reads, and a hex
            // string as plain text; pasting accepts only the former.
            byte[] selectedBytes = GetSelectedData();
            string hexString = HexEditorHelper.GetHexString(selectedBytes);
            DataObject dataObject = new DataObject();
            dataObject.SetData("ByteData", selectedBytes);
            dataObject.SetData(DataFormats.Text, hexString);
            System.Windows.Clipboard.SetDataObject(dataObject);
        }

        /// <summary>
        /// Проверка на возможность выполнения команды вставки из буфера обмена.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void CanPaste(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ReadOnlyMode)
            {
                e.CanExecute = false;
                return;
            }

            // Paste needs "ByteData" on the clipboard and a selection, since pasted bytes start at
            // the selection start.
            e.CanExecute = System.Windows.Clipboard.ContainsData("ByteData") &&
                           !this.NothingSelected(__Selection);
        }

        /// <summary>
        /// Вставка данных из буфера обмена.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void PasteData(object sender, ExecutedRoutedEventArgs e)
        {
            if (!System.Windows.Clipboard.ContainsData("ByteData"))
            {
                return;
            }

            byte[] bytes = (byte[])((System.Windows.Clipboard.GetDataObject() as DataObject)!).GetData("ByteData");
            // A BAD sector raises DiskException before anything is cached; OverflowException means
            // the cache refused a byte, and bytes written before that stay in the cache.
            try
            {
                PasteData(bytes);
            }
            catch (DiskException)
            {
                System.Windows.MessageBox.Show(Str.Get("MB_ErrorPasteInBadSector"),
                    Str.Get("MB_Caption_Error"), MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
            catch (OverflowException)
            {
                this.OnOverflowed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Проверка на возможность выполнения команды отката последнего действия.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void CanUndo(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ReadOnlyMode)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = __UndoStack.Count > 0;
        }

        /// <summary>
        /// Откат последнего действия.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void Undo(object sender, ExecutedRoutedEventArgs e)
        {
            // Undo rewrites each byte of the popped action with its earlier value, then repaints
            // and moves the caret.
            UndoRedoAction action = __UndoStack.Pop();

            HashSet<int> updatedLines = new HashSet<int>();
            for (ulong i = 0; i < action.Count; i++)
            {
                long currentLine = (long)((action.StartOffset + i) / BytesPerLine);
                byte currentByte = (byte)((action.StartOffset + i) % BytesPerLine);
                long visualLine = GetVisualLineNumber(currentLine);
                // The source byte is passed along with the restored value for each offset.
                this.WriteCache.TrySetValue(action.StartOffset + i, action.PreviousValues[i],
                    DataSource.GetByte(action.StartOffset + i));
                // Turns the absolute visual line into an index relative to the first shown line;
                // bytes outside 0..LinesPerContainer-1 are cached but not repainted here.
                int internalLine = (int)(visualLine - GetVisualLineNumber(DataStartsFrom / BytesPerLine));
                if (internalLine >= 0 && internalLine < LinesPerContainer)
                {
                    (__Lines[internalLine] as DataLine)?.SetModified(__DataVisualMapping[currentByte],
                        action.PreviousValues[i]);
                    updatedLines.Add(internalLine);
                }
            }

            // The constructor takes (offset, previous, new), as in SetElementModified; swapping
            // them means Redo's PreviousValues are the values this undo removed.
            UndoRedoAction reverseAction =
                new UndoRedoAction(action.StartOffset, action.NewValues, action.PreviousValues);
            __RedoStack.Push(reverseAction);

            // The caret returns to the first byte of the undone range.
            long lastVisualLine = GetVisualLineNumber((long)(action.StartOffset / BytesPerLine));
            byte lastVisualByte = (byte)(action.StartOffset % BytesPerLine);
            MoveSelection(lastVisualLine, lastVisualByte);
            // Re-reads disk data so every visible line redraws from source plus cache.
            InvalidateVisibleLines();
            // An undo can touch bytes 510–511, so the signature state is reported again.
            CheckMbrAfterSectorModified();
        }

        /// <summary>
        /// Проверка на возможность выполнения команды восстановления отменённого действия.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void CanRedo(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ReadOnlyMode)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = __RedoStack.Count > 0;
        }

        /// <summary>
        /// Восстановление отменённого действия.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void Redo(object sender, ExecutedRoutedEventArgs e)
        {
            // Mirror of Undo: because Undo pushed the action with swapped arrays, writing
            // PreviousValues here puts the redone values back.
            UndoRedoAction action = __RedoStack.Pop();

            HashSet<int> updatedLines = new HashSet<int>();
            for (ulong i = 0; i < action.Count; i++)
            {
                long currentLine = (long)((action.StartOffset + i) / BytesPerLine);
                byte currentByte = (byte)((action.StartOffset + i) % BytesPerLine);
                long visualLine = GetVisualLineNumber(currentLine);
                this.WriteCache.TrySetValue(action.StartOffset + i, action.PreviousValues[i],
                    DataSource.GetByte(action.StartOffset + i));
                int internalLine = (int)(visualLine - GetVisualLineNumber(DataStartsFrom / BytesPerLine));
                if (internalLine >= 0 && internalLine < LinesPerContainer)
                {
                    (__Lines[internalLine] as DataLine)?.SetModified(__DataVisualMapping[currentByte],
                        action.PreviousValues[i]);
                    updatedLines.Add(internalLine);
                }
            }

            // Swapping again restores the original orientation, so a later Undo behaves as the
            // first one did.
            UndoRedoAction reverseAction =
                new UndoRedoAction(action.StartOffset, action.NewValues, action.PreviousValues);
            __UndoStack.Push(reverseAction);

            // Places the caret from the end of the redone range; a last byte in column 15 wraps to
            // element 0 of the next visual line.
            long lastVisualLine = GetVisualLineNumber((long)((action.StartOffset + action.Count) / BytesPerLine));
            byte lastVisualByte = (byte)((action.StartOffset + action.Count - 1) % BytesPerLine);
            if (lastVisualByte == BYTES_PER_LINE - 1)
            {
                lastVisualByte = 0;
                lastVisualLine++;
            }

            MoveSelection(lastVisualLine, lastVisualByte);
            InvalidateVisibleLines();
            CheckMbrAfterSectorModified();
        }

        /// <summary>
        /// Проверка на возможность выполнения команды расчёта хеш-суммы выделенной области.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void CanCalculateHash(object sender, CanExecuteRoutedEventArgs e)
        {
            // Hashing needs a window factory and a non-empty selection.
            e.CanExecute = CalculateHashWindowFactory != null && __Selection != null && !__Selection.IsClear();
        }

        /// <summary>
        /// Расчёт хеш-суммы выделенной области.
        /// </summary>
        /// <param name="sender">Отправитель.</param>
        /// <param name="e">Аргументы события.</param>
        private void CalculateHash(object sender, ExecutedRoutedEventArgs e)
        {
            (CalculateHashWindowFactory).Invoke(this.GetSelectedData(),
                GetSelectionOffset(__Selection, start: true) +
                (DataSource is PredefinedData
                    ? ((PredefinedData)DataSource).FromOffset
                    : 0UL),
                GetSelectionOffset(__Selection, start: false)).ShowDialog();
        }

        #endregion

        /// <summary>
        /// Adds a root template at an offset unless match is null or that offset already has one;
        /// DataWasSaved calls it once per template sector.
        /// </summary>
        internal void InitializeTemplates(long offset, ITemplateNode match)
        {
            if (match == null)
            {
                return;
            }

            if (DataControl.ContainTemplateByOffset(offset))
            {
                return;
            }

            // Handlers are removed before being added so repeated initialisation leaves one
            // subscription each.
            DataControl.InitializeParsedDataControl(match, offset);
            DataControl.SelectTemplateItem -= this.SelectHexEditorByTemplate;
            DataControl.SelectTemplateItem += this.SelectHexEditorByTemplate;
            DataControl.LinkTemplateWasClicked -= this.ParsedDataControlOnLinkTemplateWasClicked;
            DataControl.LinkTemplateWasClicked += this.ParsedDataControlOnLinkTemplateWasClicked;
        }

        private void ParsedDataControlOnLinkTemplateWasClicked(object[] args)
        {
            // The link target is expected as a boxed long in args[0]; any other value becomes 0.
            long LinkOffset = (args[0] as long?).GetValueOrDefault();
            TemplateLinkClicked?.Invoke(new object[] { LinkOffset });
        }

        /// <summary>
        /// Selects the bytes of the chosen template field: offset/16 is used as the real line and
        /// the end is offset + length.
        /// </summary>
        private void SelectHexEditorByTemplate(object sender, object eventArgs)
        {
            ulong offset = DataControl.SelectedTemplateInfo.Offset;
            uint selectedValueLength = DataControl.SelectedTemplateInfo.SelectedValueLength;
            if (selectedValueLength < 0U)
            {
                selectedValueLength = 0;
            }

            long startLine = GetVisualLineNumber((long)(offset / BytesPerLine));
            long endLine = GetVisualLineNumber((long)(offset + selectedValueLength) / BytesPerLine);
            sbyte startElement = (sbyte)(offset % BytesPerLine);
            sbyte endElement = (sbyte)((offset + selectedValueLength) % BytesPerLine);
            // The template selection shows the range, while the user caret moves to its first
            // byte.
            __TemplateSelection.SetSelection(startLine, startElement, endLine, endElement, setEndToLast: true);
            MoveSelection(startLine, startElement);
            ApplySelection(SelectionType.Template);
            Autoscroll(startLine);
        }

        /// <summary>
        /// Showing or hiding the text column changes the length of the element table, so it is
        /// rebuilt and the header told.
        /// </summary>
        private static void OnDrawDataRepresentationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            HexEditorContainer instance = d as HexEditorContainer;
            if (instance is null)
            {
                return;
            }

            instance.BuildElementToByteTable();
            instance.OffsetCaptionLine.DrawDataRepresentation = instance.DrawDataRepresentation;
        }

        /// <summary>
        /// Property-system callback: mirrors the value through the CLR setter for the column
        /// update, then sets column 2 to the stored width.
        /// </summary>
        private static void OnShowTemplatesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            HexEditorContainer instance = d as HexEditorContainer;
            bool isEnabled = (bool)e.NewValue;
            if (instance is null)
            {
                return;
            }

            // Bindings bypass the CLR setter, so it is called here to run
            // UpdateColumnsWidthIfNeeded.
            instance.ShowTemplates = isEnabled;
            instance.MainGrid.ColumnDefinitions[2].Width = new GridLength(instance.TemplatesPanelWidth);
            // When enabled, the stored width stays on column 2; when disabled, captions are
            // rewired and the column is zeroed after the width set just above.
            if (isEnabled)
            {
                return;
            }

            instance.InvalidateVisual();
            instance.ApplyEventForCaptionLines();
            instance.MainGrid.ColumnDefinitions[2].Width = new GridLength(0);
        }

        /// <summary>
        /// Rebuilds both column maps and repaints the header; needed after the offset width or data
        /// representation changes outside a refill.
        /// </summary>
        public void ApplyChanges()
        {
            BuildElementToByteTable();
            BuildDataMapping();
            OffsetCaptionLine.InvalidateVisual();
        }

        /// <summary>
        /// Refills the visible lines from the source and restores maps, caption handlers and
        /// selections on the new lines.
        /// </summary>
        private void OnDataChanged()
        {
            byte[] bytes;
            // A disk read that returned fewer bytes than ReadCount is replaced by a zero-filled
            // buffer of ReadCount bytes, so the layout keeps a full screen.
            if (DataSource.Data != null && DataSource.Data.Length != 0 &&
                (!(DataSource is DiskData data) || data.Data.Length == data.ReadCount))
            {
                bytes = DataSource.Data;
            }
            else
            {
                bytes = new byte[((DataSource as DiskData)!).ReadCount];
            }

            __HexEditorControl.FillWithLines(bytes, DataSource.FromOffset, default);
            SetScrollBarProperties();
            BuildDataMapping();
            BuildElementToByteTable();
            DataControl.ApplyChangedAfterFilling();
            ApplyEventForCaptionLines();
            // Selections are applied last because SelectRange reads __DataVisualMapping, which is
            // rebuilt just above.
            ApplySelection(SelectionType.Template);
            ApplySelection();
        }

        /// <summary>
        /// Runs on a background thread started by OnMouseMove; each step is posted to the UI
        /// dispatcher every 200 ms until the autoscroll flag is cleared.
        /// </summary>
        private void SlowlyScrollDown()
        {
            while (__IsMouseAutoscroll)
            {
                // BeginInvoke is needed because the scrollbar and data source belong to the UI
                // thread.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ScrollDown));
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Moves the scrollbar by SmallChange and runs the scroll handler as a thumb move so
        /// FromOffset follows; it stops before reaching Maximum.
        /// </summary>
        private void ScrollDown()
        {
            if (__ScrollBar.Value + __ScrollBar.SmallChange < __ScrollBar.Maximum)
            {
                __ScrollBar.Value += __ScrollBar.SmallChange;
                this.VerticalScrollBar_Scroll(__ScrollBar,
                    new ScrollEventArgs(ScrollEventType.ThumbPosition, __ScrollBar.Value));
            }
        }

        private void SlowlyScrollUp()
        {
            while (__IsMouseAutoscroll)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ScrollUp));
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Mirror of ScrollDown; the strict check stops it above 0.
        /// </summary>
        private void ScrollUp()
        {
            if (__ScrollBar.Value - __ScrollBar.SmallChange > 0)
            {
                __ScrollBar.Value -= __ScrollBar.SmallChange;
                this.VerticalScrollBar_Scroll(__ScrollBar,
                    new ScrollEventArgs(ScrollEventType.ThumbPosition, __ScrollBar.Value));
            }
        }

        #region Mouse Handlers

        /// <summary>
        /// CanExecute handler that enables its command unconditionally.
        /// </summary>
        private void CanExecute_Always(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Handles drag selection: inside the inner area it extends the selection, while near the
        /// top or bottom edge it starts a background autoscroll thread.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton != MouseButtonState.Pressed || !__SelectingWithMouse)
            {
                return;
            }

            Point currentPosition = e.GetPosition(Lines);
            // The active area is inset 10 pixels from top and bottom; the bands outside it trigger
            // autoscroll.
            Rect availableRegion = new Rect(0.0, 10.0, Lines.RenderSize.Width,
                Lines.RenderSize.Height - 20.0);

            if (availableRegion.Contains(currentPosition))
            {
                long visualLine = GetVisualLineNumberFromPosition(currentPosition.Y);
                int element = GetByteNumber(currentPosition.X);
                // For disk sources, dragging past the end of data is clamped to the line holding
                // the last byte.
                if (!(DataSource is PredefinedData) &&
                    GetOffsetFromRealLineNumber(GetRealLineNumber(visualLine)) >= DataSource.BytesCount)
                {
                    visualLine = GetVisualLineNumberFromOffset(DataSource.BytesCount - 1);
                }

                // With an anchor from the button press, the range runs between anchor and pointer;
                // without one, the selection's moving end follows the pointer.
                ValueTuple<long, sbyte> lastMouseClick = __LastMouseClick;
                long clickLine = lastMouseClick.Item1;
                sbyte clickElement = lastMouseClick.Item2;
                if (clickLine == -1 && clickElement == -1)
                {
                    ExtendSelection(visualLine, element);
                }
                else
                {
                    ExtendSelectionFromMouseClick(visualLine, element);
                }

                ApplySelection();
                return;
            }

            // The flag check lets only one autoscroll thread start until the pointer returns or
            // the button is released.
            if (__IsMouseAutoscroll)
            {
                return;
            }

            // At or below the bottom 10-pixel band the view scrolls down; at or above the top band
            // it scrolls up.
            if (currentPosition.Y >= Lines.RenderSize.Height - 10.0)
            {
                EnableAutoScrolling(true);
                Thread thread = new Thread(SlowlyScrollDown);
                thread.Start();
                return;
            }

            if (currentPosition.Y <= 10.0)
            {
                EnableAutoScrolling(true);
                Thread thread = new Thread(SlowlyScrollUp);
                thread.Start();
            }
        }

        /// <summary>
        /// Starts a click or drag selection; the click must fall inside the lines area and, for
        /// disk sources, before the end of data.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point currentPosition = e.GetPosition(Lines);
            Rect availableRegion = new Rect(Lines.RenderSize);
            if (!availableRegion.Contains(currentPosition))
            {
                return;
            }

            if (DataSource is null)
            {
                return;
            }

            long visualLine = GetVisualLineNumberFromPosition(currentPosition.Y);
            int element = GetByteNumber(currentPosition.X);
            if (!(DataSource is PredefinedData) &&
                GetOffsetFromRealLineNumber(GetRealLineNumber(visualLine)) >= DataSource.BytesCount)
            {
                return;
            }

            // Shift-click extends the selection and anchors the drag at the end opposite the
            // caret: if the caret is at End, Start becomes the anchor, otherwise End does.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                ExtendSelection(visualLine, element);
                __LastMouseClick = __Selection.LastLine == __Selection.EndLine &&
                                   __Selection.LastElement == __Selection.EndElement
                    ? new ValueTuple<long, sbyte>(__Selection.StartLine, __Selection.StartElement)
                    : new ValueTuple<long, sbyte>(__Selection.EndLine, __Selection.EndElement);
            }
            else
            {
                MoveSelection(visualLine, element);
                __LastMouseClick = new ValueTuple<long, sbyte>(visualLine, (sbyte)element);
            }

            ApplySelection();
            __SelectingWithMouse = true;
            // Takes keyboard focus so the key and text handlers receive input after a click.
            if (!Equals(Keyboard.FocusedElement, this))
            {
                Keyboard.Focus(this);
            }
        }


        /// <summary>
        /// Ends the drag: the anchor resets to (-1, -1) and OnMouseMove stops extending.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            __LastMouseClick = new ValueTuple<long, sbyte>(-1L, -1);
            __SelectingWithMouse = false;
        }

        /// <summary>
        /// Opens the context menu; a click outside the current selection first moves the caret
        /// there, and the menu opens only when each sector under the selection is READY.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            Point currentPosition = e.GetPosition(Lines);
            Rect availableRegion = new Rect(Lines.RenderSize);
            if (!availableRegion.Contains(currentPosition))
            {
                return;
            }

            if (DataSource is null)
            {
                return;
            }

            long visualLine = GetVisualLineNumberFromPosition(currentPosition.Y);
            long realLine = GetRealLineNumber(visualLine);
            int element = GetByteNumber(currentPosition.X);
            if (GetOffsetFromRealLineNumber(realLine) >= DataSource.BytesCount && !(DataSource is PredefinedData))
            {
                return;
            }

            // Positions are compared linearly as real line * 16 + element; visual lines cannot be
            // compared this way because captions sit between sectors.
            long realPosition = realLine * BytesPerLine + element;
            long startPosition = GetRealLineNumber(__Selection.StartLine) * BytesPerLine + __Selection.StartElement;
            long endPosition = GetRealLineNumber(__Selection.EndLine) * BytesPerLine + __Selection.EndElement;
            if (realPosition < startPosition || realPosition > endPosition)
            {
                MoveSelection(visualLine, element);
            }

            HashSet<long> lbas = InclusiveRange(GetRealLineNumber(__Selection.StartLine) / LinesPerSector,
                GetRealLineNumber(__Selection.EndLine) / LinesPerSector).ToHashSet();
            if (lbas.Any(lba => DataSource.GetSectorState(lba) != SectorState.READY))
            {
                return;
            }

            __ContextMenu.PlacementTarget = this;
            __ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Releasing the button anywhere while the mouse is captured stops autoscroll.
        /// </summary>
        private void PreviewMouseUpOutsideCapturedElement(object sender, MouseButtonEventArgs e)
        {
            EnableAutoScrolling(false);
        }

        /// <summary>
        /// While captured, a pointer back inside the inset area stops autoscroll, so drag selection
        /// resumes in OnMouseMove.
        /// </summary>
        private void CapturedMouseMove(object sender, MouseEventArgs e)
        {
            if (IsMouseCaptured)
            {
                Point currentPosition = e.GetPosition(Lines);
                Rect topRegion = new Rect(0.0, 10.0, Lines.RenderSize.Width,
                    Lines.RenderSize.Height - 20.0);
                if (topRegion.Contains(currentPosition))
                {
                    EnableAutoScrolling(false);
                }
            }
        }

        #endregion

        #region Key Handlers

        /// <summary>
        /// Moves or extends the caret with arrow, page, Home and End keys; nothing happens while
        /// the inspector owns key handling or in imaging mode.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (DataInspector.IsBlockHexEditorKeyHandle)
            {
                return;
            }

            if (ImagingMode)
            {
                return;
            }

            // Exact comparisons: Shift+Ctrl sets neither flag, so Shift+Ctrl+Home acts as a plain
            // Home move.
            bool extend = e.KeyboardDevice.Modifiers == ModifierKeys.Shift;
            bool ctrl = e.KeyboardDevice.Modifiers == ModifierKeys.Control;
            HexEditorSelectionDirection direction = HexEditorSelectionDirection.None;
            switch (e.Key)
            {
                case Key.Left:
                    direction = HexEditorSelectionDirection.Left;
                    e.Handled = true;
                    break;
                case Key.Up:
                    direction = HexEditorSelectionDirection.Up;
                    e.Handled = true;
                    break;
                case Key.Right:
                    direction = HexEditorSelectionDirection.Right;
                    e.Handled = true;
                    break;
                case Key.Down:
                    direction = HexEditorSelectionDirection.Down;
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    direction = HexEditorSelectionDirection.PageUp;
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    direction = HexEditorSelectionDirection.PageDown;
                    e.Handled = true;
                    break;
                case Key.Home:
                    direction = ctrl ? HexEditorSelectionDirection.CtrlHome : HexEditorSelectionDirection.Home;
                    e.Handled = true;
                    break;
                case Key.End:
                    direction = ctrl ? HexEditorSelectionDirection.CtrlEnd : HexEditorSelectionDirection.End;
                    e.Handled = true;
                    break;
                default:
                    return;
            }

            // Only Shift alone extends; every other case moves the caret and collapses the
            // selection.
            if (extend && !ctrl)
            {
                ExtendSelectionToNext(direction);
            }
            else
            {
                MoveSelectionToNext(direction);
            }
        }

        /// <summary>
        /// Typed hex digits edit the byte at the caret one nibble at a time; non-hex text is
        /// ignored.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);
            if (ReadOnlyMode)
            {
                return;
            }

            // "A" parses to 10 with NumberStyles.HexNumber; the read-only check runs before
            // parsing and the inspector check after.
            byte digit = 0;
            if (!byte.TryParse(e.Text, NumberStyles.HexNumber, null, out digit))
            {
                return;
            }

            if (DataInspector.IsBlockHexEditorKeyHandle)
            {
                return;
            }

            // isInput true lets the edit raise MBR change notices; isSemiByte true selects nibble
            // entry.
            ModifyCurrentElement(digit, true, true);
        }

        /// <summary>
        /// Without focus the selection is drawn in grey; lines are invalidated because they read
        /// the brushes when rendering.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            if (__Lines.Count == 0)
            {
                return;
            }

            {
                this.SetGreySelectionBrush();
                for (int i = 0; i < __Lines.Count; i++)
                {
                    __Lines[i].InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Restores the light-blue selection brushes replaced on focus loss.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (__Lines.Count == 0)
            {
                return;
            }

            {
                HexSelectionBrush = Brushes.LightBlue;
                DataSelectionBrush = Brushes.LightBlue;
                for (int i = 0; i < __Lines.Count; i++)
                {
                    __Lines[i].InvalidateVisual();
                }
            }
        }

        #endregion

        #region Events handlers

        private static void OnImagingModeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Keeps the inspector's read-only state in step with this control's.
        /// </summary>
        private static void OnReadOnlyModeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            HexEditorContainer container = obj as HexEditorContainer;
            if (container is null)
            {
                return;
            }

            container.DataInspector.ReadOnlyMode = (bool)e.NewValue;
        }

        /// <summary>
        /// Builds the character-column to byte table; with an 8-digit offset column, cells 0..11
        /// are -1, byte i (i &lt; 8) fills cells 12+3i and 13+3i, byte 8 starts at 37, byte 15 ends
        /// at 59, and text bytes occupy 64..79.
        /// </summary>
        public void BuildElementToByteTable()
        {
            __ElementToByteTable.Clear();
            int internalCount = 0;
            // Offset column plus the gap before the hex column are not bytes.
            for (; internalCount < OffsetSectionSize + SectionOffset; internalCount++)
            {
                __ElementToByteTable.Add(-1);
            }

            for (int i = 0; i < BytesPerLine; i++)
            {
                // Every eighth byte gets a two-cell gap and the others a one-cell gap; the 8 is
                // fixed here, while BuildDataMapping uses BytesPerSubsection.
                if (i > 0 && i % 8 == 0)
                {
                    for (int j = internalCount; j < internalCount + 2; j++)
                    {
                        __ElementToByteTable.Add(-1);
                    }

                    internalCount += 2;
                }
                else if (i > 0)
                {
                    __ElementToByteTable.Add(-1);
                    internalCount++;
                }

                __ElementToByteTable.Add(i);
                __ElementToByteTable.Add(i);
                internalCount += 2;
            }

            // Without the text column the table ends after the hex column, so clicks to the right
            // return -1.
            if (!DrawDataRepresentation)
            {
                return;
            }

            // Four gap cells separate hex and text, then one cell per byte.
            for (int k = internalCount; k < internalCount + 4; k++)
            {
                __ElementToByteTable.Add(-1);
            }

            internalCount += 4;
            for (int l = 0; l < BytesPerLine; l++)
            {
                __ElementToByteTable.Add(l);
            }
        }

        /// <summary>
        /// Records where each byte's hex digits and text character sit; it must produce the same
        /// columns as BuildElementToByteTable so clicks and painting agree.
        /// </summary>
        public void BuildDataMapping()
        {
            __DataVisualMapping.Clear();
            int hexColumn = OffsetSectionSize + SectionOffset;
            int textColumn = 0;
            textColumn += OffsetSectionSize;
            textColumn += SectionOffset;
            // With an 8-digit offset column, text starts at 8 + 4 + 48 + 4 = 64, matching the
            // table.
            textColumn += GetHexStringLength();
            textColumn += SectionOffset;
            for (int j = 0; j < BytesPerLine; j++)
            {
                if (j > 0 && j % BytesPerSubsection == 0)
                {
                    hexColumn += SubsectionOffset;
                }
                else if (j > 0)
                {
                    hexColumn++;
                }

                // Descriptor holds hex start and end columns, text column twice, and the byte
                // number; byte j < 8 lands at 12 + 3j when the offset width is 8.
                HexEditorElementDescriptor descriptor = new HexEditorElementDescriptor(hexColumn, hexColumn + 1, textColumn + j, textColumn + j, j);
                __DataVisualMapping.Add(descriptor);
                hexColumn += 2;
            }
        }

        /// <summary>
        /// Width of the hex column in characters: 16 bytes * 2 digits, 14 single gaps and one
        /// 2-cell group gap give 48.
        /// </summary>
        private int GetHexStringLength()
        {
            int length = 0;
            for (int i = 0; i < BytesPerLine; i++)
            {
                if (i > 0 && i % BytesPerSubsection == 0)
                {
                    length += SubsectionOffset;
                }
                else if (i > 0)
                {
                    length += 1;
                }

                length += 2;
            }

            // An odd number of 8-byte groups adds one character; 16 bytes make two groups, so
            // nothing is added.
            if (BytesPerLine / 8 % 2 != 0)
            {
                length += 1;
            }

            return length;
        }

        /// <summary>
        /// Capturing the mouse keeps move events coming while the pointer is outside the control;
        /// the flag starts or ends the scroll threads' loops.
        /// </summary>
        private void EnableAutoScrolling(bool isEnabled)
        {
            if (isEnabled)
            {
                CaptureMouse();
                __IsMouseAutoscroll = true;
                return;
            }

            ReleaseMouseCapture();
            __IsMouseAutoscroll = false;
        }

        #endregion

        #region Действия с интерфейсом

        /// <summary>
        /// Maps an x position to a byte index through the element table, returning -1 past the end;
        /// a gap cell resolves to the nearer byte by rounding.
        /// </summary>
        private int GetByteNumber(double position)
        {
            double offset = 0;
            int index = (int)((position + offset) / CharSize.Width);
            if (index >= __ElementToByteTable.Count)
            {
                return -1;
            }

            // Cell 14 lies between byte 0 (12–13) and byte 1 (15–16): x/width = 14.3 rounds to 14,
            // is stepped back to 13 and gives byte 0, while 14.7 rounds to 15 and gives byte 1.
            if (__ElementToByteTable[index] == -1)
            {
                int newIndex = (int)Math.Round((position + offset) / CharSize.Width);
                if (newIndex == index && newIndex > 0)
                {
                    newIndex--;
                }

                if (newIndex >= __ElementToByteTable.Count)
                {
                    newIndex = __ElementToByteTable.Count - 1;
                }

                if (__ElementToByteTable[newIndex] != -1)
                {
                    return __ElementToByteTable[newIndex];
                }

                if (newIndex < index && index < __ElementToByteTable.Count)
                {
                    return __ElementToByteTable[index + 1];
                }

                if (newIndex > index && index > 0)
                {
                    return __ElementToByteTable[index - 1];
                }
            }

            return __ElementToByteTable[index];
        }

        #endregion

        #region Расчёт визуальных значений

        /// <summary>
        /// Visible line count from the height of the grid two levels up minus 30 pixels; the
        /// control's parent's parent must be a Grid, or this throws.
        /// </summary>
        public long GetLinesCountFromVisibleControlRegion()
        {
            return (long)((((FrameworkElement)(((FrameworkElement)base.Parent).Parent as Grid)).ActualHeight - 30.0) /
                          CharSize.Height);
        }

        private int GetLineNumberFromVisualLine(long visual)
        {
            long offset = this.GetCaptionVisualLineNumberIfPreviousIsCaption(
                GetRealLineNumberFromOffset(
                    (ulong)(DataSource is DiskData data
                        ? (long)data.FromOffset
                        : 0L)));
            long internalLineNumber = visual - offset;
            if (internalLineNumber < __Lines.Count && internalLineNumber >= 0)
            {
                return (int)internalLineNumber;
            }

            return -1;
        }

        private long GetVisualLineFromLineNumber(int lineNumber)
        {
            long offset =
                GetVisualLineNumberFromOffset((ulong)(DataSource is DiskData data ? (long)data.FromOffset : 0L));
            return lineNumber + offset;
        }

        /// <summary>
        /// Row under a y position plus the visual line at the top of the view; with 512-byte
        /// sectors and FromOffset 1024, the top is visual 66, so row 4 is visual 70.
        /// </summary>
        public long GetVisualLineNumberFromPosition(double position)
        {
            long lineNumber = (long)(position / CharSize.Height);
            long offset = this.GetCaptionVisualLineNumberIfPreviousIsCaption(
                GetRealLineNumberFromOffset((ulong)(DataSource is DiskData data
                    ? (long)data.FromOffset
                    : 0L)));
            return lineNumber + offset;
        }

        /// <summary>
        /// Adds one caption per sector up to and including this line's sector: with 32 lines per
        /// sector, real 0 becomes 1, real 31 becomes 32 and real 32 becomes 34, since 33 is sector
        /// 1's caption.
        /// </summary>
        public long GetVisualLineNumber(long realLineNumber)
        {
            long count = realLineNumber / LinesPerSector + 1L;
            return realLineNumber + count;
        }

        /// <summary>
        /// Like GetVisualLineNumber, but the first data line of a sector returns its caption: real
        /// 32 gives 34, and 33 is a caption, so 33.
        /// </summary>
        public long GetCaptionVisualLineNumberIfPreviousIsCaption(long realLineNumber)
        {
            long captionsCount = realLineNumber / LinesPerSector + 1L;
            long visualLineNumber = realLineNumber + captionsCount;
            if (IsCaptionLine(visualLineNumber - 1))
            {
                visualLineNumber--;
            }

            return visualLineNumber;
        }

        /// <summary>
        /// Floors visual * L/(L+1); caption lines map onto the first line of their sector, so
        /// callers screen them out with IsCaptionLine first.
        /// </summary>
        public long GetRealLineNumber(long visualLineNumber)
        {
            return (long)(visualLineNumber * __RealLinesToVisualLinesRatio);
        }

        /// <summary>
        /// Captions are the visual lines that are multiples of L+1: 0, 33, 66 for 512-byte sectors.
        /// </summary>
        public bool IsCaptionLine(long visualLineNumber)
        {
            return visualLineNumber % (__LinesPerSector + 1) == 0;
        }

        public long GetRealLineNumberFromOffset(ulong offset)
        {
            var sector = offset / SectorSize;
            uint lineInSector = (uint)((offset % SectorSize) / BytesPerLine);
            return (long)(sector * (ulong)__LinesPerSector + lineInSector);
        }

        public long GetVisualLineNumberFromOffset(ulong offset)
        {
            return GetVisualLineNumber(GetRealLineNumberFromOffset(offset));
        }

        public ulong GetOffsetFromRealLineNumber(long realLineNumber)
        {
            long sector = realLineNumber / LinesPerSector;
            long internalLineNumber = realLineNumber % LinesPerSector;
            return (ulong)sector * SectorSize + (ulong)internalLineNumber * BytesPerLine;
        }

        /// <summary>
        /// Scrolls only when the line is off screen, unless forced; the target is placed about half
        /// a screen below the top.
        /// </summary>
        private void Autoscroll(long visualLine, bool ignoreSamePage = false)
        {
            if (GetLineNumberFromVisualLine(visualLine) == -1 | ignoreSamePage)
            {
                // Clamped at 0 so lines near the start scroll to the very top.
                long newLineNumber = Math.Max(0L, visualLine - __Lines.Count / 2);
                this.VerticalScrollBar_Scroll(__ScrollBar,
                    new ScrollEventArgs(ScrollEventType.ThumbPosition, newLineNumber));
            }
        }

        #endregion

        #region Маппинг выделения

        /// <summary>
        /// Collapses the selection onto one byte and scrolls it into view; negative lines, element
        /// -1 and caption lines are ignored.
        /// </summary>
        private void MoveSelection(long line, int element)
        {
            if (line < 0 || element == -1 || IsCaptionLine(line))
            {
                return;
            }

            MoveSelectionToOneElement(line, (sbyte)element);
            // InProcess is per column, so clearing it makes the next typed digit start a new byte
            // at the caret.
            __DataVisualMapping[__Selection.LastElement].InProcess = false;
            ApplySelection();
            Autoscroll(line);
        }

        private void MoveSelectionToNext(HexEditorSelectionDirection direction)
        {
            NextSelection(direction, extend: false);
            Autoscroll(__Selection.EndLine);
        }

        /// <summary>
        /// Moves only the selection's moving end, backing off empty cells past a short sector end.
        /// </summary>
        private void ExtendSelection(long toLine, int toElement)
        {
            if (toElement == -1 || IsCaptionLine(toLine))
            {
                return;
            }

            MoveSelectionTo(toLine, toElement);
            __DataVisualMapping[__Selection.EndElement].InProcess = false;
            ApplySelection();
            Autoscroll(toLine);
        }

        /// <summary>
        /// Builds a range between the drag anchor and the pointer; whichever is earlier by line *
        /// 16 + element becomes the start, so (5,3) with (4,10) selects from (4,10).
        /// </summary>
        private void ExtendSelectionFromMouseClick(long toLine, int toElement)
        {
            if (__LastMouseClick.Item2 == -1 || IsCaptionLine(__LastMouseClick.Item1) || toElement == -1 ||
                IsCaptionLine(toLine))
            {
                return;
            }

            if (__LastMouseClick.Item1 * BytesPerLine + (long)__LastMouseClick.Item2 > toLine * BytesPerLine + toElement)
            {
                MoveSelectionTo(toLine, toElement, __LastMouseClick.Item1, __LastMouseClick.Item2);
            }
            else
            {
                MoveSelectionTo(__LastMouseClick.Item1, __LastMouseClick.Item2, toLine, toElement);
            }

            __DataVisualMapping[__Selection.EndElement].InProcess = false;
            ApplySelection();
            Autoscroll(toLine);
        }

        private void ExtendSelectionToNext(HexEditorSelectionDirection direction)
        {
            NextSelection(direction, extend: true);
            Autoscroll(__Selection.EndLine);
        }

        /// <summary>
        /// Steps the caret one unit in a direction, skipping caption lines and bytes past a short
        /// sector end, then collapses the range unless extending.
        /// </summary>
        private void NextSelection(HexEditorSelectionDirection direction, bool extend)
        {
            if (this.NothingSelected(__Selection))
            {
                return;
            }

            // Both end columns lose their half-typed state, as the caret is leaving them.
            if (__DataVisualMapping.Count > __Selection.StartElement)
            {
                __DataVisualMapping[__Selection.StartElement].InProcess = false;
            }

            if (__DataVisualMapping.Count > __Selection.EndElement)
            {
                __DataVisualMapping[__Selection.EndElement].InProcess = false;
            }

            switch (direction)
            {
                case HexEditorSelectionDirection.Right:
                    // Moves right within the line unless the next cell is past a short sector end;
                    // otherwise goes to the next line, stepping over a caption.
                    if (__Selection.LastElement < BytesPerLine - 1 &&
                        !IsEmptyArea(__Selection.LastLine, __Selection.LastElement + 1))
                    {
                        __Selection.Set(__Selection.LastLine, (sbyte)(__Selection.LastElement + 1));
                    }
                    else if (__Selection.LastLine < GetVisualLineNumberFromOffset(__DataSource.BytesCount - 1) ||
                             DataSource is PredefinedData)
                    {
                        // Disk sources stop at the line of the last byte; predefined sources have
                        // no bound here.
                        __Selection.Set(__Selection.LastLine + 1, 0);
                        if (IsCaptionLine(__Selection.LastLine))
                        {
                            __Selection.Set(__Selection.LastLine + 1, 0);
                        }
                    }

                    break;
                case HexEditorSelectionDirection.Left:
                    if (__Selection.LastElement > 0)
                    {
                        __Selection.Set(__Selection.LastLine, (sbyte)(__Selection.LastElement - 1));
                    }
                    else if (__Selection.LastLine > 1)
                    {
                        __Selection.Set(__Selection.LastLine - 1, (sbyte)(BytesPerLine - 1));
                        if (IsCaptionLine(__Selection.LastLine))
                        {
                            MoveSelectionTo(__Selection.LastLine - 1, (sbyte)(BytesPerLine - 1));
                        }
                    }

                    break;
                case HexEditorSelectionDirection.Up:
                    int firstDataLine = 1;
                    if (__Selection.LastLine > firstDataLine)
                    {
                        __Selection.Set(__Selection.LastLine - 1, __Selection.LastElement);
                    }

                    if (IsCaptionLine(__Selection.LastLine) && __Selection.LastLine >= firstDataLine)
                    {
                        MoveSelectionTo(__Selection.LastLine - 1, __Selection.LastElement);
                    }

                    break;
                // Down stops at the line of the last byte for disk sources, and a caption is
                // skipped by one more line.
                case HexEditorSelectionDirection.Down:
                    if (__Selection.LastLine < GetVisualLineNumberFromOffset(__DataSource.BytesCount - 1) ||
                        DataSource is PredefinedData)
                    {
                        MoveSelectionTo(__Selection.LastLine + 1, __Selection.LastElement);
                    }

                    if (IsCaptionLine(__Selection.LastLine) &&
                        __Selection.LastLine < GetVisualLineNumberFromOffset(__DataSource.BytesCount - 1))
                    {
                        __Selection.Set(__Selection.LastLine + 1, __Selection.LastElement);
                    }

                    break;
                case HexEditorSelectionDirection.PageUp:
                    __Selection.Set(
                        Math.Max(1L,
                            __Selection.LastLine - (__LinesPerSector + 1L)),
                        __Selection.LastElement);
                    break;
                case HexEditorSelectionDirection.PageDown:
                    __Selection.Set(
                        Math.Min(
                            GetVisualLineNumberFromOffset(__DataSource.BytesCount - 1),
                            __Selection.LastLine +
                            (__LinesPerSector + 1L)),
                        __Selection.LastElement);
                    break;
                case HexEditorSelectionDirection.Home:
                    __Selection.Set(__Selection.LastLine, 0);
                    break;
                // End goes to column 15, then backs off onto the last real byte when the line is a
                // short sector end.
                case HexEditorSelectionDirection.End:
                    MoveSelectionTo(__Selection.LastLine, BytesPerLine - 1);
                    break;
                case HexEditorSelectionDirection.CtrlHome:
                    MoveSelectionToOneElement(GetVisualLineNumber(0L), 0);
                    break;
                case HexEditorSelectionDirection.CtrlEnd:
                    MoveSelectionToOneElement(GetVisualLineNumberFromOffset(__DataSource.BytesCount - 1),
                        (sbyte)(BytesPerLine - 1));
                    break;
            }

            // Without extension the range collapses onto the caret.
            if (!extend)
            {
                __Selection.SetSelection(
                    __Selection.LastLine,
                    __Selection.LastElement,
                    __Selection.LastLine,
                    __Selection.LastElement);
            }

            ApplySelection();
        }

        /// <summary>
        /// True for cells past the end of data on a sector's last line: with 520-byte sectors, 8
        /// bytes remain, so elements 8..15 are empty; 512-byte sectors have none.
        /// </summary>
        private bool IsEmptyArea(long visualLine, int element)
        {
            if ((GetRealLineNumber(visualLine) + 1L) % LinesPerSector == 0L)
            {
                byte remain = (byte)(SectorSize % BytesPerLine);
                if (remain != 0)
                {
                    return remain <= element;
                }
            }

            return false;
        }

        /// <summary>
        /// The +1 before the do-while tries the requested element first, then steps left while the
        /// cell is empty: End on a 520-byte sector's last line ends at element 7.
        /// </summary>
        private void MoveSelectionTo(long line, int element)
        {
            sbyte internalElement = (sbyte)(element + 1);
            long internalLine = line;
            do
            {
                internalElement--;
                __Selection.Set(internalLine, internalElement);
            } while (IsEmptyArea(internalLine, internalElement));
        }

        /// <summary>
        /// Same back-off as above, applied to the end of a range whose start stays fixed.
        /// </summary>
        private void MoveSelectionTo(long fromLine, int fromElement, long toLine, int toElement)
        {
            sbyte internalElement = (sbyte)(toElement + 1);
            long internalLine = toLine;
            do
            {
                internalElement--;
                __Selection.SetSelection(fromLine, (sbyte)fromElement, toLine, internalElement);
            } while (IsEmptyArea(internalLine, internalElement));
        }

        /// <summary>
        /// Same back-off, collapsing the selection onto a single byte.
        /// </summary>
        private void MoveSelectionToOneElement(long line, int element)
        {
            sbyte internalElement = (sbyte)(element + 1);
            long internalLine = line;
            do
            {
                internalElement--;
                __Selection.SetSelection(internalLine, internalElement, internalLine, internalElement);
            } while (IsEmptyArea(internalLine, internalElement));
        }

        /// <summary>
        /// Paints one selection kind onto the visible lines, clipping to the view and recording
        /// which line indexes now carry it.
        /// </summary>
        private void ApplySelection(SelectionType selectionType = SelectionType.Selection)
        {
            Selection selection = selectionType switch
            {
                SelectionType.Template => __TemplateSelection,
                SelectionType.Selection => __Selection,
                SelectionType.Hover => __HoverSelection,
                _ => throw new ArgumentOutOfRangeException(nameof(selectionType), selectionType, null)
            };

            HashSet<int> associatedSet = selectionType switch
            {
                SelectionType.Template => __SelectedTemplateLines,
                SelectionType.Selection => __SelectedLines,
                SelectionType.Hover => __HoverLines,
                _ => throw new ArgumentOutOfRangeException(nameof(selectionType), selectionType, null)
            };

            // Empty selections, or ones ending on a caption line, leave the current painting
            // unchanged.
            if (this.NothingSelected(selection) || IsCaptionLine(selection.EndLine) ||
                IsCaptionLine(selection.StartLine))
            {
                return;
            }

            // Lines outside the new range are cleared by the predicate itself before the set drops
            // them.
            associatedSet.RemoveWhere(i => IsNotSelected(i, selection, selectionType));
            sbyte elementStart = selection.StartElement;
            sbyte elementEnd = selection.EndElement;
            int startLine = GetLineNumberFromVisualLine(selection.StartLine);
            int endLine = GetLineNumberFromVisualLine(selection.EndLine);
            if (startLine == -1 && endLine != -1)
            {
                startLine = 0;
                elementStart = 0;
            }
            else if (startLine != -1 && endLine == -1)
            {
                endLine = __Lines.Count - 1;
                elementEnd = (sbyte)(BytesPerLine - 1);
            }
            else if (startLine == -1 && endLine == -1)
            {
                // When both ends are off screen, the whole view is painted only if the top line
                // lies strictly inside the range; otherwise nothing shows.
                if (selection.StartLine != -1L && selection.EndLine != -1L)
                {
                    long firstVisibleLine =
                        GetVisualLineNumberFromOffset(
                            (ulong)(DataSource is DiskData data
                                ? (long)data.FromOffset
                                : 0L));
                    if (firstVisibleLine > selection.StartLine && firstVisibleLine < selection.EndLine)
                    {
                        startLine = 0;
                        endLine = __Lines.Count - 1;
                        elementStart = 0;
                        elementEnd = (sbyte)(BytesPerLine - 1);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // A one-line range is painted once; longer ranges get a partial first line, full
            // middle lines and a partial last line.
            if (startLine == endLine)
            {
                associatedSet.Add(startLine);
                (__Lines[startLine] as DataLine)?.SelectRange(__DataVisualMapping, elementStart,
                    elementEnd, selectionType);
                return;
            }

            (__Lines[startLine] as DataLine)?.SelectRange(
                __DataVisualMapping, elementStart, BytesPerLine - 1, selectionType);
            associatedSet.Add(startLine);
            for (int i = startLine + 1; i < endLine; i++)
            {
                (__Lines[i] as DataLine)?.SelectRange(
                    __DataVisualMapping, 0, BytesPerLine - 1, selectionType);
                associatedSet.Add(i);
            }

            (__Lines[endLine] as DataLine)?.SelectRange(
                __DataVisualMapping, 0, elementEnd, selectionType);
            associatedSet.Add(endLine);
        }

        /// <summary>
        /// Predicate with a side effect: any line it reports as not selected also has that
        /// selection kind cleared.
        /// </summary>
        private bool IsNotSelected(int i, Selection selection, SelectionType selectionType)
        {
            if (i >= __Lines.Count)
            {
                return true;
            }

            DataLine line = __Lines[i] as DataLine;
            if (line is null)
            {
                return true;
            }

            if (selection.StartLine == -1L && selection.EndLine == -1L)
            {
                line.Clear(selectionType);
                return true;
            }

            if (i < GetLineNumberFromVisualLine(selection.StartLine) ||
                i > GetLineNumberFromVisualLine(selection.EndLine))
            {
                line.Clear(selectionType);
                return true;
            }

            return false;
        }

        internal ulong GetSelectionOffset(Selection selection)
        {
            long realLine = GetRealLineNumber(selection.LastLine);
            return (ulong)(realLine / LinesPerSector) * SectorSize +
                   (ulong)(realLine % LinesPerSector) * BytesPerLine +
                   (ulong)selection.LastElement;
        }

        /// <summary>
        /// Same arithmetic for the start or the end of the range.
        /// </summary>
        internal ulong GetSelectionOffset(Selection selection, bool start)
        {
            long realLineNumber = GetRealLineNumber(start ? selection.StartLine : selection.EndLine);
            return (ulong)(realLineNumber / LinesPerSector * SectorSize +
                           realLineNumber % LinesPerSector * BytesPerLine) +
                   (ulong)(start ? selection.StartElement : selection.EndElement);
        }

        #endregion

        #region Модификация данных

        /// <summary>
        /// Collapses the selection onto one byte and writes a full byte without MBR notices, since
        /// isInput is false.
        /// </summary>
        private void ModifyElement(byte value, long line, sbyte element, bool isSemiByte)
        {
            __Selection.SetSelection(line, element, line, element);
            ModifyCurrentElement(value, isInput: false, isSemiByte);
        }

        /// <summary>
        /// Writes a digit or a byte at the caret into the cache, recording undo, and advances the
        /// caret once the byte is complete.
        /// </summary>
        private void ModifyCurrentElement(byte value, bool isInput, bool isSemiByte)
        {
            if (this.NothingSelected(__Selection))
            {
                return;
            }

            long visualLine = __Selection.LastLine;
            sbyte element = __Selection.LastElement;
            if (visualLine == -1 || element == -1)
            {
                return;
            }

            // Any new edit discards redo history.
            __RedoStack.Clear();
            HexEditorElementDescriptor descriptor = __DataVisualMapping[element];
            long realLine = GetRealLineNumber(visualLine);
            long sector = realLine / LinesPerSector;
            // Bytes in BAD sectors cannot be edited.
            if (DataSource.GetSectorState(sector) == SectorState.BAD)
            {
                return;
            }

            // Absolute offset: sector * SectorSize + line within sector * 16 + byte column.
            ulong realElement = (ulong)sector * SectorSize +
                                (ulong)(realLine % LinesPerSector) * BytesPerLine +
                                (ulong)descriptor.ByteNumber;
            // A byte already edited is read from the cache, so the second nibble combines with the
            // first one typed.
            if (!this.WriteCache.TryGetValue(realElement, out byte currentValue))
            {
                currentValue = DataSource.GetByte(realElement);
            }

            // Nibble entry: the first digit replaces the high nibble and sets InProcess; the
            // second replaces the low nibble and advances the caret.
            if (isSemiByte)
            {
                // Current 0xAC and digit 5 give (0xAC & 0xF0) | 5 = 0xA5.
                if (descriptor.InProcess)
                {
                    byte newValue = currentValue;
                    newValue &= 0xF0;
                    newValue |= value;
                    SetElementModified(isInput, visualLine, descriptor, realElement, currentValue, newValue);
                    descriptor.InProcess = false;
                    MoveSelectionToNext(HexEditorSelectionDirection.Right);
                }
                else
                {
                    // Current 0x3C and digit 0xA give (0x3C & 0x0F) | 0xA0 = 0xAC; the caret stays
                    // for the second digit.
                    byte internalValue = currentValue;
                    internalValue &= 0x0F;
                    internalValue |= (byte)(value << 4);
                    SetElementModified(isInput, visualLine, descriptor, realElement, currentValue, internalValue);
                    descriptor.InProcess = true;
                }
            }
            else
            {
                SetElementModified(isInput, visualLine, descriptor, realElement, currentValue, value);
                descriptor.InProcess = false;
                MoveSelectionToNext(HexEditorSelectionDirection.Right);
            }

            // visualLine was captured before the caret moved, so the edited line is the one
            // repainted.
            int lineNumber = GetLineNumberFromVisualLine(visualLine);
            if (lineNumber != -1)
            {
                __Lines[lineNumber].InvalidateVisual();
            }
        }

        /// <summary>
        /// Records one changed byte: cache, line painting and a one-byte undo action; each nibble
        /// of a typed byte becomes its own undo step.
        /// </summary>
        private void SetElementModified(bool isInput, long line, HexEditorElementDescriptor descriptor,
            ulong realElement, byte currentValue, byte newValue)
        {
            // Equal values leave no cache entry and no undo step.
            if (currentValue == newValue)
            {
                return;
            }

            // Checked before the cache write, with the other signature byte read from the source.
            CheckMbrChanged(newValue, isInput, realElement);

            // When the cache refuses the value, the edit is dropped without undo and OnOverflowed
            // is raised.
            if (!this.WriteCache.TrySetValue(realElement, newValue, DataSource.GetByte(realElement)))
            {
                this.OnOverflowed?.Invoke(this, EventArgs.Empty);
                return;
            }

            int lineNumber = GetLineNumberFromVisualLine(line);
            if (lineNumber != -1)
            {
                (__Lines[lineNumber] as DataLine)?.SetModified(descriptor, newValue);
            }

            // Arguments are (offset, previous values, new values); Undo and Redo rely on this
            // order.
            UndoRedoAction action = new UndoRedoAction(realElement, new[] { currentValue }, new[] { newValue });
            __UndoStack.Push(action);
        }

        /// <summary>
        /// Проведение проверки нужно ли производить действия при изменении байтов расположенных 
        /// в зоне сигантуры (mbr).
        /// </summary>
        /// <param name="value">Значение байта, который был записан в поток.</param>
        /// <param name="isInput">True, если проиошёл ввод данных пользователем, иначе false.</param>
        /// <param name="realElement">Положение записанного байта в потоке данных с точки зрения абсолютных значений смещений.</param>
        private void CheckMbrChanged(byte value, bool isInput, ulong realElement)
        {
            // Only user input on a sector that looked like an MBR at load, and only absolute
            // offsets 510 or 511, which lie in sector 0.
            if (isInput && __IsMbrSector)
            {
                if (realElement == OFFSET_MBR_SIGNATURE)
                {
                    this.OnMbrChanged(value == BYTE_55 && DataSource.GetByte(realElement + 1U) == BYTE_AA);
                }
                else if (realElement == OFFSET_MBR_SIGNATURE + 1)
                {
                    this.OnMbrChanged(value == BYTE_AA && DataSource.GetByte(realElement - 1U) == BYTE_55);
                }
            }
        }

        private void OnMbrChanged(bool isMbrOn)
        {
            this.MbrChanged?.Invoke(this, isMbrOn);
        }
        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Built on Loaded; built-in application commands supply their own menu text, and
        /// CommandTarget makes CanExecute run against this control's bindings.
        /// </summary>
        private void CreateContextMenu()
        {
            __ContextMenu = new ContextMenu();
            MenuItem copyItem = new MenuItem();
            copyItem.Command = ApplicationCommands.Copy;
            copyItem.CommandTarget = this;
            __ContextMenu.Items.Add(copyItem);
            MenuItem pasteItem = new MenuItem();
            pasteItem.Command = ApplicationCommands.Paste;
            pasteItem.CommandTarget = this;
            __ContextMenu.Items.Add(pasteItem);
            __ContextMenu.Items.Add(new Separator());
            MenuItem undo = new MenuItem();
            undo.Command = ApplicationCommands.Undo;
            undo.CommandTarget = this;
            __ContextMenu.Items.Add(undo);
            MenuItem redo = new MenuItem();
            redo.Command = ApplicationCommands.Redo;
            redo.CommandTarget = this;
            __ContextMenu.Items.Add(redo);
            // The hash item exists only if a window factory was set before Loaded.
            if (CalculateHashWindowFactory != null)
            {
                __ContextMenu.Items.Add(new Separator());
                MenuItem calculateHashSumItem = new MenuItem();
                calculateHashSumItem.Command = __CalculateHashCommand;
                calculateHashSumItem.CommandTarget = this;
                calculateHashSumItem.Header = Str.Get("wnd_HexEditorHash");
                calculateHashSumItem.InputGestureText = "Ctrl+H";
                __ContextMenu.Items.Add(calculateHashSumItem);
            }
        }

        /// <summary>
        /// Re-reads the current view from disk so lines redraw with source plus cache; predefined
        /// data is not re-read.
        /// </summary>
        private void InvalidateVisibleLines()
        {
            (DataSource as DiskData)?.ReadDataFromSource();
        }

        /// <summary>
        /// Returns lines to the pool, drops selections and drag state, and discards unsaved edits
        /// in the cache.
        /// </summary>
        public void ClearView()
        {
            // ToList copies the lines first because __Lines is cleared afterwards.
            __Lines.ToList().ForEach(this.LinesPool.Free);
            __Lines.Clear();
            this.ClearSelection();
            __SelectingWithMouse = false;
            __IsMouseAutoscroll = false;
            (DataSource as DiskData)?.Clear();
            this.WriteCache.Clear();
        }

        public void ClearSelection()
        {
            __Selection?.Clear();
            __TemplateSelection?.Clear();
            __HoverSelection?.Clear();
        }

        /// <summary>
        /// Applies cached edits to the disk data, rebuilds templates over the changed bytes, and
        /// returns each change as (offset, old, new).
        /// </summary>
        public ChangedByteDescriptor[] DataWasSaved()
        {
            List<ChangedByteDescriptor> changedBytes = new List<ChangedByteDescriptor>();
            foreach (ulong offset in this.WriteCache.ChangedBytes)
            {
                long sectorId = (long)offset / SectorSize;
                // Cached bytes in sectors that are not READY are neither written nor returned, and
                // the Clear below discards them.
                if (DataSource.GetSectorState(sectorId) != SectorState.READY)
                {
                    continue;
                }

                byte sourceValue = DataSource.GetByte(offset);
                byte cachedValue = this.WriteCache.GetValue(offset);
                if (cachedValue != sourceValue)
                {
                    changedBytes.Add(new ChangedByteDescriptor((long)offset, sourceValue, cachedValue));
                    (DataSource as DiskData).SetValue(offset, cachedValue);
                }
            }

            // Template sectors and the selected root index are read before the roots are reset, so
            // the same sectors are re-matched against the saved bytes.
            IReadOnlyList<long> templateSectors = DataControl.GetTemplatesLBAs();
            int index = DataControl.SelectedTemplateRootIndex;
            DataControl.InitializeRootCollection();
            foreach (long sector in templateSectors)
            {
                long offset = sector * SectorSize;
                byte[] bytes = DataSource.GetSector(sector);
                ITemplateNode match = TemplateProperties.Matcher.MatchTemplate(bytes, sector);
                this.InitializeTemplates(offset, match);
            }

            // Cleared only after the loop above has read every cached value.
            this.WriteCache.Clear();
            // Keeps the previous root selected if it still exists, else the last one; an empty
            // collection gives -1 and selects nothing.
            index = Math.Min(index, DataControl.RootShortInfoCollection.Count - 1);
            if (index >= 0)
            {
                DataControl.SelectRootTemplateByOffset(DataControl.RootShortInfoCollection[index].Offset);
            }

            InvalidateVisibleLines();
            return changedBytes.ToArray();
        }

        /// <summary>
        /// Toggles the boot signature through normal edits, so each change goes to the cache and
        /// the undo stack: 55 AA becomes AA 55 when isMbr is true, and 55 AA is written when false.
        /// </summary>
        public void SwitchMBRBytes(bool isMbr)
        {
            long mbrStartLine = GetVisualLineNumber(OFFSET_MBR_SIGNATURE / BytesPerLine);
            long mbrEndLine = GetVisualLineNumber(511 / BytesPerLine);
            sbyte mbrStart = (sbyte)(OFFSET_MBR_SIGNATURE % BytesPerLine);
            sbyte mbrEnd = (sbyte)(511 % BytesPerLine);
            byte firstMBRByte = DataSource.GetByte(510U);
            byte lastMBRByte = DataSource.GetByte(511U);
            if (isMbr)
            {
                if (firstMBRByte == BYTE_55 && lastMBRByte == BYTE_AA)
                {
                    this.ModifyElement(BYTE_AA, mbrStartLine, mbrStart, false);
                    this.ModifyElement(BYTE_55, mbrEndLine, mbrEnd, false);
                    return;
                }
            }
            else
            {
                this.ModifyElement(BYTE_55, mbrStartLine, mbrStart, false);
                this.ModifyElement(BYTE_AA, mbrEndLine, mbrEnd, false);
            }
        }

        /// <summary>
        /// Reads bytes 510–511 when the view starts at sector 0 and holds at least 511 bytes; any
        /// read failure is treated as no MBR sector.
        /// </summary>
        public bool CheckMbrOnLoad()
        {
            if (DataSource is null)
            {
                return false;
            }

            try
            {
                // The comparison to OFFSET_MBR_SIGNATURE + 1 requires at least 511 bytes before
                // reading offset 511.
                if (DataStartsFrom == 0L && DataSource.BytesCount >= OFFSET_MBR_SIGNATURE + 1)
                {
                    byte first = DataSource.GetByte(OFFSET_MBR_SIGNATURE);
                    byte second = DataSource.GetByte(OFFSET_MBR_SIGNATURE + 1);
                    IsMbr = first == BYTE_55 && second == BYTE_AA;
                    __IsMbrSector = IsMbr || (first == BYTE_AA && second == BYTE_55);
                }
                else
                {
                    __IsMbrSector = false;
                }
            }
            catch
            {
                __IsMbrSector = false;
            }

            return __IsMbrSector;
        }

        /// <summary>
        /// Returns the inclusive byte range of the selection, or an empty array when nothing is
        /// selected.
        /// </summary>
        public byte[] GetSelectedData()
        {
            if (this.NothingSelected(__Selection))
            {
                return Array.Empty<byte>();
            }

            ulong startOffset = GetByteOffsetFromVisualLineAndByte(__Selection.StartLine, __Selection.StartElement);
            // Inclusive length: start 16 and end 31 give 16 bytes.
            int length = (int)(GetByteOffsetFromVisualLineAndByte(__Selection.EndLine, __Selection.EndElement) -
                               startOffset + 1UL);
            return DataSource.GetBytes(startOffset, length);
        }

        /// <summary>
        /// Returns the source's buffer for the current view.
        /// </summary>
        public byte[] GetAllData()
        {
            return DataSource.Data;
        }

        /// <summary>
        /// Writes bytes at the selection start into the cache, clipped to the end of data, as one
        /// undo action.
        /// </summary>
        public void PasteData(byte[] inputData)
        {
            if (inputData.Length == 0)
            {
                return;
            }

            if (this.NothingSelected(__Selection))
            {
                throw new Exception("There is no selected data. Something gone wrong...");
            }

            ulong startByte = GetByteOffsetFromVisualLineAndByte(__Selection.StartLine, __Selection.StartElement);
            // Clipped to the bytes left in the source: 1024 bytes total, start 1000 and 100 pasted
            // bytes give 24.
            int availableLength = (ulong)inputData.Length > DataSource.BytesCount - startByte
                ? (int)(DataSource.BytesCount - startByte)
                : inputData.Length;
            byte[] data = new byte[availableLength];
            byte[] clipboardData = new byte[availableLength];
            Array.Copy(inputData, clipboardData, availableLength);
            Array.Copy(DataSource.GetBytes(startByte, availableLength), data, availableLength);
            // Pasting identical bytes changes nothing and records no undo.
            if (clipboardData.SequenceEqual(data))
            {
                return;
            }

            // Every sector touched by the paste is read, and the first BAD one throws
            // DiskException before any byte is cached, so a paste never half-lands in a bad area.
            // The loop's last sector is computed as (start + length − 1) / SectorSize.
            ulong firstSector = startByte / SectorSize;
            long lastSector = (long)((startByte + (uint)availableLength - 1) / SectorSize);
            for (long i = (long)firstSector; i <= lastSector; i++)
            {
                (DataSource as DiskData)?.ReadSector(i, false);
                if (DataSource.GetSectorState(i) == SectorState.BAD)
                {
                    throw new DiskException("");
                }
            }

            // Redo history is cleared only after every touched sector passed the BAD check.
            __RedoStack.Clear();
            ulong byteOffset = startByte;
            // Stops at the first value the cache refuses; bytes before it stay cached.
            for (int i = 0; i < availableLength; i++)
            {
                if (!this.WriteCache.TrySetValue(byteOffset, clipboardData[i], DataSource.GetByte(byteOffset)))
                {
                    break;
                }

                byteOffset++;
            }

            // The action covers the whole clipped length, with the old bytes and the pasted bytes.
            UndoRedoAction action = new UndoRedoAction(startByte, data, clipboardData);
            __UndoStack.Push(action);
            long lastVisualLine = GetVisualLineNumberFromOffset(byteOffset);
            // Element within its line: offset within sector, then within the 16-byte line.
            ulong lastVisualByte = byteOffset % SectorSize % BytesPerLine;
            MoveSelection(lastVisualLine, (sbyte)lastVisualByte);
            InvalidateVisibleLines();
            CheckMbrAfterSectorModified();
            // A short write is reported only after caret, view and MBR state were updated.
            if (byteOffset != startByte + (ulong)availableLength)
            {
                throw new OverflowException();
            }
        }

        /// <summary>
        /// Same arithmetic as GetSelectionOffset, for an arbitrary visual line and byte.
        /// </summary>
        private ulong GetByteOffsetFromVisualLineAndByte(long visualLine, sbyte visualByte)
        {
            long realLineNumber = GetRealLineNumber(visualLine);
            long line = realLineNumber / LinesPerSector;
            long offset = realLineNumber % LinesPerSector;
            return (ulong)line * SectorSize + (ulong)offset * BytesPerLine + (ulong)visualByte;
        }

        /// <summary>
        /// Re-reports the signature from the source bytes after bulk changes.
        /// </summary>
        private void CheckMbrAfterSectorModified()
        {
            if (__IsMbrSector)
            {
                byte first = DataSource.GetByte(OFFSET_MBR_SIGNATURE);
                byte second = DataSource.GetByte(OFFSET_MBR_SIGNATURE + 1);
                this.OnMbrChanged(first == BYTE_55 && second == BYTE_AA);
            }
        }

        /// <summary>
        /// A null selection means no DataSource yet and counts as empty.
        /// </summary>
        internal bool NothingSelected(Selection selection)
        {
            if (selection is null)
            {
                return true;
            }

            return selection.IsClear();
        }

        /// <summary>
        /// Sizes the scrollbar for disk data in visual lines and sets how many bytes the source
        /// reads per screen.
        /// </summary>
        private void SetScrollBarProperties()
        {
            if (__ScrollBar == null)
            {
                InitializeCustomScrollBar();
            }

            // Predefined data and a zero sector geometry leave the scrollbar untouched.
            if (__ScrollBar == null || DataSource is not DiskData diskData || LinesPerSector == 0L)
            {
                return;
            }

            // The thumb follows the visual line of FromOffset.
            LastScrollbarValue = this.GetVisualLineNumberFromOffset(DataSource.FromOffset);
            long internalLinesPerContainer = this.GetLinesCountFromVisibleControlRegion();
            if (internalLinesPerContainer == -1L)
            {
                return;
            }

            // Visual line just past the last byte; when it fits on screen the scrollbar is hidden.
            long internalVisualMaxLinesCount = this.GetVisualLineNumberFromOffset(diskData.BytesCount);
            __ScrollBar.Visibility = internalVisualMaxLinesCount < internalLinesPerContainer
                ? Visibility.Collapsed
                : Visibility.Visible;
            if (__ScrollBar.ActualHeight <= 0.0 || ActualHeight <= 0.0)
            {
                return;
            }

            // 5 rows are reserved; for 800 px and 16 px rows, 45 lines = 720 bytes, less one
            // caption's worth per started sector: ceil(720/512) * 16 = 32, leaving 688 bytes, so
            // Maximum is total lines minus 43.
            uint internalMaxBytesPerContainer =
                (uint)(BytesPerLine * (int)(ActualHeight / CharSize.Height - 5.0));
            internalMaxBytesPerContainer -=
                (uint)(Math.Ceiling(internalMaxBytesPerContainer / (float)SectorSize) *
                       (BytesPerLine - (double)(SectorSize % BytesPerLine)));
            __ScrollBar.Maximum = internalVisualMaxLinesCount - internalMaxBytesPerContainer / BytesPerLine;
            __ScrollBar.LargeChange = internalLinesPerContainer;
            __ScrollBar.SmallChange = 1.0;
            __ScrollBar.ViewportSize = (double)internalLinesPerContainer / internalVisualMaxLinesCount;
            // With 40 visible lines and 512-byte sectors, visual 41 is real 39, which is offset
            // 512 + 7 * 16 = 624 bytes to read.
            uint newReadCount = (uint)this.GetOffsetFromRealLineNumber(
                this.GetRealLineNumber(internalLinesPerContainer + 1L));
            if (diskData.ReadCount != newReadCount)
            {
                diskData.ReadCount = newReadCount;
            }
        }

        /// <summary>
        /// Disk sources that are not client devices search through their channel; predefined data
        /// and client devices search locally; any other source type fails the DiskData cast.
        /// </summary>
        private void InitializeFinder()
        {
            HexEditorFinder = !(DataSource is PredefinedData) && !((DiskData)DataSource).IsClientDevice
                ? new HexEditorServerFinder(this, ((DiskData)DataSource).Channel)
                : new HexEditorClientFinder(this);
            // A match ends the search, selects the found bytes, scrolls to them and returns focus
            // to the find box.
            this.HexEditorFinder.OnFinded += (offset, count) =>
            {
                this.OnFindEnd?.Invoke(true, true);
                this.SetSelection(offset, (int)count);
                Autoscroll(GetVisualLineNumberFromOffset(offset));
                Keyboard.Focus(DataInspector.FindTextBox);
            };
            // After a failed search the view is re-read so it shows the data at FromOffset again.
            this.HexEditorFinder.OnNothingFound += () =>
            {
                this.OnFindEnd?.Invoke(false, false);
                (DataSource as DiskData)?.ReadDataFromSource();
            };
        }

        /// <summary>
        /// Converts scrollbar events, counted in visual lines, into a new FromOffset for disk data;
        /// the source then reports changed data for the next frame.
        /// </summary>
        private void VerticalScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            if (DataSource is not DiskData)
            {
                return;
            }

            if (__ScrollBar!.ActualHeight <= 0)
            {
                return;
            }

            ScrollBar scrollBar = (ScrollBar)sender;
            switch (e.ScrollEventType)
            {
                // A page is LargeChange visual lines converted to real lines and then to bytes,
                // applied only while it stays short of Maximum.
                case ScrollEventType.LargeIncrement:
                    if (scrollBar.Maximum > scrollBar.Value + scrollBar.LargeChange)
                    {
                        DataSource.FromOffset +=
                            GetOffsetFromRealLineNumber(
                                GetRealLineNumber((long)scrollBar.LargeChange));
                    }

                    break;
                // FromOffset is unsigned, so a step larger than it wraps to a bigger value and
                // fails this test: 100 minus 624 is not below 100, and the offset is kept.
                case ScrollEventType.LargeDecrement:
                {
                    ulong deltha = GetOffsetFromRealLineNumber(
                        GetRealLineNumber((long)scrollBar.LargeChange));
                    if (DataSource.FromOffset - deltha < DataSource.FromOffset)
                    {
                        DataSource.FromOffset -= deltha;
                    }

                    break;
                }
                // SmallChange is used directly as a real line count, so one step is 16 bytes.
                case ScrollEventType.SmallIncrement:
                    if (scrollBar.Maximum > scrollBar.Value + scrollBar.SmallChange)
                    {
                        DataSource.FromOffset +=
                            GetOffsetFromRealLineNumber((long)scrollBar.SmallChange);
                    }

                    break;
                case ScrollEventType.SmallDecrement:
                {
                    ulong deltha = GetOffsetFromRealLineNumber((long)scrollBar.SmallChange);
                    if (DataSource.FromOffset - deltha < DataSource.FromOffset)
                    {
                        DataSource.FromOffset -= deltha;
                    }

                    break;
                }
                // Thumb moves are clamped to Maximum before conversion to an offset.
                case ScrollEventType.ThumbPosition:
                case ScrollEventType.ThumbTrack:
                    DataSource.FromOffset =
                        GetOffsetFromRealLineNumber(GetRealLineNumber((long)scrollBar.Maximum < (long)e.NewValue
                            ? (long)scrollBar.Maximum
                            : (long)e.NewValue));
                    break;
                case ScrollEventType.Last:
                    DataSource.FromOffset = GetOffsetFromRealLineNumber(GetRealLineNumber((long)scrollBar.Maximum));
                    break;
                // First jumps to offset 0.
                case ScrollEventType.First:
                    DataSource.FromOffset = 0UL;
                    break;
            }


            // Recorded even when a step was refused, so the stored value follows the event.
            LastScrollbarValue = e.NewValue;
            e.Handled = true;
        }

        /// <summary>
        /// Each wheel notch scrolls 8 visual lines regardless of delta size, clamped to 0..Maximum,
        /// through the thumb-position path.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (__ScrollBar != null)
            {
                long newScrollValue;
                if (e.Delta < 0)
                {
                    if (LastScrollbarValue + 8.0 < __ScrollBar.Maximum)
                    {
                        newScrollValue = (long)(LastScrollbarValue + 8.0);
                    }
                    else
                    {
                        newScrollValue = (long)__ScrollBar.Maximum;
                    }
                }
                else if (LastScrollbarValue - 8.0 >= 0.0)
                {
                    newScrollValue = (long)(LastScrollbarValue - 8.0);
                }
                else
                {
                    newScrollValue = 0L;
                }

                VerticalScrollBar_Scroll(__ScrollBar,
                    new ScrollEventArgs(ScrollEventType.ThumbPosition, newScrollValue));
                e.Handled = true;
            }
        }

        /// <summary>
        /// After the template panel is resized its new width is saved and announced.
        /// </summary>
        private void TemplateGridSplitter_OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            UpdateSectorTemplate();
        }

        /// <summary>
        /// Reads column 2's width into TemplatesPanelWidth, whose setter writes it back to the same
        /// column.
        /// </summary>
        public void UpdateSectorTemplate()
        {
            DataControl.UpdateColumnValueMaxWidth();
            TemplatesPanelWidth = (long)MainGrid?.ColumnDefinitions[2]!.Width.Value!;
            this.TemplatesWidthChanged?.Invoke(this, EventArgs.Empty);
            InvalidateVisual();
        }

        /// <summary>
        /// Selects length bytes from an offset by stepping the caret right, so caption lines and
        /// short-sector gaps are skipped as in keyboard movement.
        /// </summary>
        public void SetSelection(ulong offset, int length)
        {
            if (offset < 0UL || length <= 0)
            {
                return;
            }

            long visualLine = GetVisualLineNumberFromOffset(offset);
            sbyte element = (sbyte)(offset % SectorSize % BytesPerLine);
            MoveSelectionToOneElement(visualLine, element);
            // Each step costs one NextSelection and repaint, so the time grows with length.
            for (int i = 0; i < length - 1; i++)
            {
                ExtendSelectionToNext(HexEditorSelectionDirection.Right);
            }

            ApplySelection();
        }

        /// <summary>
        /// byteNumber must be a column 0..15 of the current mapping.
        /// </summary>
        public HexEditorElementDescriptor GetDataVisualMappingDescriptor(sbyte byteNumber)
        {
            return __DataVisualMapping[byteNumber];
        }

        /// <summary>
        /// Groups modified non-BAD sectors into runs of consecutive LBAs of at most maxBlockSize
        /// sectors, each returned as one segment keyed by its first LBA.
        /// </summary>
        public IReadOnlyDictionary<long, Segment> GetAllModifiedBlocks(uint maxBlockSize)
        {
            IReadOnlyList<long> modifiedSectors = this.WriteCache.GetAllModifiedSectors(SectorSize).ToList();
            List<(long Lba, long SectorCount)> sectorCountPairs = new List<(long Lba, long SectorCount)>();
            int currentCounter = -1;
            for (int index = 0; index < modifiedSectors.Count; index++)
            {
                if (DataSource.GetSectorState(modifiedSectors[index]) == SectorState.BAD)
                {
                    continue;
                }

                // Runs form from adjacent entries in the order given: sectors 4, 5, 6, 9 with
                // limit 2 give (4,2), (6,1) and (9,1).
                if (currentCounter >= 0 &&
                    sectorCountPairs[currentCounter].Lba + sectorCountPairs[currentCounter].SectorCount ==
                    modifiedSectors[index] &&
                    sectorCountPairs[currentCounter].SectorCount < maxBlockSize)
                {
                    sectorCountPairs[currentCounter] = (sectorCountPairs[currentCounter].Lba,
                        sectorCountPairs[currentCounter].SectorCount + 1);
                }
                else
                {
                    currentCounter++;
                    sectorCountPairs.Add((modifiedSectors[index], 1));
                }
            }

            // Each segment starts with the source sector bytes, then cached edits are laid over
            // them.
            Dictionary<long, Segment> result = new Dictionary<long, Segment>(sectorCountPairs.Count);
            for (int j = 0; j < sectorCountPairs.Count; j++)
            {
                (long lba, long count) = sectorCountPairs[j];
                Segment segment = new Segment((uint)count * SectorSize);
                for (uint i = 0; i < count; i++)
                {
                    long currentLba = lba + i;
                    System.Runtime.InteropServices.Marshal.Copy(DataSource.GetSector(currentLba), 0,
                        segment.Data + (int)((long)i * (long)SectorSize), (int)SectorSize);
                    // Entries are null where a byte was not edited, so only edited bytes overwrite
                    // the copied sector.
                    byte?[] cachedChanges =
                        this.WriteCache.GetBytes((ulong)currentLba * SectorSize, (int)SectorSize);
                    for (uint k = 0; k < cachedChanges.Length; k++)
                    {
                        if (cachedChanges[k] != null)
                        {
                            segment.FillValue((i * SectorSize) + k, 1, (byte)cachedChanges[k]!);
                        }
                    }
                }

                result[lba] = segment;
            }

            return result;
        }

        /// <summary>
        /// Greys the selection; the focus handlers switch between this and light blue.
        /// </summary>
        public void SetGreySelectionBrush()
        {
            HexSelectionBrush = Brushes.LightGray;
            DataSelectionBrush = Brushes.Gainsboro;
        }

        /// <summary>
        /// Reads a byte as the user sees it: cached edit first, then the source; a failing source
        /// read gives null.
        /// </summary>
        public byte? GetByte(ulong offset)
        {
            if (!this.WriteCache.TryGetValue(offset, out byte value))
            {
                try
                {
                    value = this.DataSource.GetByte(offset);
                }
                catch
                {
                    return null;
                }
            }

            return value;
        }

        /// <summary>
        /// Collects up to count bytes from the selection start for the inspector, stopping at the
        /// first non-READY sector or unreadable byte; null with no selection.
        /// </summary>
        private byte[] GetBytesAfterSelection(int count)
        {
            if (this.NothingSelected(__Selection))
            {
                return null;
            }

            ulong startOffset = this.GetSelectionOffset(__Selection, start: true);
            List<byte> resultList = new List<byte>();
            for (ulong i = 0; i < (ulong)count; i++)
            {
                if (DataSource.GetSectorState((long)((startOffset + i) / SectorSize)) != SectorState.READY)
                {
                    break;
                }

                byte? value = this.GetByte(startOffset + i);
                if (!value.HasValue)
                {
                    break;
                }

                resultList.Add(value.Value);
            }

            return resultList.ToArray();
        }

        #endregion
        
        /// <summary>
        /// Highlights length bytes from the selection start, continuing onto at most one following
        /// line.
        /// </summary>
        private void HoverBytes(int length)
        {
            sbyte firstElement = this.__Selection.StartElement;
            sbyte lastElement = (sbyte)((int)firstElement + length - 1);
            long firstLine = this.__Selection.StartLine;
            long lastLine = this.__Selection.StartLine;
            byte lineSize = BytesPerLine;
            // On a sector's last data line (visual % (L+1) == L) with a short sector, the line
            // width is the remainder: 8 bytes for 520-byte sectors.
            if (lastLine % (this.LinesPerSector + 1L) == this.LinesPerSector && SectorSize % (uint)BytesPerLine != 0U)
                lineSize = (byte)(SectorSize % (uint)BytesPerLine);
            if ((int)lastElement >= (int)lineSize)
            {
                ++lastLine;
                lastElement = (sbyte)((int)lastElement - (int)lineSize);
            }

            // Start element 12 and length 8 give last element 19, so the end moves to the next
            // line at element 3, stepping over a caption if one is there.
            if (this.IsCaptionLine(lastLine))
                ++lastLine;
            this.__HoverSelection.SetSelection(firstLine, firstElement, lastLine, lastElement);
            this.ApplySelection(SelectionType.Hover);
        }

        /// <summary>
        /// Removes hover painting from the recorded lines; the set itself is pruned on the next
        /// ApplySelection.
        /// </summary>
        private void ClearHoverSelection()
        {
            foreach (int index in this.__HoverLines)
            {
                if (index < this.__Lines.Count && this.__Lines[index] is DataLine dataLine)
                    dataLine.Clear(SelectionType.Hover);
            }
        }

        /// <summary>
        /// Writes the inspector's bytes one by one from the caret as full bytes, each advancing the
        /// caret, then puts the caret back where it was.
        /// </summary>
        private void DataInspector_OnBytesChanged(byte[] bytes)
        {
            long lastLine = this.__Selection.LastLine;
            sbyte lastElement = this.__Selection.LastElement;
            this.MoveSelectionToOneElement(this.__Selection.LastLine, this.__Selection.LastElement);
            this.ApplySelection();
            for (int index = 0; index < bytes.Length; ++index)
                this.ModifyCurrentElement(bytes[index], false, false);

            this.MoveSelection(lastLine, lastElement);
        }

        /// <summary>
        /// Starts a search from the selection end; OnFindStart fires only if the search is still
        /// running 250 ms later.
        /// </summary>
        public async void StartFinder(byte[] values, bool next)
        {
            if (values == null || !this.PrepareDeviceForReading())
                return;
            if (this.DataSource == null)
                return;
            // Found and not-found results arrive through the handlers attached in
            // InitializeFinder.
            this.HexEditorFinder.Find(values, this.GetSelectionOffset(this.__Selection, false), next);
            // A search that ends within this delay never raises OnFindStart.
            await Task.Delay(250);
            if (!this.HexEditorFinder.IsStarted)
                return;
            this.OnFindStart?.Invoke();
        }

        /// <summary>
        /// Stops the search, re-reads the view and reports an end without a match.
        /// </summary>
        public void StopFinder()
        {
            this.HexEditorFinder.Stop();
            (this.DataSource as DiskData)?.ReadDataFromSource();
            this.OnFindEnd?.Invoke(true, false);
        }

        /// <summary>
        /// Reports tab changes; on tab 1, layout is forced so its contents are arranged before
        /// focus moves into the find box.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is TabControl tabControl))
                return;
            this.OnTabChanged?.Invoke(tabControl.SelectedIndex);
            if (tabControl.SelectedIndex != 1)
                return;
            this.UpdateLayout();
            Keyboard.Focus(this.DataInspector.FindTextBox);
        }

        public void SetTabIndex(int i) => this.__TabControl.SelectedIndex = i;

        /// <summary>
        /// Only clicks whose source is the tab control itself are handled: focus moves here and
        /// keyboard focus is then cleared.
        /// </summary>
        private void TabControl_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!e.Source.Equals(this.__TabControl))
                return;
            this.Focus();
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Forwards preview mouse events from the predefined-data scroll host to this control's own
        /// handlers, so selection works inside it.
        /// </summary>
        private void PredefinedDataScrollBar_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            this.OnMouseMove(e);
        }

        private void PredefinedDataScrollBar_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            this.OnMouseLeftButtonDown(e);
        }

        private void PredefinedDataScrollBar_PreviewMouseLeftButtonUp(
            object sender,
            MouseButtonEventArgs e)
        {
            this.OnMouseLeftButtonUp(e);
        }

        /// <summary>
        /// Yields start through limit inclusive, in ascending order; start greater than limit
        /// yields nothing.
        /// </summary>
        internal static IEnumerable<long> InclusiveRange(long start, long limit)
        {
            while (start <= limit)
            {
                yield return start;
                ++start;
            }
        }
    }
}

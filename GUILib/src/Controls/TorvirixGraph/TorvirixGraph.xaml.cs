/*
 * A WPF control that draws a scrolling histogram of per-block operation times, with one
 * GraphRecord per pixel column, a vertical axis of millisecond labels and a horizontal axis of LBA
 * labels. After Loaded has sized the control and built the first axis, ResetGraph fills or clears
 * the records. Each Update call then divides the time by the block count, writes the record at
 * __CurrentIndex, wraps to 0 once the records fill the width, and fades the next ten records.
 * Every write also tracks the largest time and its index, which drive axis rescaling through the
 * MaxOperationTime setter, and fills an LBA label every __LbaScaleInterval records. Size changes
 * recompute the label count, bar heights and label positions from the same shared fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Common;
using Common.Collections;
using GUILib.Controls.Graph;

namespace GUILib.Controls.TorvirixGraph
{
    public partial class TorvirixGraph : UserControl, INotifyPropertyChanged
    {
        #region Constants

        /// <summary>
        /// The vertical axis gets 4 labels while the rounded maximum is below 20 ms, and 5 from
        /// there on.
        /// </summary>
        private const int MIN_Y_AXIS_SCALE_UNITS = 4;

        private const int MAX_Y_AXIS_SCALE_UNITS = 5;

        private const int MIN_X_AXIS_SCALE_UNITS = 5;

        private const int MAX_X_AXIS_SCALE_UNITS = 8;

        /// <summary>
        /// Number of records ahead of the write cursor that AnimateUpdate fades, from opacity 0 up
        /// to 0.9.
        /// </summary>
        private const int ELEMENTS_TO_ANIMATE = 10;

        #endregion

        #region Fields

        /// <summary>
        /// Divisor that turns a measured time into time per block; only ResetGraph sets it, so
        /// ResetGraph must run before Update.
        /// </summary>
        private int __BlocksAtOnce = 0;

        /// <summary>
        /// Index of the record the next Update writes; it wraps back to 0 once the records fill the
        /// width.
        /// </summary>
        private int __CurrentIndex;

        private int __GraphWidth = 0;

        /// <summary>
        /// Plot height in pixels; 200 is used until the control has been measured.
        /// </summary>
        private int __GraphHeight = 200;

        private GraphType __GraphType = GraphType.Histogram;

        private bool __WasLoadedOnce;

        private int __CurrentHead;

        private ThreadSafeObservableCollection<LbaLabel> __LbaScale;

        private ObservableCollection<int> __OperationTimeScale;

        private ThreadSafeObservableCollection<GraphRecord> __HistogramData;

        private int __LbaLabelsCount;

        /// <summary>
        /// Handed to WPF collection synchronisation for the axis labels in the Loaded handler.
        /// </summary>
        private object __OperationTimeScaleLock = new object();

        /// <summary>
        /// True after a reset until the first Update, which then seeds the maximum from its own
        /// value.
        /// </summary>
        private bool __IsDataEmpty;

        private bool __IsUpdatingData;

        /// <summary>
        /// When the maximum falls below this value, the vertical axis is rebuilt smaller;
        /// UpdateOperationTimeScale keeps it at half the axis top.
        /// </summary>
        private int __ScaleRecalculationThreshold = 2;

        /// <summary>
        /// Set by the GraphHeight setter and cleared by RecalculateRelativeOperationTime, so a
        /// later MaxOperationTime assignment rescales the bars even when the axis stays the same.
        /// </summary>
        private bool __HeightChanged;

        private bool __HeadsDisabled;

        /// <summary>
        /// Index of the record holding __MaxOperationTime, so that overwriting that record triggers
        /// a rescan.
        /// </summary>
        private int __MaxElementIndex;

        private double __MaxOperationTime = 0;

        /// <summary>
        /// Top of the vertical axis: the maximum rounded up to a multiple of the label count.
        /// </summary>
        private int __MaxOperationTimeAxisValue;

        private int __OperationTimeScaleInterval;

        /// <summary>
        /// Pixels per millisecond: the graph height divided by the axis top.
        /// </summary>
        private double __OperationTimeRelativeScaleUnit;

        /// <summary>
        /// Number of records between two LBA labels: the graph width divided by the label count.
        /// </summary>
        private int __LbaScaleInterval;

        /// <summary>
        /// The record index at which the next LBA label is filled, paired with __LbaScaleIndex for
        /// which label that is; both restart at 0 with the cursor.
        /// </summary>
        private int __NextHistogramDataIndex;

        private int __LbaScaleIndex;

        /// <summary>
        /// Chooses whether a label change also raises a collection change on LbaScale: true while
        /// records are appended, false while they are overwritten.
        /// </summary>
        private bool __RaiseLbaCollectionChanged;

        #endregion

        #region Ctor

        public TorvirixGraph()
        {
            InitializeComponent();
        }

        #endregion

        #region Props

        private int GraphHeight
        {
            get => __GraphHeight;
            // An unchanged height clears __HeightChanged and returns. A new height recomputes the
            // scale unit and label step from the current axis, e.g. 200 px over an 80 ms axis
            // gives 2.5 px per ms and a step of 16. The bars themselves are rescaled later, by
            // MaxOperationTime or the size handler.
            set
            {
                __HeightChanged = value != GraphHeight;
                if (!__HeightChanged)
                {
                    return;
                }

                __GraphHeight = value;
                __OperationTimeRelativeScaleUnit = (double)__GraphHeight / __MaxOperationTimeAxisValue;
                __OperationTimeScaleInterval = __OperationTimeScale == null || !__OperationTimeScale.Any()
                    ? 1
                    : __MaxOperationTimeAxisValue / __OperationTimeScale.Count;
                OnPropertyChanged();
            }
        }

        public bool HeadsDisabled
        {
            get => __HeadsDisabled;
            set
            {
                __HeadsDisabled = value;
                OnPropertyChanged();
            }
        }

        public ThreadSafeObservableCollection<GraphRecord> HistogramData
        {
            get => __HistogramData;
            // A new collection restarts writing at record 0 and resets the LBA label cursor; a
            // null or empty collection marks the graph as empty.
            set
            {
                __HistogramData = value;
                CurrentIndex = 0;
                __IsDataEmpty = __HistogramData == null || __HistogramData.Count == 0;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<int> OperationTimeScale
        {
            get => __OperationTimeScale;
            set
            {
                __OperationTimeScale = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ScaleUnitsCount));
            }
        }

        [Bindable(true)]
        public int ScaleUnitsCount =>
            __OperationTimeScale == null || !__OperationTimeScale.Any()
                ? 1
                : __OperationTimeScale.Count;

        public ThreadSafeObservableCollection<LbaLabel> LbaScale
        {
            get => __LbaScale;
            set
            {
                __LbaScale = value;
                OnPropertyChanged();
            }
        }

        public int CurrentIndex
        {
            get => __CurrentIndex;
            // Raises no notification, so UpdateGraphRecord raises it by hand. Setting 0 also
            // restarts the LBA label cursor, so the first label is filled again from record 0.
            set
            {
                __CurrentIndex = value;
                if (__CurrentIndex == 0)
                {
                    ResetLbaRelatedIndexes();
                }
            }
        }

        public int LbaLabelsCount
        {
            get => __LbaLabelsCount;
            set
            {
                if (__LbaLabelsCount == value)
                {
                    return;
                }

                __LbaLabelsCount = value;
                OnPropertyChanged();
            }
        }

        public int GraphWidth
        {
            get => __GraphWidth;
            // Below 500 px the axis gets 5 LBA labels, otherwise 8, spread evenly over the
            // records, e.g. 640 px gives 8 labels 80 records apart. The count goes into the field
            // without notifying; ResizeLbaScaleIfNeeded raises the notification after adjusting
            // the label collection, and creates that collection on the first non-zero width.
            set
            {
                if (__GraphWidth == value)
                {
                    return;
                }

                __GraphWidth = value;
                __LbaLabelsCount = GraphWidth < 500 ? 5 : 8;
                __LbaScaleInterval = GraphWidth / __LbaLabelsCount;
                OnPropertyChanged();
                ResizeLbaScaleIfNeeded();
            }
        }

        public int CurrentHead
        {
            get => __CurrentHead;
            set
            {
                __CurrentHead = value;
                OnPropertyChanged();
            }
        }

        public GraphType GraphType
        {
            get => __GraphType;
            set
            {
                __GraphType = value;
                OnPropertyChanged();
            }
        }

        public bool IsUpdatingData
        {
            get => __IsUpdatingData;
            set
            {
                __IsUpdatingData = value;
                OnPropertyChanged();
            }
        }

        public double MaxOperationTime
        {
            // Never below 1, and exactly 1 while there are no records; HistogramData must already
            // exist when this is read.
            get => HistogramData.Any()
                ? Math.Max(1, __MaxOperationTime)
                : 1;
            // Stores the value, then either rebuilds the axis and rescales every bar, or, when the
            // axis can stay, rescales only if the height changed since the last rescale.
            set
            {
                __MaxOperationTime = value;
                if (IsOperationTimeScaleUpdateNeeded(__MaxOperationTime))
                {
                    UpdateOperationTimeScale();
                    RecalculateRelativeOperationTime();
                }
                else
                {
                    if (__HeightChanged)
                    {
                        RecalculateRelativeOperationTime();
                    }
                }
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Blanks every label to -1; LbaScale must already exist, which is the case once a non-zero
        /// width has been set.
        /// </summary>
        private void ResetLbaScale()
        {
            foreach (var lba in LbaScale)
            {
                lba.Update(-1);
            }
        }

        private void InitializeLbaScale()
        {
            var lbaLabels = new List<LbaLabel>();
            for (var i = 0; i < __LbaLabelsCount; i++)
            {
                var lba = new LbaLabel();
                lba.PropertyChanged += LbaLabelChanged;
                lbaLabels.Add(lba);
            }

            LbaScale = new(lbaLabels);
        }

        private void LbaLabelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (__RaiseLbaCollectionChanged)
            {
                LbaScale.RaiseCollectionChanged();
            }
        }

        /// <summary>
        /// True when the new maximum is more than one label step above the axis top, or below the
        /// shrink threshold. With an axis top of 80, a step of 16 and a threshold of 40, a maximum
        /// of 97 or of 30 rebuilds the axis. Before the first axis exists, the top and step are
        /// both 0, so any positive value builds it.
        /// </summary>
        private bool IsOperationTimeScaleUpdateNeeded(double maxOperationTime)
        {
            return (maxOperationTime - __MaxOperationTimeAxisValue > __OperationTimeScaleInterval ||
                    maxOperationTime < __ScaleRecalculationThreshold);
        }

        /// <summary>
        /// Scans linearly for the largest time, keeping the first of equal values; an empty list
        /// changes nothing. The MaxOperationTime assignment at the end may rebuild the axis.
        /// </summary>
        private void GetMaxElementValueAndIndex(IList<GraphRecord> histogramData)
        {
            var record = histogramData.FirstOrDefault();

            if (record == null)
            {
                return;
            }

            var maxIndex = 0;
            for (var i = 1; i < histogramData.Count; i++)
            {
                if (record.OperationTime < histogramData[i].OperationTime)
                {
                    record = histogramData[i];
                    maxIndex = i;
                }
            }

            MaxOperationTime = record.OperationTime;
            __MaxElementIndex = maxIndex;
        }

        /// <summary>
        /// Lists the labels from the top down in steps of __OperationTimeScaleInterval, which must
        /// be set first, e.g. 80 with five units gives 80, 64, 48, 32, 16.
        /// </summary>
        private List<int> GetScaleValues(int maxScaleValue, int scaleUnitsCount)
        {
            var result = new List<int>();
            for (var i = 0; i < scaleUnitsCount; i++)
            {
                result.Add(maxScaleValue);
                maxScaleValue -= __OperationTimeScaleInterval;
            }

            return result;
        }

        /// <summary>
        /// Rounds the maximum down to whole milliseconds, at least 1, then up to a multiple of the
        /// label count. For example, 77.3 gives 77 and five units; 77 % 5 = 2, so the axis top is
        /// 80 with a step of 16 and a threshold of 40. A maximum of 4 gives four units and the
        /// labels 4, 3, 2, 1.
        /// </summary>
        private void UpdateOperationTimeScale()
        {
            var modifiedTimeValue = (int)(__MaxOperationTime > 1 ? __MaxOperationTime : 1);
            var scaleUnitsCount = modifiedTimeValue < 20 ? MIN_Y_AXIS_SCALE_UNITS : MAX_Y_AXIS_SCALE_UNITS;
            var divideResult = modifiedTimeValue % scaleUnitsCount;
            if (divideResult > 0)
            {
                modifiedTimeValue += (scaleUnitsCount - divideResult);
            }

            __MaxOperationTimeAxisValue = modifiedTimeValue;
            __OperationTimeScaleInterval = modifiedTimeValue / scaleUnitsCount;
            OperationTimeScale = new(GetScaleValues(modifiedTimeValue, scaleUnitsCount));
            __ScaleRecalculationThreshold = __MaxOperationTimeAxisValue / 2;
            // Only the unit changes here; bars keep their old height until
            // RecalculateRelativeOperationTime runs.
            __OperationTimeRelativeScaleUnit = (double)__GraphHeight / __MaxOperationTimeAxisValue;
        }

        private void ResetLbaRelatedIndexes()
        {
            __NextHistogramDataIndex = 0;
            __LbaScaleIndex = 0;
        }

        /// <summary>
        /// Appends a new bar while the records are still shorter than the width, which is why
        /// IsUpdatingData is set false. The label is filled from the incoming LBA before the record
        /// exists. The cursor field is advanced without going through the setter, so the label
        /// cursor is not reset here.
        /// </summary>
        private void AddGraphRecord(int headIndex, long lbaNumber, double operationTime)
        {
            if (__IsUpdatingData)
            {
                IsUpdatingData = false;
            }

            UpdateLbaLabelIfNeeded(lbaNumber, true);
            var record = new GraphRecord(headIndex, operationTime, lbaNumber, __GraphHeight, __OperationTimeRelativeScaleUnit);

            HistogramData.Add(record);

            // Compared with the raw field rather than with the property, which never reports less
            // than 1.
            if (operationTime > __MaxOperationTime)
            {
                MaxOperationTime = operationTime;
                __MaxElementIndex = __CurrentIndex;
            }

            __CurrentIndex++;
        }

        /// <summary>
        /// Overwrites the record under the cursor in place and marks the graph as updating.
        /// </summary>
        private void UpdateGraphRecord(int headIndex, long lbaNumber, double operationTime)
        {
            // The CurrentIndex setter does not notify, so the position is announced here, before
            // the write.
            OnPropertyChanged(nameof(CurrentIndex));
            Thread.Sleep(1);
            if (!__IsUpdatingData)
            {
                IsUpdatingData = true;
            }

            UpdateLbaLabelIfNeeded(lbaNumber, false);

            HistogramData[__CurrentIndex].Update(headIndex, operationTime, lbaNumber, __GraphHeight, __OperationTimeRelativeScaleUnit);

            // A larger value becomes the new maximum. If the overwritten record held the maximum
            // and got smaller, the whole collection is rescanned, which can shrink the axis.
            if (operationTime > MaxOperationTime)
            {
                MaxOperationTime = operationTime;
                __MaxElementIndex = __CurrentIndex;
            }
            else if (__MaxElementIndex == __CurrentIndex)
            {
                GetMaxElementValueAndIndex(__HistogramData);
            }

            // Goes through the setter, but the value after the increment is never 0, so the label
            // cursor is kept.
            CurrentIndex++;

            AnimateUpdate();
        }

        /// <summary>
        /// Fades the ten records ahead of the cursor from opacity 0 up to 0.9, stopping at the end
        /// of the collection without wrapping; each overwrite sets its own record back to 1.
        /// </summary>
        private void AnimateUpdate()
        {
            var opacity = 0.0;
            for (var i = __CurrentIndex; i < __CurrentIndex + ELEMENTS_TO_ANIMATE; i++)
            {
                if (i >= __HistogramData.Count)
                {
                    break;
                }

                __HistogramData[i].Opacity = opacity;
                opacity += 0.1;
            }
        }

        /// <summary>
        /// Acts only when the cursor reaches the next label's record; with 8 labels 80 records
        /// apart, records 0, 80, ..., 560 fill labels 0 to 7. After the last label both indexes
        /// return to 0, so nothing more is filled until the cursor wraps back to record 0.
        /// </summary>
        private void UpdateLbaLabelIfNeeded(long lbaNumber, bool raiseLbaScaleCollectionChanged)
        {
            if (__CurrentIndex != __NextHistogramDataIndex)
            {
                return;
            }

            __RaiseLbaCollectionChanged = raiseLbaScaleCollectionChanged;
            LbaScale[__LbaScaleIndex].Update(lbaNumber);
            if (__LbaScaleIndex < LbaScale.Count - 1)
            {
                __LbaScaleIndex ++;
                __NextHistogramDataIndex += __LbaScaleInterval;
            }
            else
            {
                ResetLbaRelatedIndexes();
            }
        }

        /// <summary>
        /// Realigns the label cursor to the current write position after a width change, e.g. a
        /// cursor of 170 with a step of 80 gives label 3 and next record 240, clamped to the last
        /// label. While the records are fewer than the graph width, labels before the cursor take
        /// the LBA of the record at their position and the rest are blanked; otherwise every label
        /// is refilled from its record.
        /// </summary>
        private void RecalculateLbaScale()
        {
            if (__IsDataEmpty)
            {
                return;
            }

            __LbaScaleIndex = __LbaScaleInterval == 0 ? 0 : __CurrentIndex / __LbaScaleInterval + 1;
            if (__LbaScaleIndex >= __LbaLabelsCount)
            {
                __LbaScaleIndex = __LbaLabelsCount - 1;
            }

            __NextHistogramDataIndex = __LbaScaleInterval * __LbaScaleIndex;
            var index = 0;
            if (__GraphWidth > __HistogramData.Count)
            {
                for (var i = 0; i < __LbaScale.Count; i++)
                {
                    if (i < __LbaScaleIndex)
                    {
                        __LbaScale[i].Lba =  __HistogramData[index].LbaNumber;
                    }
                    else
                    {
                        __LbaScale[i].Lba = -1;
                    }
                    index += __LbaScaleInterval;
                }
            }
            else
            {
                foreach (var lba in __LbaScale)
                {
                    lba.Lba = __HistogramData[index].LbaNumber;
                    index += __LbaScaleInterval;
                }
            }

            OnPropertyChanged(nameof(LbaLabelsCount));
            OnPropertyChanged(nameof(LbaScale));
        }

        /// <summary>
        /// Creates the labels on first use. Otherwise it passes the new count to RemoveItems when
        /// there are too many labels, or adds the missing ones through AddItems, hooking each new
        /// label to LbaLabelChanged. Each path raises the LbaLabelsCount notification that the
        /// GraphWidth setter skipped.
        /// </summary>
        private void ResizeLbaScaleIfNeeded()
        {
            if (__LbaScale == null)
            {
                InitializeLbaScale();
                OnPropertyChanged(nameof(LbaLabelsCount));
                return;
            }

            if (__LbaScale.Count > __LbaLabelsCount)
            {
                LbaScale.RemoveItems(__LbaLabelsCount);
                OnPropertyChanged(nameof(LbaLabelsCount));
                return;
            }

            if (__LbaScale.Count < __LbaLabelsCount)
            {
                var count = __LbaLabelsCount - __LbaScale.Count;
                var newItems = new List<LbaLabel>(count);
                for (var i = 0; i < count; i++)
                {
                    var lba = new LbaLabel();
                    lba.PropertyChanged += LbaLabelChanged;
                    newItems.Add(lba);
                }

                LbaScale.AddItems(newItems);
                OnPropertyChanged(nameof(LbaLabelsCount));
            }
        }

        /// <summary>
        /// Recomputes every bar height from the current height and unit, then clears
        /// __HeightChanged; a null collection returns without clearing it.
        /// </summary>
        private void RecalculateRelativeOperationTime()
        {
            if (__HistogramData == null)
            {
                return;
            }

            foreach (var record in __HistogramData)
            {
                GraphRecord.CalculateRelativeOperationTime(record, __GraphHeight, __OperationTimeRelativeScaleUnit);
            }

            __HeightChanged = false;
        }

        /// <summary>
        /// Sizes are truncated to whole pixels before they reach the setters.
        /// </summary>
        private void SetGraphSize()
        {
            GraphWidth = (int)GraphGrid.ActualWidth;
            GraphHeight = (int)GraphGrid.ActualHeight;
        }


        #endregion

        #region public methods

        /// <summary>
        /// Prepares a new run. An empty collection is replaced by placeholder records with head -1,
        /// time 0 and LBA -1, enough to cover the width, so that Update then only overwrites;
        /// existing records are cleared in place. LbaScale must exist, which is the case once a
        /// non-zero width has been set.
        /// </summary>
        public void ResetGraph(int blocksAtOnce, bool useHeads)
        {
            __BlocksAtOnce = blocksAtOnce;
            __HeadsDisabled = !useHeads;

            CurrentIndex = 0;
            if (__HistogramData == null || __HistogramData.Count == 0)
            {
                var startHistogramData = new List<GraphRecord>(__GraphWidth);

                for (var i = 0; i <= __GraphWidth; i++)
                {
                    var record = new GraphRecord(-1, 0, -1, __GraphHeight, __OperationTimeRelativeScaleUnit);
                    startHistogramData.Add(record);
                }

                HistogramData = new(startHistogramData); // trigger OnPropertyChanged
            }
            else
            {
                ClearData();
            }

            // The maximum is set through the field, so no rescale check runs. The graph is marked
            // empty again because the HistogramData setter has just seen records, and the axis is
            // rebuilt as 4, 3, 2, 1.
            __MaxOperationTime = 4;
            __IsDataEmpty = true;
            UpdateOperationTimeScale();
            ResetLbaScale();
        }

        private void ClearData()
        {
            foreach (var record in HistogramData)
            {
                GraphRecord.Clear(record);
            }
        }

        /// <summary>
        /// Non-positive times pass through unchanged, since a negative one marks an unreadable
        /// block; others are divided per block, e.g. 250 ms over 25 blocks gives 10 ms. The first
        /// value after a reset seeds the maximum, which may rebuild the axis: 10 gives an axis top
        /// of 12 with a step of 3.
        /// </summary>
        public void Update(int headIndex, long operationTimeMs, long lbaNumber)
        {
            var timePerBlockMs = operationTimeMs <= 0 ? operationTimeMs : (double)operationTimeMs / __BlocksAtOnce;
            if (__IsDataEmpty)
            {
                __IsDataEmpty = false;
                MaxOperationTime = timePerBlockMs;
                __MaxElementIndex = 0;
            }

            if (__HeadsDisabled)
            {
                headIndex = -1;
            }

            // While the records are fewer than the width, existing ones are overwritten until the
            // cursor reaches their end, after which new ones are appended; once the collection
            // covers the width, the cursor wraps to 0 instead.
            if (HistogramData.Count < GraphWidth)
            {
                if (__CurrentIndex < HistogramData.Count)
                {
                    UpdateGraphRecord(headIndex, lbaNumber, timePerBlockMs);
                    return;
                }

                AddGraphRecord(headIndex, lbaNumber, timePerBlockMs);

                return;
            }

            if (__CurrentIndex >= HistogramData.Count)
            {
                CurrentIndex = 0;
            }

            UpdateGraphRecord(headIndex, lbaNumber, timePerBlockMs);
        }
        #endregion
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Events

        /// <summary>
        /// Runs only once. The MaxOperationTime assignment creates the axis label collection
        /// through UpdateOperationTimeScale, and EnableCollectionSynchronization needs that
        /// collection on the next line.
        /// </summary>
        private void TorvirixGraph_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (__WasLoadedOnce)
            {
                return;
            }

            __WasLoadedOnce = true;

            SetGraphSize();

            HistogramData = new ();
            MaxOperationTime = 4;

            BindingOperations.EnableCollectionSynchronization(__OperationTimeScale, __OperationTimeScaleLock);
        }

        /// <summary>
        /// Moves the cursor back one record, and to 0 if it now lies beyond the width; reaching 0
        /// also restarts the label cursor.
        /// </summary>
        private void TorvirixGraph_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var oldGraphWidth = GraphWidth;
            SetGraphSize();
            if (__CurrentIndex > 0)
            {
                CurrentIndex--;
            }

            if (__CurrentIndex >= GraphWidth)
            {
                CurrentIndex = 0;
            }
            if (HistogramData == null)
            {
                return;
            }

            if (e.WidthChanged)
            {
                RecalculateLbaScale();
            }

            // A narrower graph drops the records past the new width and rescans the maximum. That
            // rescan's MaxOperationTime assignment already rescales the bars if the height
            // changed, so the height step is skipped.
            if (oldGraphWidth > GraphWidth && __HistogramData.Count > GraphWidth)
            {
                __HistogramData.RemoveItems(GraphWidth);
                GetMaxElementValueAndIndex(__HistogramData);
                return;
            }

            if (e.HeightChanged)
            {
                RecalculateRelativeOperationTime();
            }
        }

        private void TorvirixGraph_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion
    }
}

/*
 * Holds one bar of the operation-time graph: its head, LBA, time in milliseconds, status, opacity
 * and the bar height in pixels derived from that time. The graph creates a record with the current
 * pixels-per-millisecond unit, then reuses it. Update writes time and status without per-property
 * notifications and ends with one empty-name change, and Clear resets the record. The opacity,
 * relative-time and operation-time setters notify by themselves; head and status changes only set
 * __ObjectChanged, and the LBA setter notifies only while that flag is false.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Common;

namespace GUILib.Controls.TorvirixGraph
{
    public class GraphRecord : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// -1 means no head; Clear restores this value.
        /// </summary>
        private int __HeadIndex = -1;

        /// <summary>
        /// Bar height in pixels, e.g. 5 ms at 2.5 px per ms gives 12.5.
        /// </summary>
        private double __RelativeOperationTime;

        private long __LbaNumber = -1;

        private double __OperationTime;

        private double __Opacity = 1.0;

        private SectorStatus __SectorStatus;

        /// <summary>
        /// Marks that a silent write happened; while true, LbaNumber raises nothing and Update ends
        /// with a single empty-name notification instead.
        /// </summary>
        private bool __ObjectChanged;
        #endregion
        #region Ctor

        public GraphRecord(int headIndex, double operationTime, long lbaNumber, int graphHeight, double relativeScaleUnit)
        {
            __HeadIndex = headIndex;
            __OperationTime = operationTime;
            __LbaNumber = lbaNumber;
            // No handler can be attached inside the constructor, so the notification raised by the
            // computed height reaches nobody.
            CalculateRelativeOperationTime(this, graphHeight, relativeScaleUnit);
            // Status starts as Good whatever the time; only Update classifies it.
            __SectorStatus = SectorStatus.Good;
        }

        #endregion

        #region Props
        public SectorStatus SectorStatus
        {
            get => __SectorStatus;
            // Raises no notification; a changed value sets __ObjectChanged so that Update's final
            // blanket notification covers it.
            set
            {
                if (__SectorStatus == value)
                {
                    return;
                }
                __SectorStatus = value;
                __ObjectChanged = true;
            }
        }

        public int HeadIndex
        {
            get => __HeadIndex;
            set
            {
                if (__HeadIndex == value)
                {
                    return;
                }
                __HeadIndex = value;
                __ObjectChanged = true;
            }
        }

        public long LbaNumber
        {
            get => __LbaNumber;
            // Raises its own notification only while no silent change is pending; otherwise the
            // blanket notification from Update covers it.
            set
            {
                __LbaNumber = value;
                if (!__ObjectChanged)
                {
                    OnPropertyChanged();
                }
            }
        }

        public double RelativeOperationTime
        {
            get => __RelativeOperationTime;
            set
            {
                __RelativeOperationTime = value;
                OnPropertyChanged();
            }
        }

        public double OperationTime
        {
            get => __OperationTime;
            set
            {
                if (__OperationTime.Equals(value))
                {
                    return;
                }

                __OperationTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes the time and bar height straight into the fields, with the same formula as
        /// CalculateRelativeOperationTime, so that Update can report them with one notification; an
        /// equal time returns early.
        /// </summary>
        private void SetOperationTime(double operationTime, int graphHeight, double relativeScaleUnit)
        {
            if (__OperationTime.Equals(operationTime))
            {
                return;
            }

            __OperationTime = operationTime;
            // A negative time marks an unreadable block and draws a full-height bar.
            __RelativeOperationTime = __OperationTime < 0 ? graphHeight : __OperationTime * relativeScaleUnit;
            __ObjectChanged = true;
        }

        public double Opacity
        {
            get => __Opacity;
            set
            {
                __Opacity = value;
                OnPropertyChanged();
            }
        }

        #endregion
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The names Clear and Update become an empty name, which WPF bindings treat as all
        /// properties having changed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            var handler = PropertyChanged;
            if (propertyName == "Clear" || propertyName == "Update")
            {
                propertyName = "";
            }

            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region public methods

        internal void Update(int headIndex, double operationTime, long lbaNumber, int graphHeight, double relativeScaleUnit)
        {
            // Opacity goes to 0 before the writes and back to 1 after them, each step raising its
            // own notification, so the bar is fully opaque when Update returns.
            Opacity = 0.0;
            HeadIndex = headIndex;
            SetOperationTime(operationTime, graphHeight, relativeScaleUnit);
            // Classified from the new per-block time, e.g. 12 ms gives WithDelay.
            SectorStatus = SectorStatusExtensions.ToStatus(SectorStatus, __OperationTime);
            LbaNumber = lbaNumber;
            Opacity = 1.0;
            if (__ObjectChanged)
            {
                OnPropertyChanged(nameof(Update));
            }
        }

        #endregion

        /// <summary>
        /// Unlike SetOperationTime, this goes through the RelativeOperationTime setter and so
        /// notifies; the graph calls it for every record after rescaling.
        /// </summary>
        internal static void CalculateRelativeOperationTime(GraphRecord record, int graphHeight, double relativeScaleUnit)
        {
            record.RelativeOperationTime = record.OperationTime < 0 ? graphHeight : record.OperationTime * relativeScaleUnit;
        }

        /// <summary>
        /// Fields are written directly so one reset notification replaces six separate ones.
        /// </summary>
        internal static void Clear(GraphRecord record)
        {
            record.__Opacity = 1;
            record.__HeadIndex = -1;
            record.__OperationTime = 0;
            record.__RelativeOperationTime = 0;
            record.__LbaNumber = -1;
            record.__SectorStatus = SectorStatus.Good;
            // The Clear name is turned into an empty one, so bindings re-read all properties.
            record.OnPropertyChanged(nameof(Clear));
        }
    }
}

using Common;
using GUILib.Controls.Collections;
using Logger;
using NetFSTools;
using System;
using System.ComponentModel;
using ATADevices;
using System.Windows;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace GUILib.Controls.HexEditor
{
    public class HexEditorContext
    {
        const int HALF_PART_IN_BYTES = 1048576;
        const int QUARTER_PART_IN_BYTES = 524288;

        private IFsFile                 __CurrentFile;
        private long                    __LinearSpaceOffset;
        private long                    __HexLinesOffset;

        private bool                                __WasContainerCleared;
        private ulong                               __SectorsPerCluster;
        private ulong                               __FirstClusterSector;
        private CancellationTokenSource             __CancellationToken;

        /// <summary>
        /// Hex Editor Control internal helper.
        /// </summary>
        public HexEditorControl HexEditorHelper   { get; }

        /// <summary>
        /// First cluster sector.
        /// </summary>
        public ulong  FirstClusterSector { get => __FirstClusterSector; }

        /// <summary>
        /// Size of the current reading file.
        /// </summary>
        public long CurrentReadingSpaceSize { get; set; }

        /// <summary>
        /// Linear used sectors of file.
        /// </summary>
        public ExtentList UsedSectors { get; private set; }

        /// <summary>
        /// Linear space of file.
        /// </summary>
        public ILinearSpace CurrentFileLinearSpace { get; private set; }

        /// <summary>
        /// Data transfer instance.
        /// </summary>
        public ATADevices.DataTransferWindow DataTransfer { get; private set; }

        /// <summary>
        /// Current file's first visual line number.
        /// </summary>
        public long CurrentFileFirstVisualLineNumber
        {
            get => __HexLinesOffset;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="hexEditor">Hexadecimal editor class.</param>
        /// <param name="lines">Visible lines of hex data.</param>
        public HexEditorContext(HexEditorContainer hexEditor, ObservableCollection<HexEditorLine> lines)
        {
            DataTransfer = new ATADevices.DataTransferWindow();

            SetOffsetToZeroValues();
            HexEditorHelper = new HexEditorControl(new HexEditorContainerWorker(hexEditor, lines));
        }

        /// <summary>
        /// Updates cancellation data.
        /// </summary>
        /// <param name="wasContainerCleared">True if container was cleared, false if not.</param>
        /// <param name="token">Cancellation token.</param>
        public void UpdateCancellcationData(bool wasContainerCleared, CancellationTokenSource token)
        {
            // A null token is ignored, and the container-cleared flag is left unchanged as well.
            if (token == null)
                return;

            __WasContainerCleared = wasContainerCleared;
            __CancellationToken   = token;
        }

        #region Private methods
        /// <summary>
        /// Sets all offset fields to zero.
        /// </summary>
        private void SetOffsetToZeroValues()
        {
            __LinearSpaceOffset = 0;
            __HexLinesOffset    = 0;
        }

        /// <summary>
        /// Initiates new token, cancells previous one.
        /// </summary>
        private void RunReading()
        {
            HexEditorHelper.HexEditorContainer.Dispatcher.Invoke(() => HexEditorHelper.HexEditorContainer.HexControl.HexEditorWaitPanel.Visibility = System.Windows.Visibility.Visible);

            // The previous read is cancelled before a new source is stored. Pending continuations
            // check the old token and drop their stale results.
            __CancellationToken.Cancel();
            __CancellationToken = new CancellationTokenSource();

            // The read runs off the calling thread, so the UI stays responsive while sectors load.
            Task.Run(() => ReinitializeHexCollection());
        }

        /// <summary>
        /// Reinitializing hex cellections inside data transfer instance and redrawing it in UI thread.
        /// </summary>
        private async void ReinitializeHexCollection()
        {
            try
            {
                // A cancelled token, a missing transfer window or an unloaded wait panel ends the
                // read before any sectors are requested.
                if (__CancellationToken == null || __CancellationToken.IsCancellationRequested || DataTransfer == null || HexEditorHelper.HexEditorContainer.HexControl?.HexEditorWaitPanel == null)
                    return;

                // The same token cancels both the read and the redraw continuation. The redraw
                // runs whether the read faulted or finished, unless the token was cancelled.
                await Task.Run(() => DataTransfer.ReadSectors((ulong)__LinearSpaceOffset, __CancellationToken.Token), __CancellationToken.Token).ContinueWith((t) => RedrawHexLines(), __CancellationToken.Token);
            }
            catch (Exception ex)
            {
                // On failure, the wait panel is hidden again so the view does not stay blocked.
                HexEditorHelper.HexEditorContainer.Dispatcher.Invoke(() => HexEditorHelper.HexEditorContainer.HexControl.HexEditorWaitPanel.Visibility = System.Windows.Visibility.Hidden);
                Log.WriteLine("HexEditorContext", LogSeverity.Error, ex.Message);
            }
        }

        /// <summary>
        /// Draws all data to UI thread.
        /// </summary>
        private void RedrawHexLines()
        {
            // A cleared container or a superseded token skips the redraw, so old data is not drawn
            // over newer data.
            if (__WasContainerCleared || __CancellationToken.IsCancellationRequested)
                return;

            HexEditorHelper.HexEditorContainer.Dispatcher.Invoke(() =>
            {
                // The data source bytes and the drawn lines come from the same segment, so both
                // are updated within one dispatcher call.
                HexEditorHelper.HexEditorContainer.DataSource.Data = Helper.GetByteArray(DataTransfer.SegmentInfo);
                HexEditorHelper.FillWithLines(Helper.GetByteArray(DataTransfer.SegmentInfo), 0UL, __CancellationToken.Token);
                HexEditorHelper.HexEditorContainer.HexControl.HexEditorWaitPanel.Visibility = System.Windows.Visibility.Hidden;
            });
        }

        /// <summary>
        /// Initialize data trasnfer window helper class instance.
        /// </summary>
        /// <param name="startSector">Disk start sector.</param>
        /// <param name="sectorsPerCluster">Number of sectors per cluster.</param>
        /// <param name="firstClusterSector">First cluster sector.</param>
        private void InitializeDataTransferWindow(long startSector, ulong sectorsPerCluster, ulong firstClusterSector)
        {
            if (__CurrentFile == null)
                return;

            if (DataTransfer == null)
                DataTransfer = new ATADevices.DataTransferWindow();

            long linearStartSector = 0; // Local start sector.

            if (startSector >= 0)
                linearStartSector = startSector;

            ExtentList usedClusters = __CurrentFile.GetUsedClusters(new FSFileAbortToken()); // Get used clusers of file.

            // A start sector that is zero or negative is replaced by the file's first cluster,
            // mapped to a disk sector. A positive start sector is used as given.
            if (usedClusters != null && usedClusters.Count > 0 && startSector <= 0)
            {
                // Sector = cluster tag * sectors per cluster + first cluster sector. For example,
                // tag 10, 8 sectors per cluster and first cluster sector 100 give 180.
                linearStartSector = (long)(usedClusters[0].Tag * sectorsPerCluster + firstClusterSector); // Get start sector by multipliying tag value (physical cluster number) with sectors per cluster count.
                // After this addition the example start becomes 2228.
                linearStartSector += 2048; // Additional 2048 sectors from start.
            }

            // Offsets are reset because a new source starts a new window at the beginning of the
            // file.
            SetOffsetToZeroValues();
            HexEditorHelper.HexEditorContainer.DataSource             = new PredefinedData(HexEditorHelper.HexEditorContainer.SectorSize);
            // The starting position is converted from sectors to bytes. For example, sector 2228
            // at 512 bytes per sector gives 1140736.
            HexEditorHelper.HexEditorContainer.DataSource.FromOffset = (ulong)linearStartSector * HexEditorHelper.HexEditorContainer.SectorSize; // Transfer raw bytes. Set starting position as absolute value (in bytes).

            // The window is rebound to the current linear space, so SetReadingInfo must assign
            // CurrentFileLinearSpace first.
            DataTransfer.UpdateDataTransferWindow(CurrentFileLinearSpace);
        }
        #endregion

        #region Publis methods
        /// <summary>
        /// Setters for reading info. Initializes data trasnfer instance. Redraws UI, by reading new portion of data.
        /// </summary>
        /// <param name="space">Linear space.</param>
        /// <param name="file">Original file.</param>
        /// <param name="usedSectors">Linear used sectors.</param>
        /// <param name="sectorsPerCluster">Sectors per cluster.</param>
        /// <param name="firstClusterSector">First cluster sector.</param>
        /// <exception cref="ArgumentNullException">Thrown when file is null.</exception>
        public void SetReadingInfo(ILinearSpace space, IFsFile file, ExtentList usedSectors, ulong sectorsPerCluster, ulong firstClusterSector)
        {
            // A null space leaves all earlier reading info unchanged.
            if (space == null)
            {
                return;
            }

            CurrentFileLinearSpace = space;
            UsedSectors            = usedSectors;            
            // The file is checked after the space and used sectors are already assigned, so a null
            // file throws with those two fields already replaced.
            __CurrentFile          = file ?? throw new ArgumentNullException(nameof(file));
            __SectorsPerCluster    = sectorsPerCluster;
            __FirstClusterSector   = firstClusterSector;

            InitializeHexData();
        }

        /// <summary>
        /// Initializes whole hex data, by setting DataSource, reading data at specific offset, change size of editor and fill editor with hex lines.
        /// </summary>
        public void InitializeHexData()
        {
            // CurrentFileLinearSpace must be set before this call, because its size bounds all
            // scrolling.
            CurrentReadingSpaceSize = (long)CurrentFileLinearSpace.Size;

            if (UsedSectors != null && UsedSectors.Count > 0)
            {
                // This offset is replaced inside InitializeDataTransferWindow by a fresh data
                // source.
                HexEditorHelper.HexEditorContainer.DataSource.FromOffset = UsedSectors[0].Tag * __SectorsPerCluster;
                InitializeDataTransferWindow((long)UsedSectors[0].Tag, __SectorsPerCluster, __FirstClusterSector);
            }
            else
            {
                HexEditorHelper.HexEditorContainer.DataSource.FromOffset = 0;
                InitializeDataTransferWindow(0, __SectorsPerCluster, __FirstClusterSector);
            }

            // The read starts in the background, so the data taken right after it may still belong
            // to the previous window.
            RunReading(); // Run reading.

            if (DataTransfer?.SegmentInfo != null || HexEditorHelper.HexEditorContainer.DataSource != null)
                HexEditorHelper.HexEditorContainer.DataSource.Data = Helper.GetByteArray(DataTransfer.SegmentInfo);
        }

        /// <summary>
        /// Changing lines offset. If new lines offset doesn't exceed current reading space size, it will override redrawing procedure.
        /// </summary>
        /// <param name="hexLinesOffset">New lines offset.</param>
        /// <param name="scrollUp">True true if scroll is up (decreasing), false if scroll is down (increasing).</param>
        public void ChangeLinesOffset(long hexLinesOffset, bool scrollUp = false)
        {
            byte BytesPerLine = HexEditorHelper.HexEditorContainer.BytesPerLine;
            // One line is subtracted from the visible byte count, so the last page can still
            // scroll one line further.
            ulong bytesPerControl = (ulong)HexEditorHelper.HexEditorContainer.GetLinesCountFromVisibleControlRegion() * BytesPerLine - BytesPerLine;

            if (scrollUp)
            {
                // A large step up is taken only when at least that many bytes stay above it.
                // Otherwise it steps one line, or snaps to zero.
                if (__HexLinesOffset > 0 && __HexLinesOffset - hexLinesOffset >= hexLinesOffset)
                    __HexLinesOffset -= hexLinesOffset;
                else if (__HexLinesOffset > 0 && hexLinesOffset <= BytesPerLine && __HexLinesOffset >= BytesPerLine)
                    __HexLinesOffset -= BytesPerLine;
                else
                    __HexLinesOffset = 0;
            }
            else
            {
                // Scrolling down stops once the visible page would pass the end of the reading
                // space.
                if ((decimal)__HexLinesOffset >= ((decimal)CurrentReadingSpaceSize - (decimal)bytesPerControl - BytesPerLine))
                    return;

                if (__HexLinesOffset >= CurrentReadingSpaceSize)
                    return;

                // When a full step would pass the last page, the offset advances by one line
                // instead.
                if ((__HexLinesOffset + hexLinesOffset) <= CurrentReadingSpaceSize - (long)bytesPerControl)
                    __HexLinesOffset += hexLinesOffset;
                else
                    __HexLinesOffset += HexEditorHelper.HexEditorContainer.BytesPerLine;
            }

            UpdateHexLines();
        }

        /// <summary>
        /// Reinitializes linear space offset. Used after manual jump i.e. When specific hex line has been requested.
        /// </summary>
        private void ReInitializeLinearSpaceOffsetAfterJump()
        {
            long div = __HexLinesOffset / HALF_PART_IN_BYTES;

            // Offsets up to one half part (1048576 bytes) always read from the start of the linear
            // space.
            if (__HexLinesOffset <= HALF_PART_IN_BYTES)
            {
                __LinearSpaceOffset = 0;
                return;
            }

            // The window start is rounded down to a half-part boundary and then moved back two
            // half parts. For example, an offset of 3500000 gives div 3, so the start is 3 *
            // 1048576 - 2097152 = 1048576.
            __LinearSpaceOffset = div * HALF_PART_IN_BYTES - 2 * HALF_PART_IN_BYTES;

            if (__LinearSpaceOffset < 0)
                __LinearSpaceOffset = 0;
        }

        /// <summary>
        /// Updates lines offset, by specific line number multiplied by bytes per line.
        /// </summary>
        /// <param name="hexLinesOffset">Line number.</param>
        public void UpdateLinesOffset(ulong hexLinesOffset)
        {
            // The offset is rounded down to a whole line. For example, 1000 with 16 bytes per line
            // gives 992.
            long div = (long)(hexLinesOffset / HexEditorHelper.HexEditorContainer.BytesPerLine);
            __HexLinesOffset = div * HexEditorHelper.HexEditorContainer.BytesPerLine;

            long previousLinearSpaceOffset = __LinearSpaceOffset;
            ReInitializeLinearSpaceOffsetAfterJump();

            // Within the first half part UpdateHexLines never moves the window, so a window moved
            // back to the start is read here.
            if (__HexLinesOffset <= HALF_PART_IN_BYTES && __LinearSpaceOffset != previousLinearSpaceOffset)
            {
                CheckLinearSpaceOffsetAndRunReading();
                return;
            }

            UpdateHexLines();
        }
        #endregion

        #region UI Drawing
        private int OffsetDifferenceHelper
        {
            get
            {
                int differenceLinear    = (int)(__LinearSpaceOffset / QUARTER_PART_IN_BYTES);
                int differenceCalculate = (int)(__HexLinesOffset / QUARTER_PART_IN_BYTES);

                // Spaces up to two half parts (2097152) never shift the window, because a
                // difference of zero stops both window moves.
                if (CurrentReadingSpaceSize <= 2 * HALF_PART_IN_BYTES)
                    return 0;

                return differenceCalculate - differenceLinear;
            }
        }

        /// <summary>
        /// Updates rendered hex lines. It's able to read more lines from sectors usinng offset-ing (scrolling).
        /// If currention offset is at the half point of preallocated sectors for reading and reach further point that allocated for spaces,
        /// it will again read all sectors after (again preallocating). If scroll down is requested and it's near the upper part of the currently
        /// allocated sectors for reading - it will again preallocate sectors for reading, but before linear space.
        /// </summary>
        private void UpdateHexLines()
        {
            // The bound is the reading space size multiplied by 512, so an offset at or past that
            // many bytes is ignored and nothing is read or redrawn.
            if ((decimal)__HexLinesOffset >= (decimal)CurrentReadingSpaceSize * 512)
                return;

            // A negative difference means the visible offset lies in an earlier quarter than the
            // window start, so the window steps back one quarter (524288 bytes) and data is read
            // again.
            if (OffsetDifferenceHelper < 0)
            {
                __LinearSpaceOffset -= QUARTER_PART_IN_BYTES;
                CheckLinearSpaceOffsetAndRunReading();
                return;
            }

            // The window moves forward one quarter only past the first half part and once the
            // visible offset is more than one quarter ahead of the window start. For example, an
            // offset of 1600000 is quarter 3; with the window at 0, the difference is 3 and the
            // window moves to 524288.
            if ((__HexLinesOffset > HALF_PART_IN_BYTES) && OffsetDifferenceHelper > 1)
            {
                __LinearSpaceOffset += QUARTER_PART_IN_BYTES;
                CheckLinearSpaceOffsetAndRunReading();
                return;
            }

            try
            {
                // The token is captured once, so the fill is checked against the source that was
                // current when this redraw started.
                var token = __CancellationToken.Token;

                try
                {
                    HexEditorHelper.HexEditorContainer.Dispatcher.Invoke(() =>
                    {
                        HexEditorHelper.HexEditorContainer.DataSource.Data = Helper.GetByteArray(DataTransfer.SegmentInfo);
                        HexEditorHelper.FillWithLines(Helper.GetByteArray(DataTransfer.SegmentInfo), 0, token);
                    });
                }
                catch (Exception ex)
                {
                    Log.WriteLine("HexEditorContext", LogSeverity.Error, ex.Message);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Checks linear space and redraws data.
        /// </summary>
        private void CheckLinearSpaceOffsetAndRunReading()
        {
            if (__LinearSpaceOffset < 0)
                __LinearSpaceOffset = 0;

            RunReading();
        }
        #endregion
    }
}

/*
 * Presents one drive image that is split into slice files (the base name, then name.part001,
 * name.part002 and so on) as a single cluster space. Cluster reads and writes go through
 * DoClusters, which turns cluster numbers into byte positions. It cuts each request at slice
 * boundaries and hands each piece to a SliceSpace that is opened lazily and cached per slice.
 * Reads of arbitrary size go through a ClusterLinearizer. Dispose releases the opened slices and
 * raises FileSpaceClosed.
 */
using System;
using Common;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace NetFSTools
{
    /// <summary>
    /// Win32 error that also carries the name of the source. DoClusters turns it into
    /// SpaceIOException and passes NativeErrorCode on.
    /// </summary>
    public class OSFileSpaceException : Win32Exception
    {
        public OSFileSpaceException(int error, string errorMessage, string sourceName)
            : base(error, errorMessage)
        {
            this.SourceName = sourceName;
        }
        public string SourceName { get; set; }
    }
    

    /// <summary>
    /// Provides read-write space of one physical drive stored in several slice files
    /// </summary>
    public class OSSlicedFileSpace : IDisposable, IClusterSpace, ILinearSpace
    {
        /// <summary>
        /// count of clusters in a space
        /// </summary>
        ulong __ClusterCount;
        /// <summary>
        /// the size of space in bytes
        /// </summary>
        ulong __Size;
        /// <summary>
        /// the "filename" of the space
        /// </summary>
        string __FileName;
        /// <summary>
        /// False when SliceSize is zero or the probe open failed. In that case __Slices is never
        /// allocated.
        /// </summary>
        bool __IsSuccessfully;
        /// <summary>
        /// provides the way to read data of arbitrary size from space of clusters
        /// </summary>
        ClusterLinearizer __Linear;
        uint __DefaultClusterSize;
        long __FileSliceSize = 0;


        //Low level functions
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenDeviceWRO(string Name);
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenDeviceWRW(string Name);
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern bool CloseDevice(IntPtr H);
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern bool ReadDevice(IntPtr Handle, ulong start_sector, uint sector_count, uint sector_size, IntPtr DstBuf);
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern bool WriteDevice(IntPtr Handle, ulong start_sector, uint sector_count, uint sector_size, IntPtr DataBuf);

        /// <summary>
        /// The probe handle is opened only to test that FileName can be opened read-write, and it
        /// is closed again at the end. The slice table has FullSize / SliceSize + 1 entries. For
        /// example, 10 GiB split into 4 GiB slices gives 3 entries, for slices 0 to 2.
        /// </summary>
        public OSSlicedFileSpace(string FileName, long SliceSize, long FullSize, uint ClusterSize)
        {

            var probeHandle = OpenDeviceWRW(FileName);

            __FileSliceSize = SliceSize;


            __Size = (ulong)FullSize;
            __DefaultClusterSize = ClusterSize;
            // This rounds down: a FullSize of 10000 with 4096-byte clusters gives 2 clusters, and
            // the last 1808 bytes are not counted.
            __ClusterCount = __Size / ClusterSize;
            __Linear = new ClusterLinearizer(this, CacheMethod.NoCaching);
            __FileName = FileName;

            __IsSuccessfully = true;
            if (SliceSize == 0 || probeHandle.ToInt32() == -1)
                __IsSuccessfully = false;
            else
                __Slices = new SliceSpace[(FullSize / SliceSize) + 1];



            // Closes the probe handle and suppresses finalization of this object.
            Dispose(probeHandle);
        }
        /// <summary>
        /// The finalizer runs the full Dispose, so FileSpaceClosed can be raised on the finalizer
        /// thread.
        /// </summary>
        ~OSSlicedFileSpace()
        {
            Dispose();
        }
        void OnFileSpaceClosed()
        {
            if (FileSpaceClosed != null)
                FileSpaceClosed();
        }

        #region IDisposable Members
        public event Action FileSpaceClosed;

        public bool IsSuccessfully { get { return __IsSuccessfully; } }
        public uint ClusterSize { get { return __DefaultClusterSize; } }
        public ulong ClusterCount { get { return __ClusterCount; } }

        public void WriteClusters(ulong startCluster, uint clusterCount, Common.Segment dataToWrite)
        {
            DoClusters(startCluster, clusterCount, dataToWrite, WriteData);
        }


        /// <summary>
        /// Passes the byte offset and byte count from DoClusters to the slice unchanged.
        /// </summary>
        void WriteData(SliceSpace slice, ulong realPositionInFile, uint dataToOperate, Segment data)
        {
            slice.Space.WriteClusters(realPositionInFile, dataToOperate, data);
        }
        void ReadData(SliceSpace slice, ulong realPositionInFile, uint dataToOperate, Segment data)
        {
            slice.Space.ReadClusters(realPositionInFile, dataToOperate, data, true);
        }
        /// <summary>
        /// Splits one cluster request across slice files. Positions are bytes, computed as cluster
        /// times ClusterSize, while __FileSliceSize is a byte length. Each pass
        /// handles the part inside the current slice, then advances data past it.
        /// </summary>
        void DoClusters(ulong startCluster, uint clusterCount, Common.Segment data, DoClustersDelegate clustersProcessAction)
        {
            // This is only a first guess at the slice. If position is not inside that slice's byte
            // range, the else branch recomputes the slice from position and the loop tries again.
            var currentSliceId = (int)((long)startCluster / __FileSliceSize);

            //границы текущего слайса в байтах
            var currentSliceStartSector = currentSliceId * __FileSliceSize;
            var currentSliceMaxSector = (currentSliceId * __FileSliceSize) + __FileSliceSize - 1;

            // For example, cluster 3 with 4096-byte clusters starts at byte 12288.
            long position = (long)startCluster * __DefaultClusterSize;

            // The multiplication is done in long, so it does not wrap in uint.
            long bytesLeft = (long)clusterCount * __DefaultClusterSize;

            bool exitNow = false;

            while (exitNow == false || bytesLeft > 0)
            {
                if (position >= currentSliceStartSector && position <= currentSliceMaxSector)
                {
                    var realPositionInFile = position % __FileSliceSize;
                    try
                    {
                        var slice = GetSliceSpace(currentSliceId, currentSliceStartSector, currentSliceMaxSector);

                        // With 8192-byte slices, position 6144 and 4096 bytes left, the request
                        // does not fit. The first 2048 bytes go to slice 0, then position becomes
                        // 8192 and 2048 bytes remain. The next pass moves to slice 1 at offset 0,
                        // where the rest fits.
                        if(position + bytesLeft <= currentSliceMaxSector + 1)
                        {
                            clustersProcessAction(slice, (ulong)realPositionInFile, (uint)bytesLeft, data);
                            exitNow = true;
                            break;
                        }
                        else
                        {
                            long bytesInSlice = (currentSliceMaxSector + 1) - position;
                            clustersProcessAction(slice, (ulong)realPositionInFile, (uint)bytesInSlice, data);
                            // The next piece must use the bytes after those already handled, so
                            // data is moved forward by bytesInSlice.
                            data = new Segment(data, (uint)bytesInSlice);
                            bytesLeft -= bytesInSlice;
                            position += bytesInSlice;
                        }

                    }
                    catch (OSFileSpaceException ex)
                    {
                        // Errors are reported with the start of the current slice and the bytes
                        // still left. Access violations have no native code, so they use 0.
                        throw new SpaceIOException((ulong)currentSliceStartSector, (uint)bytesLeft, ex.NativeErrorCode, ex);
                    }
                    catch (SpaceAccessViolationException ex)
                    {
                        throw new SpaceIOException((ulong)currentSliceStartSector, (uint)bytesLeft, 0, ex);
                    }
                }
                else
                {
                    currentSliceId = (int)(position / __FileSliceSize);
                    currentSliceMaxSector = (currentSliceId * __FileSliceSize) + __FileSliceSize - 1;
                    currentSliceStartSector = currentSliceId * __FileSliceSize;
                }
            }
            
        }
        public void ReadClusters(ulong startCluster, uint clusterCount, Common.Segment destination, bool useCache)
        {
            DoClusters(startCluster, clusterCount, destination, ReadData);
        }

        delegate void DoClustersDelegate(SliceSpace slice, ulong realPositionInFile, uint dataToOperate, Segment data);
        SliceSpace[] __Slices;
        /// <summary>
        /// Creates a slice's SliceSpace on first use and keeps it in __Slices until Dispose.
        /// currentSliceId must be below __Slices.Length.
        /// </summary>
        SliceSpace GetSliceSpace(int currentSliceId, long currentSliceStartSector, long currentSliceMaxSector)
        {
            if (__Slices[currentSliceId] == null)
                __Slices[currentSliceId] = new SliceSpace(GetFileName(__FileName, currentSliceId), 1, currentSliceStartSector, currentSliceMaxSector);

            return __Slices[currentSliceId];
        }
        /// <summary>
        /// Generate the filename of the file slice
        /// </summary>
        string GetFileName(string fileName, int currentSliceId)
        {
            // Slice 0 uses the base name. Later slices get at least three digits, so slice 7 of
            // "x" is "x.part007" and slice 1234 is "x.part1234".
            if (currentSliceId > 0)
                return string.Format("{0}.part{1:000}", fileName, currentSliceId);
            else
                return fileName;
        }


        /// <summary>
        /// Reads data of arbitrary size through the cluster linearizer
        /// </summary>
        public void ReadData(ulong startPos, uint byteCount, Common.Segment destination)
        {
            __Linear.ReadData(startPos, byteCount, destination);
        }

        public ulong Size { get { return __Size; } }

        public string FileName
        {
            get { return __FileName; }
        }

        /// <summary>
        /// Each opened slice is disposed and its entry set to null, so a later access opens it
        /// again. The catch covers a table that was never allocated. The event is raised on every
        /// call.
        /// </summary>
        public void Dispose()
        {
            try
            {
                for (int i = 0; i < __Slices.Length; i++)
                {
                    if (__Slices[i] != null)
                    {
                        __Slices[i].Dispose();
                        __Slices[i] = null;
                    }
                }
            }
            catch (NullReferenceException) { }
            OnFileSpaceClosed();
        }

        public void CloseHandle(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
                WinHelpers.WinCloseHandle(handle);

            handle = (IntPtr)0;
        }

        /// <summary>
        /// Used by the constructor for the probe handle. It also suppresses this object's
        /// finaliser.
        /// </summary>
        public void Dispose(IntPtr handle)
        {
            CloseHandle(handle);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

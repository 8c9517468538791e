/*
 * Opens a disk device or image file through native helper functions and serves cluster reads and
 * writes on it, plus a linear byte view built on those reads. Initialize fixes the geometry,
 * taking it either from the device or from the file size and a caller-given cluster size. It then
 * creates the internal cluster space that performs the native I/O: a plain pass-through, or a
 * 512-byte view over 4096-byte sectors. After CloseHandle, the next cluster read or write reopens
 * the handle read-write. I/O failures raise FileDisappeared, and closing raises FileSpaceClosed.
 */
using Common;

using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace NetFSTools.Space;

/// <summary>
/// Win32 error that also records which file or device name it concerns.
/// </summary>
public class OsFileSpaceException : Win32Exception
{
    public OsFileSpaceException(int error, string errorMessage, string sourceName) : base(error, errorMessage)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; set; }
}

/// <summary>
/// A disk device or image file opened through native helpers. It exposes clusters, in the device's
/// sector size or a given size (4096-byte sectors are exposed as 512), and a linear byte view.
/// </summary>
public class OsFileSpace : IDisposable, IFileSpace
{
    /// <summary>
    /// Above this raw sector count the ClusterCount getter reports 1 instead of the real count.
    /// </summary>
    private const ulong MAX_ALLOWED_SECTOR_COUNT = 1_000_000_000_000;

    /// <summary>
    /// Guards the cached read path. Inside it __UseDirectRead is set, so any ReadClusters call made
    /// during the cache read, including one made back into this object, goes straight to
    /// ReadClustersDirect.
    /// </summary>
    private readonly object __CacheLock = new();

    private nint    __Handle;
    private uint    __ClusterSize;
    private ulong   __ClusterCount;

    private ClusterLinearizer __Linear;

    private CachedSpace __Cache;

    private bool __UseDirectRead;

    private readonly uint __DefaultClusterSize;

    /// <summary>
    /// Performs all native cluster I/O. It is rebuilt each time InitInternalSpace runs, and it
    /// decides the ClusterSize and ClusterCount this object reports.
    /// </summary>
    private IClusterSpace? __InternalSpace;

    /// <summary>
    /// Native entry points. Open results are compared with -1 for failure, and read or write return
    /// false on failure with the error taken from Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("LLHelpers.dll", EntryPoint = "OpenDeviceWRO", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint OpenDeviceWRO(string name);

    [DllImport("LLHelpers.dll", EntryPoint = "OpenDeviceWRW", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint OpenDeviceWRW(string name);

    [DllImport("LLHelpers.dll", EntryPoint = "CloseDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool CloseDevice(nint handle);

    [DllImport("LLHelpers.dll", EntryPoint = "GetDeviceGeometry", CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool GetDeviceGeometry(nint handle, ref uint sectorSize, ref ulong sectorCount);

    [DllImport("LLHelpers.dll", EntryPoint = "ReadDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool ReadDevice(nint handle, ulong startSector, uint sectorCount, uint sectorSize, nint dstBuf);

    [DllImport("LLHelpers.dll", EntryPoint = "WriteDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool WriteDevice(nint handle, ulong startSector, uint sectorCount, uint sectorSize, nint dataBuf);

    [DllImport("LLHelpers.dll", EntryPoint = "WinATAReadIdentifySector", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool WinATAReadIdentifySector(string deviceName, nint buffer512);

    public event Action FileDisappeared;

    /// <summary>
    /// Simple constructor.
    /// </summary>
    /// <param name="fileName">File name.</param>
    /// <param name="openMode">Open for RO or RW mode.</param>
    public OsFileSpace(string fileName, OsFileOpenMode openMode)
    {
        // __DefaultClusterSize stays 0 here, so Initialize takes the geometry from the device.
        IsInitialized = Initialize(fileName, openMode, useCache:false, 0, 0);
    }
    /// <summary>
    /// Constructor with default cluster size.
    /// </summary>
    /// <param name="fileName">File name.</param>
    /// <param name="openMode">Open for RO or RW mode.</param>
    /// <param name="defaultClusterSize">Default cluster size.</param>
    public OsFileSpace(string fileName, OsFileOpenMode openMode, uint defaultClusterSize)
    {
        __DefaultClusterSize = defaultClusterSize;
        // A nonzero default makes Initialize size the space from the file length. Passing 0
        // behaves like the first constructor.
        IsInitialized = Initialize(fileName, openMode, false, 0, 0);
    }

    ~OsFileSpace()
    {
        Dispose();
    }

    private void OnFileDissapeared()
    {
        FileDisappeared?.Invoke();
    }

    private void InitInternalSpace()
    {
        // Если размер кластера 4096, то создается внутреннее устройство, эмулирующее работу оборудования
        // с физическим размером сектора в 512 байт.

        if (__ClusterSize == 4096)
            __InternalSpace = new InternalEmulatedSpace(__Handle, __ClusterCount, __ClusterSize, 512);
        else
            __InternalSpace = new InternalCommonSpace(__Handle, __ClusterCount, __ClusterSize);
    }

    private bool Initialize(string fileName, OsFileOpenMode openMode,  bool useCache, int cacheBits, uint cacheLines)
    {
        WinHelpers.InitializeZeroPattern();

        __Handle = openMode == OsFileOpenMode.ReadOnly ? 
            OpenDeviceWRO(fileName) : OpenDeviceWRW(fileName);

        try
        {
            // An open failure is reported only through Initialize returning false, which leaves
            // IsInitialized false. The exception built here is caught at once.
            if(__Handle == -1)
            {
                throw new OsFileSpaceException(Marshal.GetLastWin32Error(), "Cannot open device: " + fileName + ", Code=" + Marshal.GetLastWin32Error(), fileName);
            }
        }
        catch
        {
            return false;
        }

        FileName = fileName;

        __ClusterCount = 0;
        __ClusterSize = 0;

        if (__DefaultClusterSize == 0)
        {
            // With no default size the geometry comes from the device. The internal space is built
            // after the reported sector size is forced to 512 or 4096.
            GetDeviceGeometry(__Handle, ref __ClusterSize, ref __ClusterCount);

            // Any sector size other than 512 or 4096, including 0 when the geometry call fails, is
            // treated as 512.
            if (__ClusterSize is not 512 and not 4096)
                __ClusterSize = 512;

            InitInternalSpace();

            // This uses the public properties, so it measures the internal space. For 1,000,000
            // sectors of 4096 bytes, that space reports 8,000,000 clusters of 512 bytes, giving
            // 4,096,000,000 bytes. If the raw count exceeds MAX_ALLOWED_SECTOR_COUNT, ClusterCount
            // is 1 and Size becomes one cluster.
            Size = ClusterCount * ClusterSize;
        }
        else
        {
            __ClusterSize = __DefaultClusterSize;

            WinHelpers.WinGetFileSizeEx(__Handle, out long fileSize);

            Size = (ulong)fileSize;

            // The count is floored. With a 10000-byte file and 4096-byte clusters it is 2, while
            // Size keeps the full 10000. A default of 4096 is also exposed as 512-byte clusters
            // through the internal space.
            __ClusterCount = Size / __ClusterSize;

            InitInternalSpace();
        }

        // Created only after the geometry and internal space exist, and bound to this object's
        // cluster reads.
        __Linear = new(this);

        if (useCache)
            __Cache = new(this, cacheBits, cacheLines);

        return true;
    }

    /// <summary>
    /// Returns the bytes the OS reports beyond Size, read with a separate FileStream. For example,
    /// a 1,000,300-byte file with Size 999,936 gives 364 bytes. When the file length equals Size,
    /// it returns 0 and leaves the segment untouched.
    /// </summary>
    public int ReadRemainder(Segment segment)
    {
        long fileRealSize;

        WinHelpers.WinGetFileSizeEx(__Handle, out fileRealSize);

        long sectionSize = (long)Size;

        long remainderSize = fileRealSize - sectionSize;

        if (remainderSize == 0)
            return 0;

        byte[] data = new byte[remainderSize];

        using (FileStream f = new(FileName, FileMode.Open, FileAccess.Read))
        {
            f.Position = sectionSize;
            f.Read(data, 0, data.Length);
        }

        // The segment must have room for remainderSize bytes, because the copy writes straight
        // into its memory.
        Marshal.Copy(data, 0, segment.Data, data.Length);

        return (int)remainderSize;
    }

    /// <summary>
    /// Raise the event
    /// </summary>
    private void OnFileSpaceClosed()
    {
        FileSpaceClosed?.Invoke();
    }

    public bool IsInitialized { get; }

    public uint ClusterSize => __InternalSpace?.ClusterSize ?? __ClusterSize;

    public ulong ClusterCount
    {
        get
        {
            // Above the limit the raw value wins over the internal space and reports 1. Otherwise
            // the internal space's count is used when it exists.
            if (__ClusterCount <= MAX_ALLOWED_SECTOR_COUNT)
                return __InternalSpace?.ClusterCount ?? __ClusterCount;
            else
                return 1;
        }
        set
        {
            // Changes only the raw count. While an internal space exists, the getter reports that
            // space's count, and the raw value only decides the over-limit case.
            __ClusterCount = value;
        }
    }

    public void ReadClustersDirect(ulong startCluster, uint clusterCount, Segment destination)
    {
        // Signals FileDisappeared when no internal space has been built.
        if(__InternalSpace == null)
            OnFileDissapeared();

        // A zero-cluster space means the file is smaller than one sector, so the whole file is
        // returned padded to 512 bytes.
        if (__InternalSpace.ClusterCount == 0)
        {
            ReadLessThanSector(destination);
            return;
        }

        SpaceException.AssertParameters(__InternalSpace, startCluster, clusterCount, destination);

        try
        {
            // CloseHandle leaves the handle at zero. The next read reopens it read-write and
            // rebuilds the internal space so that space uses the new handle.
            if(__Handle == IntPtr.Zero)
            {
                __Handle = OpenDeviceWRW(FileName);
                InitInternalSpace();
            }

            __InternalSpace.ReadClusters(startCluster, clusterCount, destination);
        }
        catch (SpaceIOException)
        {
            // Device read failures are announced before being passed on to the caller.
            OnFileDissapeared();
            throw;
        }
    }

    void ReadLessThanSector(Segment destination)
    {
        if (System.IO.File.Exists(FileName))
        {
            try
            {
                // The file's bytes are copied into a zeroed 512-byte block, so the part past the
                // file's end reads as zeros. A missing file leaves the destination unchanged.
                byte[] temp = new byte[512];
                byte[] b = File.ReadAllBytes(FileName);
                Array.Copy(b, temp, b.Length);

                destination.FillFrom(temp, -1, 0);
            }
            catch
            {
                throw;
            }
        }
    }
    public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)

    {
        if (__InternalSpace == null)
            OnFileDissapeared();

        SpaceException.AssertParameters(__InternalSpace, startCluster, clusterCount, dataToWrite);

        try
        {
            if (__Handle == IntPtr.Zero)
            {
                __Handle = OpenDeviceWRW(FileName);
                InitInternalSpace();
            }

            // Only for sparse files, all-zero data is written as a zero range instead of real
            // data. Other files always get a normal write.
            bool sectorEqual2Zero = WinHelpers.AreSectorsEqualWithZero(dataToWrite, clusterCount * ClusterSize);

            if(CheckIfFileSparse() && sectorEqual2Zero)
            {
                WriteZeroClusters(startCluster, clusterCount);
            }
            else
                __InternalSpace.WriteClusters(startCluster, clusterCount, dataToWrite);
        }
        catch (SpaceIOException)
        {
            OnFileDissapeared();
            throw;
        }
    }

    public void WriteZeroClusters(ulong startCluster, uint clusterCount)
    {
        // Byte offsets come from the exposed cluster size. On emulated 4096-byte media that is
        // 512, so startCluster 10 and count 2 zero 1024 bytes from byte 5120.
        WinHelpers.WinSetZeroRange(__Handle, (long)startCluster * ClusterSize, (long)clusterCount * (long)ClusterSize);
    }

    public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
    {
        if(__Cache is null)
        {
            ReadClustersDirect(startCluster, clusterCount, destination);
            return;
        }

        // While a cached read is in progress on this object, reads bypass the cache. Without a
        // cache every read is direct.
        if (__UseDirectRead)
        {
            ReadClustersDirect(startCluster, clusterCount, destination);
            return;
        }

        lock (__CacheLock)
        {
            __UseDirectRead = true;

            __Cache.ReadClusters(startCluster, clusterCount, destination);

            __UseDirectRead = false;
        }
    }

    public long GetAbsoluteSector(long relativeSector)
    {
        return relativeSector;
    }

    public void ReadData(ulong startPos, uint byteCount, Segment destination)
    {
        __Linear.ReadData(startPos, byteCount, destination);
    }

    public ulong Size { get; private set; }

    public long GetAbsoluteByte(long relativeByte)
    {
        return relativeByte;
    }

    public event Action FileSpaceClosed;
    public string FileName { get; private set; }

    public void CloseHandle()
    {
        if(__Handle != IntPtr.Zero)
            WinHelpers.WinCloseHandle(__Handle);

        // Zeroing the handle is what lets a later read or write reopen the file.
        __Handle = IntPtr.Zero;

        (__InternalSpace as IDisposable)?.Dispose();

        // The internal space is disposed but kept, so later reads still find it and reopen through
        // InitInternalSpace.
        OnFileSpaceClosed();
    }

    public bool CheckIfFileSparse()
    {
        WinHelpers.GetFileInformationByHandle(__Handle, out ByHandleFileInformation info);

        // Windows file attribute bit for sparse files, tested against the attributes returned for
        // the open handle.
        const uint cFILE_ATTRIBUTE_SPARSE_FILE = 0x00000200;

        return (info.FileAttributes & cFILE_ATTRIBUTE_SPARSE_FILE) == cFILE_ATTRIBUTE_SPARSE_FILE;
    }

    public void Dispose()
    {
        // CloseHandle already disposes the internal space. The second dispose below is a no-op for
        // the emulated space, because its buffer is nulled after the first one.
        CloseHandle();
        (__InternalSpace as IDisposable)?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns 0 when the file does not exist. Otherwise the sector size is chosen by Helper from
    /// the file length and the given source size.
    /// </summary>
    public static uint DetermineFileSectorSize(string filePath, uint sourceSectorSize)
    {
        if (filePath == null)
            throw new ArgumentNullException(nameof(filePath));

        var fi = new FileInfo(filePath);

        if (!fi.Exists)
            return 0;

        return Helper.DetermineSectorSizeByFileSize((ulong)fi.Length, sourceSectorSize);
    }

    /// <summary>
    /// Passes cluster requests to the native read and write calls unchanged, using its sector size
    /// as the transfer unit. Range checks are left to the caller.
    /// </summary>
    private class InternalCommonSpace : IClusterSpace
    {
        private readonly nint __Handle;

        public InternalCommonSpace(nint handle, ulong clusterCount, uint clusterSize)
        {
            __Handle = handle;
            ClusterCount = clusterCount;
            ClusterSize = clusterSize;
        }

        public uint ClusterSize { get; }

        public ulong ClusterCount { get; }

        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            if (!ReadDevice(__Handle, startCluster, clusterCount, ClusterSize, destination.Data))
                throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());
        }

        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
        {
            if (!WriteDevice(__Handle, startCluster, clusterCount, ClusterSize, dataToWrite.Data))
                throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());
        }

        public long GetAbsoluteSector(long relativeSector)
        {
            return relativeSector;
        }
    }

    /// <summary>
    /// This device emulates 512/512 space with physical 4096/4096 media.
    /// </summary>

    private class InternalEmulatedSpace : IClusterSpace, IDisposable
    {
        private readonly nint __Handle;

        private readonly ulong __RealClusterCount;
        private readonly uint __RealClusterSize;
        private readonly uint __EmulatedClusterSize;

        private Segment __BufferBig;
        private readonly uint __RealToEmulatingRatio;

        /// <summary>
        /// Maps 512-byte emulated clusters onto 4096-byte device sectors. The ratio, 8 in that
        /// case, converts emulated cluster numbers to real sector numbers, and __BufferBig holds
        /// one real sector for partial transfers.
        /// </summary>
        public InternalEmulatedSpace(nint handle, ulong realClusterCount, uint realClusterSize, uint emulatedClusterSize)
        {
            __Handle = handle;

            __RealClusterCount = realClusterCount;
            __RealClusterSize = realClusterSize;
            __EmulatedClusterSize = emulatedClusterSize;

            __BufferBig = new(__RealClusterSize);

            __RealToEmulatingRatio = realClusterSize / emulatedClusterSize;

            // The ratio is computed before this check, but it is only meaningful when the real
            // size is an exact multiple of the emulated one.
            if (realClusterSize % emulatedClusterSize != 0)
                throw new Exception("Wrong real and emulated cluster size relation");
        }

        public void Dispose()
        {
            __BufferBig?.Dispose();
            __BufferBig = null;
        }

        public uint ClusterSize => __EmulatedClusterSize;

        /// <summary>
        /// Every real sector yields ratio emulated clusters, so 1,000,000 real sectors appear as
        /// 8,000,000 clusters.
        /// </summary>
        public ulong ClusterCount => __RealClusterCount * __RealToEmulatingRatio;

        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            // The request splits into a head inside a partly covered real sector, whole real
            // sectors, and a tail. With ratio 8, start 13 and count 20: real sector 1, offset 5,
            // head min(3, 20) = 3, leaving 17, which is 2 whole sectors and a 1-cluster tail.
            ulong nearestRealSectorStart = startCluster / __RealToEmulatingRatio;
            ulong startClusterOffset = startCluster - __RealToEmulatingRatio * nearestRealSectorStart;

            // When the start is already aligned, (8 - 0) % 8 is 0, so there is no head. When the
            // request ends inside the first real sector, the head is cut to clusterCount.
            ulong leftToAlign = Math.Min(
                (__RealToEmulatingRatio - startClusterOffset) % __RealToEmulatingRatio, 
                clusterCount);

            ulong remainsOfMain = clusterCount - leftToAlign;

            ulong mainSectorsToRead = 0;
            ulong remainsLeft = 0;

            if(remainsOfMain > 0)
            {
                mainSectorsToRead = remainsOfMain / __RealToEmulatingRatio;
                remainsLeft = remainsOfMain % __RealToEmulatingRatio;
            }

            ulong sectorToRead = nearestRealSectorStart;
            int offset = 0;

            if (leftToAlign > 0)
            {
                uint sizeToRead = (uint)(leftToAlign * __EmulatedClusterSize);
                uint copyOffset = (uint)(startClusterOffset * __EmulatedClusterSize);

                // The head sector is read whole into the buffer, and only the requested part is
                // copied out. In the example that is 1536 bytes from buffer offset 2560.
                if (!ReadDevice(__Handle, sectorToRead, 1, __RealClusterSize, __BufferBig.Data))
                    throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());

                Segment.HLCopyMemory(destination.Data + offset, __BufferBig.Data + (int)copyOffset, sizeToRead);
                offset += (int)sizeToRead;
                ++sectorToRead;
            }

            while(mainSectorsToRead > 0)
            {
                uint sectorsToRead = (uint)mainSectorsToRead;

                // Whole sectors are read straight into the destination. In the example, sectors 2
                // and 3 land at destination offset 1536.
                if (!ReadDevice(__Handle, sectorToRead, sectorsToRead, __RealClusterSize, destination.Data + offset))
                    throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());

                sectorToRead += sectorsToRead;
                offset += (int)sectorsToRead * (int)__RealClusterSize;

                mainSectorsToRead -= sectorsToRead;
            }

            if(remainsLeft > 0)
            {
                uint sizeToRead = (uint)(remainsLeft * __EmulatedClusterSize);

                // The tail sector is read into the buffer and only its leading remainsLeft
                // clusters are copied. In the example that is 512 bytes from sector 4, completing
                // 1536 + 8192 + 512 = 10240 bytes.
                if (!ReadDevice(__Handle, sectorToRead, 1, __RealClusterSize, __BufferBig.Data))
                    throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());

                Segment.HLCopyMemory(destination.Data + offset, __BufferBig.Data, sizeToRead);
                offset += (int)sizeToRead;
                ++sectorToRead;
            }
        }

        /// <summary>
        /// Mirrors the read split. Partly covered real sectors are read, patched in the buffer and
        /// written back whole, so neighbouring emulated clusters in those sectors keep their
        /// contents.
        /// </summary>
        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
        {
            ulong nearestRealSectorStart = startCluster / __RealToEmulatingRatio;
            ulong startClusterOffset = startCluster - __RealToEmulatingRatio * nearestRealSectorStart;

            ulong leftToAlign = Math.Min(
                (__RealToEmulatingRatio - startClusterOffset) % __RealToEmulatingRatio,
                clusterCount);

            ulong remainsOfMain = clusterCount - leftToAlign;

            ulong mainSectorsToWrite = 0;
            ulong remainsLeft = 0;

            if (remainsOfMain > 0)
            {
                mainSectorsToWrite = remainsOfMain / __RealToEmulatingRatio;
                remainsLeft = remainsOfMain % __RealToEmulatingRatio;
            }

            ulong sectorToWrite = nearestRealSectorStart;
            int offset = 0;

            if (leftToAlign > 0)
            {
                // The existing sector content is loaded first. The emulated clusters outside the
                // written range come from it when the sector is written back.
                if (!ReadDevice(__Handle, sectorToWrite, 1, __RealClusterSize, __BufferBig.Data))
                    throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());

                uint sizeToWrite = (uint)(leftToAlign * __EmulatedClusterSize);
                uint copyOffset = (uint)(startClusterOffset * __EmulatedClusterSize);

                Segment.HLCopyMemory(__BufferBig.Data + (int)copyOffset, dataToWrite.Data + offset, sizeToWrite);

                if (!WriteDevice(__Handle, sectorToWrite, 1, __RealClusterSize, __BufferBig.Data))
                    throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());

                offset += (int)sizeToWrite;
                ++sectorToWrite;
            }

            while (mainSectorsToWrite > 0)
            {
                uint sectorsToWrite = (uint)mainSectorsToWrite;

                // Fully covered real sectors are written straight from the caller's data with no
                // read.
                if (!WriteDevice(__Handle, sectorToWrite, sectorsToWrite, __RealClusterSize, dataToWrite.Data + offset))
                    throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());

                sectorToWrite += sectorsToWrite;
                offset += (int)sectorsToWrite * (int)__RealClusterSize;

                mainSectorsToWrite -= sectorsToWrite;
            }

            if (remainsLeft > 0)
            {
                // The tail sector is read before patching its leading remainsLeft clusters, for
                // the same reason as the head.
                if (!ReadDevice(__Handle, sectorToWrite, 1, __RealClusterSize, __BufferBig.Data))
                    throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());

                uint sizeToWrite = (uint)(remainsLeft * __EmulatedClusterSize);

                Segment.HLCopyMemory(__BufferBig.Data, dataToWrite.Data + offset, sizeToWrite);

                if (!WriteDevice(__Handle, sectorToWrite, 1, __RealClusterSize, __BufferBig.Data))
                    throw new SpaceIOException(startCluster, clusterCount, Marshal.GetLastWin32Error());

                offset += (int)sizeToWrite;
                ++sectorToWrite;
            }
        }

        public long GetAbsoluteSector(long relativeSector)
        {
            return relativeSector;
        }
    }
}

/*
 * Presents a file split into numbered slice files as one cluster space. Reads and writes go
 * through DoClusters, which turns the cluster range into a byte range and finds the slice that
 * holds each byte position. It passes the part inside that slice to a per-slice OsFileSpace opened
 * on first use. Slice 0 is the given file, and later slices take derived names. Linear byte reads
 * go to a ClusterLinearizer built on this object, and Dispose closes every opened slice before it
 * raises FileSpaceClosed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.Space;

/// <summary>
/// Represents file space in a multislice file, with each slice of specified size which
/// was previously cut down from large initial file
/// </summary>
public class OsSlicedFileSpace : IFileSpace
{
    /// <summary>
    /// Receives the slice, the byte offset inside it, the byte count to handle, and the buffer
    /// already advanced past the data of earlier slices.
    /// </summary>
    private delegate void DoClustersDelegate(SliceSpace slice, ulong realPositionInFile, uint dataToOperate,  Segment data);

    public const string MULTI_FILE_EXTENSION = ".001";

    private readonly ClusterLinearizer __Linear;
    private readonly long __FileSliceSize;
    /// <summary>
    /// Slices indexed by slice id and filled lazily by GetSliceSpace; the array stays null when the
    /// space is not initialized.
    /// </summary>
    private readonly SliceSpace[] __Slices;

    [DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr OpenDeviceWRO(string name);

    [DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr OpenDeviceWRW(string name);

    [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool CloseDevice(IntPtr handle);

    [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool ReadDevice(IntPtr handle, ulong startSector, uint sectorCount, uint sectorSize, IntPtr dstBuf);

    [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern bool WriteDevice(IntPtr handle, ulong startSector, uint sectorCount, uint sectorSize, IntPtr dataBuf);

    public event Action FileDisappeared;

    public OsSlicedFileSpace(string fileName, long sliceSize, long fullSize, uint clusterSize)
    {
        // The handle only checks that the file can be opened; it is closed again at the end of the
        // constructor.
        var handle = OpenDeviceWRW(fileName);
        __FileSliceSize = sliceSize;

        Size = (ulong)fullSize;
        ClusterSize = clusterSize;
        // Integer division, so a partial trailing cluster is not counted.
        ClusterCount = Size/clusterSize;

        __Linear = new ClusterLinearizer((IClusterSpace)this);

        FileName = fileName;

        IsInitialized = sliceSize != 0 && handle.ToInt32() != -1;

        if (IsInitialized)
        {
            // One slot per full slice plus one for a partial last slice: fullSize 10 with
            // sliceSize 4 gives 3 slots, ids 0 to 2.
            __Slices = new SliceSpace[fullSize/sliceSize + 1];
        }

        Dispose(handle);
    }

    ~OsSlicedFileSpace()
    {
        Dispose();
    }

    private void OnFileDissapeared()
    {
        FileDisappeared?.Invoke();
    }

    private void OnFileSpaceClosed()
    {
        FileSpaceClosed?.Invoke();
    }

    #region IFileSpaceImplementation
    public bool IsInitialized { get; }
    public uint ClusterSize { get; }
    public ulong ClusterCount { get; }

    public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
    {
        DoClusters(startCluster, clusterCount, dataToWrite, WriteData);
    }

    private static void WriteData(SliceSpace slice, ulong realPositionInFile, uint dataToOperate, Segment data)
    {
        slice.Space.WriteClusters(realPositionInFile, dataToOperate, data);
    }

    private static void ReadData(SliceSpace slice, ulong realPositionInFile, uint dataToOperate, Segment data)
    {
        slice.Space.ReadClusters(realPositionInFile, dataToOperate, data);
    }

    public bool CheckIfFileSparse()
    {
        return false;
    }

    /// <summary>
    /// Cluster numbers are turned into byte positions with the cluster size, and the slice
    /// bounds are compared with those byte positions. An operation that crosses a slice end is
    /// split, and the remainder is handled by the next slice.
    /// </summary>
    private void DoClusters(ulong startCluster, uint clusterCount, Segment data, DoClustersDelegate clustersProcessAction)
    {
        // The first slice guess divides the cluster number by the slice size; when the byte
        // position falls outside that slice, the else branch recomputes the slice from the byte
        // position.
        int currentSliceId = (int)((long)startCluster / __FileSliceSize);
        var currentSliceStartSector = currentSliceId * __FileSliceSize;
        var currentSliceMaxSector = currentSliceId * __FileSliceSize + __FileSliceSize - 1;
        // Worked case with sliceSize 1000 and ClusterSize 512: cluster 1 with count 2 gives byte
        // 512 and 1024 bytes. Slice 0 spans bytes 0 to 999, so 488 bytes go to slice 0 at offset
        // 512. The buffer then advances 488 bytes, and the remaining 536 go to slice 1 at offset
        // 0.
        var realPositionInFile = (long)startCluster * ClusterSize;
        var dataToProcess = (long)clusterCount * ClusterSize;

        var allDone = false;
        while (!allDone || dataToProcess > 0)
        {
            if (realPositionInFile >= currentSliceStartSector && realPositionInFile <= currentSliceMaxSector)
            {
                // The slice files are opened with cluster size 1, so this byte offset serves
                // directly as their cluster number and the byte count as their cluster count.
                var realPositionInSlice = realPositionInFile % __FileSliceSize;

                try
                {
                    var slice = GetSliceSpace(currentSliceId, currentSliceStartSector, currentSliceMaxSector);
                    if (slice.Space == null)
                        OnFileDissapeared();

                    // The loop ends only through this break or an exception; each pass either
                    // finishes the request or moves realPositionInFile to the next slice's first
                    // byte.
                    if (realPositionInFile + dataToProcess <= currentSliceMaxSector + 1) //operation completely inside slice
                    {
                        clustersProcessAction(slice, (ulong)realPositionInSlice, (uint)dataToProcess, data);
                        allDone = true;
                        break;
                    }
                    var writtenSize = currentSliceMaxSector + 1 - realPositionInFile;
                    clustersProcessAction(slice, (ulong)realPositionInSlice, (uint)writtenSize, data); //or if rest of portion does not fit into slice

                    // Advances the buffer by the bytes just handled, so the next slice reads into
                    // or writes from the right place.
                    data = data.Slice((ulong)(uint)writtenSize);
                    dataToProcess -= writtenSize;
                    realPositionInFile += writtenSize;
                    continue;

                }
                catch (OsFileSpaceException e)
                {
                    // Errors are rethrown as SpaceIOException with the current slice's start byte
                    // and the bytes still left; only OsFileSpaceException supplies a native error
                    // code.
                    throw new SpaceIOException((ulong)currentSliceStartSector, (uint)dataToProcess, e.NativeErrorCode, e);
                }
                catch (SpaceAccessViolationException e)
                {
                    throw new SpaceIOException((ulong)currentSliceStartSector, (uint)dataToProcess, 0, e);
                }
                catch (IOException e)
                {
                    throw new SpaceIOException((ulong)currentSliceStartSector, (uint)dataToProcess, 0, e);
                }

            }
            else
            {
                currentSliceId =  (int)(realPositionInFile / __FileSliceSize);
                currentSliceMaxSector = currentSliceId * __FileSliceSize + __FileSliceSize - 1;
                currentSliceStartSector = currentSliceId * __FileSliceSize;
                continue;
            }
        }
    }

    

    public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
    {
        DoClusters(startCluster, clusterCount, destination, ReadData);
    }

    private SliceSpace GetSliceSpace(int currentSliceId, long currentSliceStartSector, long currentSliceMaxSector)
    {
        // Opens a slice on first use and keeps it until Dispose; its StartLBA and EndLBA hold the
        // slice's byte bounds within the whole file.
        return __Slices[currentSliceId] ??
                        (__Slices[currentSliceId] = new SliceSpace(GetFileName(FileName, currentSliceId),
                                                        1,
                                                        currentSliceStartSector,
                                                        currentSliceMaxSector));
    }

    private static string GetFileName(string fileName, int currentSliceId)
    {
        // Slice 0 uses the given name. For a .001 file, slice 2 becomes disk.003; for any other
        // name, such as disk.img, it becomes disk.img.part002.
        if (currentSliceId > 0)
        {

            return Path.GetExtension(fileName) == MULTI_FILE_EXTENSION
                           ? GetMultiExtensionSliceFile(fileName, currentSliceId)
                           : string.Format("{0}.part{1:000}", fileName, currentSliceId);
        }
        return fileName;
    }
    #endregion

    #region Implementation of IClusterSpace
    /// <summary>
    /// No offset is applied, so relative and absolute sectors are the same.
    /// </summary>
    public long GetAbsoluteSector(long relativeSector)
    {
        return relativeSector;
    }

    #endregion

    #region Implementation of ILinearSpace

    public void ReadData(ulong startPos, uint byteCount, Segment destination)
    {
        __Linear.ReadData(startPos, byteCount, destination);
    }

    public ulong Size { get; }

    public long GetAbsoluteByte(long relativeByte)
    {
        return relativeByte;
    }
    #endregion

    #region Implementation of IFileSpace
    public event Action FileSpaceClosed;
    public string FileName { get; }
    #endregion

    #region Implementation of IDisposuble

    public void Dispose()
    {
        try
        {
            // When the space was never initialized, __Slices is null; the catch below lets
            // FileSpaceClosed still be raised.
            for (int i = 0; i < __Slices.Length; i++)
            {
                if (__Slices[i] != null)
                {
                    __Slices[i].Dispose();
                    __Slices[i] = null;
                }
            }
        }
        catch (NullReferenceException)
        { }
        OnFileSpaceClosed();
    }

    public void CloseHandle(IntPtr handle)
    {
        if (handle != IntPtr.Zero)
            WinHelpers.WinCloseHandle(handle);
        handle = IntPtr.Zero;
    }

    /// <summary>
    /// Closes the probe handle and suppresses finalization of this object.
    /// </summary>
    public void Dispose(IntPtr handle)
    {
        CloseHandle(handle);
        GC.SuppressFinalize(this);
    }

    #endregion

    /// <summary>
    /// Keeps the directory, drops the extension and appends the slice id plus one in three digits,
    /// so slice 1 of dir/disk.001 is dir/disk.002.
    /// </summary>
    public static string GetMultiExtensionSliceFile(string baseFileName, long sliceId)
    {
        return Path.Combine(
            Path.GetDirectoryName(baseFileName), 
            Path.GetFileNameWithoutExtension(baseFileName)) + string.Format(".{0:000}", sliceId + 1);
    }
}

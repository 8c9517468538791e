using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// 162 bytes, packed so that no padding shifts the fields. For example, blockSize sits at offset 20
/// from signature.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsVolumeHeaderFields
{
    public short signature;
    public int   createDate;
    public int   modDate;              /* date and time of last modification */
    public short attributes;
    public short filesInRootDirectory;
    public short volumeBitmapFirstBlock; /* first allocation block of volume bitmap */
    public short nextAllocationSearchStart;
    /// <summary>
    /// Only 16 bits, so at most 65535 allocation blocks. With 512-byte blocks the volume tops out
    /// at 65535 × 512 = 33,553,920 bytes, so larger volumes need larger blocks.
    /// </summary>
    public ushort totalBlocks;            /* total allocation blocks in volume (includes this header and VBM) */
    public uint  blockSize;              /* size (in bytes) of allocation blocks */
    public int   defaultClumpSize;       /* default number of bytes of data to add when file grows */
    /// <summary>
    /// Counted in 512-byte sectors. Allocation block n starts at firstAllocationBlock × 512 + n ×
    /// blockSize; for example, 3 and 4096 put block 2 at 1536 + 8192 = 9728.
    /// </summary>
    public ushort   firstAllocationBlock;  /* first allocation block in volume */
    public int    nextCatalogNodeID;
    public short  unusedAllocationBlocks;

    /// <summary>
    /// A length byte followed by up to 27 characters.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
    public byte[] volumeName;

    public int  backupDate;               /* date and time of last backup */
    public short  backupSequenceNumber;    /* wraps back around to 1 */
    public int    writeCount;              /* incremented for each write to volume */
    public int    extentsClumpSize;        /* default clump size for Extents B-tree */
    public int catalogClumpSize;       /* default clump size for Catalog B-tree */
    public short directoriesInRootDirectory;

    public int  filesInVolume;
    public int  directoriesInVolume;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public int[]   finderInfo;                       /* Finder 8 Words of (8-bit) info */
    public short  volumeCache;
    public short  volumeBitmapCache;
    public short  commonVolumeCache;
    public int    extentsOverflowFileSize;
    public HFSExtentRecord  extentsOverflowFile;
    public int    catalogFileSize;
    public HFSExtentRecord  catalogFile;
}

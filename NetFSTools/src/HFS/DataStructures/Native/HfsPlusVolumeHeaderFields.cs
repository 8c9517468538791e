using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// The HFS+/HFSX volume header, 512 bytes at byte 1024 of the volume. Dates are seconds since
/// 1904-01-01.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsPlusVolumeHeaderFields
{
    public short  signature;           /* == kHFSPlusSigWord or kHFSXSigWord */
    public ushort version;             /* == 4 for HFS+, 5 for HFSX */
    public uint   attributes;          /* volume attributes */
    public uint   lastMountedVersion;  /* implementation version which last mounted volume */
    public uint   journalInfoBlock;    /* block addr of journal info (if volume is journaled, zero otherwise) */
    public uint   createDate;          /* date and time of volume creation */
    public uint   modifyDate;          /* date and time of last modification */
    public uint   backupDate;          /* date and time of last backup */
    public uint   checkedDate;         /* date and time of last disk check */
    public uint   fileCount;           /* number of files in volume */
    public uint   folderCount;         /* number of directories in volume */
    public uint   blockSize;           /* size (in bytes) of allocation blocks */
    public uint   totalBlocks;         /* number of allocation blocks in volume (includes this header and VBM) */
    public uint   freeBlocks;          /* number of unused allocation blocks */
    public uint   nextAllocation;      /* start of next allocation search */
    public uint   rsrcClumpSize;       /* default resource fork clump size */
    public uint   dataClumpSize;       /* default data fork clump size */
    public uint   nextCatalogID;       /* next unused catalog node ID */
    public uint   writeCount;          /* volume write count */
    public ulong  encodingsBitmap;     /* which encodings have been use on this volume */

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public uint[] finderInfo;          /* information used by the Finder */

    public HfsPlusForkData allocationFile;  /* allocation bitmap file */
    public HfsPlusForkData extentsFile;     /* extents B-tree file */
    public HfsPlusForkData catalogFile;     /* catalog B-tree file */
    public HfsPlusForkData attributesFile;  /* extended attributes B-tree file */
    public HfsPlusForkData startupFile;     /* boot file */
}

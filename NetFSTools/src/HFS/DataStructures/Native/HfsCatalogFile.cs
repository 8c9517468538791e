using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// Block numbers here are 16-bit, so a fork can address at most 65535 allocation blocks.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsCatalogFile
{
    public byte            recordType;    /* == hfsFileRecord */
    public byte            reserved;      /* reserved - initialized as zero */
    public byte            flags;         /* bit 0 (hfsFileLockedBit) is file lock bit, bit 7 (hfsThreadExistsBit) set if thread exists */
    public byte            type;          /* file = 1, directory = 2, link = 3 */
    public FileInfo        userInfo;      /* Finder information */
    public uint            ID;            /* file's CNID */
    public ushort          firstDataBlock;/* first data fork allocation block */
    /// <summary>
    /// LogicalEOF counts the bytes in use and PhysicalEOF the bytes allocated. Bytes between the
    /// two are not file data.
    /// </summary>
    public uint            dataForkLogicalEOF;/* file's data fork used byte count */
    public uint            dataForkPhysicalEOF;/* file's data fork allocated byte count */
    public ushort          firstResourceBlock;/* first resource fork allocation block */
    public uint            resourceForkLogicalEOF;/* file's resource fork used byte count */
    public uint            resourceForkPhysicalEOF;/* file's resource fork allocated byte count */
    /// <summary>
    /// Dates are unsigned seconds from the HFS epoch, in local time.
    /// </summary>
    public uint            createDate;    /* date and time of creation */
    public uint            contentModDate;/* date and time of last successful write to the data fork */
    public uint            accessDate;    /* date and time of last access */
    public ExtendedFileInfo finderInfo;   /* Extended finder info for the file*/
    public ushort          clumpSize;     /* file clump size - used only in HFS, not HFS Plus */
    public HFSExtentRecord dataFork;      /* initial three extents of data fork */
    public HfsExtentDescriptor firstResourceFork;/* initial extent resource fork */
    public HfsExtentDescriptor secondResourceFork;/* second extent resource fork */
    public HfsExtentDescriptor thirdResourceFork;/* third extent resource fork */
}

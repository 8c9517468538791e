using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// 248 bytes: 88 of header and Finder info, then two 80-byte fork records.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsPlusCatalogFile
{
    public short recordType;       /* = kHFSPlusFileRecord */
    public ushort flags;           /* file flags */
    public uint  reserved1;        /* reserved - initialized as zero */
    public uint  ID;               /* catalog node ID */
    /// <summary>
    /// HFS Plus dates count seconds from the HFS epoch in GMT, not local time.
    /// </summary>
    public uint  createDate;       /* date and time of creation */
    public uint  contentModDate;   /* date and time of last fork modification */
    public uint  attributeModDate; /* date and time of last metadata modification */
    public uint  accessDate;       /* date and time of last access (we don’t maintain this field) */
    public uint  backupDate;       /* date and time of last backup */
    public HfsPlusBSDInfo  permissions; /* permissions (for HFS/Finder interoperability) */
    public FileInfo     userInfo;      /* Finder information */
    public ExtendedFileInfo   finderInfo;    /* additional Finder information */
    public uint   textEncoding;    /* hint for name conversions */
    public uint   reserved2;       /* reserved - initialized as zero */

    /// <summary>
    /// Each fork keeps its first eight extents inline. More extents live in the extents overflow
    /// file.
    /// </summary>
    public HfsPlusForkData dataFork;        /* size and block data for data fork */
    public HfsPlusForkData resourceFork;    /* size and block data for resource fork */
}

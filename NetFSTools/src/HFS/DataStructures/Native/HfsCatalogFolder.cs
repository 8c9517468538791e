using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// Dates use the same epoch and local-time convention as the HFS file record.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsCatalogFolder
{
    public byte recordType;       /* == hfsFolderRecord */
    public byte reserved;         /* reserved - initialized as zero */
    public ushort flags;          /* info & flag for folder (reserved; set to zero) */
    /// <summary>
    /// At 16 bits, valence cannot represent a count above 65535.
    /// </summary>
    public ushort valence;        /* either total files & folders or folders only */
    public uint ID;               /* folder's CNID */
    public uint createDate;       /* date and time of creation */
    public uint contentModDate;   /* date and time of last content modification */
    public uint accessDate;       /* date and time of last access */
    public FolderInfo userInfo;            /* Finder information */
    public ExtendedFolderInfo finderInfo;  /* more Finder information */
}

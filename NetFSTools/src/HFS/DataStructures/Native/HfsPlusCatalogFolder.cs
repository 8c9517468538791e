using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// 88 bytes, laid out like the file record up to reserved2, but with no fork data.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsPlusCatalogFolder
{
    public short recordType;       /* = kHFSPlusFolderRecord */
    public ushort flags;
    /// <summary>
    /// valence is 32 bits here, against 16 in the HFS folder record.
    /// </summary>
    public uint  valence;
    public uint  ID;               /* match ID on cnode */
    public uint  createDate;       /* date and time of creation */
    public uint  contentModDate;   /* date and time of last content modification */
    public uint  attributeModDate; /* date and time of last attribute modification */
    public uint  accessDate;       /* date and time of last access (our apps don’t maintain this) */
    public uint  backupDate;       /* date and time of last backup */
    public HfsPlusBSDInfo  permissions;
    public FolderInfo  userInfo;
    public ExtendedFolderInfo finderInfo;
    public uint  textEncoding;
    public uint  reserved;         /* reserved - initialized as zero */
}

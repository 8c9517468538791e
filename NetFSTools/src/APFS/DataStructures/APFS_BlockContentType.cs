/*
 * Classifies what a block holds, reusing APFS_BlockSubtype numbers so a cast between the two enums
 * keeps these four meanings.
 */
using NetFSTools.APFS.DataStructures.Native;

namespace NetFSTools.APFS.DataStructures;

internal enum APFS_BlockContentType
{
    
    /// <summary>
    /// Zero, which matches APFS_BlockSubtype.NoSubtype by value.
    /// </summary>
    Empty = 0,

    History = (int)APFS_BlockSubtype.History,
    Location = (int)APFS_BlockSubtype.Location,
    Files = (int)APFS_BlockSubtype.Files,
    Extents = (int)APFS_BlockSubtype.Extents,
    
    /// <summary>
    /// A literal that equals APFS_BlockSubtype.Unknow (0x10) by value only.
    /// </summary>
    Unknown = 0x10

}

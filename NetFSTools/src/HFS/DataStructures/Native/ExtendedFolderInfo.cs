using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// 16 bytes: a 4-byte Point, 4 reserved, 2 of flags, 2 reserved and a 4-byte folder ID.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ExtendedFolderInfo
{
    public Point scrollPosition;     // where we were last scrolled
    public int  reserved1;           // Reserved
    public ushort extendedFinderFlags;   // More flag bits
    public short  reserved2;           // Reserved
    public int    putAwayFolderID;     // home folder
}

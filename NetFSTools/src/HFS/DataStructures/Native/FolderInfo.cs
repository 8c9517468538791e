using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// 16 bytes: an 8-byte Rect, 2 of flags, a 4-byte Point and 2 reserved.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct FolderInfo
{
    public Rect  windowBounds;           // The position and dimension of the
    // folder's window
    public ushort finderFlags;
    public Point  location;              // Folder's location in the parent
    // folder. If set to {0, 0}, the Finder
    // will place the item automatically
    public ushort reservedField;         // (reserved)
}

using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// 16 bytes: 4 + 4 + 2, a 4-byte Point, then 2 reserved.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct FileInfo
{
    public uint   fileType;              // The type of the file
    public uint   fileCreator;           // The file's creator
    public ushort finderFlags;
    public Point  location;              // File's location in the folder.
    public ushort reservedField;         // Reserved field
}

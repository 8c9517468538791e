using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// keyLength excludes itself: 4 of parentID, 2 of name length and 2 per UTF-16 character.
/// nodeName is an HFSUniStr255 on disk, big-endian UTF-16.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsPlusCatalogKey
{
    public ushort keyLength;
    public uint parentID;
    public string nodeName;
}

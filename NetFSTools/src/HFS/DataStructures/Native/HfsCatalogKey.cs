/*
 * Classic HFS catalog key: key length, parent folder ID and node name.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsCatalogKey
{
    public byte keyLength;
    public byte reserved;

    public uint parentID;
    public string nodeName;
}

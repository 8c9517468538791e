/*
 * Classic HFS extents-overflow key: fork type, owning file ID and starting block.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsExtentKey
{
    public byte keyLength;
    public byte forkType;
    public uint fileID;
    public ushort startBlock;
}

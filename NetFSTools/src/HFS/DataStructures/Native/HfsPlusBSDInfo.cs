/*
 * HFS Plus ownership and permission data: owner, group, admin and owner flags, mode bits and inode
 * number.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsPlusBSDInfo
{
    public uint ownerID;
    public uint groupID;
    public byte adminFlags;
    public byte ownerFlags;
    public ushort fileMode;
    public uint iNodeNum;      /* BSD iNode Number */
}

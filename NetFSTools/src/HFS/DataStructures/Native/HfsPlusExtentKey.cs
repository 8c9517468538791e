using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsPlusExtentKey
{
    /// <summary>
    /// keyLength excludes its own 2 bytes. The rest of this key is 1 + 1 + 4 + 4 = 10 bytes, 12 in
    /// total.
    /// </summary>
    public ushort keyLength;    /* length of key, excluding this field */
    public byte forkType;       /* 0 = data fork, FF = resource fork */
    public byte pad;            /* make the other fields align on 32-bit boundary */
    public uint fileID;         /* file ID */
    public uint startBlock;     /* first file allocation block number in this extent */
}

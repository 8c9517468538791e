/*
 * Packed 40-byte B-tree info: the 16-byte fixed part, the longest key and value, and the key and
 * node counts.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native.BTree;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_BTreeInfo
{
    internal readonly APFS_BTreeInfoFixed Fixed;
    internal readonly uint LongestKey;
    internal readonly uint LongestVal;
    internal readonly ulong KeyCount;
    internal readonly ulong NodeCount; 
}

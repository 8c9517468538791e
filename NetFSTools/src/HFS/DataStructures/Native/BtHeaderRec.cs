using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// The header record of a B-tree, 106 bytes, right after the header node's descriptor.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BtHeaderRec
{
    public ushort treeDepth;       /* maximum height (usually leaf nodes) */
    public uint   rootNode;        /* node number of root node */
    public uint   leafRecords;     /* number of leaf records in all leaf nodes */
    public uint   firstLeafNode;   /* node number of first leaf node */
    public uint   lastLeafNode;    /* node number of last leaf node */
    public ushort nodeSize;        /* size of a node, in bytes */
    public ushort maxKeyLength;    /* reserved */
    public uint   totalNodes;      /* total number of nodes in tree */
    public uint   freeNodes;       /* number of unused (free) nodes in tree */
    public ushort reserved1;       /* unused */
    public uint   clumpSize;       /* reserved */
    public byte   btreeType;       /* reserved */
    public byte   keyCompareType;  /* Key string Comparison Type */
    public uint   attributes;      /* persistent attributes about the tree */

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public uint[] reserved3;       /* reserved */
}

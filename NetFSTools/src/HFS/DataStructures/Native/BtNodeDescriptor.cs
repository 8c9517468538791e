/*
 * B-tree node header: forward and backward sibling node numbers, node kind, height and record
 * count.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BtNodeDescriptor
{
    public uint fLink;
    public uint    bLink;
    public byte    kind;
    public byte    height;
    public ushort  numRecords;
    public ushort  reserved;
}

using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsPlusExtentDescriptor
{
    /// <summary>
    /// Ends at startBlock + blockCount - 1. A blockCount of zero marks an unused slot.
    /// </summary>
    public uint startBlock;  /* first allocation block */
    public uint blockCount;  /* number of allocation blocks */
}

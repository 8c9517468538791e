/*
 * A free span inside a block, 4 bytes; offset 64 with length 16 marks bytes 64 to 79.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.XFS.INode.Directory
{
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public readonly struct XFSBestFree
    {
        public readonly ushort OffsetFromStartOfBlockInBytes;
        public readonly ushort LengthInBytes;
    }
}

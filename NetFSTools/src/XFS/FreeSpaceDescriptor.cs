/*
 * One free extent as a start block and a count, 8 bytes; 100 and 8 cover blocks 100 to 107.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.XFS
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct FreeSpaceDescriptor
    {
        public readonly uint StartBlock;
        public readonly uint BlockCount;
    }
}

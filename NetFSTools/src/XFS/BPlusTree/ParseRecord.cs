/*
 * Record parser: offset is passed by ref so each call can move it past what it read.
 */
using Common;

namespace NetFSTools.XFS.BPlusTree
{
    public delegate T ParseRecord<out T>(Segment segment, ref ulong offset);
}

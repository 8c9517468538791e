/*
 * Pairs a key header with that key's data as a Segment.
 */
using Common;

namespace NetFSTools.APFS.DataStructures.Native;

internal struct KeyData
{
    internal KeyHeader Header;
    internal Segment Data;
}

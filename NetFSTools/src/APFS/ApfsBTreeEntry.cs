namespace NetFSTools.APFS;

using Common;

/// <summary>
/// One record of a B-tree node: its key and its value, as slices of the node's block. Both are
/// null when a lookup found nothing.
/// </summary>
public class ApfsBTreeEntry
{
    public Segment Key { get; internal set; }

    public Segment Val { get; internal set; }
}

/*
 * Outcome of a partition search: finished, needing a further scan, or cancelled.
 */
namespace NetFSTools.SearchPartitions
{
    public enum FinderStatus
    {
        OK,
        NeedMoreScan,
        Cancelled
    }
}

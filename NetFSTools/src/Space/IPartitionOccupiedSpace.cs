/*
 * Queries which sectors a partition uses by absolute LBA: one sector at a time, a run of one state
 * from a start sector, or the total occupied.
 */
using Common;

namespace NetFSTools.Space
{
    public interface IPartitionOccupiedSpace
    {
        ulong ClusterSpaceStartLba { get; }
        bool IsOccupiedSector(ulong lba);
        BlockOfSectors FindLinearBlockFrom(ulong absoluteStartLba, ClusterState state);
        ulong GetOccupiedSectors();
    }
}

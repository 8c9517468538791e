/*
 * Segment types an LVM logical volume can map: cache, crypt, linear, striped, mirrored, snapshot,
 * thin, VDO and the RAID levels with their parity layouts. Values run from 0 in order, so Unknown
 * is 33, and inserting a member renumbers every later one.
 */
namespace NetFSTools.LVM.Structures;

internal enum LogicalVolumeSegmentType
{
    SEG_CACH,
    SEG_CRYPT,
    SEG_ERROR,
    SEG_LINEAR,
    SEG_MIRRORED,
    SEG_SNAPSHOT,
    SEG_SNAPSHOT_ORIGIN,
    SEG_SNAPSHOT_MERGE,
    SEG_STRIPED,
    SEG_ZERO,
    SEG_WRITECACHE,
    SEG_INTEGRITY,
    SEG_THIN_POOL,
    SEG_THIN,
    SEG_VDO,
    SEG_RAID0,
    SEG_RAID0_META,
    SEG_RAID1,
    SEG_RAID10,
    SEG_RAID4,
    SEG_RAID5_N,
    SEG_RAID5_LA,
    SEG_RAID5_RA,
    SEG_RAID5_LS,
    SEG_RAID5_RS,
    SEG_RAID6_N_6,
    SEG_RAID6_ZR,
    SEG_RAID6_NR,
    SEG_RAID6_NC,
    SEG_RAID6_LS_6,
    SEG_RAID6_RS_6,
    SEG_RAID6_LA_6,
    SEG_RAID6_RA_6,
    Unknown
}

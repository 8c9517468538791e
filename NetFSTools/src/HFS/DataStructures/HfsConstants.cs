/*
 * Byte codes for HFS B-tree node kinds; the leaf code 0xFF reads as -1 when signed. Also holds the
 * symbolic-link mode value.
 */
namespace NetFSTools.HFS.DataStructures;

public static class HfsConstants
{
    public const byte BT_LEAF_NODE      = 0xff;
    public const byte BT_INDEX_NODE     = 0x00;
    public const byte BT_HEADER_NODE    = 0x01;
    public const byte BT_MAP_NODE       = 0x02;
    public const uint S_IFLNK           = 0xa000;
}

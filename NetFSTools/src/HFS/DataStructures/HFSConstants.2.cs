/*
 * Holds B-tree node kind byte values and the symbolic-link file-type bits that fileMode is tested
 * against.
 */
namespace NetFSTools.HFS.DataStructures
{
    public class HFSConstants
    {
        public const byte BT_LEAF_NODE = 0xFF;
        public const byte BT_INDEX_NODE = 0x00;
        public const byte BT_HEADER_NODE = 0x01;
        public const byte BT_MAP_NODE = 0x02;
        public const uint S_IFLNK = 0xA000u;
    }
}

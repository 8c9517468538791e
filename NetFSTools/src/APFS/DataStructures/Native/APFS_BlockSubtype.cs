/*
 * Numeric APFS block subtype codes; APFS_BlockContentType reuses four of them.
 */
namespace NetFSTools.APFS.DataStructures.Native;

public enum APFS_BlockSubtype
{
    NoSubtype = 0x00,
    History = 0x09,
    Location = 0x0B,
    Files = 0x0E,
    Extents = 0x0F,
    Unknow = 0x10,
}

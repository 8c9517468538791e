/*
 * Tells which ext generation a volume uses: ext2, ext3 or ext4.
 */
namespace NetFSTools.Ext;

public enum ExtType
{
    Ext2,
    Ext3,
    Ext4
}

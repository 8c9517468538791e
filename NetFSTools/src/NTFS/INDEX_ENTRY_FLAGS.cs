/*
 * Index entry flags: NODE marks an entry with a child, END marks the last entry.
 */
namespace NetFSTools.NTFS;

public enum INDEX_ENTRY_FLAGS
{
    INDEX_ENTRY_NODE    = 0x00000001,
    INDEX_ENTRY_END     = 0x00000002
}

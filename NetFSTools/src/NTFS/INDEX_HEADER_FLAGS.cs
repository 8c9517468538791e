namespace NetFSTools.NTFS;

/// <summary>
/// Names share the values 0 and 1, so read them by context and test node bits with NODE_MASK.
/// </summary>
public enum INDEX_HEADER_FLAGS
{
    SMALL_INDEX = 0x00, /* The index is one page or less. */
    LARGE_INDEX = 0x01, /* The index needs an allocation_block. */
    LEAF_NODE   = 0x00, /* This is a leaf node (i.e. no children). */
    INDEX_NODE  = 0x01, /* This node indexes other nodes. */
    NODE_MASK   = 0x01, /* Mask for accessing the *_NODE bits. */
}

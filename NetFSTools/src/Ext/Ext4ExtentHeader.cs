namespace NetFSTools.Ext;

/// <summary>
/// EhEntries counts the valid entries and should not exceed EhMax, the capacity.
/// </summary>
public struct Ext4ExtentHeader
{
    public ushort EhMagic;   /* probably will support different formats */
    public ushort EhEntries; /* number of valid entries */
    public ushort EhMax;     /* capacity of store in entries */
    public ushort EhDepth;   /* has tree real underlying blocks? */
    public uint EhGeneration;        /* generation of the tree */
}

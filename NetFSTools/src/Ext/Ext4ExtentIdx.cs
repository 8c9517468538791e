namespace NetFSTools.Ext;

/// <summary>
/// The child block is (EiLeafHi &lt;&lt; 32) | EiLeafLo. EiUnused only pads the entry.
/// </summary>
public struct Ext4ExtentIdx
{
    public uint EiBlock;   /* index covers logical blocks from 'block' */
    public uint EiLeafLo;  /* pointer to the physical block of the next
                       * level. leaf or next index could be there */
    public ushort EiLeafHi;        /* high 16 bits of physical block */
    public ushort EiUnused;
}

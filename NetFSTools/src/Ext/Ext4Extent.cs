namespace NetFSTools.Ext;

/// <summary>
/// The physical start block is (EeStartHi &lt;&lt; 32) | EeStartLo, a 48-bit number.
/// </summary>
public struct Ext4Extent
{
    public uint EeBlock;   /* first logical block extent covers */
    public ushort EeLen;   /* number of blocks covered by extent */
    public ushort EeStartHi;       /* high 16 bits of physical block */
    public uint EeStartLo; /* low 32 bits of physical block */
}

using System.Runtime.InteropServices;

namespace NetFSTools.Ext;

/// <summary>
/// Packed to 128 bytes, which equals EXT2_GOOD_OLD_INODE_SIZE: 40 bytes up to i_osd1, 60 for
/// i_block, 16 more, then 12 for i_osd2.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ExtInodeFields
{
    public ushort i_mode;

    public ushort i_uid;

    public uint i_size;

    public uint i_atime;
    public uint i_ctime;
    public uint i_mtime;
    public uint i_dtime;

    public ushort i_gid; /* Low 16 bits of Group Id. */

    public ushort i_links_count;

    public uint i_blocks; /* Blocks count. */

    public uint i_flags; /* File flags. */

    public uint i_osd1;  /* OS dependent 1. */

    /// <summary>
    /// This holds 15 block pointers, or extent data when EXT2_EXTENTS_FL is set in i_flags.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
    public uint[] i_block;/* Pointers to blocks. */

    public uint i_generation;        /* File version (for NFS). */

    public uint i_file_acl;  /* File ACL. */
    public uint i_dir_acl;

    public uint i_faddr;     /* Fragment address. */

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
    public byte[] i_osd2;   /* OS dependent 2. */
}

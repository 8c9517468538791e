using System.Runtime.InteropServices;

namespace NetFSTools.Ext;

/// <summary>
/// The first 84 bytes of the superblock (at byte 1024 of the volume), common to every revision.
/// ExtSuperblockExtendedFields follows at offset 84.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ExtSuperblockFields
{
    public uint s_inodes_count;          /* Inodes count */
    public uint s_blocks_count;          /* Blocks count */
    public uint s_r_blocks_count;        /* Reserved blocks count */
    public uint s_free_blocks_count;     /* Free blocks count */
    public uint s_free_inodes_count;     /* Free inodes count */
    public uint s_first_data_block;      /* First Data Block */
    public uint s_log_block_size;        /* Block size */
    public uint s_log_frag_size;         /* Fragment size */
    public uint s_blocks_per_group;      /* # Blocks per group */
    public uint s_frags_per_group;       /* # Fragments per group */
    public uint s_inodes_per_group;      /* # Inodes per group */
    public uint s_mtime;                 /* Mount time */
    public uint s_wtime;                 /* Write time */
    public ushort s_mnt_count;           /* Mount count */
    public short s_max_mnt_count;        /* Maximal mount count */
    public ushort s_magic;               /* Magic signature */
    public ushort s_state;               /* File system state */
    public ushort s_errors;              /* Behaviour when detecting errors */
    public ushort s_minor_rev_level;     /* minor revision level */
    public uint s_lastcheck;             /* time of last check */
    public uint s_checkinterval;         /* max. time between checks */
    public uint s_creator_os;            /* OS */
    public uint s_rev_level;             /* Revision level */
    public ushort s_def_resuid;          /* Default uid for reserved blocks */
    public ushort s_def_resgid;          /* Default gid for reserved blocks */
}

/*
 * NTFS attribute definition entry: a 64-character Unicode name (128 bytes), four four-byte fields
 * and two eight-byte bounds. That makes 128 + 16 + 16 = 160 bytes packed.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS;

[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
struct ATTR_DEF
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0x40)]
    public string name;
    [MarshalAs(UnmanagedType.U4)]
    public ATTR_TYPES type;
    public uint display_rule;
    [MarshalAs(UnmanagedType.U4)]
    public COLLATION_RULES collation_rule;
    [MarshalAs(UnmanagedType.U4)]
    public ATTR_DEF_FLAGS flags;
    public long min_size;
    public long max_size;
}

using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// 16 bytes: 8 reserved, 2 of flags, 2 reserved and a 4-byte folder ID.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ExtendedFileInfo
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public short[] reserved1;             //  -- 4 words reserved (set to zero).
    public ushort  extendedFinderFlags;   //  -- Extended flags.
    public short  reserved2;             //  -- Reserved field.
    public int    putAwayFolderID;        //  -- Put away folder ID.
}

using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly struct BTRFSRootBackup
{
    // offset: 0x00
    public readonly ulong TreeRoot;               // Logical address of tree root
	/// <summary>
	/// Each root is a logical address paired with its generation, 16 bytes per pair.
	/// </summary>
	public readonly ulong TreeRootGen;            // Generation of tree root

	// offset: 0x10
	public readonly ulong ChunkRoot;
    public readonly ulong ChunkRootGen;

    // offset: 0x20
    public readonly ulong ExtentRoot;
    public readonly ulong ExtentRootGen;

    // offset: 0x30
    public readonly ulong FsRoot;
    public readonly ulong FsRootGen;

    // offset: 0x40
    public readonly ulong DevRoot;
    public readonly ulong DevRootGen;

    // offset: 0x50
    public readonly ulong CsumRoot;
    public readonly ulong CsumRootGen;

    // offset: 0x60
    public readonly ulong TotalBytes;
    public readonly ulong BytesUsed;

    // offset: 0x70
    public readonly ulong NumDevices;

    /// <summary>
    /// 4 × 8 = 32 unused bytes move the level bytes from 0x78 to 0x98.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public readonly ulong[] Unused64;

    // offset: 0x98
    public readonly byte TreeRootLevel;
    public readonly byte ChunkRootLevel;
    public readonly byte ExtentRootLevel;
    public readonly byte FsRootLevel;
    public readonly byte DevRootLevel;
    public readonly byte CsumRootLevel;

    /// <summary>
    /// The six level bytes end at 0x9E. These 10 bytes pad to 0xA8, which is 168.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
    public readonly byte[] Unused8;

    // Total = 168 bytes
}

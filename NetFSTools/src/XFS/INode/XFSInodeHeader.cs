using System.Runtime.InteropServices;

namespace NetFSTools.XFS.INode;

/// <summary>
/// The inode core up to di_next_unlinked (the v1/v2 inode; v3 inodes add their fields behind it),
/// big-endian on disk.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly struct XFSInodeHeader
{
	public readonly ushort MagicNumber; //"IN"
	public readonly ushort Mode; //file type and permissions
	public readonly byte Version;
	public readonly byte Format; //data fork format, see DataForkFormat
	public readonly ushort OldLinkCount;
	public readonly uint UserId;
	public readonly uint GroupId;
	public readonly uint LinkCount;
	public readonly ushort ProjectIdLow;
	public readonly ushort ProjectIdHigh;
	public readonly ulong Pad; //v2 padding and flush counter, v3 zero or the 64-bit extent count
	public readonly XFSTimestamp ATime;
	public readonly XFSTimestamp MTime;
	public readonly XFSTimestamp CTime;
	public readonly long Size;
	public readonly ulong BlockCount;
	public readonly uint ExtentSizeHint;
	public readonly int DataForkExtentCount;
	public readonly ushort AttributeForkExtentCount;
	public readonly byte Forkoff; //attribute fork offset in 8-byte units, 0 when there is none
	public readonly byte AttributeForkFormat;
	public readonly uint DMEventMask;
	public readonly ushort DMState;
	public readonly ushort Flags;
	public readonly uint Generation;
	public readonly uint NextUnlinked;

	private const int S_IFMT_SHIFT = 12;

	public XFSDataForkFormat DataForkFormat => (XFSDataForkFormat)Format;

	/// <summary>The file type from the mode's S_IFMT bits (FIFO 1, CHR 2, DIR 4, BLK 6, REG 8, LNK 10, SOCK 12).</summary>
	public XFSFileType EntryType => (Mode >> S_IFMT_SHIFT) switch
	{
		0x1 => XFSFileType.FIFO,
		0x2 => XFSFileType.CHARACTER_SPECIAL_DEVICE,
		0x4 => XFSFileType.DIRECTORY,
		0x6 => XFSFileType.BLOCK_SPECIAL_DEVICE,
		0x8 => XFSFileType.REGULAR_FILE,
		0xA => XFSFileType.SYMLINK,
		0xC => XFSFileType.SOCKET,
		_ => XFSFileType.UNKNOWN,
	};
}

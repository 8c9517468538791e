/*
 * Derives a file type either from a byte, where values outside 1 to 7 throw ArgumentException, or
 * from an inode header's mode by masking its type bits.
 */
using Common;
using NetFSTools.XFS.INode;
using System;

namespace NetFSTools.XFS;

public enum XFSFileType : byte
{
	UNKNOWN = 0,
	REGULAR_FILE,
	DIRECTORY,
	CHAR_DEVICE,
	BLOCK_DEVICE,
	FIFO,
	SOCKET,
	SYMLINK
}

public static class XFSFileTypeHelper
{
	#region Constant
	/// <summary>
	/// Lists exactly the three types that Create(header) can return besides UNKNOWN.
	/// </summary>
	public static readonly XFSFileType[] SupportedFileTypes = new XFSFileType[] { XFSFileType.REGULAR_FILE, 
		XFSFileType.DIRECTORY,
		XFSFileType.SYMLINK };
	private const long S_IFMT = 0xF000; //mask for file type
	private const long S_IFDIR = 0x4000; //directory
	private const long S_IFREG = 0x8000; //regular file
	private const long S_IFLNK = 0xA000; //symbolic link
	#endregion

	#region XFSFileType
	public static XFSFileType Create(byte inputByte)
	{
		if (inputByte > 7 || inputByte == 0)
		{
			throw new ArgumentException("XFSFileType out of range enum.");
		}

		return (XFSFileType)Enum.ToObject(typeof(XFSDataForkFormat), inputByte);
	}

	public static XFSFileType Create(XFSInodeHeader header)
	{
		// Only the bits under 0xF000 decide the type, so mode 0x41ED masks to 0x4000 and gives
		// DIRECTORY. Any other masked value gives UNKNOWN.
		return (header.Mode & S_IFMT) switch
		{
			S_IFDIR => XFSFileType.DIRECTORY,
			S_IFREG => XFSFileType.REGULAR_FILE,
			S_IFLNK => XFSFileType.SYMLINK,
			_ => XFSFileType.UNKNOWN,
		};
	}
	#endregion
}

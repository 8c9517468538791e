/*
 * Maps a raw fork-format byte to the enum, accepting 0 through 5 and failing the Check requirement
 * for anything larger.
 */
using Common;
using System;

namespace NetFSTools.XFS;

public enum XFSDataForkFormat : byte
{
	UNKNOWN = 0,
	INODE,
	EXTENT_LIST,
	LOCAL_ENTRY,
	BPLUSTREE_ATTR_VALUE,
	BPLUSTREE_EXTENT
}

public static class XFSDataForkFormatHelper
{
	public static XFSDataForkFormat Create(byte inputByte)
	{
		Check.Requires(inputByte < 6, "XFSDataForkFormat out of range enum.");
		return (XFSDataForkFormat)Enum.ToObject(typeof(XFSDataForkFormat), inputByte);
	}
}

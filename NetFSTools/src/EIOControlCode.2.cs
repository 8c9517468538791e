/*
 * Gives six raw device I/O control code numbers readable names, declared as a Flags enum over an
 * unsigned 32-bit base.
 */
using System;

namespace NetFSTools
{
	/// <summary>
	/// Used with DismountVolume function.
	/// </summary>
	[Flags]
	public enum EIOControlCode : uint
	{
		IOCTL_DOP_ADD = 0x4E040,
		IOCTL_DOP_QUERY = 0x4E044,
		IOCTL_DOP_EJECT = 0x4E048,
		IOCTL_DOP_PLUGOUT = 0x4E04C,
		IOCTL_STORAGE_GET_HOTPLUG_INFO = 0x2D0C14,
		IOCTL_STORAGE_SET_HOTPLUG_INFO = 0x2D0C18
	}
}

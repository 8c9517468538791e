/*
 * FAT directory-entry attribute flags. LongName combines the four low bits into 0x0F.
 */
using System;

namespace NetFSTools.FAT;

[Flags]
public enum FATFileAttibutes
{
    ReadOnly = 0x01,
    Hidden = 0x02,
    System = 0x04,
    VolumeID = 0x08,
    Directory = 0x10,
    Archive = 0x20,
    LongName = ReadOnly | Hidden | System | VolumeID
}

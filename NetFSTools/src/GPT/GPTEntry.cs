using System;
using System.Runtime.InteropServices;

namespace NetFSTools.GPT;

public struct GPTEntry
{
    public Guid type_guid;    // partition type GUID
    public Guid unique_guid;  // unique GUID for this partition
    public ulong first_lba;   // first LBA
    public ulong last_lba;    // last LBA
    public ulong attributes;  // attributes (bit 2 = read-only, bit 60 = hidden, bit 62 = don't automount)

    /// <summary>
    /// 72 bytes hold 36 UTF-16LE code units. Shorter names are padded with zeros.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 72)]
    public byte[] name;      // partition name in UTF16LE
}

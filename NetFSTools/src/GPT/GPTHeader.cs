using System;
using System.Runtime.InteropServices;

namespace NetFSTools.GPT;

/// <summary>
/// The GPT header in LBA 1 (and its backup in the last LBA), little-endian as on disk.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct GPTHeader
{
    public ulong signature;                      // "EFI PART"
    public uint revision;                        // 0x00010000 for 1.0
    public uint header_size;                     // 92
    public uint header_crc32;                    // CRC32 of the header with this field zeroed
    public uint reserved;
    public ulong current_lba;                    // LBA of this header
    public ulong backup_lba;                     // LBA of the other header
    public ulong first_usable_lba;               // first LBA a partition may use
    public ulong last_usable_lba;                // last LBA a partition may use
    public Guid disk_guid;
    public ulong partition_entries_starting_lba; // LBA of the first partition entry
    public uint number_of_partition_entries;
    public uint size_of_partition_entry;         // 128
    public uint partition_entries_crc32;
}

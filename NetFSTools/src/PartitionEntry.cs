/*
 * Packed 16-byte MBR partition entry: eight single bytes, then two 32-bit values.
 */
using System.Runtime.InteropServices;

namespace NetFSTools;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PartitionEntry
{
    public byte boot_state;
    public byte begin_head;
    public byte begin_sector;
    public byte begin_cylinder;
    public byte partition_type;
    public byte end_head;
    public byte end_sector;
    public byte end_cylinder;
    /// <summary>
    /// Because the start and count are 32-bit, a partition can span at most 2^32 - 1 sectors, which
    /// is about 2 TiB with 512-byte sectors.
    /// </summary>
    public uint starting_sector;
    public uint sectors_count;
}

/*
 * Packed 25-byte NTFS boot-sector parameter block. Cluster size is bytes_per_sector times
 * sectors_per_cluster; for example, 512 × 8 = 4096 bytes.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BIOS_PARAMETER_BLOCK
{
    public ushort bytes_per_sector;
    public byte   sectors_per_cluster;
    public ushort reserved_sectors;
    public byte   fats;
    public ushort root_entries;
    public ushort sectors;
    public byte   media_type;
    public ushort sectors_per_fat;
    public ushort sectors_per_track;
    public ushort heads;
    public uint   hidden_sectors;
    public uint   large_sectors;
}

/*
 * Packed 512-byte MBR: 446 bytes of boot code, four 16-byte entries, then a 16-bit signature (446
 * + 64 + 2).
 */
using System.Runtime.InteropServices;

namespace NetFSTools;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct MasterBootRecord
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 446)]
    public byte[] boot_code;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public PartitionEntry[] entries;
    public ushort signature;
}

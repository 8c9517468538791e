/*
 * A 32-byte exFAT stream entry with Pack = 1, holding the name length and hash, the start cluster
 * and two sizes; realSize sits at offset 8 and size at offset 24.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.exFAT
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct ExFATFileInfo
    {
        public byte type;
        public byte flags;
        public byte unknown1;
        public byte nameLenght;
        public ushort nameHash;
        public ushort unknown2;
        public ulong realSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] unknown3;
        public uint startCluster;
        public ulong size;
    }
}

/*
 * One 32-byte exFAT file directory entry with Pack = 1. It holds eight bytes of type, count,
 * checksum and attributes, then two bytes, six 16-bit time and date fields, two centisecond bytes
 * and ten trailing bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.exFAT
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct ExFATFileEntry
    {
        public Byte type;
        public Byte continuations;
        public UInt16 checksum;
        public UInt16 attributes;
        public UInt16 unknown1;
        public UInt16 createTime;
        public UInt16 createDate;
        public UInt16 modifyTime;
        public UInt16 modifyDate;
        public UInt16 accessTime;
        public UInt16 accessDate;
        public Byte createTimeCentiseconds;
        public Byte modifyTimeCentiseconds;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] unknown2;
    }
}

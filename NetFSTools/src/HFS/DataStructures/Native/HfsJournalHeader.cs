/*
 * HFS journal header: magic, byte-order marker, start and end offsets, journal size, block-list
 * header size, checksum and header size.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsJournalHeader
{
    public uint Magic;
    public uint    Endian;
    public ulong   Start;
    public ulong   End;
    public ulong   Size;
    public uint    BlhdrSize;
    public uint    Checksum;
    public uint    JhdrSize;
}

using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct HFSJournalHeader
    {
        /// <summary>
        /// Header at the start of the journal; Start, End and Size are byte offsets and lengths
        /// within the journal.
        /// </summary>
        public uint Magic;         // 0x4a4e4c78
        /// <summary>
        /// The value read here shows the byte order the journal was written in.
        /// </summary>
        public uint Endian ;        // 0x12345678
        public ulong Start ;         // zero-based byte offset of the start of the first transaction
        public ulong End;           // zero-based byte offset where the next transaction should be written
        public ulong Size;          // size in bytes of the journal
        public uint BlhdrSize;      // size in bytes of block_list_header_t (for sanity checking)
        public uint Checksum;       // checksum of the first 32 bytes of this structure (for sanity check)
        public uint JhdrSize;       // size in bytes of this structure
    }
}

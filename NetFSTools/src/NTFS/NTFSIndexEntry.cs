/*
 * Reads one index entry at a given offset. The fixed 16-byte header holds the indexed record
 * reference (0), the entry length (8), the key length (10) and the flags (12), and the key follows
 * at 16. The constructor checks that the header fits, that the length is a multiple of 8 and at
 * least 16, and that the entry fits, then keeps the values and a cloned key slice.
 */
using Common;
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Представляет интерфейс для записей, которые хранятся в индексных деревьях.
    /// По сути - это и есть ссылки на файлы, но могут ссылаться на другие записи.
    /// </summary>
    public sealed class NTFSIndexEntry
    {
        private readonly UInt64 __IndexedFileMftRef;
        private readonly UInt16 __Length;
        private readonly UInt16 __KeyLength;
        private readonly INDEX_ENTRY_FLAGS __IndexEntryFlags;
        private readonly Segment __KeySegment;


        public NTFSIndexEntry(Segment segment, UInt32 offset)
        {
            if (segment is null)
                throw new ArgumentNullException(nameof(segment));

            //Выравнивание проверки среза по минимальной фиксированной длине записи.
            if (offset + 16 > segment.Size)
            {
                throw new NTFSException(Str.Get("NTFSException_NotEnoughBufferForIndex"));
            }

            //Читаем длину записи
            this.__Length = (UInt16)Marshal.ReadInt16(segment.Data, (Int32)offset + 8);

            //Выравнивание.
            if((this.__Length & 0b111) != 0 || this.__Length < 16)
            {
                // Lengths of 0, 8 or 20 fail here; 16, 24 or 88 pass.
                throw new NTFSException(Str.Get("NTFSException_InvalidNTFSIndex"));
            }

            //Выравнивание проверки среза.
            if(offset + this.__Length> segment.Size)
            {
                throw new NTFSException(Str.Get("NTFSException_NotEnoughBufferForIndex_Stage2"));
            }

            this.__IndexedFileMftRef = (UInt64)Marshal.ReadInt64(segment.Data, (Int32)offset);
            this.__KeyLength = (UInt16)Marshal.ReadInt16(segment.Data, (Int32)offset + 10);
            this.__IndexEntryFlags = (INDEX_ENTRY_FLAGS)Marshal.ReadInt16(segment.Data, (Int32)offset + 12);

            // Key bytes start right after the 16-byte header and run for the length read from
            // offset 10.
            this.__KeySegment = (Segment)segment.Slice(offset + 16, this.KeyLength).Clone();
        }

        public UInt64 IndexedFileMftRef => this.__IndexedFileMftRef;

        public UInt16 Length => this.__Length;

        public UInt16 KeyLength => this.__KeyLength;

        public INDEX_ENTRY_FLAGS Flags => this.__IndexEntryFlags;

        public Segment Key => this.__KeySegment;

    }
}

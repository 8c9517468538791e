/*
 * Parses one INDX index block from a segment. The constructor checks the sector size and buffer
 * size, classifies the block by its signature, and applies the update sequence fixups in place on
 * the segment's data. It then walks the entries into a list. A block whose signature reads as
 * magic_NULL and passes the zero check is flagged as a null block and gets no entries. EnumEntries
 * only returns the list built during construction.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// NTFS Index Block Buffer Structure
    /// Определяет структуру индексного буффера в NTFS
    /// </summary>
    public sealed class NTFSIndexBlock
    {
        /// <summary>
        /// Filled once by ReadIndexEntries in the constructor; stays empty for null blocks.
        /// </summary>
        List<NTFSIndexEntry> __Entries = new List<NTFSIndexEntry>();

        public NTFSIndexBlock(Segment seg, UInt32 sectorSize)
        {
            if (seg is null)
                throw new ArgumentNullException(nameof(seg));

            Segment segment = seg;

            //Выравнивание проверки блока по размеру сектора.
            if ((sectorSize & (sectorSize - 1)) != 0)
            {
                // Power-of-two test: 512 & 511 is 0 and passes, while 600 & 599 is nonzero and
                // throws.
                throw new NTFSException(Str.Get("NTFSException_InvalidSectorSizeOfIndexBlock", sectorSize));
            }

            // The buffer must hold the fixed header and at least one sector, and be a whole number
            // of sectors, because the fixup loop steps sector by sector.
            if (segment.Size < sectorSize || segment.Size < 40U)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidIndexBlockSegmentSize", segment.Size));
            }

            if (segment.Size % sectorSize != 0)
            {
                throw new NTFSException(Str.Get("NTFSException_IndexBlockBufferSizeMisalignment", segment.Size));
            }

            //Читаем сигнатуру блока

            NTFS_RECORD_TYPES recType = (NTFS_RECORD_TYPES)Marshal.ReadInt64(segment.Data, 0);

            // A magic_NULL signature is accepted only if WinHelpers.AreSectorsEqualWithZero
            // approves the full segment size; any other non-INDX signature throws.
            if(recType != NTFS_RECORD_TYPES.magic_INDX)
            {
                if(recType == NTFS_RECORD_TYPES.magic_NULL)
                {
                    if(!WinHelpers.AreSectorsEqualWithZero(seg, (Int64)seg.Size))
                    {
                        throw new NTFSException(Str.Get("NTFSException_InvalidIndexBlockMagicNumberNull"));
                    }
                    this.IsNullIndexBlock = true;
                }else
                {
                    throw new NTFSException(Str.Get("NTFSException_InvalidIndexBlockMagicNumber"));
                }
            }

            if (this.IsNullIndexBlock)
            {
                //НеинициализированIndexBlock.
                //Нет смысла продолжать инициализацию
                return;
            }

            //Инициализируем USA - Update Sequence Array.
            UInt32 usaOffset = (UInt16)Marshal.ReadInt16(segment.Data, 4);
            // The count at offset 6 includes the sequence number itself, so the array spans
            // usaSize * 2 bytes from usaOffset.
            UInt32 usaSize = (UInt16)Marshal.ReadInt16(segment.Data, 6);

            if(usaOffset + usaSize * 2 > (Int32)segment.Size)
            {
                throw new NTFSException(Str.Get("NTFSException_IndexBlockUsaNotInBuffer"));
            }


            //Проверяем выравнивание IndexEntries.
            UInt32 entriesOffset = (UInt32)Marshal.ReadInt32(segment.Data, 24);

            // The offset read at 24 is relative to the index header that begins at byte 24, hence
            // the +24 in ReadIndexEntries; it must be 8-aligned.
            if((entriesOffset & 0x7) != 0)
            {
                throw new NTFSException(Str.Get("NTFSException_IndexBlockEntriesMisalign"));
            }

            // USA entry 0 is the sequence number; each sector's last two bytes must equal it and
            // are replaced by entry usaIndex. A 4096-byte block with 512-byte sectors and usaSize
            // 9 uses entries 1 to 8 for sector ends 512 to 4096. The writes change segment.Data
            // itself.
            UInt32 secOff = sectorSize;
            UInt32 usaIndex = 1;
            UInt32 size = (UInt32)segment.Size;
            Int16 usn = Marshal.ReadInt16(segment.Data, (Int32)usaOffset);

            for(; secOff <= size && usaIndex < usaSize; secOff += sectorSize, usaIndex++)
            {
                if (Marshal.ReadInt16(segment.Data, (Int32)secOff - 2) != usn)
                {
                    throw new NTFSException(Str.Get("NTFSException_IndexBlockUSNFail"));
                }
                Int16 val = Marshal.ReadInt16(segment.Data, (Int32)(usaOffset + usaIndex * 2));
                Marshal.WriteInt16(segment.Data, (Int32)secOff - 2, val);
            }

            this.ReadIndexEntries(segment, entriesOffset);
        }

        /// <summary>
        /// Указывает на то что Index Block не был проинициализирован
        /// Такие блоки должны просто пропускаться.
        /// </summary>
        public bool IsNullIndexBlock { get; }
        

        void ReadIndexEntries(Segment segment, UInt32 entriesOffset)
        {
            // Entries are read back to back until one carries INDEX_ENTRY_END or fewer than 17
            // bytes remain; the end entry itself is not added.
            UInt32 currentEntryOffset = entriesOffset + 24;

            while(currentEntryOffset + 16 < segment.Size)
            {
                if((Marshal.ReadInt16(segment.Data, (Int32)currentEntryOffset + 12) & (int)INDEX_ENTRY_FLAGS.INDEX_ENTRY_END) == (int)INDEX_ENTRY_FLAGS.INDEX_ENTRY_END)
                {
                    //Последний индекс, выходим.
                    break;
                }

                NTFSIndexEntry newEntry = new NTFSIndexEntry(segment, currentEntryOffset);

                // The offset advances before the zero-length test, so a zero length leaves it in
                // place and the break stops the loop.
                currentEntryOffset += newEntry.Length;
                if(newEntry.Length == 0)
                {
                    //Не бесконечный же тут цикл крутится...
                    break;
                }
                this.__Entries.Add(newEntry);
            }
        }

        /// <summary>
        /// Returns the internal list itself, not a copy.
        /// </summary>
        public IEnumerable<NTFSIndexEntry> EnumEntries()
        {
            return this.__Entries;
        }
    }
}

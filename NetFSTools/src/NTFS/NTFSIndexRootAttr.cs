using Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Аттрибут которвый указывает индексный корень. Обычно этот атрибут содержится в $I30.
    /// Когда в индексной структуре много записей, последняя значимая запись получает признак INDEX_ENTRY_NODE и
    /// указывает на саму структуру B-дерева записей (ищи INDEX_ALLOCATION_ATTR)
    /// </summary>
    public class NTFSIndexRootAttr 
    {
        private Segment __Segment;
        private UInt32 __Offset, __SizeLimit;
        private NTFSIndexHeader __IndexHeader;
        private NtfsTransport __Transport;

        /// <summary>
        /// The root's own fields take 16 bytes (attribute type, collation rule, block size,
        /// clusters per block) and the index header takes another 16, hence the 32-byte minimum.
        /// </summary>
        public NTFSIndexRootAttr(Segment seg, UInt32 aOffset, UInt32 aSizeLimit, NtfsTransport aTransport)
        {
            if (aSizeLimit < 32)
            {
                //Проверяем размер между смещением и лимитом.
                //Если значение отрицательное - недостаточно данных для атрибута. 
                throw new NTFSException(Str.Get("NTFSException_InvalidIndexRootAttrSize", aSizeLimit));
            }

            this.__Segment = seg;
            this.__Offset = aOffset;

            // Only the header's fixed 16 bytes are checked here.
            this.__IndexHeader = new NTFSIndexHeader(seg, aOffset + 16, 16);
            this.__SizeLimit = aSizeLimit;
            this.__Transport = aTransport;
        }

        public NtfsTransport Transport => this.__Transport;

        /// <summary>
        /// Entries are parsed lazily as the caller iterates, so damaged data throws during
        /// enumeration, not at construction. The end entry stops iteration and is not returned.
        /// </summary>
        public IEnumerable<NTFSIndexEntry> EnumEntries()
        {
            // Adding 16 turns the header-relative entries offset into one relative to the
            // attribute start.
            UInt32 pos = this.IndexHeader.EntriesOffset + 16;

            while(pos + 16 < this.__SizeLimit)
            {
                NTFSIndexEntry e = new NTFSIndexEntry(this.__Segment, this.__Offset + pos);

                if((e.Flags & INDEX_ENTRY_FLAGS.INDEX_ENTRY_END) == INDEX_ENTRY_FLAGS.INDEX_ENTRY_END)
                {
                    //Последняя запись в списке
                    break;
                }

                // Only entries ending before sizeLimit are returned; otherwise the data is treated
                // as damaged.
                if(pos + e.Length < this.__SizeLimit)
                {
                    yield return e;
                    pos += e.Length;
                }else
                {
                    //Файловая система повреждена, последняя запись вылезает за пределы видимости.
                    throw new NTFSException(Str.Get("NTFSException_InvalidIndexEntry"));
                }

            }
        }

        public UInt32 Offset => this.__Offset;
        
        public Segment Segment => this.__Segment;

        public NTFSIndexHeader IndexHeader => this.__IndexHeader;

        /// <summary>
        /// Тип атрибутов, которые хранятся указателе индексного корня
        /// </summary>
        public ATTR_TYPES AttrTypes => (ATTR_TYPES)Marshal.ReadInt32(this.__Segment.Data, (Int32)this.__Offset);

        /// <summary>
        /// Правила сравнения элементов в атрибуте.
        /// </summary>
        public COLLATION_RULES CollationRules => (COLLATION_RULES)Marshal.ReadInt32(this.__Segment.Data, (Int32)this.__Offset + 4);

        /// <summary>
        /// Размер индексируемых блоков при сохранении их на диск (INDX). 
        /// </summary>
        public UInt32 IndexBlockSize => (UInt32)Marshal.ReadInt32(this.__Segment.Data, (Int32)this.__Offset + 8);
        
        /// <summary>
        /// Сколько кластеров NTFS в одном индексируемом блоке.
        /// </summary>
        public UInt32 ClustersPerIndexBlock
        {
            get
            {
                // This is a signed byte. A positive value is the count itself; zero or a negative
                // value gives 2 to the power of -val, so -3 gives 8 and 0 gives 1.
                var val = (sbyte)Marshal.ReadByte(this.__Segment.Data, (Int32)this.__Offset + 12);
                if (val > 0)
                    return (UInt32)val;
                return (UInt32)(1 << -val); // 2 к степени -val
            }
        }

        
    }
}

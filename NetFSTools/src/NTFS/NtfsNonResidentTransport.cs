using Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Описывает трансьпорт атрибута, который не сохранен полностью в MFT
    /// и подлежит декодированию через DataRuns
    /// </summary>
    public class NtfsNonResidentTransport : NtfsTransport
    {
        /// <summary>
        /// Decoded on the first access to Extents and reused afterwards.
        /// </summary>
        private ExtentList __CachedExtents;
        /// <summary>
        /// For non-resident attributes only; a resident one is rejected.
        /// </summary>
        public NtfsNonResidentTransport(Segment segment, UInt32 offset) : base(segment, offset)
        {
            if (this.Resident)
            {
                throw new NTFSException(Str.Get("NTFSException_InternalParserError"));
            }
        }
        /// <summary>
        /// Начинается ли представление атрибута с данного кластера.
        /// </summary>
        public UInt64 LowestVcn => (UInt64)Marshal.ReadInt64(this.Segment.Data, (Int32)this.Offset + 16);

        /// <summary>
        /// Заканчивается ли представление атрибута данным кластером
        /// </summary>
        public UInt64 HighestVcn => (UInt64)Marshal.ReadInt64(this.Segment.Data, (Int32)this.Offset + 24);

        /// <summary>
        /// Смещение от начала аттрибута, где начинается Run List, содержащий
        /// данные относительно VCN
        /// </summary>
        public UInt16 MappingPairsOffset => (UInt16)Marshal.ReadInt16(this.Segment.Data, (Int32)this.Offset + 32);
        /// <summary>
        /// Метод сжатия - 0xFF - сжатие LZNT1.
        /// </summary>
        public Byte CompressionUnit => Marshal.ReadByte(this.Segment.Data, (Int32)this.Offset + 34);
        /// <summary>
        /// Данный атрибут также считает необходимым следить за выделенным размером под данные
        /// </summary>
        public UInt64 AllocatedSize => (UInt64)Marshal.ReadInt64(this.Segment.Data, (Int32)this.Offset + 40);
        /// <summary>
        /// Размер данных, который пишет приложение, может отличаться от AllocatedSize в момент записи..
        /// </summary>
        public UInt64 DataSize => (UInt64)Marshal.ReadInt64(this.Segment.Data, (Int32)this.Offset + 48);
        /// <summary>
        /// Данный атрибут также считает необходимым следить за частью данных, которая была
        /// прочитаны\записаны с ненулевым значением. Указанный здесь размер коррелирует с вышеописанными.
        /// </summary>
        public UInt64 InitializedSize => (UInt64)Marshal.ReadInt64(this.Segment.Data, (Int32)this.Offset + 56);

        /// <summary>
        /// Размер сжатых блоков. Доступно только при условии, что сам атрибут сжат.
        /// </summary>
        public UInt64 CompressedSize
        {
            get
            {
                // The compressed size field exists only in records longer than 64 bytes and only
                // for compressed attributes; any other query throws.
                if(this.Length > 64)
                {
                    if (this.IsCompressed)
                    {
                        return (UInt64)Marshal.ReadInt64(this.Segment.Data, (Int32)this.Offset + 64);
                    }
                }
                throw new NTFSException(Str.Get("NTFSException_InvalidAttributeQuery_Compress"));
            }
        }

        /// <summary>
        /// Указывает на экстенты данных относительно атрибута
        /// </summary>
        public ExtentList Extents
        {
            get
            {
                if (this.__CachedExtents is not null)
                    return this.__CachedExtents;
                // The run list starts MappingPairsOffset bytes into the attribute and runs to its
                // end. VCNs start at LowestVcn.
                this.__CachedExtents = this.__DecodeExtents(
                    this.Segment.Data + (int)(this.Offset + this.MappingPairsOffset),
                    this.Length - this.MappingPairsOffset, this.LowestVcn);
                return this.__CachedExtents;
            }
        }

        public override object ContentDescriptor => this.Extents;

        public bool IsCompressed => (this.Flags & ATTR_FLAGS.ATTR_IS_COMPRESSED) == ATTR_FLAGS.ATTR_IS_COMPRESSED;

        public UInt64 FirstLcn
        {
            get
            {
                ExtentList e = this.Extents;
                if(e is null)
                    return UInt64.MaxValue;
                // MaxValue means there are no extents. A sparse first run gives MaxValue - 1.
                return (e.Count > 0) ? e[0].Tag : UInt64.MaxValue;
            }
        }

        /// <summary>
        /// Декодирует экстенты из списка Mapping Pairs (Data Runs) атрибута.
        /// </summary>
        /// <param name="dataPtr"></param>
        /// <param name="dataSize"></param>
        /// <param name="lowestVcn"></param>
        /// <returns></returns>
        private ExtentList __DecodeExtents(IntPtr dataPtr, UInt32 dataSize, UInt64 lowestVcn)
        {
            Int32 currentOff = 0, i;
            Byte val;
            UInt32 offsetSize, lengthSize;
            UInt64 extentLength;
            Int64 offsetValue;
            // Each run starts with a header byte. Its low nibble is the byte count of the length
            // and its high nibble the byte count of the offset; a zero header ends the list.
            // Offsets are signed deltas from the previous run's LCN. For example, 21 18 34 12 is
            // 24 clusters at LCN 0x1234 (4660), and a following 11 08 F0 is 8 clusters at 4660 -
            // 16 = 4644.
            ExtentList dataClusterExtents = new ExtentList();

            currentOff = 0;
            Int64 oldOffsetValue = 0;
            UInt64 vcn = lowestVcn;

            for (; ; )
            {
                val = Marshal.ReadByte(dataPtr, currentOff);
                currentOff++;
                if (val == 0)
                    break;

                // The terminating zero must lie inside dataSize. Reaching the end without it is an
                // error.
                if (currentOff >= (Int32)dataSize)
                {
                    throw new NTFSException(Str.Get("NTFSException_ExtentListError_Stage1"));
                }

                // Rejects field widths of 8 or more bytes, so both values fit in 64 bits.
                if ((val & 0x88) != 0)
                {
                    throw new NTFSException(Str.Get("NTFSException_ExtentListError_UnsupportedStructures"));
                }
                offsetSize = (UInt32)val >> 4;
                lengthSize = (UInt32)val & 0xF;
                if (currentOff + lengthSize + offsetSize >= (Int32)dataSize)
                {
                    throw new NTFSException(Str.Get("NTFSException_ExtentListError_Stage2"));
                }

                extentLength = 0;
                if (lengthSize > 0)
                {
                    // Values are little-endian, so bytes are taken from the last to the first.
                    for (i = ((Int32)lengthSize) - 1; i >= 0; i--)
                    {
                        extentLength <<= 8;
                        extentLength |= Marshal.ReadByte(dataPtr, currentOff + i);
                    }
                }

                currentOff += (Int32)lengthSize;

                offsetValue = 0;
                // The offset is sign-extended from its top byte.
                if (Marshal.ReadByte(dataPtr, currentOff + (Int32)offsetSize - 1) >= 0x80)
                {
                    offsetValue = -1;
                }

                if (offsetSize > 0)
                {
                    for (i = ((Int32)offsetSize) - 1; i >= 0; i--)
                    {
                        offsetValue <<= 8;
                        offsetValue |= Marshal.ReadByte(dataPtr, currentOff + i);
                    }
                }

                currentOff += (Int32)offsetSize;

                // A sparse run adds zero, so the running LCN carries over to the next run.
                offsetValue = oldOffsetValue + offsetValue;
                oldOffsetValue = offsetValue;
                // Sparse runs are marked with UInt64.MaxValue - 1 in place of an LCN.
                if (offsetSize > 0)
                {
                    //Смещение задано - прописываем обычный экстент.
                    dataClusterExtents.AddMapping(vcn, (UInt64)offsetValue, extentLength);
                }
                else
                {
                    //Смещения нет - прописываем разреженный экстент.
                    dataClusterExtents.AddMapping(vcn, UInt64.MaxValue - 1, extentLength);
                }

                // VCNs advance by each run's length whether or not the run is sparse.
                vcn += extentLength;
            }

            return dataClusterExtents;
        }
    }
}

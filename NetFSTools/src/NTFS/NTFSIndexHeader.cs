/*
 * Validates and keeps the three 32-bit fields of an index header: entries offset, index length and
 * allocated size, at offset, offset+4 and offset+8. sizeLimit must be at least 16, offset +
 * sizeLimit must lie within the segment, and each field must be a multiple of 8, or NTFSException
 * is thrown. The segment and offset are kept for callers locating the entries.
 */
using Common;
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
{
    public class NTFSIndexHeader
    {
        private Segment __Segment;
        private UInt32 __Offset;
        private UInt32 __EntriesOffset;
        private UInt32 __IndexLength;
        private UInt32 __AllocatedSize;

        public NTFSIndexHeader(Segment seg, UInt32 offset, UInt32 sizeLimit)
        {
            // For offset 100 and sizeLimit 16 the segment needs at least 116 bytes.
            if (offset + sizeLimit > seg.Size || sizeLimit < 16)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidIndexHeader"));
            }


            this.__Segment = seg;
            this.__Offset = offset;

            this.__EntriesOffset = (UInt32)Marshal.ReadInt32(seg.Data, (Int32)offset);

            if((this.__EntriesOffset & 0x7) != 0)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidIndexHeader_EntriesOffset"));
            }

            this.__IndexLength = (UInt32)Marshal.ReadInt32(seg.Data, (Int32)offset + 4);
            if((this.__IndexLength & 0x7) != 0)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidIndexHeader_EntriesOffset"));
            }

            this.__AllocatedSize = (UInt32)Marshal.ReadInt32(seg.Data, (Int32)offset + 8);
            if((this.__AllocatedSize & 0x7) != 0)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidIndexHeader_EntriesOffset"));
            }
        }

        public UInt32 EntriesOffset => this.__EntriesOffset;
        public UInt32 IndexLength => this.__IndexLength;
        public UInt32 AllocatedSize => this.__AllocatedSize;
        public UInt32 Offset => this.__Offset;
        public Segment Segment => this.__Segment;
    }
}

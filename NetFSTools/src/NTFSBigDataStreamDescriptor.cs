/*
 * Models an NTFS non-resident data stream that may be spread over several attribute records. Each
 * NTFSNonResidentTransport reads one non-resident attribute header inside a record segment and
 * decodes its mapping-pairs array into a cached ExtentList of runs. NTFSBigDataStreamDescriptor
 * collects these transports, keeps the largest data size seen, and builds one merged extent list
 * on first access. Compression state is recorded separately and must agree across calls.
 */
using System.Collections.Generic;
using Common;
using System.Runtime.InteropServices;
using NetFSTools.NTFS;

namespace NetFSTools
{
    /// <summary>
    /// ExtentList holds the extents of all added transports in the order they were added. Size is
    /// the largest DataSize among them, or zero when none were added.
    /// </summary>
    public class NTFSBigDataStreamDescriptor: NTFSDataStreamDescriptor
    {
        public NTFSBigDataStreamDescriptor(string Name)
            : base(Name)
        {

        }

        List<NTFSNonResidentTransport> __Transports = new List<NTFSNonResidentTransport>();

        /// <summary>
        /// Stays null until ExtentList is first read; after that, ExtendWithTransport keeps it
        /// current instead of it being rebuilt.
        /// </summary>
        ExtentList __ExtentList = null;

        ulong __Size = 0;

        bool __IsCompressed = false;

        byte __CompressionUnit = 0;


        /// <summary>
        /// The getter returns a list that is already built without rescanning __Transports, so
        /// appending here keeps the two in step. Before the list is built, the transport is only
        /// stored.
        /// </summary>
        public void ExtendWithTransport(NTFSNonResidentTransport transport)
        {
            if(this.__ExtentList != null)
            {
                this.__ExtentList.Extend(transport.Extents);
            }

            this.__Transports.Add(transport);

            if(transport.DataSize > this.__Size)
            {
                this.__Size = transport.DataSize;
            }
        }


        public ExtentList ExtentList
        {

            get
            {
                if(this.__ExtentList != null)
                {
                    return this.__ExtentList;
                }


                this.__ExtentList = new ExtentList();

                foreach(NTFSNonResidentTransport transport in this.__Transports)
                {

                    this.__ExtentList.Extend(transport.Extents);

                }

                return this.__ExtentList;
            }
        
        }

        public override ulong Size
        {
            get
            {
                return this.__Size;
            }
        }

        public bool IsCompressed
        {
            get
            {
                return this.__IsCompressed;
            }
        }

        public byte CompressionUnit
        {
            get
            {
                return this.__CompressionUnit;
            }
        }

        /// <summary>
        /// A repeat call with the same unit is accepted. The mismatch check runs before the zero
        /// check, so an already compressed stream given 0 reports different units rather than an
        /// invalid unit.
        /// </summary>
        public void MarkAsCompressed(byte ACompressionUnit)
        {
            if(this.__IsCompressed)
            {
                if(this.__CompressionUnit != ACompressionUnit)
                {
                    throw new NTFSException(StringsHelper.GetResource("NTFSException_DifferentCompressionUnits"));
                }
            }

            if(ACompressionUnit == 0)
            {
                throw new NTFSException(StringsHelper.GetResource("NTFSException_InvalidCompressionUnit"));
            }

            this.__IsCompressed = true;

            this.__CompressionUnit = ACompressionUnit;
        }
    }

    /// <summary>
    /// Each header-field property reads Segment.Data afresh at Offset plus the standard NTFS
    /// non-resident header position.
    /// </summary>
    public class NTFSNonResidentTransport: NTFSTransport
    {
        public NTFSNonResidentTransport(Segment ASegment, uint AOffset)
            : base(ASegment, AOffset)
        {
            // A resident header lacks the VCN, size and mapping-pairs fields at these positions.
            if(this.Resident)
            {
                throw new NTFSException(StringsHelper.GetResource("NTFSException_InternalParserError"));
            }
        }

        public ulong LowestVCN
        {
            get
            {
                return (ulong)(Marshal.ReadInt64(this.Segment.Data, (int)this.Offset + 16));
            }
        }

        public ulong HighestVCN
        {
            get
            {
                return (ulong)(Marshal.ReadInt64(this.Segment.Data, (int)this.Offset + 24));
            }
        }

        public ushort MappingPairsOffset
        {
            get
            {
                return (ushort)(Marshal.ReadInt16(this.Segment.Data, (int)this.Offset + 32));
            }
        }

        public byte CompressionUnit
        {
            get
            {
                return Marshal.ReadByte(this.Segment.Data, (int)this.Offset + 34);
            }
        }

        public ulong AllocatedSize
        {
            get
            {
                return (ulong)(Marshal.ReadInt64(this.Segment.Data, (int)this.Offset + 40));
            }
        }

        public ulong DataSize
        {
            get
            {
                return (ulong)(Marshal.ReadInt64(this.Segment.Data, (int)this.Offset + 48));
            }
        }

        public ulong InitializedSize
        {
            get
            {
                return (ulong)(Marshal.ReadInt64(this.Segment.Data, (int)this.Offset + 56));
            }
        }

        public ulong CompressedSize
        {
            get
            {
                // The field is read only when the header extends past 64 bytes and the compressed
                // flag is set; otherwise the getter throws.
                if( (this.Length > 64) && (this.IsCompressed) )
                {
                    return (ulong)(Marshal.ReadInt64(this.Segment.Data, (int)this.Offset + 64));
                }

                throw new NTFSException(StringsHelper.GetResource("NTFSException_InvalidAttributeQuery_Compress"));
            }
        }

        ExtentList __CachedExtents = null;

        public ExtentList Extents
        {
            get
            {
                if(this.__CachedExtents != null)
                {

                    return this.__CachedExtents;

                }

                // The mapping pairs must start inside the attribute before anything is decoded.
                if((uint)this.MappingPairsOffset >= this.Length)
                {
                    throw new NTFSException(StringsHelper.GetResource("NTFSException_ExtentListError_Stage1"));
                }

                // Decodes from the mapping-pairs start to the end of the attribute, numbering runs
                // from LowestVCN, and caches the result for later reads.
                this.__CachedExtents = this.__DecodeExtents(this.Segment.Data + (int)this.Offset + this.MappingPairsOffset,
                    this.Length - this.MappingPairsOffset,
                    this.LowestVCN);


                return this.__CachedExtents;
            }
        }

        public override object ContentDescriptor
        {
            get
            {
                return this.Extents;
            }
        }

        public bool IsCompressed
        {
            get
            {
                return (this.Flags & ATTR_FLAGS.ATTR_IS_COMPRESSED) == ATTR_FLAGS.ATTR_IS_COMPRESSED;
            }
        }

        /// <summary>
        /// Reading this decodes Extents if needed, so it can throw the same exceptions. An empty
        /// list yields ulong.MaxValue.
        /// </summary>
        public ulong FirstLCN
        {
            get
            {
                if(this.Extents != null)
                {
                    if(this.Extents.Count > 0)
                    {
                        return this.Extents[0].Tag;
                    }
                    else
                    {
                        return ulong.MaxValue;
                    }
                }
                else
                {
                    return ulong.MaxValue;
                }
            }
        }

        /// <summary>
        /// Each run starts with a header byte: the low nibble is the byte count of the length and
        /// the high nibble is the byte count of the signed offset, both little endian. Offsets are
        /// relative to the previous run, and a zero header ends the list. For example, 21 18 34 56
        /// gives a 24-cluster run at cluster 0x5634.
        /// </summary>
        private ExtentList __DecodeExtents(System.IntPtr DataPtr, uint DataSize, ulong LowestVCN)
        {
            ExtentList fsl = new ExtentList();

            int j;
            int i = 0;
            byte n;

            uint len_size, ofs_size;
            ulong len;
            long ofs;
            long previous_ofs = 0;

            ulong currentVCN = LowestVCN;

            for (; ; )
            {
                /* get the block header */
                n = Marshal.ReadByte(DataPtr, i);

                i++;
                /* end of list: see if everything was decoded */
                if (n == 0)
                {
                    break;
                }

                // The header byte has already been read, so a nonzero header must not be the last
                // byte of the buffer.
                if (i >= DataSize)
                {

                    throw new NTFSException(StringsHelper.GetResource("NTFSException_ExtentListError_Stage1"));
                }

                if ((n & 0x88) != 0)
                {
                    /* one of the undocumented bits */
                    throw new NTFSException(StringsHelper.GetResource("NTFSException_ExtentListError_UnsupportedStructures"));
                }

                /* extract the length and offset field sizes */
                ofs_size = (uint)(n >> 4);
                len_size = (uint)(n & 0x0F);

                /* check if the list does not end before the block data */
                if ((i + len_size + ofs_size) >= DataSize)
                {
                    // The run's fields plus at least one following byte must fit, so a list cut
                    // off before its zero terminator is rejected.
                    throw new NTFSException(StringsHelper.GetResource("NTFSException_ExtentListError_Stage2"));
                }

                /* compute the length: little endian, max 8 bytes */
                len = 0;
                // Reading from the highest byte down while shifting left assembles the
                // little-endian value.
                if (len_size > 0)
                {
                    for (j = (int)len_size - 1; j >= 0; --j)
                    {
                        len <<= 8;
                        n = Marshal.ReadByte(DataPtr, i + j);
                        len |= n;
                    }
                }
                i += (int)len_size;

                /* compute the offset: little endian, max 8 bytes, signed */
                ofs = 0;
                // Starting from -1 fills the upper bytes with ones when the top offset byte is
                // negative, so F0 FF decodes to -16 rather than 65520.
                if (ofs_size > 0 && Marshal.ReadByte(DataPtr, i + (int)(ofs_size - 1)) >= 0x80)
                {
                    /* sign extension */
                    ofs = -1;
                }
                if (ofs_size > 0)
                {
                    for (j = (int)ofs_size - 1; j >= 0; --j)
                    {
                        ofs <<= 8;
                        n = Marshal.ReadByte(DataPtr, i + j);
                        ofs |= n;
                    }
                }
                i += (int)ofs_size;

                //maintain the offset as 64 bit
                ofs = previous_ofs + ofs;
                // The running sum turns relative offsets into absolute ones: +0x5634 followed by
                // -16 lands at 0x5634 and then 0x5624. A hole adds zero, so the next run stays
                // relative to the last real run.
                previous_ofs = ofs;

                /* add the appropriate extent to the list */
                if (ofs_size > 0)
                {
                    // Runs without offset bytes are holes and get ulong.MaxValue - 1 in place of a
                    // cluster. currentVCN still advances by the length of every run, including
                    // holes.
                    fsl.AddMapping(currentVCN, (ulong)ofs, len);
                }
                else
                {
                    /* it's a hole */
                    fsl.AddMapping(currentVCN, ulong.MaxValue - 1, len);
                }

                /* move to the next VCN */
                currentVCN += len;
            }

            return fsl;
        }
    }
}

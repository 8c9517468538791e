using Common;
using NetFSTools.Space;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
    {
    /// <summary>
    /// Resident attribute transport.
    /// </summary>
    public class NtfsResidentTransport:NtfsTransport
        {
        #region Unused from base NtfsTransport

        /// <summary>
        /// Feature not available for resident attribute.
        /// </summary>
        public override object ContentDescriptor => null;

        #endregion

        /// <summary>
        /// Builds a new resident attribute transport.
        /// </summary>
        /// <param name="segment">Data that contains the transport and the resident data.</param>
        /// <param name="offset">Starting offset of the resident attribute in segment.</param>
        public NtfsResidentTransport(Segment segment,uint offset):base(segment,offset)
            {
            // The base constructor reads the header first; a non-resident attribute is rejected
            // here, because the value fields below only exist for resident ones.
            if (!Resident)
                {
                throw new NTFSException(Str.Get("NTFSException_InternalParserError"));
                }
            }



        /// <summary>
        /// Gets attribute mapping pairs offset.
        /// </summary>
        public ushort MappingPairsOffset
            {
            get
                {
                return (ushort)Marshal.ReadInt16(Segment.Data,(int)Offset+32);
                }
            }

        /// <summary>
        /// Gets resident attribute value length in bytes.
        /// </summary>
        public uint ValueLength
            {
            get
                {
                // Header fields are read relative to the attribute start: a 32-bit length at 16
                // and a 16-bit value offset at 20.
                return (uint)Marshal.ReadInt32(Segment.Data,(int)Offset+16);
                }
            }

        /// <summary>
        /// Gets resident attribute value offset.        
        /// </summary>
        public ushort ValueOffset
            {
            get
                {
                return (ushort)Marshal.ReadInt16(Segment.Data,(int)Offset+20);
                }
            }

        /// <summary>
        /// Readp resident attribute value to a <see cref="byte"></see> array.
        /// </summary>
        public byte[] Value
            {

            get
                {
                uint length=ValueLength;
                ushort valueOffset=ValueOffset;
                // The sum is done in ulong so that a large length cannot wrap around. Example:
                // offset 24 plus length 72 gives 96, which must not exceed the attribute Length.
                if (((ulong)valueOffset+length)>Length)
                    {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttrOffsetLength",valueOffset,length));
                    }
                byte[] buffer=new byte[length];
                Marshal.Copy(Segment.Data+(int)Offset+valueOffset,buffer,0,(int)length);
                return buffer;
                }
            }
        }


    }

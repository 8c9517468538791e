using System;
using Common;
using NetFSTools.Space;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
    {
    /// <summary>
    /// Attribute abstract transport.
    /// </summary>
    public abstract class NtfsTransport
        {
        /// <summary>
        /// Delivers attribute type.
        /// </summary>
        public ATTR_TYPES Type
            {
            get
                {
                return (ATTR_TYPES)Marshal.ReadInt32(Segment.Data,(int)Offset);
                }
            }

        /// <summary>
        /// Gets attribute flags.
        /// </summary>
        protected ATTR_FLAGS Flags
            {

            get
                {
                return (ATTR_FLAGS)Marshal.ReadInt32(Segment.Data,(int)Offset + 12);
                }
            }


        /// <summary>
        /// Gets attribute transport size in bytes.
        /// </summary>
        public uint Length
            {
            get
                {
                return (uint)Marshal.ReadInt32(Segment.Data,(int)Offset+4);
                }
            }

        /// <summary>
        /// Is the attribute resident.
        /// </summary>
        protected bool Resident
            {
            get
                {
                return Marshal.ReadByte(Segment.Data,(int)Offset + 8) == (byte)0;
                }
            }
        /// <summary>
        /// Gets attribute name offset (in bytes).
        /// </summary>
        private ushort NameOffset
            {
            get
                {
                return (ushort)Marshal.ReadInt16(Segment.Data,(int)Offset + 10);
                }
            }

        /// <summary>
        /// Gets attribute name length (in characters, 2-bytes each).
        /// </summary>
        private byte NameLength
            {
            get
                {
                return Marshal.ReadByte(Segment.Data,(int)Offset + 9);
                }
            }

        /// <summary>
        /// Gets attribute transport name.
        /// </summary>
        /// <remarks>
        /// Usually a $ and named such as $DATA, $STANDARD_INFORMATION, $INDEX_ALLOCATION.
        /// </remarks>
        public string Name
            {
            get
                {
                return Marshal.PtrToStringUni(Segment.Data + (int)Offset + (int)NameOffset,NameLength);
                }
            }


        /// <summary>
        /// Gets attribute content descriptor.
        /// </summary>
        public abstract object ContentDescriptor { get; }



        /// <summary>
        /// Attribute transport constructor.
        /// </summary>
        /// <param name="segment">Segment (part of an entire MFT record) containing the transport and the possible content.</param>
        /// <param name="offset">Offset of the first record of the transport in segment.</param>
        protected NtfsTransport(Segment segment,uint offset)
            {

            __Segment=segment;
            __Offset=offset;
            uint len=(uint)segment.Size;


            if (!is_valid_attr_type(Type))
                {
                throw new NTFSException(Str.Get("NTFSException_InvalidAttrType", Type));
                }

            if (((long)offset+Length)>len)
                {
                throw new NTFSException(Str.Get("NTFSException_InvalidAttrLength",Length));
                }

            if (((long)(offset+NameOffset)+(NameLength*2))>len)
                {
                throw new NTFSException(Str.Get("NTFSException_InvalidAttrOffsetLength",NameOffset,NameLength));
                }
            }


        /// <summary>
        /// Checks whether an attribute type is valid.
        /// </summary>
        /// <param name="type">Type of attribute to be checked for its valIdity.</param>
        /// <returns><b>true</b> if attribute is valid, <b>false</b> if not.</returns>
        public static bool is_valid_attr_type(ATTR_TYPES type)
            {
            if ((type==ATTR_TYPES.AT_UNUSED) ||
                    (type==ATTR_TYPES.AT_STANDARD_INFORMATION) ||
                    (type==ATTR_TYPES.AT_ATTRIBUTE_LIST) ||
                    (type==ATTR_TYPES.AT_FILE_NAME) ||
                    (type==ATTR_TYPES.AT_OBJECT_ID) ||
                    (type==ATTR_TYPES.AT_SECURITY_DESCRIPTOR) ||
                    (type==ATTR_TYPES.AT_VOLUME_NAME) ||
                    (type==ATTR_TYPES.AT_VOLUME_INFORMATION) ||
                    (type==ATTR_TYPES.AT_DATA) ||
                    (type==ATTR_TYPES.AT_INDEX_ROOT) ||
                    (type==ATTR_TYPES.AT_INDEX_ALLOCATION) ||
                    (type==ATTR_TYPES.AT_BITMAP) ||
                    (type==ATTR_TYPES.AT_REPARSE_POINT) ||
                    (type==ATTR_TYPES.AT_EA_INFORMATION) ||
                    (type==ATTR_TYPES.AT_EA) ||
                    (type==ATTR_TYPES.AT_PROPERTY_SET) ||
                    (type==ATTR_TYPES.AT_LOGGED_UTILITY_STREAM) ||
                    (type==ATTR_TYPES.AT_FIRST_USER_DEFINED_ATTRIBUTE) ||
                    (type==ATTR_TYPES.AT_END)
                )
                {
                return true;
                }
            return false;
            }


        /// <summary>
        /// Gets attribute transport (contents excluded).
        /// </summary>
        public Segment Segment
            {
            get
                {
                return __Segment;
                }
            }

        /// <summary>
        /// Gets offset in segment (of the transport, but not the contents!).
        /// </summary>
        public uint Offset
            {
            get
                {
                return __Offset;
                }
            }

        /// <summary>
        /// Segment containing the transport.
        /// </summary>
        private readonly Segment __Segment;

        /// <summary>
        /// Offset of the transport in segment.
        /// </summary>
        private readonly uint __Offset;

        }//NTFSTransport
    }

using System;

using System.Runtime.InteropServices;

using Common;
using NetFSTools.NTFS;

namespace NetFSTools
{
    /// <summary>
    /// Represents the common properties and behaviors of all 
    /// varieties for NTFS attributes
    /// </summary>
    public abstract class NTFSTransport
    {
        private Segment __Segment;
        private uint __Offset;

        /**
         * Since the type of the inherited entry may have 
         * different type of content descriptor (that is, fixed
         * length, variable length, or isolated), we need 
         * an absolute method to get access to everything in
         * this attribute structure regardless of the type it
         * behaves. Here, I have an idea:
         * 
         * When we want to access to the internal contexts of the 
         * attribute, we can use the property named "ContentDescriptor"
         * to access it. And then, switch the type of its actual 
         * concrete class and leave remained work to be done by 
         * the concrete instance's property and methods
         */
        public abstract object ContentDescriptor { get; }

        public NTFSTransport ( Segment ASegment, uint AOffset )
        {
            __Segment = ASegment;
            __Offset = AOffset;

            uint segSize = (uint) ASegment.Size;

            if ( !is_valid_attr_type ( Type ) )
            {
                throw new NTFSException ( 
                    StringsHelper.GetResource ( "NTFSException_InvalidAttrType", new object [] { Type } ) );
            }

            if ( ( ( long ) AOffset + Length ) > segSize )
            {
                throw new NTFSException ( 
                    StringsHelper.GetResource ( "NTFSException_InvalidAttrLength", new object [] { Length } ) );
            }

            if ( ( AOffset + NameOffset + NameLength * 2 ) > segSize )
            {
                throw new NTFSException( 
                    StringsHelper.GetResource ( "NTFSException_InvalidAttrOffsetLength", new object [] { NameOffset, NameLength } ) );
            }
        }

        public ATTR_TYPES Type
        {
            get { return ( ATTR_TYPES )Marshal.ReadInt32 ( __Segment.Data, (int) __Offset ); }
        }

        public ATTR_FLAGS Flags
        {
            get { return ( ATTR_FLAGS )Marshal.ReadInt32 ( __Segment.Data, (int) __Offset + 12 ); }
        }

        public UInt32 Length
        {
            get { return ( UInt32 ) Marshal.ReadInt32 ( __Segment.Data, (int) __Offset + 4 ); }
        }

        public bool Resident
        {
            get { return Marshal.ReadByte ( __Segment.Data, (int) __Offset + 8 ) == 0; }
        }

        public UInt16 NameOffset
        {
            get { return ( UInt16 ) Marshal.ReadInt16 ( __Segment.Data, (int) __Offset + 10 ); }
        }

        public Byte NameLength
        {
            get { return Marshal.ReadByte ( __Segment.Data, (int) __Offset + 9 ); }
        }

        public string Name
        {
            get
            {
                long segMem = __Segment.Data.ToInt64 ();

                return Marshal.PtrToStringUni ( new IntPtr ( segMem + __Offset + NameOffset ),
                    NameLength );
            }
        }

        /// <summary>
        /// Say if the specified value is one of the valid values that
        /// can be assigned to the Type property of an attribute.
        /// </summary>
        public static bool is_valid_attr_type ( ATTR_TYPES type )
        {
            switch ( type )
            {
                case ATTR_TYPES.AT_UNUSED:
                case ATTR_TYPES.AT_STANDARD_INFORMATION:
                case ATTR_TYPES.AT_ATTRIBUTE_LIST:
                case ATTR_TYPES.AT_FILE_NAME:
                case ATTR_TYPES.AT_OBJECT_ID:
                case ATTR_TYPES.AT_SECURITY_DESCRIPTOR:
                case ATTR_TYPES.AT_VOLUME_NAME:
                case ATTR_TYPES.AT_VOLUME_INFORMATION:
                case ATTR_TYPES.AT_DATA:
                case ATTR_TYPES.AT_INDEX_ROOT:
                case ATTR_TYPES.AT_INDEX_ALLOCATION:
                case ATTR_TYPES.AT_BITMAP:
                case ATTR_TYPES.AT_REPARSE_POINT:
                case ATTR_TYPES.AT_EA_INFORMATION:
                case ATTR_TYPES.AT_EA:
                case ATTR_TYPES.AT_PROPERTY_SET:
                case ATTR_TYPES.AT_LOGGED_UTILITY_STREAM:
                case ATTR_TYPES.AT_FIRST_USER_DEFINED_ATTRIBUTE:
                    return true;
                default:
                    return ( type == ATTR_TYPES.AT_END );
            }
        }

        public Segment Segment
        {
            get { return __Segment; }
        }

        public uint Offset
        {
            get { return __Offset; }
        }
    }

    public class NTFSResidentTransport : NTFSTransport
    {
        public NTFSResidentTransport ( Segment ASegment, UInt32 AOffset )
            : base ( ASegment, AOffset )
        {
            if ( !Resident )
            {
                throw new NTFSException ( StringsHelper.GetResource ( "NTFSException_InternalParserError" ) );
            }
        }

        public override object ContentDescriptor
        {
            get { return null; }
        }

        public UInt32 ValueLength
        {
            get { return ( UInt32 ) Marshal.ReadInt32 ( Segment.Data,
            (int) Offset + 16 ); }
        }

        public UInt16 ValueOffset
        {
            get
            {
                return ( UInt16 ) Marshal.ReadInt16 ( Segment.Data,
                    ( int ) Offset + 20 );
            }
        }

        public byte [] Value
        {
            get
            {
                uint AttrLength = ValueLength;
                uint AttrValueOffset = ValueOffset;
                uint segSize = ( uint ) Segment.Size;

                if ( ( ulong ) Offset + AttrValueOffset + AttrLength > segSize )
                {
                    throw new NTFSException (
                        StringsHelper.GetResource ( "NTFSException_InvalidAttrLength", new object [] { AttrLength } ) );
                }

                byte [] valueBytes = new byte [ AttrLength ];

                IntPtr valueStart = new IntPtr ( Segment.Data.ToInt64 () + Offset + AttrValueOffset );
                Marshal.Copy ( valueStart, valueBytes, 0, (int) AttrLength );

                return valueBytes;
            }
        }
    }
}

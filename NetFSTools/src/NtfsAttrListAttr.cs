/*
 * Reads NTFS on-disk structures straight from a Segment's memory at fixed byte offsets through
 * Marshal: attribute list entries, the attribute list as a whole, and the standard information
 * attribute. NtfsAttrListEntry and NtfsStdInfoAttr copy nothing; each property reads the segment
 * when it is accessed, so the Segment must stay alive and unchanged while they are in use.
 * NtfsAttrListAttr splits a run of variable-length entries into NtfsAttrListEntry views when it is
 * constructed and then serves them by index or enumeration.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

using Common;
using NetFSTools.NTFS;

namespace NetFSTools
{

    /// <summary>
    /// View over one attribute list entry at __Offset: type at 0, 16-bit length at 4, name length
    /// at 6, name offset at 7, lowest VCN at 8, MFT reference at 16 and instance at 24.
    /// </summary>
    public class NtfsAttrListEntry
    {
        private readonly Segment __Segment;
        private readonly uint __Offset;

        public NtfsAttrListEntry ( Segment segment, uint offset )
        {
            __Segment = segment;
            __Offset = offset;
        }

        public ATTR_TYPES Type
        {
            get { return ( ATTR_TYPES ) Marshal.ReadInt32 ( __Segment.Data, (int) __Offset ); }
        }

        public UInt16 Length
        {
            get { return ( UInt16 ) Marshal.ReadInt16 ( __Segment.Data, (int) __Offset + 4 ); }
        }

        public byte NameLength
        {
            get { return Marshal.ReadByte ( __Segment.Data, (int) __Offset + 6 ); }
        }

        public byte NameOffset
        {
            get { return Marshal.ReadByte ( __Segment.Data, (int) __Offset + 7 ); }
        }

        public UInt64 LowestVcn
        {
            get { return ( UInt64 ) Marshal.ReadInt64 ( __Segment.Data, (int) __Offset + 8 ); }
        }

        public UInt64 MftReference
        {
            // The reference is masked with NTFS_MFT_REF_MASK, the same mask the block builder
            // applies before comparing references.
            get { return ( ( UInt64 ) Marshal.ReadInt64 ( __Segment.Data, (int) __Offset + 16 )
                & NetFSConstants.NTFS_MFT_REF_MASK); }
        }

        public UInt16 Instance
        {
            get { return ( UInt16 ) Marshal.ReadInt16 ( __Segment.Data, (int) __Offset + 24 ); }
        }

        public string Name
        {
            get
            {
                // NameLength is a count of UTF-16 characters, read starting at byte 26 of the
                // entry.
                return Marshal.PtrToStringUni ( new IntPtr (
                    ( long ) __Segment.Data + __Offset + 26 ), NameLength );
            }
        }
    }


    public class NtfsAttrListAttr : IEnumerable<NtfsAttrListEntry>
    {
        private readonly List<NtfsAttrListEntry> __Entries = new List<NtfsAttrListEntry> ();
        private Segment __Segment;


        /// <summary>
        /// The entries parsed here refer to the caller's segment, beginning at AOffset.
        /// </summary>
        public NtfsAttrListAttr ( Segment ASegment, uint AOffset, uint ASizeLimit )
        {
            __Segment = ASegment;
            __Initialize ( __Segment, AOffset, ASizeLimit );
        }

        /// <summary>
        /// Initialize an attribute list entry
        /// </summary>
        /// <param name="pos">The byte position in the Space</param>
        public NtfsAttrListAttr ( ILinearSpace Space, ulong pos, uint SizeLimit )
        {
            // Lists larger than 0x40000 (262144) bytes are rejected before anything is allocated
            // or read.
            if ( SizeLimit > 0x40000 )
            {
               throw new NTFSException ( Str.Get ( "NTFSException_InvalidNTFSAttributeList_TooBig" ) );
            }

            Segment newSegment = new Segment ( SizeLimit );
            Space.ReadData ( pos, SizeLimit, newSegment );
            
            __Initialize ( newSegment, 0, SizeLimit );
        }

        #region __Initialize
        /// <summary>
        /// Walks entries by adding each one's length to the offset: entries of 32 and 40 bytes at
        /// offset 0 start at 0 and then 32, and the next would start at 72. The size limit is
        /// checked before each entry is read, so an entry that begins below the limit is accepted
        /// even if it ends beyond it; only the end of the segment is enforced. With a limit of 64,
        /// the walk stops after those two entries because 72 ≥ 64.
        /// </summary>
        private void __Initialize ( Segment ASegment, uint AOffset, uint ASizeLimit )
        {
            uint curOffset = AOffset;
            uint curSizeLimit = 0;

            while ( ( curOffset + 8 ) < ASegment.Size )
            {
                if ( curSizeLimit >= ASizeLimit )
                {
                    break;
                }

                ATTR_TYPES nextType = ( ATTR_TYPES ) Marshal.ReadInt32 ( ASegment.Data, (int) curOffset );
                if ( !NtfsTransport.is_valid_attr_type ( nextType ) )
                {
                    throw new NTFSException( Str.Get ( "NTFSException_InvalidAttributeInList" ) );
                }

                uint nextLength = ( uint ) Marshal.ReadInt16 ( ASegment.Data, (int)curOffset + 4 );

                // Stopping on a zero length is required: otherwise the offset would never advance
                // and the loop would not end.
                if ( nextType == ATTR_TYPES.AT_END )
                {
                    break;
                }
                else if ( nextLength == 0 )
                {
                    break;
                }

                if ( nextLength + curOffset > ASegment.Size )
                {
                    throw new NTFSException( Str.Get ( "NTFSException_InvalidAttributeListContent" ) );
                }

                NtfsAttrListEntry attrEntry = new NtfsAttrListEntry ( ASegment, curOffset );
                __Entries.Add ( attrEntry );

                // Next position to the starting position of next attribute
                curOffset += nextLength;

                // Count the length!
                curSizeLimit += nextLength;
            }
        }
        #endregion __Initialize

        #region IEnumerable<NtfsAttrListEntry> Members

        public int Count { get { return __Entries.Count; } }

        public NtfsAttrListEntry this [ int idx ] { get { return __Entries [ idx ]; } }

        public IEnumerator<NtfsAttrListEntry> GetEnumerator ()
        {
            return __Entries.GetEnumerator ();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator ()
        {
            return __Entries.GetEnumerator ();
        }

        #endregion
    }


    /// <summary>
    /// View over a standard information attribute. A size of exactly 48 selects version 1.2, and
    /// any other size selects 3.0. The getters for fields at offset 36 and beyond throw
    /// NTFSException when the version is 1.2.
    /// </summary>
    public class NtfsStdInfoAttr
    {
        public enum StdInfoVer
        {
            siVER_1_2,
            siVER_3_0,
        }

        private readonly Segment __Segment;
        private readonly uint __Offset;
        private uint __AttrSize;
        private readonly StdInfoVer __Version;

        /// <param name="AAttrSize">
        /// 标准属性版本1和2的长度为48（NTFS_ATTR_RESIDENT_CONTENT_OFFSET）
        /// 标准属性版本3的长度为72
        /// </param>
        public NtfsStdInfoAttr ( Segment ASegment, uint AOffset, uint AAttrSize )
        {
            __Segment = ASegment;
            __Offset = AOffset;
            __AttrSize = AAttrSize;

            __Version = __AttrSize == 48 ? StdInfoVer.siVER_1_2 : StdInfoVer.siVER_3_0;
        }

        public Int64 CreationTime
        {
            get { return Marshal.ReadInt64 ( __Segment.Data, (int) __Offset ); }
        }

        public Int64 LastDataChangeTime
        {
            get { return Marshal.ReadInt64 ( __Segment.Data, (int) __Offset + 8 ); }
        }

        public Int64 LastMFTChangeTime
        {
            get { return Marshal.ReadInt64 ( __Segment.Data, (int) __Offset + 16 ); }
        }

        public Int64 LastAccessTime
        {
            get { return Marshal.ReadInt64 ( __Segment.Data, (int) __Offset + 24 ); }
        }

        public FILE_ATTR_FLAGS FileAttributes
        {
            get { return ( FILE_ATTR_FLAGS ) Marshal.ReadInt64 ( __Segment.Data, (int) __Offset + 32 ); }
        }

        public StdInfoVer Version
        {
            get
            {
                return __Version;
            }
        }

        public UInt32 MaximumVersions
        {
            get
            {
                // Relies on enum declaration order, where siVER_1_2 is less than siVER_3_0, so
                // only the 3.0 layout passes.
                if ( __Version > StdInfoVer.siVER_1_2 )
                {
                    return ( UInt32 ) Marshal.ReadInt32 ( __Segment.Data, (int) __Offset + 36 );
                }
                else
                {
                   throw new NTFSException ( Str.Get ( "NTFSException_InvalidAttributeQuery" ) );
                }
            }
        }

        public UInt32 VersionNumber
        {
            get
            {
                if ( __Version > StdInfoVer.siVER_1_2 )
                {
                    return ( UInt32 ) Marshal.ReadInt32 ( __Segment.Data, (int) __Offset + 40 );
                }
                else
                {
                   throw new NTFSException ( Str.Get ( "NTFSException_InvalidAttributeQuery" ) );
                }
            }
        }

        public UInt32 ClassId
        {
            get
            {
                if ( __Version > StdInfoVer.siVER_1_2 )
                {
                    return ( UInt32 ) Marshal.ReadInt32 ( __Segment.Data, (int) __Offset + 44 );
                }
                else
                {
                   throw new NTFSException ( Str.Get ( "NTFSException_InvalidAttributeQuery" ) );
                }
            }
        }

        public UInt32 OwnerId
        {
            get
            {
                if ( __Version > StdInfoVer.siVER_1_2 )
                {
                    return ( UInt32 ) Marshal.ReadInt32 ( __Segment.Data, (int) __Offset + 48 );
                }
                else
                {
                   throw new NTFSException ( Str.Get ( "NTFSException_InvalidAttributeQuery" ) );
                }
            }
        }

        public UInt32 SecurityId
        {
            get
            {
                if ( __Version > StdInfoVer.siVER_1_2 )
                {
                    return ( UInt32 ) Marshal.ReadInt32 ( __Segment.Data, (int) __Offset + 52 );
                }
                else
                {
                   throw new NTFSException ( Str.Get ( "NTFSException_InvalidAttributeQuery" ) );
                }
            }
        }

        public UInt64 QuotaCharged
        {
            get
            {
                if ( __Version > StdInfoVer.siVER_1_2 )
                {
                    return ( UInt64 ) Marshal.ReadInt64 ( __Segment.Data, (int) __Offset + 56 );
                }
                else
                {
                   throw new NTFSException ( Str.Get ( "NTFSException_InvalidAttributeQuery" ) );
                }
            }
        }

        public UInt64 Usn
        {
            get
            {
                if ( __Version > StdInfoVer.siVER_1_2 )
                {
                    return ( UInt64 ) Marshal.ReadInt64 ( __Segment.Data, (int) __Offset + 64 );
                }
                else
                {
                   throw new NTFSException ( Str.Get ( "NTFSException_InvalidAttributeQuery" ) );
                }
            }
        }

    }
}

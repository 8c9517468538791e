using System;
using Common;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
    {
    /// <summary>
    /// $STANDARD_INFORMATION wrapper class. To be used with resident attribute transport.
    /// </summary>
    public sealed class NTFSStdInfoAttr
        {
        /// <summary>
        /// Standard information version.
        /// </summary>
        public enum StdInfoVer
            {
            /// <summary>
            /// v1.2, when $STANDARD_INFORMATION contains only four time stamps and some dos file bits.
            /// </summary>
            SiVer12,


            /// <summary>
            /// v3.0, when $STANDARD_INFORMATION contains extended disk quota info.
            /// </summary>
            SiVer30
            };

        /// <summary>
        /// Standard information segment.
        /// </summary>
        private readonly Segment __Segment;
        /// <summary>
        /// Beginning of standard information in segment.
        /// </summary>
        private readonly uint __Offset;
        /// <summary>
        /// Standard information version.
        /// </summary>
        private readonly StdInfoVer __Version;


        /// <summary>
        /// Builds a new standard information attribute wraper class, using
        /// the transport.
        /// </summary>
        /// <param name="aSegment">Segment containing the information (and transport).</param>
        /// <param name="aOffset">Offset of the information in segment.</param>
        /// <param name="aAttrSize">Size of the information structure in bytes.</param>
        /// <remarks>
        /// Standard information structure is present in :$MFT and file/dir entries.
        /// Offset is where the structure begins, NOT the offset of the first VCN transport record entry.
        /// The size of this information structure is needed to know the standard information version (1.2 or 3.0).
        /// </remarks>
        public NTFSStdInfoAttr(Segment aSegment,uint aOffset,uint aAttrSize)
            {
            // Marshal reads from the raw pointer with no bounds check, so __Offset plus the end of
            // any field read must lie inside the segment.
            __Segment=aSegment;
            __Offset=aOffset;
            // Only a size of exactly 48 means v1.2. Any other size, smaller ones included, is
            // treated as v3.0.
            if (aAttrSize==48)
                {
                __Version=StdInfoVer.SiVer12;
                }
            else
                {
                __Version=StdInfoVer.SiVer30;
                }
            }

        /// <summary>
        /// Gets creation (creation or last write was on a FAT-like file system) time.
        /// </summary>
        public long CreationTime
            {
            get
                {
                // The four time stamps are consecutive 64-bit values at offsets 0, 8, 16 and 24,
                // returned raw without conversion.
                return Marshal.ReadInt64(__Segment.Data,(int)__Offset);
                }
            }

        /// <summary>
        /// Gets when data of this file/dir changed last time.
        /// </summary>
        public long LastDataChangeTime
            {
            get
                {
                return Marshal.ReadInt64(__Segment.Data,(int)__Offset+8);
                }
            }

        /// <summary>
        /// Gets when $MFT entry of this file/dir was changed last time.
        /// </summary>
        public long LastMFTChangeTime
            {
            get
                {
                return Marshal.ReadInt64(__Segment.Data,(int)__Offset+16);
                }
            }


        /// <summary>
        /// Gets when the file/dir was accessed last time.
        /// </summary>
        public long LastAccessTime
            {
            get
                {
                return Marshal.ReadInt64(__Segment.Data,(int)__Offset+24);
                }
            }


        /// <summary>
        /// Gets file attributes.
        /// </summary>
        public FILE_ATTR_FLAGS FileAttributes
            {
            get
                {
                // Reads a 64-bit value at offset 32 and casts it to the flag type.
                return (FILE_ATTR_FLAGS)Marshal.ReadInt64(__Segment.Data,(int)__Offset+32);
                }
            }



        /// <summary>
        /// Gets the version of current standard information attribute.
        /// </summary>
        public StdInfoVer Version
            {
            get
                {
                return __Version;
                }
            }


        // v3.0 specific fields

        /// <summary>
        /// Gets the maximum number of file versions.
        /// </summary>
        /// <exception cref="NTFSException">Standard information Version is SiVer12.</exception>
        /// <remarks>
        /// Only valid for files/dirs on volumes with version 3.0 (quotas and such stuff).
        /// </remarks>
        public uint MaximumVersions
            {
            get
                {
                // SiVer12 is the enum's zero value, so only SiVer30 passes this check; the same
                // test guards every getter below.
                if (Version>0)
                    {
                    return (uint)Marshal.ReadInt32(__Segment.Data,(int)__Offset + 36);
                    }
                else
                    {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttributeQuery"));
                    }
                }
            }


        /// <summary>
        /// Gets file version number.
        /// </summary>
        /// <exception cref="NTFSException">Standard information Version is SiVer12.</exception>
        /// <remarks>
        /// Only valid for files/dirs on volumes with version 3.0 (quotas and such stuff).
        /// </remarks>
        public uint VersionNumber
            {
            get
                {
                if (Version>0)
                    {
                    return (uint)Marshal.ReadInt32(__Segment.Data,(int)__Offset + 40);
                    }
                else
                    {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttributeQuery"));
                    }
                }
            }



        /// <summary>
        /// Gets file class id.
        /// </summary>
        /// <exception cref="NTFSException">Standard information Version is SiVer12.</exception>
        /// <remarks>
        /// Only valid for files/dirs on volumes with version 3.0 (quotas and such stuff).
        /// </remarks>
        public uint ClassId
            {
            get
                {
                if (Version>0)
                    {
                    return (uint)Marshal.ReadInt32(__Segment.Data,(int)__Offset + 44);
                    }
                else
                    {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttributeQuery"));
                    }
                }
            }



        /// <summary>
        /// Gets file owner id.
        /// </summary>
        /// <exception cref="NTFSException">Standard information Version is SiVer12.</exception>
        /// <remarks>
        /// Only valid for files/dirs on volumes with version 3.0 (quotas and such stuff).
        /// Can be used in disk quotas access and stuff.
        /// </remarks>
        public uint OwnerId
            {
            get
                {
                if (Version>0)
                    {
                    return (uint)Marshal.ReadInt32(__Segment.Data,(int)__Offset + 48);
                    }
                else
                    {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttributeQuery"));
                    }
                }
            }


        /// <summary>
        /// Gets $SECURITY_DESCRIPTOR security id in $Secure system file.
        /// </summary>
        /// <exception cref="NTFSException">Standard information Version is SiVer12.</exception>
        /// <remarks>
        /// Only valid for files/dirs on volumes with version 3.0 (quotas and such stuff).
        /// </remarks>
        public uint SecurityId
            {
            get
                {
                if (Version>0)
                    {
                    return (uint)Marshal.ReadInt32(__Segment.Data,(int)__Offset + 52);
                    }
                else
                    {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttributeQuery"));
                    }
                }
            }

        /// <summary>
        /// Gets the quota charged to the owner of this file/dir due to its storage used.
        /// </summary>
        /// <exception cref="NTFSException">Standard information Version is SiVer12.</exception>
        /// <remarks>
        /// Only valid for files/dirs on volumes with version 3.0 (quotas and such stuff).
        /// </remarks>
        public ulong QuotaCharged
            {
            get
                {
                if (Version>0)
                    {
                    return (ulong)Marshal.ReadInt64(__Segment.Data,(int)__Offset + 56);
                    }
                else
                    {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttributeQuery"));
                    }
                }
            }


        /// <summary>
        /// Gets the Update Sequence Number (USN) of the time of last file modification.
        /// </summary>
        /// <exception cref="NTFSException">Standard information Version is SiVer12.</exception>
        /// <remarks>
        /// Only valid for files/dirs on volumes with version 3.0 (quotas and such stuff).
        /// </remarks>
        public ulong Usn
            {
            get
                {
                if (Version>0)
                    {
                    // This is the last field. Its bytes 64 to 71 mean a v3.0 attribute must supply
                    // at least 72 bytes from __Offset.
                    return (ulong)Marshal.ReadInt64(__Segment.Data,(int)__Offset + 64);
                    }
                else
                    {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttributeQuery"));
                    }
                }
            }

        }//NTFSStdInfoAttr


    }

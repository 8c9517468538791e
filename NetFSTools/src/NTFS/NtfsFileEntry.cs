using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.NTFS
{
    using NTFS_UCHAR = Int16;
    using NTFS_LCN = UInt64;
    using static NetFSConstants;

    /// <summary>
    /// Parses one MFT record. It checks the header, restores the update sequence bytes in place,
    /// and splits the record into resident and non-resident attribute transports.
    /// </summary>
    public class NtfsFileEntry
    {
        private MFT_RECORD __MftRecord;

        public List<NtfsTransport> AttrTransports { get; } = new List<NtfsTransport>();

        private readonly List<NtfsResidentTransport> __ResidentTransports = new List<NtfsResidentTransport>();

        public Segment Segment { get; }

        /// <summary>
        /// Returns record type of this entry.
        /// </summary>
        public NTFS_RECORD_TYPES Magic => __MftRecord.magic;

        /// <summary>
        /// Returns true when entry contains invalid record.
        /// </summary>
        public bool IsInvalidRecord { get; private set; }

        public IEnumerable<NtfsResidentTransport> Residents => __ResidentTransports;

        public List<NtfsNonResidentTransport> NonResidents { get; } = new List<NtfsNonResidentTransport>();

        public ulong MftRef { get; }
        /// <summary>
        /// This value can be used by upper layers.
        /// </summary>
        public ulong Tag { get; set; }

        public NTFSEntryFlags Flag => (NTFSEntryFlags)__MftRecord.flags;

        public bool IsBaseEntry => __MftRecord.base_mft_record == 0;

        public ulong BaseMftRef => __MftRecord.base_mft_record;

        /// <summary>
        /// Tells, whether this entry has all attributes or whether other
        /// entries have to be included to build whole file.
        /// </summary>
        public bool IsCompleteDescriptor { get; }

        /// <summary>
        /// Tells whether this MFT entry contains attribute list attribute that
        /// contains all attributes, but isn't completely defined by this
        /// file description. Other file descriptions must be accessed to obtain
        /// locations of all attributes.
        /// </summary>
        public bool HasAttrLists { get; }
        public bool HasNonResidentAttrLists { get; }

        public bool IsDeleted => (__MftRecord.flags & (int)NTFSEntryFlags.InUse) == 0;
        public bool IsDirectoryEntry => (__MftRecord.flags & (int)NTFSEntryFlags.Folder) != 0;

        public ushort LinkCount => __MftRecord.link_count;

        public NtfsFileEntry(Segment segment, uint sectorSize, bool cloneSegment, ulong mftRef, bool skipRecordErrors = false)
        {
            MftRef = mftRef;

            // clone segment if caller needs it
            if (cloneSegment)
            {
                Segment = (Segment)segment.Clone();
            }
            else
            {
                Segment = segment;
            }

            uint entrySize = (uint)Segment.Size;
            var entryPtr = Segment.Data;

            // verify entry size
            if ((entrySize & (entrySize - 1)) != 0 || entrySize < 512)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidMFTRecordSize",entrySize));
            }

            if ((sectorSize & (sectorSize - 1)) != 0)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidSectorSize",sectorSize));
            }

            // copy the structure
            __MftRecord = (MFT_RECORD)Marshal.PtrToStructure(entryPtr, typeof(MFT_RECORD));

            NTFS_RECORD_TYPES entryType = __MftRecord.magic;

            if(!IsValidMftMagic(entryType))
            {
                // Unknown magic either throws or gives an entry flagged invalid with no attributes
                // parsed.
                if (!skipRecordErrors)
                {
                    throw new NTFSException(Str.Get("NTFSException_InvalidMFTEntryType", __MftRecord.magic));
                }
                // even invalid records can offer some insight into FS, so be fault tolerant and provide zero entry.
                IsInvalidRecord = true;
                return;
            }

            // check the size of data carried in mft record
            if ((__MftRecord.attrs_offset & 7) != 0)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidAttrOffsetMFT", __MftRecord.attrs_offset));               
            }
            if ((__MftRecord.bytes_in_use & 7) != 0)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidBytesInUseMFT", __MftRecord.bytes_in_use));
            }
            // strict usn structure verification
            uint usa_ofs = __MftRecord.usa_ofs;
            uint usa_count = __MftRecord.usa_count;

            if (usa_ofs + (usa_count * sizeof(NTFS_UCHAR)) > entrySize)
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidUsa_Ofs", __MftRecord.usa_ofs, __MftRecord.usa_count));
            }

            // BAAD or zero-magic records skip the fixup and attribute parsing, so they carry no
            // attributes.
            if (entryType == NTFS_RECORD_TYPES.magic_BAAD || (int)entryType == 0)
            {
                // we've got record that may be widely damaged, so don't verify USN
                return;
            }

            // Slot 0 of the update sequence array holds the marker. Slot i holds the original last
            // two bytes of sector i. With 1024-byte records and 512-byte sectors, the bytes at 510
            // and 1022 must equal the marker and get back slots 1 and 2. Any mismatch means a torn
            // write and is rejected.
            uint currSectorOffset = sectorSize;
            uint currUsaIndex = 1;
            uint currUsaCount = __MftRecord.usa_count;

            NTFS_UCHAR usn = Marshal.ReadInt16(entryPtr, (int)usa_ofs);
            while (currSectorOffset <= entrySize && currUsaIndex < currUsaCount)
            {
                // check USN of currently passed sector
                if (Marshal.ReadInt16(entryPtr, (int)currSectorOffset - sizeof(NTFS_UCHAR)) != usn)
                {
                    throw new NTFSException(Str.Get("NTFSException_USNValidationFailed"));
                }
                // load original USN
                NTFS_UCHAR originalUsn = Marshal.ReadInt16(entryPtr, (int)usa_ofs + (int)currUsaIndex * sizeof(NTFS_UCHAR));
                // overwrite sector bytes with processed data
                Marshal.WriteInt16(entryPtr, (int)currSectorOffset - sizeof(NTFS_UCHAR), originalUsn);

                currUsaIndex++;
                currSectorOffset += sectorSize;
            }

            uint attrOffset = __MftRecord.attrs_offset;

            // A base record counts as complete until an attribute list is found in it.
            if (IsBaseEntry)
            {
                IsCompleteDescriptor = true;
            }

            NtfsTransport transport;
            do
            {
                // check for attribute overflow
                if (attrOffset + 4 > entrySize)
                {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttributeSequenceInMFT"));
                }
                // read the attribute type
                ATTR_TYPES attrType = (ATTR_TYPES)Marshal.ReadInt32(entryPtr, (int)attrOffset);
                if (attrType == ATTR_TYPES.AT_END)
                {
                    // this is real end of attribute list
                    break;
                }

                if (attrType == ATTR_TYPES.AT_ATTRIBUTE_LIST)
                {
                    IsCompleteDescriptor = false;
                    HasAttrLists = true;
                }

                // At least 24 bytes of attribute header must fit before the resident flag at +8 is
                // read.
                if (attrOffset + 24 > entrySize)
                {
                    throw new NTFSException(Str.Get("NTFSException_InvalidAttrOffsetMFT", attrOffset));
                }

                // add non-resident attribute
                if (Marshal.ReadByte(entryPtr, (int)attrOffset + 8) != 0)
                {
                    transport = new NtfsNonResidentTransport(Segment, attrOffset);
                    NonResidents.Add((NtfsNonResidentTransport)transport);
                    if (attrType == ATTR_TYPES.AT_ATTRIBUTE_LIST)
                    {
                        HasNonResidentAttrLists = true;
                    }
                }
                else
                {
                    transport = new NtfsResidentTransport(Segment, attrOffset);
                    __ResidentTransports.Add((NtfsResidentTransport)transport);
                }
                // advance to next position
                attrOffset += transport.Length;

                AttrTransports.Add(transport);
            } while (transport.Length != 0);
        }

        #region Public methods
        internal static bool IsValidMftMagic(NTFS_RECORD_TYPES magic)
        {
            switch (magic)
            {
                case NTFS_RECORD_TYPES.magic_FILE:
                // Magics other than FILE are accepted too, so an entry is not rejected just for
                // holding another known record type.
                case NTFS_RECORD_TYPES.magic_NULL:
                case NTFS_RECORD_TYPES.magic_INDX:
                case NTFS_RECORD_TYPES.magic_RSTR:
                case NTFS_RECORD_TYPES.magic_RCRD:
                case NTFS_RECORD_TYPES.magic_CHKD:
                case NTFS_RECORD_TYPES.magic_HOLE:
                    return true;
                default:
                    return magic == NTFS_RECORD_TYPES.magic_BAAD;
            }
        }

        /// <summary>
        /// Goes through all attributes non-resident $Data attributes and
        /// determines cluster size.
        /// </summary>
        /// <returns>Cluster size or NetFSConstans.CLUSTER_SIZE_UNKNOWN</returns>
        public uint DetermineClusterSize()
        {
            if (NonResidents.Count > 0)
            {
                foreach (var attribute in NonResidents)
                {
                    // attribute should be something like data...
                    if (attribute.LowestVcn == 0 && !attribute.IsCompressed && attribute.HighestVcn != UInt64.MaxValue)
                    {
                        // AllocatedSize divided by cluster count gives bytes per cluster. For
                        // example, 8192 bytes over VCNs 0 to 1 gives 4096. A result that is not a
                        // power of two gives unknown, and so does a result of zero.
                        uint clusterSize = (uint)(attribute.AllocatedSize / (attribute.HighestVcn + 1));
                        // it's possible that number isn't power of two
                        return (clusterSize & (clusterSize - 1)) == 0 ? clusterSize : CLUSTER_SIZE_UNKNOWN;
                    }
                }
            }

            return CLUSTER_SIZE_UNKNOWN;
        }

        /// <summary>
        /// Goes through all transports and try to determine file name.
        /// </summary>
        /// <returns>File Name or null</returns>
        public string DetermineFileName()
        {
            string alias = null;

            foreach (var transport in __ResidentTransports)
            {
                if (transport.Type == ATTR_TYPES.AT_FILE_NAME)
                {
                    var fileName = new NTFSFileNameAttr(transport.Segment, transport.Offset + transport.ValueOffset, transport.ValueLength, 0);
                    if (!fileName.IsAlias)
                        return fileName.FileName;
                    // do not return yet as we still may find non-alias file name
                    alias = fileName.FileName;
                }
            }

            return alias;
        }

        /// <summary>
        /// Tries go through transports and find data start cluster.
        /// There's a couple of requirements to find a starting cluster:
        /// entry must not have AttrLists, must contain at least one non-resident entry and
        /// it has to be named "", it has to start at vcn 0 and sixt, the starting offset is 0.
        /// If all requirements are fulfilled, then start cluster is returned.
        /// </summary>
        /// <returns>Start cluster or ulong.MaxValue if cluster couldn't be found.</returns>
        public NTFS_LCN DetermineDataStartCluster()
        {
            if (HasAttrLists || NonResidents.Count == 0)
            {
                // it's clear
                return UInt64.MaxValue;
            }
            foreach (var attribute in NonResidents)
            {
                if (attribute.Type == ATTR_TYPES.AT_DATA && attribute.Name == "" && attribute.LowestVcn == 0 && attribute.Extents.Any())
                {
                    // Only the first extent is checked, and it must start at VCN 0. Its Tag is
                    // returned as the start cluster.
                    var extent = attribute.Extents[0];
                    if (extent.Vcn == 0)
                    {
                        return extent.Tag;
                    }
                }
            }

            return UInt64.MaxValue;
        }

        /// <summary>
        /// Tries go through transports and find subdir index start cluster.
        /// There's a couple of requirements to find a starting cluster:
        /// entry must not have AttrLists, must contain at least one non-resident entry and
        /// it has to be named "$I30", it has to start at vcn 0 and sixt, the starting offset is 0.
        /// If all requirements are fulfilled, then start cluster is returned.
        /// </summary>
        /// <returns>Start cluster or ulong.MaxValue if cluster couldn't be found.</returns>
        public NTFS_LCN DetermineIndxStartCluster()
        {
            if (HasAttrLists)
            {
                // it's clear
                return UInt64.MaxValue;
            }
            if (NonResidents.Count == 0)
            {
                return UInt64.MaxValue;
            }

            foreach (var attribute in NonResidents)
            {
                if (attribute.Type == ATTR_TYPES.AT_INDEX_ALLOCATION && attribute.Name == "$I30" && attribute.LowestVcn == 0)
                {
                    // Same rule as for data: the $I30 allocation's first extent at VCN 0 gives the
                    // start cluster.
                    var extent = attribute.Extents[0];
                    if (extent.Vcn == 0)
                    {
                        return extent.Tag;
                    }
                }
            }

            return NTFS_LCN.MaxValue;
        }
        #endregion

        #region Enumerations
        public IEnumerable<NTFSFileNameAttr> EnumFileNames()
        {
            foreach (var attribute in __ResidentTransports)
            {
                if (attribute.Type == ATTR_TYPES.AT_FILE_NAME)
                {
                    yield return new NTFSFileNameAttr(Segment, attribute.Offset + attribute.ValueOffset, attribute.ValueLength, MftRef);
                }
            }
        }

        /// <summary>
        /// Enumerates NTFS Index root for file.
        /// </summary>
        public IEnumerable<NTFSIndexRootAttr> EnumIndexRoots()
        {
            foreach (var attribute in __ResidentTransports)
            {
                if (attribute.Type == ATTR_TYPES.AT_INDEX_ROOT)
                {
                    yield return new NTFSIndexRootAttr(Segment, attribute.Offset + attribute.ValueOffset, attribute.ValueLength, attribute);
                }
            }
        }

        /// <summary>
        /// Enumerates NTFS Index block for file.
        /// </summary>
        public IEnumerable<NtfsIndexBlockAttr> EnumIndexBlocks()
        {
            foreach (var attribute in NonResidents)
            {
                if (attribute.Type == ATTR_TYPES.AT_INDEX_ALLOCATION)
                {
                    yield return new NtfsIndexBlockAttr(attribute);
                }
            }
        }
        #endregion

        /// <summary>
        /// Prefers a name that is not an alias. Otherwise it returns the first name, or null when
        /// there are none.
        /// </summary>
        public NTFSFileNameAttr FindPreferredFileName()
        {
            foreach (var fna in EnumFileNames())
            {
                if (!fna.IsAlias)
                {
                    return fna;
                }
            }
            // under the stone get the first fna
            foreach (var fna in EnumFileNames())
            {
                return fna;
            }

            return null;
        }
    }
}

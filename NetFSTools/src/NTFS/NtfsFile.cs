/*
 * Builds one logical NTFS file out of its base MFT record and any extension records that its
 * attribute lists point to. Initialize works out where the base record lies on disk and loads it
 * through InitializeWithEntry. It then reads the missing extension records from the MFT, in up to
 * four passes, until IsCompletellyDefined holds, and finally looks for a symbolic link.
 * InitializeWithEntry sorts each entry's resident and non-resident attributes into shared
 * collections: names, standard info, index roots and blocks, attribute lists, MFT references still
 * to fetch, and stream descriptors keyed by stream name. The read methods then turn a descriptor
 * into a linear space, either the record's own segment for resident data or a mapping over volume
 * clusters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using NetFSTools.Space;

namespace NetFSTools.NTFS
{
    public class NtfsFile : IFsFile
    {
        /// <summary>
        /// The empty name is the key of the unnamed stream in StreamDescriptors.
        /// HasDefaultDataStream, DefaultDataStreamDescriptor and GetUsedClusters all look it up by
        /// this key.
        /// </summary>
        public const string DEFAULT_DATA_STREAM_NAME = "";

        /// <summary>
        /// The name NTFSCheckerJob gives the unnamed data stream.
        /// </summary>
        public const string DefaultDataStreamSuffix = DEFAULT_DATA_STREAM_NAME;

        public string SymbolicLink
        {
            get
            {
                // Null until InitSoftLinks has found a reparse point with a print name.
                return NTFSSymbolicLink?.OriginalPath;
            }
        }

        /// <summary>
        /// Assigned only by InitSoftLinks.
        /// </summary>
        internal NTFSSymbolicLink NTFSSymbolicLink { get; private set; }

        /// <summary>
        /// Keyed by stream name, except that streams loaded in fault-tolerant mode under a clashing
        /// name get a random GUID key, so a key need not equal the attribute's name.
        /// </summary>
        public Dictionary<string, NTFSDataStreamDescriptor> StreamDescriptors { get; } = new Dictionary<string, NTFSDataStreamDescriptor>();

        private readonly List<NTFSFileNameAttr> __FileNames = new List<NTFSFileNameAttr>();

        private readonly List<NTFSStdInfoAttr> __StdInfos = new List<NTFSStdInfoAttr>();

        private readonly List<NTFSIndexRootAttr> __IndexRoots = new List<NTFSIndexRootAttr>();

        public IEnumerable<NTFSIndexRootAttr> IndexRoots => __IndexRoots;

        private readonly List<NtfsIndexBlockAttr> __IndexBlocks = new List<NtfsIndexBlockAttr>();

        public IEnumerable<NtfsIndexBlockAttr> IndexBlocks => __IndexBlocks;

        /// <summary>
        /// Holds the base entry and every extension entry loaded so far, keyed by their MftRef.
        /// IsCompletellyDefined checks __MftReferences against these keys.
        /// </summary>
        public Dictionary<ulong, NtfsFileEntry> Entries { get; } = new Dictionary<ulong, NtfsFileEntry>();

        private readonly List<NtfsAttrListAttr> __AttrLists = new List<NtfsAttrListAttr>();

        /// <summary>
        /// Every MFT reference seen in any attribute list, each stored once. Initialize fetches the
        /// ones not yet present in Entries.
        /// </summary>
        private readonly List<ulong> __MftReferences = new List<ulong>();

        /// <summary>
        /// Tells, whether this file has a default (unnamed) data stream.
        /// </summary>
        public bool HasDefaultDataStream => StreamDescriptors.ContainsKey(DEFAULT_DATA_STREAM_NAME);

        /// <summary>
        /// Returns a data stream descriptor for an unnamed (default) data stream.
        /// </summary>
        public NTFSDataStreamDescriptor DefaultDataStreamDescriptor => DataDescriptorForName(DEFAULT_DATA_STREAM_NAME);

        /// <summary>
        /// The first entry given to InitializeWithEntry, whether or not it is a base entry; it is
        /// never replaced afterwards.
        /// </summary>
        private NtfsFileEntry __BaseEntry;

        /// <summary>
        /// When several records carry a volume name, the last one loaded wins.
        /// </summary>
        private NTFSVolumeNameAttr __VolumeName;

        /// <summary>
        /// A file with no attribute list counts as complete as soon as its base entry is loaded,
        /// because All over an empty reference list is true.
        /// </summary>
        public bool IsCompletellyDefined
        {
            get
            {
                // file definition is defined as whole when base entry has been successfuly included and 
                // all entries specified by MFT reference entry have been loaded. It's like number of references
                return __BaseEntry != null && __MftReferences.All(mftRef => Entries.ContainsKey(mftRef));
            }
        }
        public IEnumerable<ulong> MftReferences => __MftReferences;

        #region Core initialization methods
        /// <summary>
        /// Handles the non-resident attributes of one entry. Attribute lists add MFT references,
        /// data attributes grow big stream descriptors, and index allocations become index blocks;
        /// other types are ignored.
        /// </summary>
        private void InitializeNonResidents(NtfsFileEntry entry, IClusterSpace volumeSpace, bool faultTolerant)
        {
            foreach (var attribute in entry.NonResidents)
            {
                switch (attribute.Type)
                {
                    case ATTR_TYPES.AT_ATTRIBUTE_LIST:

                        // The list is read through a ClusterLinearizer over the attribute's
                        // extents and cut to DataSize bytes. The 0x40000 cap is 262144 bytes.
                        try
                        {
                            // some safe guarante is that attribute list can be never bigger than 256 KB
                            if (attribute.DataSize > 0x40000)
                            {
                                throw new NTFSException(Str.Get("NTFSException_InvalidAttrListLength", attribute.DataSize));
                            }
                            var attributeList = new NtfsAttrListAttr(
                                new ClusterLinearizer(new MappedClusterSpace(volumeSpace, attribute.Extents), attribute.DataSize),
                                0, (uint)attribute.DataSize);

                            // The list is stored before its entries are enumerated. A failure
                            // during enumeration in fault-tolerant mode therefore keeps the list
                            // but only the references read up to that point.
                            __AttrLists.Add(attributeList);

                            // update references
                            foreach (NtfsAttrListEntry attributeEntry in attributeList.Where(attributeEntry => !__MftReferences.Contains(attributeEntry.MftReference)))
                            {
                                __MftReferences.Add(attributeEntry.MftReference);
                            }
                        }
                        catch
                        {
                            // just ignore erroneous attribute
                            if (!faultTolerant)
                            {
                                // In fault-tolerant mode every exception here is swallowed,
                                // including the size check above, and the attribute is skipped.
                                throw;
                            }
                        }

                        break;
                    // A non-resident stream can be split over several attributes, possibly in
                    // different entries. A second attribute with a known name therefore extends
                    // the existing big descriptor instead of replacing it.
                    case ATTR_TYPES.AT_DATA:
                        // here data lives, it's possible to have more data streams
                        var streamName = attribute.Name;
                        NtfsBigDataStreamDescriptor dataStreamDescriptor;
                        if (StreamDescriptors.ContainsKey(streamName))
                        {
                            var existingDataStreamDescriptor = StreamDescriptors[streamName] as NtfsBigDataStreamDescriptor;
                            // The name is already taken by a stream that is not a big descriptor,
                            // for example a resident one, so the two cannot be merged.
                            if (existingDataStreamDescriptor == null)
                            {
                                if (!faultTolerant)
                                {
                                    throw new NTFSException(Str.Get("NTFSException_DataStreamsWithSameName"));
                                }

                                // generate really random name
                                streamName = Guid.NewGuid().ToString();

                                // The clashing stream gets its own GUID key. Compression is
                                // recorded only when a descriptor is created, so later fragments
                                // added to an existing descriptor do not change its compression
                                // settings.
                                dataStreamDescriptor = new NtfsBigDataStreamDescriptor(streamName);
                                if (attribute.IsCompressed)
                                {
                                    dataStreamDescriptor.MarkAsCompressed(attribute.CompressionUnit, attribute.InitializedSize);
                                }
                                StreamDescriptors[streamName] = dataStreamDescriptor;
                            }
                            else
                            {
                                dataStreamDescriptor = existingDataStreamDescriptor;
                            }
                        }
                        else
                        {
                            dataStreamDescriptor = new NtfsBigDataStreamDescriptor(streamName);
                            if (attribute.IsCompressed)
                            {
                                dataStreamDescriptor.MarkAsCompressed(attribute.CompressionUnit, attribute.InitializedSize);
                            }
                            StreamDescriptors[streamName] = dataStreamDescriptor;
                        }

                        // Reached for both new and existing descriptors, so each fragment's
                        // extents are added to the same stream.
                        dataStreamDescriptor.ExtendWithTransport(attribute);
                        break;
                    case ATTR_TYPES.AT_INDEX_ALLOCATION:
                        // Each index allocation attribute becomes a separate block entry; blocks
                        // are not merged by name.
                        var indexBlock = new NtfsIndexBlockAttr(attribute);

                        // append it to index
                        __IndexBlocks.Add(indexBlock);

                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Handles the resident attributes of one entry. Each value is read from the entry's
        /// segment at Offset + ValueOffset with length ValueLength.
        /// </summary>
        private void InitializeResidents(NtfsFileEntry entry, bool faultTolerant)
        {
            foreach (var attribute in entry.Residents)
            {
                switch (attribute.Type)
                {
                    case ATTR_TYPES.AT_FILE_NAME:
                        // Each name keeps the MftRef of the record it came from.
                        var fileNameAttr = new NTFSFileNameAttr(entry.Segment, attribute.Offset + attribute.ValueOffset, attribute.ValueLength, entry.MftRef);
                        __FileNames.Add(fileNameAttr);
                        break;
                    case ATTR_TYPES.AT_VOLUME_NAME:
                        var volumeNameAttr = new NTFSVolumeNameAttr(entry.Segment, attribute.Offset + attribute.ValueOffset, attribute.ValueLength);
                        if (volumeNameAttr != null)
                        {
                            __VolumeName = volumeNameAttr;
                        }
                        break;
                    case ATTR_TYPES.AT_STANDARD_INFORMATION:
                        var stdInfAttr = new NTFSStdInfoAttr(entry.Segment, attribute.Offset + attribute.ValueOffset, attribute.ValueLength);
                        __StdInfos.Add(stdInfAttr);
                        break;
                    // A resident attribute list is parsed straight from the record, and its
                    // references are merged without duplicates, just like the non-resident case.
                    case ATTR_TYPES.AT_ATTRIBUTE_LIST:
                        var attrListAttr = new NtfsAttrListAttr(entry.Segment, attribute.Offset + attribute.ValueOffset, attribute.ValueLength);
                        __AttrLists.Add(attrListAttr);

                        // update references
                        foreach (NtfsAttrListEntry attributeEntry in attrListAttr.Where(attributeEntry => !__MftReferences.Contains(attributeEntry.MftReference)))
                        {
                            __MftReferences.Add(attributeEntry.MftReference);
                        }
                        break;
                    case ATTR_TYPES.AT_DATA:
                        // there could be multiple data streams with same name
                        var smallDataStreamDescriptor = new NTFSSmallDataStreamDescriptor(
                            attribute.Name,
                            entry.Segment.Slice((ulong)(attribute.Offset + attribute.ValueOffset), attribute.ValueLength),
                            false);
                        // Resident data is never merged. A second resident stream with the same
                        // name, or one whose name a non-resident stream already holds, counts as a
                        // conflict.
                        if (StreamDescriptors.ContainsKey(attribute.Name))
                        {
                            // In fault-tolerant mode the extra stream is kept under a GUID key
                            // instead of being dropped.
                            if (faultTolerant)
                            {
                                // store adding with unusual name
                                StreamDescriptors[Guid.NewGuid().ToString()] = smallDataStreamDescriptor;
                            }
                            else
                            {
                                throw new NTFSException(Str.Get("NTFSException_FileDescriptorAlreadyContainsStream", attribute.Name));
                            }
                        }
                        else
                        {
                            StreamDescriptors[attribute.Name] = smallDataStreamDescriptor;
                        }
                        break;
                    case ATTR_TYPES.AT_INDEX_ROOT:
                        // The index root also gets the transport itself, besides its value bytes.
                        var indexRoot = new NTFSIndexRootAttr(entry.Segment, attribute.Offset + attribute.ValueOffset, attribute.ValueLength, attribute);
                        // append it to index
                        __IndexRoots.Add(indexRoot);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// This method tries to determine whether this file has a defined symbolic link.
        /// </summary>
        private void InitSoftLinks()
        {
            // The finally block updates the flag even when the scan throws, and the exception
            // still reaches the caller.
            try
            {
                // we don't want to init symbolic links when file isn't fully defined
                if (__SoftLinksAlreadyProcessed || Entries.Count <= 0)
                {
                    return;
                }

                // Scans the resident attributes of every loaded entry for reparse points and takes
                // the first one with a print name. Backslashes become slashes, so "dir\sub" turns
                // into "dir/sub".
                var link = Entries.SelectMany(e => e.Value.Residents).Where(t => t.Type == ATTR_TYPES.AT_REPARSE_POINT)
                    .Select(reparsePoint => new NTFSReparsePoint(reparsePoint.Segment.Slice((ulong)(reparsePoint.Offset + reparsePoint.ValueOffset), reparsePoint.ValueLength)).PrintName?.Replace("\\", "/"))
                    .FirstOrDefault(link => link != null);
                if (link != null)
                {
                    NTFSSymbolicLink = new NTFSSymbolicLink(link);
                }
            }
            finally
            {
                // The flag becomes true only once the file is complete, so calls made during
                // partial loading scan again later, and a later scan can replace a link found
                // earlier. Once the file is complete, further calls return at once.
                __SoftLinksAlreadyProcessed = IsCompletellyDefined;
            }
        }
        #endregion

        #region Metadata access helpers properties
        // location of metadata

        private bool __SoftLinksAlreadyProcessed;

        /// <summary>
        /// These four values are filled only by Initialize and are read by GetMetadataSectors and
        /// GetMetadataClusters; they stay zero for a file built only through InitializeWithEntry.
        /// </summary>
        private ulong __EntryClusterNumber;
        private uint __EntrySizeInClusters;
        private ulong __EntrySectorNumber;
        private uint __SectorsPerReference;

        #endregion

        #region IFSFile

        /// <summary>
        /// The entry must be a base entry. Sector math assumes 512-byte sectors, so sectorsPerCluster
        /// is the cluster size over 512. With 4096-byte clusters and 1024-byte records this is 8
        /// sectors per cluster and 2 sectors per record, and MftRef 13 starts at sector 26, which
        /// is cluster 3 at offset 2.
        /// </summary>
        public void Initialize(NtfsFileEntry entry, IClusterSpace volumeSpace, NtfsMft mft)
        {
            // prepare metadata access properties
            var clusterSize = volumeSpace.ClusterSize;
            // For example, 4096-byte clusters give 8 sectors per cluster here.
            var sectorsPerCluster = clusterSize / 512u;
            // how often is the MFT entry located
            __SectorsPerReference = mft.MftRecordSize / 512u;
            // get sector for this MFT reference
            var firstEntrySectorNumber = entry.MftRef * __SectorsPerReference;
            // Integer division splits the record's start sector into a cluster index counted from
            // the start of the MFT. The next line keeps the remaining sector offset inside that
            // cluster.
            var firstEntryClusterNumber = firstEntrySectorNumber / sectorsPerCluster;
            var firstEntryClusterOffsetInSectors = firstEntrySectorNumber - firstEntryClusterNumber * sectorsPerCluster;
            // compute sector address of entry location
            __EntryClusterNumber = mft.GetClusterForMftReference(firstEntryClusterNumber);
            // A record no larger than a cluster counts as one cluster. A 4096-byte record on
            // 1024-byte clusters spans 4.
            __EntrySizeInClusters = mft.MftRecordSize > volumeSpace.ClusterSize ? mft.MftRecordSize / volumeSpace.ClusterSize : 1u;
            // If mft.GetClusterForMftReference returns 1000 in the documented example, the record
            // starts at sector 1000 * 8 + 2 = 8002.
            __EntrySectorNumber = __EntryClusterNumber * sectorsPerCluster + firstEntryClusterOffsetInSectors;

            // initialize
            if (!entry.IsBaseEntry)
            {
                // The location fields above are already set when this throws.
                throw new NTFSException(Str.Get("NTFSException_NTFSFile_NonBaseEntryInitialization"));
            }
            // Initialize always loads in strict mode, so conflicts and bad attribute lists throw.
            InitializeWithEntry(entry, volumeSpace, false);

            // extend file definition with others
            for (int i = 0; i < 4; i++)
            {
                // Each pass reads the extension entries whose references are known but not yet in
                // Entries; the loop stops early as soon as the file is complete.
                if (!IsCompletellyDefined)
                {
                    foreach (var additionalMftRef in MftReferences)
                    {
                        if (!Entries.ContainsKey(additionalMftRef))
                        {
                            // The record read must be an extension entry whose base reference,
                            // masked with NTFS_MFT_REF_MASK, equals this file's masked MftRef;
                            // otherwise the whole initialization fails.
                            var extensionEntry = mft.ReadMftEntry(additionalMftRef);
                            // check that the entry is really slave entry for this master entry
                            if (extensionEntry.IsBaseEntry || ((extensionEntry.BaseMftRef & NetFSConstants.NTFS_MFT_REF_MASK) != (entry.MftRef & NetFSConstants.NTFS_MFT_REF_MASK)))
                            {
                                throw new NTFSException(Str.Get("NTFSException_NTFSFile_SlaveMFTOutOfDate"));
                            }
                            InitializeWithEntry(extensionEntry, volumeSpace, false);
                        }
                    }
                }
                else
                {
                    break;
                }
                // After the fourth pass, a file that is still incomplete throws instead of being
                // returned half built.
                if (i == 3 && !IsCompletellyDefined)
                {
                    throw new NTFSException(Str.Get("NTFSException_NTFSFile_InternalError"));
                }
            }

            // Returns at once if the last InitializeWithEntry already scanned the finished file.
            InitSoftLinks();
        }

        /// <summary>
        /// Returns one extent at offset 0, __SectorsPerReference sectors long, covering only the
        /// base record. startSector shifts it, so sector 8002 with startSector 2048 gives 10050,
        /// length 2.
        /// </summary>
        public ExtentList GetMetadataSectors(ulong startSector)
        {
            var metadataSectors = new ExtentList();
            metadataSectors.AddMapping(0, __EntrySectorNumber + startSector, __SectorsPerReference);
            return metadataSectors;
        }

        /// <summary>
        /// Covers only the base record's cluster or clusters. When records are smaller than a
        /// cluster, the whole shared cluster is reported.
        /// </summary>
        public ExtentList GetMetadataClusters()
        {
            var metadataClusters = new ExtentList();
            metadataClusters.AddMapping(0, __EntryClusterNumber, __EntrySizeInClusters);
            return metadataClusters;
        }

        #endregion

        /// <summary>
        /// Resident attributes are handled before non-resident ones. A base entry given after any
        /// other entry throws, even when that earlier entry was an extension.
        /// </summary>
        public void InitializeWithEntry(NtfsFileEntry entry, IClusterSpace volumeSpace, bool faultTolerant)
        {
            if (entry.IsBaseEntry && __BaseEntry != null)
            {
                throw new NTFSException(Str.Get("NTFSException_BaseEntryAlreadyDefined"));
            }
            // refresh resident attributes
            InitializeResidents(entry, faultTolerant);
            // refresh non resident attributes
            InitializeNonResidents(entry, volumeSpace, faultTolerant);
            // set base reference
            if (__BaseEntry == null)
            {
                __BaseEntry = entry;
            }
            // add it
            Entries[entry.MftRef] = entry;

            // Checked after each entry is added, so the link can be found as soon as the file is
            // complete.
            InitSoftLinks();
        }

        /// <summary>
        /// Null for an unknown name.
        /// </summary>
        public NTFSDataStreamDescriptor DataDescriptorForName(string name)
        {
            if (!StreamDescriptors.ContainsKey(name))
            {
                return null;
            }

            return StreamDescriptors[name];
        }

        public bool HasDataStreamDescriptor(string name)
        {
            return StreamDescriptors.ContainsKey(name);
        }

        public IEnumerable<NtfsAttrListAttr> EnumAttrLists()
        {
            return __AttrLists;
        }

        /// <summary>
        /// Resident descriptors return their own segment, big ones a view over volume clusters, and
        /// any other descriptor type throws a plain Exception.
        /// </summary>
        public static ILinearSpace DataStreamDescToLinearSpace(IClusterSpace volumeSpace, NTFSDataStreamDescriptor descriptor)
        {
            // Small data stream residing in MFT isn't backed by cluster space, so return the original segment
            if (descriptor is NTFSSmallDataStreamDescriptor nDescriptor)
            {
                return nDescriptor.Segment;
            }

            if (!(descriptor is NtfsBigDataStreamDescriptor bDescriptor))
            {
                throw new Exception(Str.Get("NTFSException_NTFSFile_InternalError_UnknownDataDescriptor", descriptor.GetType().ToString()));
            }

            // Compressed streams go through NTFSCompressedSpace with their compression unit and
            // initialized size. The linearizer then cuts the result to the stream's Size.
            return
                new ClusterLinearizer(bDescriptor.IsCompressed
                    ? new NTFSCompressedSpace(volumeSpace, bDescriptor.ExtentList, bDescriptor.CompressionUnit, bDescriptor.InitializedSize)
                    : (IClusterSpace)new MappedClusterSpace(volumeSpace, bDescriptor.ExtentList)
                    , bDescriptor.Size);
        }

        /// <summary>
        /// Null when the file has no unnamed stream.
        /// </summary>
        public ILinearSpace GetDefaultDataStreamSpace(IClusterSpace space)
        {
            if (DefaultDataStreamDescriptor != null)
            {
                return DataStreamDescToLinearSpace(space, DefaultDataStreamDescriptor);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Null when the stream is missing or is stored outside the record.
        /// </summary>
        public Segment GetStreamDataIfResident(string dataStreamName)
        {
            return (DataDescriptorForName(dataStreamName) as NTFSSmallDataStreamDescriptor)?.Segment;
        }

        public ExtentList GetUsedSectorsForStream(FSFileAbortToken abortHelper, string dataStreamName)
        {
            // A null name falls back to GetUsedClusters, which calls back with the empty name, so
            // the fallback happens only once.
            if (dataStreamName == null)
            {
                return GetUsedClusters(abortHelper);
            }
            var dataStreamDescriptor = DataDescriptorForName(dataStreamName);
            // Also reached for a missing name, since null fails the type test, so an empty list is
            // returned.
            if (!(dataStreamDescriptor is NtfsBigDataStreamDescriptor bigDataStreamDescriptor))
            {
                // small data streams residing in MFT don't occupy clusters
                return new ExtentList();
            }
            return bigDataStreamDescriptor.ExtentList;
        }

        public bool HasFileName(string fileName)
        {
            // Uses an exact, case-sensitive ordinal comparison over names from all loaded entries.
            return __FileNames.Any(fna => fna.FileName == fileName);
        }

        public bool IsCompressed(string dataStreamDescriptorName)
        {
            // A null name means the unnamed stream. Missing or resident streams report false.
            var dataStreamDescriptor = (dataStreamDescriptorName == null ? DefaultDataStreamDescriptor : DataDescriptorForName(dataStreamDescriptorName)) as NtfsBigDataStreamDescriptor;
            return dataStreamDescriptor != null && dataStreamDescriptor.IsCompressed;
        }

        #region IFsFile
        /// <summary>
        /// Boxed MftRef of the base entry, or null before any entry is loaded.
        /// </summary>
        public object Descriptor => __BaseEntry?.MftRef;

        public object Identifier => Descriptor;

        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
        {
            // Lazy: each enumeration builds new spaces, and streams stored under GUID keys are
            // included.
            return StreamDescriptors.Values.Select(desc => DataStreamDescToLinearSpace(space, desc));
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            return __FileNames;
        }

        /// <summary>
        /// Null when no record had a volume name attribute.
        /// </summary>
        public string VolumeName => __VolumeName?.FileName;

        public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
        {
            // Empty when the unnamed stream is resident or missing.
            return GetUsedSectorsForStream(abortHelper, DEFAULT_DATA_STREAM_NAME);
        }

        public long GetSize(string dataStreamName)
        {
            try
            {
                // A null name means the unnamed stream. A missing stream gives 0, and the unsigned
                // Size is cast to long.
                return dataStreamName == null ? (long)(DefaultDataStreamDescriptor?.Size ?? 0) : (long)(DataDescriptorForName(dataStreamName)?.Size ?? 0);
            }
            catch
            {
                // Any exception while reading the size is turned into 0.
                return 0;
            }
        }
        #endregion
    }
}

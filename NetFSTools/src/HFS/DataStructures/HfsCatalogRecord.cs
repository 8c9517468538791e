/*
 * Turns raw HFS or HFS+ catalog record structs, passed in as plain objects, into immutable entry
 * objects that hold name, IDs, timestamps, size and, when asked, an extent map of the data fork.
 * Every value is pulled by reflection from fixed field names on the record and its descriptor. The
 * declared type of the record's dataFork field decides whether the HFS+ or classic HFS layout is
 * read. ParseFolder uses the folder constructor. The short ParseFile overload reads only the size,
 * while the long one also builds an ExtentList from the inline extents and pulls more from the
 * overflow tree when they fall short of the file size.
 */
using System;

namespace NetFSTools.HFS.DataStructures
{
    /// <summary>
    /// An HFS or HFS+ catalog entry. Fields are read by reflection, so record types must expose
    /// fields with these exact names.
    /// </summary>
    public class HfsCatalogRecord
    {
        /// <summary>
        /// Kept untyped, exactly as passed; the ParentID property is taken from it during
        /// construction.
        /// </summary>
        private readonly object __Descriptor;
        private readonly bool __IsDirectory;

        private readonly uint __AccessTime;
        private readonly uint __CreateTime;
        private readonly uint __ModifyTime;
        private readonly string __Name;
        /// <summary>
        /// Taken from the record's ID field; the long ParseFile overload also uses it as the key
        /// into the extents overflow tree.
        /// </summary>
        private readonly uint __ID;
        /// <summary>
        /// Null for files from the short ParseFile overload, an empty list for folders, otherwise a
        /// VCN-ordered extent map.
        /// </summary>
        private readonly ExtentList __DataStream;
        /// <summary>
        /// Logical data size in bytes, read from logicalSize (HFS+) or dataForkLogicalEOF (HFS);
        /// always 0 for folders.
        /// </summary>
        private readonly ulong __Size;
        private readonly bool __IsLink;

        public uint ParentID { get; }

        /// <summary>
        /// File constructor. dataStream may be null when the caller did not resolve extents.
        /// </summary>
        private HfsCatalogRecord(object descriptor,
            uint accessTime,
            uint createTime,
            uint modifyTime,
            string name,
            uint id,
            ExtentList dataStream,
            ulong size,
            bool isLink)
        {
            __Descriptor = descriptor;
            // The descriptor must have a parentID field that converts to uint, or construction
            // throws.
            ParentID = Convert.ToUInt32(__Descriptor.GetType().GetField("parentID").GetValue(__Descriptor));
            __IsDirectory = false;
            __AccessTime = accessTime;
            __CreateTime = createTime;
            __ModifyTime = modifyTime;
            __Name = name;
            __ID = id;
            __DataStream = dataStream;
            __Size = size;
            __IsLink = isLink;
        }

        /// <summary>
        /// Folder constructor: the size is 0, the data stream is empty and IsLink stays false.
        /// </summary>
        private HfsCatalogRecord(object descriptor,
            uint accessTime,
            uint createTime,
            uint modifyTime,
            string name,
            uint id)
        {
            __Descriptor = descriptor;
            // Same rule as the file constructor: if the descriptor has no parentID field, GetField
            // returns null and the GetValue call throws a NullReferenceException.
            ParentID = Convert.ToUInt32(__Descriptor.GetType().GetField("parentID").GetValue(__Descriptor));
            __IsDirectory = true;
            __AccessTime = accessTime;
            __CreateTime = createTime;
            __ModifyTime = modifyTime;
            __Name = name;
            __ID = id;
            // Folders get an empty list, so DataStream is non-null for them, unlike files built by
            // the short ParseFile overload.
            __DataStream = new ExtentList();
            __Size = 0;
        }

        public static HfsCatalogRecord ParseFolder(object record, object descriptor)
        {
            if (record == null)
                throw new ArgumentNullException("HFSCatalogRecord.ParseFolder method. record is null.");

            if (descriptor == null)
                throw new ArgumentNullException("HFSCatalogRecord.ParseFolder method. descriptor is null.");

            // Convert.ToUInt32 accepts any numeric field type, but a value outside the uint range
            // throws OverflowException.
            uint accessTime = Convert.ToUInt32(record.GetType().GetField("accessDate").GetValue(record));
            uint createTime = Convert.ToUInt32(record.GetType().GetField("createDate").GetValue(record));
            uint modifyTime = Convert.ToUInt32(record.GetType().GetField("contentModDate").GetValue(record));
            // The name comes from the descriptor's nodeName field through ToString, then passes
            // through the illegal-character trim before it is stored.
            string name = Utils.TrimIllegalCharacters.Trim(descriptor.GetType().GetField("nodeName").GetValue(descriptor)
                .ToString());
            uint id = Convert.ToUInt32(record.GetType().GetField("ID").GetValue(record));

            return new HfsCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id);
        }

        /// <summary>
        /// Builds a file entry without resolving extents, so DataStream is null and only Size is
        /// filled.
        /// </summary>
        public static HfsCatalogRecord ParseFile(object record, object descriptor)
        {
            if (record == null)
                throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. record is null.");

            if (descriptor == null)
                throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. descriptor is null.");

            uint accessTime = Convert.ToUInt32(record.GetType().GetField("accessDate").GetValue(record));
            uint createTime = Convert.ToUInt32(record.GetType().GetField("createDate").GetValue(record));
            uint modifyTime = Convert.ToUInt32(record.GetType().GetField("contentModDate").GetValue(record));
            string name = Utils.TrimIllegalCharacters.Trim(descriptor.GetType().GetField("nodeName").GetValue(descriptor)
                .ToString());
            uint id = Convert.ToUInt32(record.GetType().GetField("ID").GetValue(record));
            // Only the HFS+ branch can set this, since classic HFS records are not checked for
            // permissions.
            bool isLink = false;

            var dataForkType = record.GetType().GetField("dataFork").FieldType;
            // A dataFork of type HfsPlusForkData marks an HFS+ record. Otherwise the classic HFS
            // layout with dataForkLogicalEOF is assumed.
            if (dataForkType == typeof(Native.HfsPlusForkData))
            {
                // This is an unboxing cast, so the permissions field must be exactly
                // HfsPlusBSDInfo or it throws InvalidCastException.
                var bsd = (Native.HfsPlusBSDInfo)record.GetType().GetField("permissions").GetValue(record);
                // 0xA000 is the POSIX symbolic-link file type within the mode bits.
                isLink = (bsd.fileMode & HfsConstants.S_IFLNK) == HfsConstants.S_IFLNK;

                var forkData = (Native.HfsPlusForkData)record.GetType().GetField("dataFork").GetValue(record);
                ulong size = forkData.logicalSize;

                return new HfsCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, null, size,
                    isLink);
            }
            else
            {
                // Classic HFS records have no fork struct with a size, so the logical EOF field is
                // read and widened to ulong.
                ulong size = Convert.ToUInt64(record.GetType().GetField("dataForkLogicalEOF").GetValue(record));

                return new HfsCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, null, size,
                    isLink);
            }
        }

        /// <summary>
        /// Builds a file entry and maps its data fork into a VCN-ordered extent list. Any extents
        /// beyond the inline record are pulled from the overflow tree.
        /// </summary>
        public static HfsCatalogRecord ParseFile(object record,
            object descriptor,
            uint blockSize,
            HfsExtentOverflowBTree extentsOverflow)
        {
            if (record == null)
                throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. record is null.");

            if (descriptor == null)
                throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. descriptor is null.");

            // The overflow tree is checked before any parsing, so it must be supplied even for
            // files whose inline extents turn out to be enough.
            if (extentsOverflow == null)
                throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. extentsOverflow is null.");

            uint accessTime = Convert.ToUInt32(record.GetType().GetField("accessDate").GetValue(record));
            uint createTime = Convert.ToUInt32(record.GetType().GetField("createDate").GetValue(record));
            uint modifyTime = Convert.ToUInt32(record.GetType().GetField("contentModDate").GetValue(record));
            string name = Utils.TrimIllegalCharacters.Trim(descriptor.GetType().GetField("nodeName").GetValue(descriptor)
                .ToString());
            uint id = Convert.ToUInt32(record.GetType().GetField("ID").GetValue(record));
            bool isLink = false;

            // Starts empty, so the first AddMapping call is given VCN 0.
            var dataStream = new ExtentList();
            ulong size = 0;

            var dataForkType = record.GetType().GetField("dataFork").FieldType;
            if (dataForkType == typeof(Native.HfsPlusForkData))
            {
                var bsd = (Native.HfsPlusBSDInfo)record.GetType().GetField("permissions").GetValue(record);
                isLink = (bsd.fileMode & HfsConstants.S_IFLNK) == HfsConstants.S_IFLNK;

                var data = (Native.HfsPlusForkData)record.GetType().GetField("dataFork").GetValue(record);
                size = data.logicalSize;

                // Inline slots are taken in order. For example, if the first extent maps 4 blocks
                // over VCNs 0 to 3, HighestVcn is 3 and the second extent starts at VCN 4.
                foreach (var extent in data.extents)
                {
                    // The first all-zero extent ends the inline list, and later slots are ignored.
                    if (extent.blockCount == 0 && extent.startBlock == 0)
                    {
                        break;
                    }

                    // VCNs are laid out back to back: each extent starts one past the highest VCN
                    // mapped so far.
                    dataStream.AddMapping(
                        dataStream.Count == 0 ? 0 : dataStream.HighestVcn + 1,
                        extent.startBlock,
                        extent.blockCount
                    );
                }

                // The overflow tree is only consulted when the inline extents are too short.
                // Example: 8 blocks * 4096 = 32768 < 40000 bytes.
                if (dataStream.MappingLength * blockSize < size)
                {
                    // Extra extents for this file's ID are appended after the inline ones, so they
                    // must follow on from the inline VCNs.
                    dataStream.Extend(extentsOverflow.GetAdditionalDataStream(id));
                }

                return new HfsCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, dataStream, size,
                    isLink);
            }
            else
            {
                // In the classic layout dataFork is an HFSExtentRecord; the unboxing cast throws
                // if the field has any other type.
                var data = (Native.HFSExtentRecord)record.GetType().GetField("dataFork").GetValue(record);
                size = Convert.ToUInt64(record.GetType().GetField("dataForkLogicalEOF").GetValue(record));

                foreach (var extent in data.extents)
                {
                    if (extent.blockCount == 0 && extent.startBlock == 0)
                    {
                        break;
                    }

                    dataStream.AddMapping(
                        dataStream.Count == 0 ? 0 : dataStream.HighestVcn + 1,
                        extent.startBlock,
                        extent.blockCount
                    );
                }

                // Same test as the HFS+ branch. Example: blockSize 512 with 3 blocks mapped gives
                // 1536, which is less than 2000 bytes, so the overflow tree is consulted.
                if (dataStream.MappingLength * blockSize < size)
                {
                    dataStream.Extend(extentsOverflow.GetAdditionalDataStream(id));
                }

                // isLink is still false here, since classic HFS records are never checked for
                // links.
                return new HfsCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, dataStream, size,
                    isLink);
            }
        }

        /// <summary>
        /// Returns the untyped descriptor object as given, so callers must know its concrete type
        /// to read more fields from it.
        /// </summary>
        public object Descriptor
        {
            get { return __Descriptor; }
        }

        public bool IsDirectory
        {
            get { return __IsDirectory; }
        }

        public uint AccessTime
        {
            get { return __AccessTime; }
        }

        public uint CreateTime
        {
            get { return __CreateTime; }
        }

        public uint ModifyTime
        {
            get { return __ModifyTime; }
        }

        public string Name
        {
            get { return __Name; }
        }

        public uint ID
        {
            get { return __ID; }
        }

        /// <summary>
        /// May be null, which only happens for files built without extents.
        /// </summary>
        public ExtentList DataStream
        {
            get { return __DataStream; }
        }

        public ulong Size
        {
            get { return __Size; }
        }

        /// <summary>
        /// True only for HFS+ files whose mode bits mark a symbolic link; folders and classic HFS
        /// files always report false.
        /// </summary>
        public bool IsLink
        {
            get { return __IsLink; }
        }
    }
}

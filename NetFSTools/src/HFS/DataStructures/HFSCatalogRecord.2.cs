/*
 * Builds a read-only view of one catalog entry, either a folder or a file, from a marshaled native
 * record and its key descriptor. Fields are read by name through reflection, so one parse method
 * accepts both the HFS and the HFS+/HFSX struct layouts. ParseFolder and the two ParseFile
 * overloads read timestamps, ID and name, then call one of two private constructors, which also
 * read parentID from the descriptor. The four-argument ParseFile also builds an ExtentList block
 * map from the inline extents. When that map covers less than the logical size, it appends more
 * extents from the extents-overflow B-tree.
 */
using System;

namespace NetFSTools.HFS.DataStructures
{
    /// <summary>
    /// Every field is set only in a private constructor and exposed through get-only properties, so
    /// an instance does not change after parsing.
    /// </summary>
    public class HFSCatalogRecord
    {
        /// <summary>
        /// Held as object because the key struct differs between volume formats; only its parentID
        /// and nodeName fields are read, both by name.
        /// </summary>
        private object __Descriptor;
        private bool __IsDirectory;
        /// <summary>
        /// The three times are raw uint values copied from the record unchanged; nothing here turns
        /// them into DateTime.
        /// </summary>
        private uint __AccessTime;
        private uint __CreateTime;
        private uint __ModifyTime;
        private string __Name;
        private uint __ID;
        /// <summary>
        /// Empty for folders, null for records from the two-argument ParseFile, and filled with
        /// block mappings by the four-argument ParseFile.
        /// </summary>
        private ExtentList __DataStream;
        private ulong __Size;
        private bool __IsLink;
        private uint __ParentID;

        public uint ParentID { get { return __ParentID; } }

        /// <summary>
        /// File constructor: IsDirectory is false, and dataStream may be null when only metadata
        /// was parsed.
        /// </summary>
        private HFSCatalogRecord( object descriptor, uint accessTime, uint createTime, uint modifyTime, string name, uint id, ExtentList dataStream, ulong size, bool isLink )
        {
            __Descriptor = descriptor;

            // GetField finds public fields only, so a descriptor type without a public parentID
            // field leads to a NullReferenceException here; the value is taken as stored, with no
            // byte-order change.
            __ParentID = Convert.ToUInt32( __Descriptor.GetType().GetField( "parentID" ).GetValue( __Descriptor ) );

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
        /// Folder constructor: the data stream is an empty ExtentList and the size is 0 so callers
        /// can treat folders like files without null checks, while IsLink keeps its default of
        /// false.
        /// </summary>
        private HFSCatalogRecord( object descriptor, uint accessTime, uint createTime, uint modifyTime, string name, uint id )
        {
            __Descriptor = descriptor;
            
            __ParentID = Convert.ToUInt32( __Descriptor.GetType().GetField( "parentID" ).GetValue( __Descriptor ) );

            __IsDirectory = true;
            __AccessTime = accessTime;
            __CreateTime = createTime;
            __ModifyTime = modifyTime;
            __Name = name;
            __ID = id;
            __DataStream = new ExtentList();
            __Size = 0;
        }

        /// <summary>
        /// Accepts either folder struct, since both the HFS and HFS+ folder layouts declare public
        /// ID, createDate, contentModDate and accessDate fields; a null record or descriptor throws
        /// ArgumentNullException.
        /// </summary>
        public static HFSCatalogRecord ParseFolder( object record, object descriptor )
        {
            if ( record == null )
            {
                throw ( new ArgumentNullException( "HFSCatalogRecord.ParseFolder method. Record is null." ) );
            }

            if ( descriptor == null )
            {
                throw ( new ArgumentNullException( "HFSCatalogRecord.ParseFolder method. Descriptor is null." ) );
            }

            uint accessTime = Convert.ToUInt32( record.GetType().GetField( "accessDate" ).GetValue( record ) );
            uint createTime = Convert.ToUInt32( record.GetType().GetField( "createDate" ).GetValue( record ) );
            uint modifyTime = Convert.ToUInt32( record.GetType().GetField( "contentModDate" ).GetValue( record ) );
            // The name comes from the descriptor's nodeName via ToString and then passes through
            // Utils.TrimIllegalCharacters.Trim; a null nodeName throws a NullReferenceException at
            // ToString.
            string name = Utils.TrimIllegalCharacters.Trim( descriptor.GetType().GetField( "nodeName" ).GetValue( descriptor ).ToString() );
            uint id = Convert.ToUInt32( record.GetType().GetField( "ID" ).GetValue( record ) );

            return ( new HFSCatalogRecord( descriptor, accessTime, createTime, modifyTime, name, id ) );
        }

        /// <summary>
        /// Metadata-only file parse: the result has a null DataStream, and Size comes from the
        /// fork's logical size, so block positions are not resolved.
        /// </summary>
        public static HFSCatalogRecord ParseFile( object record, object descriptor )
        {
            if ( record == null )
            {
                throw ( new ArgumentNullException( "HFSCatalogRecord.ParseFile method. Record is null." ) );
            }

            if ( descriptor == null )
            {
                throw ( new ArgumentNullException( "HFSCatalogRecord.ParseFile method. Descriptor is null." ) );
            }

            uint accessTime = Convert.ToUInt32( record.GetType().GetField( "accessDate" ).GetValue( record ) );
            uint createTime = Convert.ToUInt32( record.GetType().GetField( "createDate" ).GetValue( record ) );
            uint modifyTime = Convert.ToUInt32( record.GetType().GetField( "contentModDate" ).GetValue( record ) );
            string name = Utils.TrimIllegalCharacters.Trim( descriptor.GetType().GetField( "nodeName" ).GetValue( descriptor ).ToString() );
            uint id = Convert.ToUInt32( record.GetType().GetField( "ID" ).GetValue( record ) );
            bool isLink = false;

            // The layout is chosen by the declared type of the dataFork field. HFSPlusForkData
            // means an HFS+/HFSX record whose permissions fileMode is masked with S_IFLNK. For
            // example, 0xA1ED & 0xA000 = 0xA000 marks a link, while 0x81A4 & 0xA000 = 0x8000 does
            // not.
            if ( record.GetType().GetField( "dataFork" ).FieldType == typeof( DataStructures.Native.HFSPlusForkData ) )
            {
                /** HFS+/HFSX Structure. */
                isLink = ( ( ( Native.HFSPlusBSDInfo ) record.GetType().GetField( "permissions" ).GetValue( record ) ).fileMode & HFSConstants.S_IFLNK ) == HFSConstants.S_IFLNK;
                var dataFork = ( Native.HFSPlusForkData ) record.GetType().GetField( "dataFork" ).GetValue( record );

                return ( new HFSCatalogRecord( descriptor, accessTime, createTime, modifyTime, name, id, null, dataFork.logicalSize, isLink ) );
            }
            else
            {
                /** HFS Structure. */
                ulong size = Convert.ToUInt64( record.GetType().GetField( "dataForkLogicalEOF" ).GetValue( record ) );

                // HFS file records have no permissions field, so isLink stays false on this path.
                return ( new HFSCatalogRecord( descriptor, accessTime, createTime, modifyTime, name, id, null, size, isLink ) );
            }
        }
	    
		/// <summary>
		/// Full file parse: blockSize is the allocation block size in bytes, used only to compare
		/// mapped length with the logical size. The overflow tree must be non-null even when no
		/// overflow lookup ends up being needed.
		/// </summary>
		public static HFSCatalogRecord ParseFile( object record, object descriptor, uint blockSize, HfsExtentOverflowBTree extentsOverflow )
        {
            if ( record == null )
            {
                throw ( new ArgumentNullException( "HFSCatalogRecord.ParseFile method. Record is null." ) );
            }

            if ( descriptor == null )
            {
                throw ( new ArgumentNullException( "HFSCatalogRecord.ParseFile method. Descriptor is null." ) );
            }

            if ( extentsOverflow == null )
            {
                throw ( new ArgumentNullException( "HFSCatalogRecord.ParseFile method. HFSExtentOverflowBTree is null." ) );
            }

            uint accessTime = Convert.ToUInt32( record.GetType().GetField( "accessDate" ).GetValue( record ) );
            uint createTime = Convert.ToUInt32( record.GetType().GetField( "createDate" ).GetValue( record ) );
            uint modifyTime = Convert.ToUInt32( record.GetType().GetField( "contentModDate" ).GetValue( record ) );
            string name = Utils.TrimIllegalCharacters.Trim( descriptor.GetType().GetField( "nodeName" ).GetValue( descriptor ).ToString() );
            uint id = Convert.ToUInt32( record.GetType().GetField( "ID" ).GetValue( record ) );
            bool isLink = false;
            ExtentList dataStream = new ExtentList();
            ulong size = 0;

            if ( record.GetType().GetField( "dataFork" ).FieldType == typeof( DataStructures.Native.HFSPlusForkData ) )
            {
                /** HFS+/HFSX Structure. */
                isLink = ( ( ( Native.HFSPlusBSDInfo ) record.GetType().GetField( "permissions" ).GetValue( record ) ).fileMode & HFSConstants.S_IFLNK ) == HFSConstants.S_IFLNK;
                var dataFork = ( Native.HFSPlusForkData ) record.GetType().GetField( "dataFork" ).GetValue( record );
                size = dataFork.logicalSize;

                // Inline extents are appended in fork order. The first mapping starts at virtual
                // block 0, and each later one starts right after the list's current HighestVcn, so
                // the extents lie end to end.
                foreach ( var extent in dataFork.extents )
                {
                    // A descriptor with both start and count zero ends the inline list; one with
                    // count zero but a nonzero start does not stop the loop.
                    if ( extent.blockCount == 0 && extent.startBlock == 0 ) break;
                    dataStream.AddMapping( dataStream.Count == 0 ? 0 : dataStream.HighestVcn + 1, extent.startBlock, extent.blockCount );
                }

                /** Get the rest of the extents, if any. */
                if ( ( dataStream.MappingLength * blockSize ) < size )
                {
                    // The overflow B-tree is consulted only when the mapped blocks times blockSize
                    // fall short of the logical size. For example, 10 mapped blocks of 4096 bytes
                    // cover 40960 bytes, which is less than a 50000-byte file, so further extents
                    // are fetched by the file's catalog ID.
                    dataStream.Extend( extentsOverflow.GetAdditionalDataStream( id ) );
                }

                return ( new HFSCatalogRecord( descriptor, accessTime, createTime, modifyTime, name, id, dataStream, size, isLink ) );
            }
            else
            {
                /** HFS Structure. */
                var dataFork = ( Native.HFSExtentRecord ) record.GetType().GetField( "dataFork" ).GetValue( record );
                // HFS stores the logical end of file as a 32-bit value, widened here to ulong.
                size = Convert.ToUInt64( record.GetType().GetField( "dataForkLogicalEOF" ).GetValue( record ) );
                
                foreach ( var extent in dataFork.extents )
                {
                    if ( extent.blockCount == 0 && extent.startBlock == 0 ) break;
                    dataStream.AddMapping( dataStream.Count == 0 ? 0 : dataStream.HighestVcn + 1, extent.startBlock, extent.blockCount );
                }

                /** Get the rest of the extents, if any. */
                if ( ( dataStream.MappingLength * blockSize ) < size )
                {
                    // Same shortfall test as the HFS+ path, with HFS sizes and block counts.
                    dataStream.Extend( extentsOverflow.GetAdditionalDataStream( id ) );
                }

                return( new HFSCatalogRecord( descriptor, accessTime, createTime, modifyTime, name, id, dataStream, size, isLink ) );
            }
        }
	    
        /// <summary>
        /// Returns the original key object so callers can read its other fields by name.
        /// </summary>
        public object Descriptor { get { return __Descriptor; } }

        public bool IsDirectory { get { return __IsDirectory; } }

        public uint AccessTime { get { return __AccessTime; } }

        public uint CreateTime { get { return __CreateTime; } }

        public uint ModifyTime { get { return __ModifyTime; } }

        public string Name { get { return __Name; } }

        public uint ID { get { return __ID; } }

        public ExtentList DataStream { get { return __DataStream; } }

        /// <summary>
        /// Logical byte length of the data fork, and 0 for folders.
        /// </summary>
        public ulong Size { get { return ( __Size ); } }

        public bool IsLink { get { return __IsLink; } }
    }
}

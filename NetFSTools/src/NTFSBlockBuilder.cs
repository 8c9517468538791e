/*
 * Rebuilds an NTFS directory tree for recovery from MFT records that a scan found on disk, without
 * walking the volume from its root. BuilderThreadProc runs the phases in a fixed order.
 * ProcessMFTEntries parses the validated records inside the partition, tallies cluster sizes,
 * turns file records into FSFileItems and keeps only the sectors of directory records.
 * DeterminePreferredClusterSize picks the cluster size, and ProcessINDXBlocks rereads the
 * directory records, collecting directories and filling sizes that were left unknown.
 * BuildDirectoryTree and then BuildFileRelations link items to parents by MFT reference, falling
 * back to the lost directory. The private dictionaries and lists carry the data from one phase to
 * the next.
 */
using System;
using System.Collections.Generic;

using Common;
using NetFSTools.NTFS;

namespace NetFSTools
{
    [ManageableJobStopable]
    [ManageableJobPausable]
    public class NTFSBlockBuilder : FSBlockBuilder
    {
        /// <summary>
        /// VCN range of an anonymous non-resident data run, attached as RecoverInformation to the
        /// items ProcessNTFSFileEntry makes when a record yields no named item; for example,
        /// LowestVCN 10 and HighestVCN 19 describe a 10-cluster run.
        /// </summary>
        public struct NTFSDataBulkInformation
        {
            public UInt64 HighestVCN;
            public UInt64 LowestVCN;
        }

        #region __MFTRefsByDirItem
        /// <summary>
        /// 从DirectoryItem到MFT记录的MFTRef的映射。
        /// </summary>
        private Dictionary<FSDirectoryItem, UInt64> __MFTRefsByDirItem
            = new Dictionary<FSDirectoryItem, UInt64> ();
        #endregion

        #region __DirItemsByMFTRefs
        /// <summary>
        /// 从MFT记录的MFTRef到DirectoryItem的映射。
        /// 当有多个DirectoryItem拥有相同的MFTRef时，只保留修改日期最新的那个。
        /// </summary>
        private Dictionary<UInt64, FSDirectoryItem> __DirItemsByMFTRefs
            = new Dictionary<UInt64, FSDirectoryItem> ();
        #endregion

        #region __FileItems
        /// <summary>
        /// 存储了记录文件大小数据的FileItem和扇区号（扇区号是为了构建簇存储结构做准备）。
        /// </summary>
        private Dictionary<FSFileItem, UInt32> __FileItems
            = new Dictionary<FSFileItem, UInt32> ();
        #endregion

        #region __UnknownSizedFiles
        /// <summary>
        /// 有些没有DataOption的文件（或文件流），只有通过这些文件流的
        /// 名字/路径，和修改时间来区别，才能确定其大小。为此，构建此容器，以便
        /// 在枚举NTFS的索引项的时候来更新其大小。
        /// </summary>
        private Dictionary<UniqueFileItem, FSFileItem> __UnknownSizedFiles
            = new Dictionary<UniqueFileItem, FSFileItem> ();
        #endregion

        #region __TmpUniqueFileItem
        /// <summary>
        /// 为了提高__UnknownSizedFiles.TryGetValue中的查找效率而建立的临时变量，
        /// 使用后其Item会被设置为null，并在临时的FSFileItem上调用System.GC.SuppressFinalize
        /// </summary>
        private UniqueFileItem __TmpUniqueFileItem = new UniqueFileItem ( null );
        #endregion

        #region __UnknownSizedAnonymousBlocks
        /// <summary>
        /// 大小未知的匿名文件块（无名的压缩或被SPARSE的数据流）的容器。
        /// 其大小以簇为单位，确定簇的尺寸以后再换算为字节数。
        /// </summary>
        private List<FSFileItem> __UnknownSizedAnonymousBlocks
            = new List<FSFileItem> ();
        #endregion

        #region __SectorsOfMFTRecordsWithIndexBlocks
        /// <summary>
        /// 包含了NTFS索引块的MFT记录的相对扇区号
        /// </summary>
        private List<UInt32> __SectorsOfMFTRecordsWithIndexBlocks
            = new List<UInt32> ();
        #endregion

        #region __ClusterSizeStatistics
        /// <summary>
        /// Maps each cluster size reported by NtfsFileEntry.DetermineClusterSize to the number of
        /// MFT records that reported it; DeterminePreferredClusterSize takes the most frequent key.
        /// </summary>
        private Dictionary<UInt32, UInt32> __ClusterSizeStatistics
            = new Dictionary<UInt32, UInt32> ();
        #endregion

        /// <summary>
        /// Directories currently on the RecursiveAddWithParents call stack; meeting one of them
        /// again as a parent means the parent references form a cycle, so the item is sent to
        /// LostDirectory instead of recursing forever.
        /// </summary>
        private HashSet<FSDirectoryItem> __ItemsBeingAdded
            = new HashSet<FSDirectoryItem> ();

        /// <summary>
        /// The base is given a count of 4, and a build makes four SetupActionAndIncrement calls,
        /// one per phase.
        /// </summary>
        public NTFSBlockBuilder ( int ReportingInterval )
            : base ( 4, ReportingInterval )
        {
        }

        /// <summary>
        /// Builds a directory or file item from a file name attribute. FSDependedTag receives the
        /// item's own MFT reference and FSDependedParentTag the parent's; later lookups such as
        /// DirectoryItemByFSDependedTag and UniqueFileItem match items through these tags.
        /// </summary>
        private FSItem NTFSFileName2FSItem ( NtfsFileNameAttribute fna )
        {
            FSItem retItem;

            if ( fna.IsDirectory )
            {
                retItem = new FSDirectoryItem ();
            }
            else
            {
                retItem = new FSFileItem () { SizeValue = fna.FileSize };
            }

            retItem.CreateDate = fna.CreateTime;
            retItem.ModifyDate = fna.ModifyTime;
            retItem.Name = fna.FileName;
            retItem.Attributes = fna.Attributes;
            retItem.FSDependedTag = fna.MftRef;
            retItem.FSDependedParentTag = fna.ParentDirectoryMftRef;

            return retItem;
        }

        /// <summary>
        /// Produces one FSFileItem per AT_DATA attribute for each non-alias name: non-resident
        /// sizes come from DataSize and resident sizes from ValueLength. A named stream becomes
        /// "name:stream", so stream x of a.txt is "a.txt:x". FSDependedTag holds the MFT record's
        /// sector, not its MFT reference. When no unnamed stream is seen, a size placeholder is
        /// registered for ProcessIndexEntries to fill in. Both flags are declared outside the name
        /// loop, so their values carry over from one name to the next.
        /// </summary>
        private void ProcessNTFSFileEntry ( NtfsFileEntry fe, uint sector )
        {
            bool foundFileSizeData = false;
            bool foundNamedDataMetadata = false;

            foreach ( var fna in fe.EnumFileNames () )
            {
                if ( fna.IsAlias )
                {
                    // 不处理别名
                    continue;
                }
                else
                {
                    // 查找非驻留的DataAttr，以便得到文件大小
                    foreach ( var dataAttr in fe.NonResidents )
                    {
                        if ( dataAttr.Type == ATTR_TYPES.AT_DATA )
                        {
                            var fileItem = new FSFileItem ();
                            fileItem.SizeValue = dataAttr.DataSize;
                            fileItem.CreateDate = fna.CreateTime;
                            fileItem.ModifyDate = fna.ModifyTime;
                            fileItem.Name = fna.FileName;
                            if ( dataAttr.Name != "" )
                            {
                                fileItem.Name += ( ":" + dataAttr.Name );
                            }
                            else
                            {
                                // An empty attribute name marks the unnamed main stream, whose
                                // size is now known, so no UNKNOWN_SIZE placeholder is needed.
                                foundNamedDataMetadata = true;
                            }
                            fileItem.Attributes = fna.Attributes;
                            fileItem.FSDependedTag = sector;
                            fileItem.IsDeleted = fe.IsDeleted;
                            fileItem.FSDependedParentTag = fna.ParentDirectoryMftRef;

                            __FileItems [ fileItem ] = sector;
                            foundFileSizeData = true;
                        }
                    }

                    foreach ( var residentAttr in fe.Residents )
                    {
                        if ( residentAttr.Type == ATTR_TYPES.AT_DATA )
                        {
                            var fileItem = new FSFileItem ();
                            fileItem.SizeValue = residentAttr.ValueLength;
                            fileItem.CreateDate = fna.CreateTime;
                            fileItem.ModifyDate = fna.ModifyTime;
                            fileItem.Name = fna.FileName;
                            if ( residentAttr.Name != "" )
                            {
                                fileItem.Name += ( ":" + residentAttr.Name );
                            }
                            else
                            {
                                foundNamedDataMetadata = true;
                            }
                            fileItem.Attributes = fna.Attributes;
                            fileItem.FSDependedTag = sector;
                            fileItem.IsDeleted = fe.IsDeleted;
                            fileItem.FSDependedParentTag = fna.ParentDirectoryMftRef;

                            __FileItems [ fileItem ] = sector;
                            foundFileSizeData = true;
                        }
                    }

                    // The main stream's size is not in this record. The placeholder is keyed by
                    // parent MFT reference and plain name, with no stream suffix, so
                    // ProcessIndexEntries can match it against a directory index entry that has
                    // the same parent and name.
                    if ( !foundNamedDataMetadata )
                    {
                        var fileItem = new FSFileItem ();
                        fileItem.SizeValue = NetFSConstants.UNKNOWN_SIZE;
                        fileItem.CreateDate = fna.CreateTime;
                        fileItem.ModifyDate = fna.ModifyTime;
                        fileItem.Name = fna.FileName;
                        fileItem.Attributes = fna.Attributes;
                        fileItem.FSDependedTag = sector;
                        fileItem.IsDeleted = fe.IsDeleted;
                        fileItem.FSDependedParentTag = fna.ParentDirectoryMftRef;

                        __FileItems [ fileItem ] = sector;
                        foundFileSizeData = true;

                        __UnknownSizedFiles [ new UniqueFileItem ( fileItem ) ] = fileItem;
                    }
                }
            }

            // Items made here get a resource name built from the sector, zero attributes and the
            // NTFS_MFT_REF_UNKNOWN parent, so BuildFileRelations puts them under LostDirectory
            // unless a placed directory has that tag.
            if ( !foundFileSizeData )
            {
                // 需要加上一个Unnamed的Item，这种情况在数据恢复测试的时候发现，
                // 有可能有以下两种情况：
                // 1) 就是，属性名称确实为空
                // 2) 这个对象是一个Bulk块，用Attribute List连接着磁盘上的其他块，
                //    当磁盘上只有这个块被读取的时候，就搞不清它的名字，因为它的名字
                //    被“剪“到其他的块上去了，只能给它赋一个默认的unnamed的属性名

                foreach ( var dataAttr in fe.NonResidents )
                {
                    if ( dataAttr.Type == ATTR_TYPES.AT_DATA )
                    {
                        var fileItem = new FSFileItem ();
                        // The size here is a count of clusters, for example VCN 100..131 gives 32.
                        // The item is also added to __UnknownSizedAnonymousBlocks so
                        // DeterminePreferredClusterSize can convert the count to bytes once the
                        // cluster size is known.
                        fileItem.SizeValue = dataAttr.HighestVcn - dataAttr.LowestVcn + 1;
                        fileItem.CreateDate = DateTime.Now;
                        fileItem.ModifyDate = DateTime.Now;
                        fileItem.Name = StringsHelper.GetResource ( "NTFSBlockBuilder_UnkDataBulkAt",
                            new object [] { sector } );
                        if ( dataAttr.Name != "" )
                        {
                            fileItem.Name += ( ":" + dataAttr.Name );
                        }
                        fileItem.Attributes = 0;
                        fileItem.FSDependedTag = sector;
                        fileItem.IsDeleted = fe.IsDeleted;
                        fileItem.FSDependedParentTag = NetFSConstants.NTFS_MFT_REF_UNKNOWN;

                        NTFSDataBulkInformation dbi = new NTFSDataBulkInformation ();
                        dbi.LowestVCN = dataAttr.LowestVcn;
                        dbi.HighestVCN = dataAttr.HighestVcn;
                        fileItem.RecoverInformation = dbi;

                        __FileItems [ fileItem ] = sector;
                        __UnknownSizedAnonymousBlocks.Add ( fileItem );
                    }
                }

                foreach ( var residentAttr in fe.Residents )
                {
                    if ( residentAttr.Type == ATTR_TYPES.AT_DATA )
                    {
                        var fileItem = new FSFileItem ();
                        // Resident values are already measured in bytes, so these items are not
                        // added to __UnknownSizedAnonymousBlocks for scaling.
                        fileItem.SizeValue = residentAttr.ValueLength;
                        fileItem.CreateDate = DateTime.Now;
                        fileItem.ModifyDate = DateTime.Now;
                        fileItem.Name = StringsHelper.GetResource ( "NTFSBlockBuilder_UnkDataBulkAt",
                            new object [] { sector } );
                        if ( residentAttr.Name != "" )
                        {
                            fileItem.Name += ( ":" + residentAttr.Name );
                        }
                        fileItem.Attributes = 0;
                        fileItem.FSDependedTag = sector;
                        fileItem.IsDeleted = fe.IsDeleted;
                        fileItem.FSDependedParentTag = NetFSConstants.NTFS_MFT_REF_UNKNOWN;

                        __FileItems [ fileItem ] = sector;
                    }
                }
            }
        }

        /// <summary>
        /// __MFTRefsByDirItem receives every directory item, including duplicates that share an MFT
        /// reference. __DirItemsByMFTRefs keeps one item per reference, replacing it only when the
        /// new item's ModifyDate is strictly later, so on a tie the first one stays.
        /// BuildDirectoryTree iterates the former, while parent lookups in RecursiveAddWithParents
        /// use the latter.
        /// </summary>
        private void AddRelation ( NtfsFileNameAttribute fna )
        {
            FSDirectoryItem item = ( FSDirectoryItem ) NTFSFileName2FSItem ( fna );

            __MFTRefsByDirItem [ item ] = fna.MftRef;

            FSDirectoryItem old;
            // If there are multi-named directory items, only the newest one is preserved
            if ( __DirItemsByMFTRefs.TryGetValue ( fna.MftRef, out old ) )
            {
                // Only use the newer one !! 
                if ( item.ModifyDate > old.ModifyDate )
                {
                    // The item is newer, use it to replace the old one
                    __DirItemsByMFTRefs [ fna.MftRef ] = item;
                }
            }
            else
            {
                __DirItemsByMFTRefs [ fna.MftRef ] = item;
            }
        }

        /// <summary>
        /// Places a directory after first placing its chain of ancestors. The masked reference 5 is
        /// treated as the root: such an item is never added, and a child of it goes straight under
        /// RootDirectory. Example with A whose parent is B, and B whose parent is A: adding A marks
        /// it and recurses into B; B's parent A is marked, so B goes to LostDirectory; the call
        /// then returns and A is added under B.
        /// </summary>
        private void RecursiveAddWithParents ( FileSystemBlock FSBlock, FSDirectoryItem Item )
        {
            if ( ( ( ulong ) Item.FSDependedTag & NetFSConstants.NTFS_MFT_REF_MASK ) == 5UL )
            {
                return;
            }

            var existed_parent = FSBlock.DirectoryItemByFSDependedTag ( Item.FSDependedParentTag );
            if ( null != existed_parent )
            {
                FSBlock.AddItem ( Item, existed_parent );
            }
            else if ( ( ( ulong ) Item.FSDependedParentTag & NetFSConstants.NTFS_MFT_REF_MASK ) == 5UL )
            {
                FSBlock.AddItem ( Item, FSBlock.RootDirectory );
            }
            else
            {
                FSDirectoryItem potential_parent;
                // The item is marked before the parent lookup so the Contains check can detect a
                // cycle, and it is unmarked before AddItem in both branches.
                __ItemsBeingAdded.Add ( Item );
                if ( __DirItemsByMFTRefs.TryGetValue ( ( ulong ) Item.FSDependedParentTag, out potential_parent )
                    && !__ItemsBeingAdded.Contains ( potential_parent ) )
                {
                    RecursiveAddWithParents ( FSBlock, potential_parent );
                    __ItemsBeingAdded.Remove ( Item );
                    FSBlock.AddItem ( Item, potential_parent );
                }
                else
                {
                    __ItemsBeingAdded.Remove ( Item );
                    FSBlock.AddItem ( Item, FSBlock.LostDirectory );
                }
            }
        }

        /// <summary>
        /// The key of an index entry holds a file name attribute, which is wrapped so the
        /// NTFSFileName2FSItem and AddRelation paths can be reused. Directory entries go to
        /// AddRelation. File entries can only update placeholders already in __UnknownSizedFiles,
        /// found through the reusable __TmpUniqueFileItem probe so that no new key object is
        /// needed.
        /// </summary>
        private void ProcessIndexEntries ( IEnumerable<NTFSIndexEntry> Entries )
        {
            foreach ( var ie in Entries )
            {
                // 从任何一个索引节点（NTFSIndexEntry）中，我们可以获知这个索引所指向的文件的基本信息
                // 构建一个NtfsFileNameAttribute，以便用它来复用一些方法。
                var fna = new NtfsFileNameAttribute ( ie.Key, 0,
                    ie.KeyLength, ie.IndexedFileMFTRef );

                if ( fna.IsDirectory && !fna.IsAlias )
                {
                    AddRelation ( fna );
                }
                else if ( !fna.IsDirectory && !fna.IsAlias )
                {
                    // 尝试更新UnknownSizedFiles中的项目
                    var temp_item = ( FSFileItem ) NTFSFileName2FSItem ( fna );
                    __TmpUniqueFileItem.Item = temp_item;
                    FSFileItem item;
                    if ( __UnknownSizedFiles.TryGetValue ( __TmpUniqueFileItem, out item ) &&
                        item.SizeValue != fna.FileSize )
                    {
                        // A placeholder simply takes the index size. A size that is already known
                        // is replaced only if the entry's modify or create time is not earlier.
                        // For example, a known size of 100 modified at 10:00 becomes 120 for an
                        // entry modified at 11:00, but stays 100 for an entry modified at 09:00
                        // with an older create time.
                        if ( item.SizeValue == NetFSConstants.UNKNOWN_SIZE )
                        {
                            item.SizeValue = fna.FileSize;
                        }
                        else if ( fna.ModifyTime >= item.ModifyDate || fna.CreateTime >= item.CreateDate )
                        {
                            item.SizeValue = fna.FileSize; // Update the size value only if the 
                                                           // record is newer than the size
                                                           // value we already known
                        }
                    }
                    __TmpUniqueFileItem.Item = null; // appease the finalizer

                    System.GC.SuppressFinalize ( temp_item ); // appease the finalizer
                }
            }
        }

        /// <summary>
        /// Makes two passes over the NTFS structures. The first pass counts the ones inside the
        /// partition to get the progress denominator; the second reads each MFT record into a
        /// single shared Segment. For directory records only the sector is kept, and
        /// ProcessINDXBlocks rereads it later into its own Segment.
        /// </summary>
        private void ProcessMFTEntries ( FSBlockBuilderParameters Params )
        {
            var pi = Params.FSBlock.PartitionInfo;
            uint PartLastMFTSector = pi.StartingSector + pi.SectorCount - 1;
            uint PartMFTSectors = 0;
            uint PartitionClusterSize = Params.FSBlock.DiskSpace.ClusterSize;

            SetupActionAndIncrement ( StringsHelper.GetResource ( "NTFSBlockBuilder_ScanningMFTEntries" ) );

            Segment SharedMFTRecord = new Segment ( NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE );
            uint HowMuchMFTScanned = 0;

            // To Count PartMFTSectors
            foreach ( var structure in Params.Context.EnumStructures ( EStructureClass.NTFS ) )
            {
                var vf = structure;
                // The range includes both ends: a start of 2048 with a count of 1000 covers
                // sectors 2048 through 3047.
                if ( vf.Sector >= pi.StartingSector && vf.Sector <= PartLastMFTSector )
                {
                    PartMFTSectors ++;
                }
            }

            foreach ( var structure in Params.Context.EnumStructures ( EStructureClass.NTFS ) )
            {
                var vf = structure;

                if ( IsStopping )
                {
                    break;
                }

                EnterPausableSection ();

                try
                {
                    // 如果扇区号在这个分区之外，就没必要进行什么文件解析活动了
                    if ( vf.Sector < pi.StartingSector ||
                        vf.Sector > PartLastMFTSector )
                    {
                        continue;
                    }

                    NtfsFileEntry fe = null;

                    // Integer percentage of records scanned so far, for example 50 of 200 gives
                    // 25.
                    SetupPercent ( (uint)(100 * HowMuchMFTScanned / PartMFTSectors) );
                    HowMuchMFTScanned++;

                    // 读取MFT记录，并构建一个NtfsFileEntry对象
                    try
                    {
                        if ( vf.GetValidator ( Params.Context ) is MFTRecordValidator )
                        {
                            ulong Base = vf.Sector;
                            Base *= PartitionClusterSize;

                            Params.Context.Space.ReadData ( Base,
                                ( uint ) SharedMFTRecord.Size, SharedMFTRecord );

                            fe = new NtfsFileEntry ( SharedMFTRecord,
                                PartitionClusterSize, true, NetFSConstants.NTFS_MFT_REF_UNKNOWN,
                                false );
                            // Tag carries the sector to ProcessNTFSFileEntry, where it becomes the
                            // FSDependedTag of the items.
                            fe.Tag = vf.Sector;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        // 可能解析文件条目会发生什么错误，暂时先不管它！！
                        continue;
                    }

                    try
                    {
                        // Counts are per cluster size; for example, if three records report 4096,
                        // the entry for 4096 ends at 3.
                        uint cluster_size = fe.DetermineClusterSize ();
                        if ( cluster_size != NetFSConstants.CLUSTER_SIZE_UNKNOWN )
                        {
                            UInt32 value;
                            if ( __ClusterSizeStatistics.TryGetValue ( cluster_size,
                                out value ) )
                            {
                                __ClusterSizeStatistics [ cluster_size ] = value + 1;
                            }
                            else
                            {
                                __ClusterSizeStatistics [ cluster_size ] = 1;
                            }
                        }

                        // Index blocks are read through FSBlock.ClusterSpace, which
                        // BuilderThreadProc initialises only after the cluster size has been
                        // chosen, so directory records are handled in the later phase.
                        if ( fe.IsDirectoryEntry )
                        {
                            // 对于文件目录，不进行检查，在后面的IndexBlock解析中检查和解析
                            // 将存储索引块的MFT记录扇区号加入到集合中
                            __SectorsOfMFTRecordsWithIndexBlocks.Add ( vf.Sector );
                        }
                        else
                        {
                            ProcessNTFSFileEntry ( fe, ( uint ) fe.Tag );
                        }
                    }
                    catch
                    {
                        // If I can not parse the content in the MFT entry,
                        // just discard the error.
                        // I can not care it worse because it's even worse to
                        // terminate the whole task !!
                    }
                }
                finally
                {
                    LeavePausableSection ();
                }
            }
        }

        /// <summary>
        /// A cluster size chosen by the user takes priority. Otherwise the default is 2048 for
        /// partitions below 2 GiB and NTFS_DEFAULT_CLUSTER_SIZE for larger ones, and that default
        /// is replaced by the most frequent tallied size. The comparison is strict, so a tie keeps
        /// the size enumerated first. For example, {4096:10, 512:3} yields 4096.
        /// </summary>
        private uint DeterminePreferredClusterSize ( FSBlockBuilderParameters Params )
        {
            uint cluster_size;

            if ( Params.UserManuallySelectedClusterSize == NetFSConstants.CLUSTER_SIZE_UNKNOWN )
            {
                if ( ( Params.FSBlock.PartitionSpace.ClusterCount
                    * Params.FSBlock.PartitionSpace.ClusterSize ) < 2147483648 /* 2048 * 1048576 */ )
                {
                    cluster_size = 2048;
                }
                else
                {
                    cluster_size = NetFSConstants.NTFS_DEFAULT_CLUSTER_SIZE;
                }

                UInt32 max_counter = 0;
                foreach ( var ClusterSize in __ClusterSizeStatistics.Keys )
                {
                    UInt32 the_counter = __ClusterSizeStatistics [ ClusterSize ];
                    if ( the_counter > max_counter )
                    {
                        cluster_size = ClusterSize;
                        max_counter = the_counter;
                    }
                }
            }
            else
            {
                cluster_size = Params.UserManuallySelectedClusterSize;
            }

            // Converts the cluster counts of anonymous blocks to bytes, for example 32 × 4096 =
            // 131072; this must run once per build, because a second call would scale the sizes
            // again.
            foreach ( var anonymous_item in __UnknownSizedAnonymousBlocks )
            {
                anonymous_item.SizeValue *= cluster_size;
            }

            return cluster_size;
        }

        /// <summary>
        /// Rereads each saved directory record and walks its AT_FILE_NAME index roots and then its
        /// index allocation blocks through ClusterSpace. The IndexBlockSize of the root is used as
        /// the block size for the allocation blocks, with NTFS_DEFAULT_CLUSTER_SIZE when no such
        /// root exists. An error in one record only skips that record.
        /// </summary>
        private void ProcessINDXBlocks ( FSBlockBuilderParameters Params )
        {
            var PartitionClusterSize = Params.FSBlock.DiskSpace.ClusterSize;
            Segment SharedMFTRecord = new Segment ( NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE );

            SetupActionAndIncrement ( StringsHelper.GetResource ( "NTFSBlockBuilder_ScanningIndexBlocks" ) );

            uint process_counter = 0;

            foreach ( uint the_sector in __SectorsOfMFTRecordsWithIndexBlocks )
            {
                var MFTRecordSector = the_sector;

                if ( IsStopping )
                {
                    break;
                }

                EnterPausableSection ();

                try
                {
                    ulong Base = MFTRecordSector;
                    Base *= PartitionClusterSize;

                    Params.Context.Space.ReadData ( Base,
                        ( uint ) SharedMFTRecord.Size, SharedMFTRecord );

                    NtfsFileEntry fe = new NtfsFileEntry ( SharedMFTRecord,
                        PartitionClusterSize, true, NetFSConstants.NTFS_MFT_REF_UNKNOWN,
                        false );

                    // 之前保存的扇区也送给解析器，解析器不再处理文件目录，
                    // 而专门处理索引块（NTFSIndexBlock）
                    uint cluster_size_of_this_part = NetFSConstants.NTFS_DEFAULT_CLUSTER_SIZE;
                    foreach ( var root in fe.EnumIndexRoots () )
                    {
                        if ( root.AttrTypes == ATTR_TYPES.AT_FILE_NAME )
                        {
                            ProcessIndexEntries ( root.EnumEntries () );
                            cluster_size_of_this_part = root.IndexBlockSize;
                        }
                    }
                    foreach ( var block in fe.EnumIndexBlocks () )
                    {
                        foreach ( var idxblk in block.EnumIndexBlocks (
                            Params.FSBlock.ClusterSpace, cluster_size_of_this_part,
                            PartitionClusterSize ) )
                        {
                            ProcessIndexEntries ( idxblk.EnumEntries () );
                        }
                    }
                }
                catch
                {
                    // If I can't parse the index blocks, just ignore it !!
                }

                this.LeavePausableSection ();

                // The percentage is taken before the counter is incremented, so after the first
                // record it reports 0.
                SetupPercent ( ( uint ) ( 100.0 * process_counter / __SectorsOfMFTRecordsWithIndexBlocks.Count ) );
                process_counter++;
            }
        }

        /// <summary>
        /// Places every directory item collected by AddRelation. Items that already have a Parent
        /// are skipped, because an earlier RecursiveAddWithParents call placed them as an ancestor.
        /// Direct children of the root go under RootDirectory, and all others go through the
        /// ancestor recursion.
        /// </summary>
        private void BuildDirectoryTree ( FSBlockBuilderParameters Params )
        {
            SetupActionAndIncrement ( StringsHelper.GetResource ( "NTFSBlockBuilder_BuildingDirectoryTree" ) );
            var directory_count = ( uint ) __MFTRefsByDirItem.Keys.Count;
            uint work_counter = 0;

            foreach ( var Item in __MFTRefsByDirItem.Keys )
            {
                if ( IsStopping )
                {
                    break;
                }

                EnterPausableSection ();

                try
                {
                    if ( null == Item.Parent )
                    {
                        if ( ( ( ulong ) Item.FSDependedTag & NetFSConstants.NTFS_MFT_REF_MASK ) == 5UL )
                        {
                            // If I should add item here, I'm so afraid of the
                            // error condition that the MFT structure got changed
                            // and there may be more than one directory items having
                            // the same property ( root MFT reference ) !!
                            // 
                            // so, skip this item !!
                            continue;
                        }

                        if ( ( ( ulong ) Item.FSDependedParentTag & NetFSConstants.NTFS_MFT_REF_MASK ) == 5UL )
                        {
                            // Add root subdirectory
                            Params.FSBlock.AddItem ( Item,
                                Params.FSBlock.RootDirectory );
                        }
                        else
                        {
                            RecursiveAddWithParents ( Params.FSBlock, Item );
                        }
                    }

                }
                finally
                {
                    this.LeavePausableSection ();
                }

                SetupPercent ( ( uint )( work_counter * 100 / directory_count ) );
                work_counter++;
            }
        }

        /// <summary>
        /// Must run after BuildDirectoryTree, because a parent is found only among directories that
        /// are already placed. A masked reference of 5 means RootDirectory, a directory found by
        /// its tag is used next, and anything else goes to LostDirectory.
        /// </summary>
        private void BuildFileRelations ( FSBlockBuilderParameters Params )
        {
            SetupActionAndIncrement ( StringsHelper.GetResource ( "NTFSBlockBuilder_BuildingFileRelations" ) );
            var file_count = ( uint ) __FileItems.Keys.Count;
            uint work_counter = 0;

            foreach ( var vfe in __FileItems.Keys )
            {
                if ( IsStopping )
                {
                    break;
                }

                EnterPausableSection ();

                try
                {
                    ulong MFTRef = ( ulong ) vfe.FSDependedParentTag;

                    FSDirectoryItem parent_dir_item = Params.FSBlock.LostDirectory;
                    if ( ( MFTRef & NetFSConstants.NTFS_MFT_REF_MASK ) == 5UL )
                    {
                        parent_dir_item = Params.FSBlock.RootDirectory;
                    }
                    else
                    {
                        var existed_parent = Params.FSBlock.DirectoryItemByFSDependedTag ( MFTRef );
                        if ( existed_parent != null )
                        {
                            parent_dir_item = existed_parent;
                        }
                    }

                    Params.FSBlock.AddItem ( vfe, parent_dir_item );
                    SetupPercent ( ( uint )( work_counter * 100 / file_count ) );
                    work_counter++;
                }
                finally
                {
                    this.LeavePausableSection ();
                }
            }

            SetupPercent ( 100 );
        }

        /// <summary>
        /// A stop requested during the MFT scan still lets the cluster-size choice and
        /// InitClusterSpace run, because the first IsStopping check comes after them.
        /// </summary>
        protected override void BuilderThreadProc ( FSBlockBuilderParameters Params )
        {
            // 先扫描MFT记录，并搜集相关信息，比如簇的尺寸的统计特性等
            ProcessMFTEntries ( Params );

            // 在分析了NTFS内的簇的尺寸统计特性后，推荐一个尺寸，或者使用用户所
            // 指定的簇的尺寸，然后开始构建分区簇空间
            var cluster_size = DeterminePreferredClusterSize ( Params );

            // 对于ClusterSpace的配置要放在读取MFT记录以后才可以进行，
            // 因为要先把ClusterSize计算出来
            Params.FSBlock.InitClusterSpace ( cluster_size );

            if ( IsStopping )
            {
                return;
            }

            // 解析索引节点
            ProcessINDXBlocks ( Params );

            if ( IsStopping )
            {
                return;
            }

            // 开始构建平面文件树
            BuildDirectoryTree ( Params );

            if ( IsStopping )
            {
                return;
            }

            // 开始添加文件到树形结构
            BuildFileRelations ( Params );
        }

        /// <summary>
        /// Dictionary key used to match a file by parent reference and exact name only, ignoring
        /// size and dates, so "a.txt" and "a.txt:x" are different keys. The Item property can be
        /// changed so that one instance can serve as a lookup probe; the keys stored in
        /// __UnknownSizedFiles are never changed after insertion, which keeps their hash codes
        /// stable.
        /// </summary>
        internal class UniqueFileItem
        {
            FSFileItem __Item;

            public UniqueFileItem ( FSFileItem Item )
            {
                __Item = Item;
            }

            #region Overrides of System.Object
            public override bool Equals ( object obj )
            {
                UniqueFileItem t = ( UniqueFileItem ) obj;

                ulong otherParentMftRef = ( ulong ) t.Item.FSDependedParentTag;
                var thisParentMftRef = ( ulong ) __Item.FSDependedParentTag;

                return otherParentMftRef == thisParentMftRef && t.Item.Name == __Item.Name;
            }

            /// <summary>
            /// XOR of the parent tag hash and the name hash, with 0 used for a null tag or name.
            /// </summary>
            public override int GetHashCode ()
            {
                int parent_hash = __Item.FSDependedParentTag == null ? 0 : __Item.FSDependedParentTag.GetHashCode ();
                int name_hash = __Item.Name == null ? 0 : __Item.Name.GetHashCode ();
                return parent_hash ^ name_hash;
            }
            #endregion

            #region Properties

            public FSFileItem Item
            {
                get { return __Item; }
                set { __Item = value; }
            }
            #endregion
        }

        /**
         * Some comparison operations
         * 
         * 1) In the case of Hash Table, the Equals(object) is important
         *    because it may need to compare objects to avoid collision 
         *    
         * 2) In the case of hash dictionary comparison,
         *    the comparison order is parent MFT ref, item name
         * 
         */

    }
}

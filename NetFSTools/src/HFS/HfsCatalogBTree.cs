using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using NetFSTools.HFS.DataStructures;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;

namespace NetFSTools.HFS
{
    /// <summary>
    /// The catalog file: a B-tree of folder, file and thread records keyed by parent CNID and name.
    /// See also Apple HFS. Technote 1150. HFS Plus Volume Format.
    /// </summary>
    public class HfsCatalogBTree
    {
        /// <summary>
        /// Parent CNID of the root folder's record; the root folder itself is CNID 2.
        /// </summary>
        private const uint ROOT_PARENT_ID = 1;

        private readonly IClusterSpace __Space;
        private readonly BtHeaderRec __HeaderRecord;
        private readonly HfsType __Type;
        private readonly uint __BlockSize;
        private readonly Type __KeyType;
        private readonly Type __FolderType;
        private readonly Type __FileType;

        public HfsExtentOverflowBTree ExtentsOverflowTree { get; }

        /// <param name="treeSpace">The catalog file in 512-byte sectors.</param>
        /// <param name="blockSize">Allocation block size, to tell when a file needs overflow extents.</param>
        public HfsCatalogBTree(IClusterSpace treeSpace, HfsType type, HfsExtentOverflowBTree extentsOverflowTree, uint blockSize)
        {
            __Space = treeSpace ?? throw new ArgumentNullException("treeSpace", "HFSCatalogBTree c-tor. TreeSpace is null.");
            ExtentsOverflowTree = extentsOverflowTree ?? throw new ArgumentNullException("extentsOverflowTree", "HFSCatalogBTree c-tor. Overflow tree is null.");

            // Node 0 is the header node; its header record follows the 14-byte node descriptor.
            Segment headerNode = new Segment(__Space.ClusterSize);
            __Space.ReadClusters(0, 1, headerNode);
            __HeaderRecord = (BtHeaderRec)CustomMarshaler.PtrToStructure(headerNode, typeof(BtHeaderRec), 14);

            __Type = type;
            __BlockSize = blockSize;
            bool hfs = type == HfsType.Hfs;
            __KeyType = hfs ? typeof(HfsCatalogKey) : typeof(HfsPlusCatalogKey);
            __FolderType = hfs ? typeof(HfsCatalogFolder) : typeof(HfsPlusCatalogFolder);
            __FileType = hfs ? typeof(HfsCatalogFile) : typeof(HfsPlusCatalogFile);
        }

        /// <summary>
        /// The root folder's record, whose name is the volume name; null when the catalog has none.
        /// </summary>
        public HfsCatalogRecord GetRootDirectory()
        {
            return GetFolderContents(ROOT_PARENT_ID).FirstOrDefault(record => record.IsDirectory);
        }

        /// <summary>
        /// Finds the record of a descriptor (the catalog key of a record read before).
        /// </summary>
        public HfsCatalogRecord GetCatalogRecord(object descriptor)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("descriptor", "HFSCatalogBTree.GetCatalogRecord method. Descriptor is null.");
            }

            uint parentID = Convert.ToUInt32(descriptor.GetType().GetField("parentID").GetValue(descriptor));
            return GetFolderContents(parentID).FirstOrDefault(record => record.Descriptor.Equals(descriptor));
        }

        /// <summary>
        /// The folder and file records whose parent is the given folder, in key order; thread
        /// records are left out.
        /// </summary>
        public IEnumerable<HfsCatalogRecord> GetFolderContents(uint folderID)
        {
            return EnumLeafRecords(FindLeafNode(folderID))
                .SkipWhile(record => record.ParentID < folderID)
                .TakeWhile(record => record.ParentID == folderID);
        }

        /// <summary>
        /// Walks all leaf nodes and collects every folder, and the ID and name of every record.
        /// The callback gets the share of nodes walked, the folders and the records found so far.
        /// </summary>
        public HfsScanResult GetAllFoldersAndIds(CancellationToken token, Action<float, int, int> progress)
        {
            HfsScanResult result = new HfsScanResult();
            foreach (HfsCatalogRecord record in EnumLeafRecords(__HeaderRecord.firstLeafNode, progress, result))
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }
                if (record.IsDirectory)
                {
                    result.AddFolder(record);
                }
                result.AddEntity(record.ID, record.Name);
            }
            result.DistinctAndSort();
            return result;
        }

        /// <summary>
        /// Reads a node; nodes are nodeSize bytes, numbered from the start of the catalog file.
        /// </summary>
        public Segment ReadNode(uint nodeNumber)
        {
            Segment nodeData = new Segment((int)__HeaderRecord.nodeSize);
            __Space.ReadClusters((ulong)nodeNumber * __HeaderRecord.nodeSize / __Space.ClusterSize, __HeaderRecord.nodeSize / __Space.ClusterSize, nodeData);
            return nodeData;
        }

        /// <summary>
        /// Descends from the root node to the leaf that holds the first key with this parent ID:
        /// in each index node it follows the last record whose parent ID is smaller, or the first.
        /// Returns 0 for an empty tree.
        /// </summary>
        private uint FindLeafNode(uint parentID)
        {
            uint nodeNumber = __HeaderRecord.rootNode;
            for (int level = 0; level < __HeaderRecord.treeDepth && nodeNumber != 0; level++)
            {
                Segment nodeData = ReadNode(nodeNumber);
                BtNodeDescriptor nodeDescriptor = (BtNodeDescriptor)CustomMarshaler.PtrToStructure(nodeData, typeof(BtNodeDescriptor));
                if (nodeDescriptor.kind != HfsConstants.BT_INDEX_NODE)
                {
                    break;
                }

                uint child = 0;
                foreach (int offset in ReadRecordOffsets(nodeData, nodeDescriptor))
                {
                    object key = CustomMarshaler.PtrToStructure(nodeData, __KeyType, offset);
                    if (child != 0 && Convert.ToUInt32(__KeyType.GetField("parentID").GetValue(key)) >= parentID)
                    {
                        break;
                    }
                    child = (uint)CustomMarshaler.ReadInt32(nodeData.Data, offset + CustomMarshaler.SizeOf(key));
                }
                nodeNumber = child;
            }
            return nodeNumber;
        }

        /// <summary>
        /// The folder and file records of the leaf nodes from startNode on, following the forward
        /// links.
        /// </summary>
        private IEnumerable<HfsCatalogRecord> EnumLeafRecords(uint startNode, Action<float, int, int> progress = null, HfsScanResult found = null)
        {
            HashSet<uint> visitedNodes = new HashSet<uint>();
            for (uint nodeNumber = startNode; nodeNumber != 0 && visitedNodes.Add(nodeNumber);)
            {
                Segment nodeData = ReadNode(nodeNumber);
                BtNodeDescriptor nodeDescriptor = (BtNodeDescriptor)CustomMarshaler.PtrToStructure(nodeData, typeof(BtNodeDescriptor));
                if (nodeDescriptor.kind != HfsConstants.BT_LEAF_NODE)
                {
                    yield break;
                }

                foreach (int offset in ReadRecordOffsets(nodeData, nodeDescriptor))
                {
                    HfsCatalogRecord record = ParseRecord(nodeData, offset);
                    if (record != null)
                    {
                        yield return record;
                    }
                }

                progress?.Invoke((float)visitedNodes.Count / Math.Max(1, __HeaderRecord.totalNodes), found?.Folders.Count ?? 0, found?.Entities.Count ?? 0);
                nodeNumber = nodeDescriptor.fLink;
            }
        }

        /// <summary>
        /// Record offsets are stored from the end of the node backwards, one 16-bit word per record.
        /// </summary>
        private IEnumerable<int> ReadRecordOffsets(Segment nodeData, BtNodeDescriptor nodeDescriptor)
        {
            for (int i = 0; i < nodeDescriptor.numRecords; i++)
            {
                yield return (ushort)CustomMarshaler.ReadInt16(nodeData.Data, __HeaderRecord.nodeSize - 2 * (i + 1));
            }
        }

        /// <summary>
        /// Decodes a leaf record after its key; thread records give null. The HFS record type is a
        /// byte, the HFS+ one a 16-bit word.
        /// </summary>
        private HfsCatalogRecord ParseRecord(Segment nodeData, int offset)
        {
            object key = CustomMarshaler.PtrToStructure(nodeData, __KeyType, offset);
            int recordOffset = offset + CustomMarshaler.SizeOf(key);
            short recordType = CustomMarshaler.ReadInt16(nodeData.Data, recordOffset);
            if (__Type == HfsType.Hfs)
            {
                recordType >>= 8;
            }

            switch (recordType)
            {
                case 1:
                    return HfsCatalogRecord.ParseFolder(CustomMarshaler.PtrToStructure(nodeData, __FolderType, recordOffset), key);
                case 2:
                    return HfsCatalogRecord.ParseFile(CustomMarshaler.PtrToStructure(nodeData, __FileType, recordOffset), key, __BlockSize, ExtentsOverflowTree);
                default:
                    return null;
            }
        }
    }
}

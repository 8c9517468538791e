using System;
using NetFSTools.HFS.DataStructures;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;
using System.Collections.Generic;
using Common;

namespace NetFSTools.HFS
{
    /// <summary>
    /// See also Apple HFS. Technote 1150. HFS Plus Volume Format. Link: https://developer.apple.com/library/content/technotes/tn/tn1150.html
    /// </summary>
    public class HfsExtentOverflowBTree
    {
        private IClusterSpace __Space;
        private BtHeaderRec __HeaderRecord;
        private HfsType __Type;

        public IClusterSpace Space { get { return __Space; } }

        public HfsExtentOverflowBTree(IClusterSpace treeSpace, HfsType type)
        {
            __Space = treeSpace ?? throw new ArgumentNullException("treeSpace", "HFSExtentsOverflowBTree c-tor. TreeSpace is null.");

            // First read node is the header node. See also HFSCatalogBTree constructor.
            Segment headerNode = new Segment(__Space.ClusterSize);
            __Space.ReadClusters(0, 1, headerNode);

            // The header record follows the 14-byte node descriptor. Only one cluster was read, so
            // the record has to fit within ClusterSize bytes.
            __HeaderRecord = (BtHeaderRec)CustomMarshaler.PtrToStructure(headerNode, typeof(BtHeaderRec), 14);
            __Type = type;
        }


        /// <summary>
        /// We use this method to find all but the first 8 extents record of a particular file's
        /// data fork.
        /// </summary>
        /// <param name="fileID">CNID of file's catalog record</param>
        public ExtentList GetAdditionalDataStream(UInt32 fileID)
        {
            if (fileID < 2)
            {
                throw new ArgumentException("HFSExtentOverflowBTree.GetAdditionalDataStream method. fileID cannot be less than 2.");
            }
            ExtentList retVal = new ExtentList();
            switch (__Type)
            {
                case HfsType.Hfs:
                    foreach (KeyValuePair<UInt32, HFSExtentRecord> extent in GetAdditionalDataStream<HfsExtentKey, HFSExtentRecord>(__HeaderRecord.rootNode, fileID))
                    {
                        foreach (HfsExtentDescriptor ext in extent.Value.extents)
                        {
                            // An all-zero descriptor ends the used part of an extent record. The
                            // break leaves only this record; the next record is still read.
                            if (ext.blockCount == 0 && ext.startBlock == 0)
                            {
                                break;
                            }

                            // The first mapping starts at the key's startBlock, the file's block
                            // offset. Later mappings follow on contiguously, so later record keys
                            // are not used. E.g. key 8 with extents of 10 and 4 blocks maps VCNs
                            // 8-17 and 18-21.
                            retVal.AddMapping(retVal.Count == 0 ? extent.Key : retVal.HighestVcn + 1, ext.startBlock, ext.blockCount);
                        }
                    }
                    return retVal;
                case HfsType.HfsPlus:
                case HfsType.Hfsx:
                    foreach (KeyValuePair<UInt32, HfsPlusExtentRecord> extent in GetAdditionalDataStream<HfsPlusExtentKey, HfsPlusExtentRecord>(__HeaderRecord.rootNode, fileID))
                    {
                        foreach (HfsPlusExtentDescriptor ext in extent.Value.extents)
                        {
                            if (ext.blockCount == 0 && ext.startBlock == 0)
                            {
                                break;
                            }

                            retVal.AddMapping(retVal.Count == 0 ? extent.Key : retVal.HighestVcn + 1, ext.startBlock, ext.blockCount);
                        }
                    }
                    return retVal;
                default:
                    // An unknown type yields an empty list.
                    return retVal;
            }
        }

        private BtNodeDescriptor ReadNodeDescriptor(Segment nodeData)
        {
            if (nodeData == null)
            {
                throw new ArgumentNullException("nodeData", "HFSExtentOverflowBTree.ReadNodeDescriptor method. Segment is null.");
            }

            return (BtNodeDescriptor)CustomMarshaler.PtrToStructure(nodeData, typeof(BtNodeDescriptor));
        }

        /// <summary>
        /// Use this method to read nodes of overflow extents file.
        /// </summary>
        /// <param name="nodeNumber">Node number starting from zero.</param>
        /// <returns>Array of byte representing node.</returns>
        public Segment ReadNode(UInt32 nodeNumber)
        {
            // nodeSize is more likely greater than 512. We should use the header-read field supplied in the HFS+ VolumeHeader specification.
            UInt32 startingSector = nodeNumber * __HeaderRecord.nodeSize / __Space.ClusterSize;
            Segment nodeData = new Segment((Int32)__HeaderRecord.nodeSize);
            // Node n starts at cluster n * nodeSize / ClusterSize. With 4096-byte nodes and
            // 512-byte clusters, node 3 begins at cluster 24 and spans 8 clusters.
            __Space.ReadClusters(startingSector, __HeaderRecord.nodeSize / __Space.ClusterSize, nodeData);

            return nodeData;
        }

        private List<UInt16> ReadOffsetsToRecords(Segment nodeData)
        {
            if (nodeData == null)
            {
                throw new ArgumentNullException("nodeData", "HFSExtentOverflowBTree.ReadOffsetsToRecords method. Segment is null.");
            }

            List<UInt16> offsets = new List<UInt16>();
            BtNodeDescriptor nodeDescriptor = ReadNodeDescriptor(nodeData);
            // Record offsets are 2-byte entries stored backwards from the end of the node: record
            // 0 at nodeSize - 2, record 1 at nodeSize - 4. Scanning stops at numRecords, before
            // the 14-byte descriptor, or at the first offset outside the node, so fewer than
            // numRecords offsets may come back.
            for (int i = 0, j = __HeaderRecord.nodeSize - 2; i < nodeDescriptor.numRecords && j >= 14; i++, j -= 2)
            {
                UInt16 offset = (UInt16)CustomMarshaler.ReadInt16(nodeData.Data, j);
                if (offset < 14 || offset >= __HeaderRecord.nodeSize)
                {
                    break;
                }
                offsets.Add(offset);
            }
            return offsets;
        }

        private IEnumerable<KeyValuePair<UInt32, ExtentObject>> GetAdditionalDataStream<ExtentKey, ExtentObject>(UInt32 startNode, uint fileID)
        {
            return GetAdditionalDataStream<ExtentKey, ExtentObject>(startNode, fileID, new HashSet<UInt32>());
        }

        private IEnumerable<KeyValuePair<UInt32, ExtentObject>> GetAdditionalDataStream<ExtentKey, ExtentObject>(UInt32 startNode, uint fileID, HashSet<UInt32> visitedNodes)
        {
            // Each node is visited at most once per search, so a cycle through child pointers or
            // fLink ends the walk instead of recursing forever.
            if (!visitedNodes.Add(startNode))
            {
                yield break;
            }

            Segment nodeData = ReadNode(startNode);
            BtNodeDescriptor nodeDescriptor = ReadNodeDescriptor(nodeData);
            List<UInt16> offsets = ReadOffsetsToRecords(nodeData);

            switch (nodeDescriptor.kind)
            {
                // Index node
                case HfsConstants.BT_INDEX_NODE:
                    if (offsets.Count == 0)
                    {
                        break;
                    }
                    bool targetRecordAnalized = false;
                    ExtentKey key = (ExtentKey)CustomMarshaler.PtrToStructure(nodeData, typeof(ExtentKey), offsets[0]);
                    // lastPointedNode starts as the first child, so a first key already at or past
                    // fileID still descends into that child.
                    UInt32 lastPointedNode = Convert.ToUInt32(CustomMarshaler.ReadInt32(nodeData.Data, offsets[0] + CustomMarshaler.SizeOf(key)));
                    foreach (UInt16 offset in offsets)
                    {
                        key = (ExtentKey)CustomMarshaler.PtrToStructure(nodeData, typeof(ExtentKey), offset);
                        UInt32 pointedNode = Convert.ToUInt32(CustomMarshaler.ReadInt32(nodeData.Data, offset + CustomMarshaler.SizeOf(key)));
                        int compareResult = CompareKeys(key, fileID);

                        // Descend into the child before the first key at or past fileID. An equal
                        // key only marks where a child begins, and earlier extents of the same
                        // file can sit at the end of the previous child. The leaves then follow
                        // fLink forward to the rest.
                        if (compareResult == 1 || compareResult == 0)
                        {
                            foreach (KeyValuePair<UInt32, ExtentObject> item in GetAdditionalDataStream<ExtentKey, ExtentObject>(lastPointedNode, fileID, visitedNodes))
                            {
                                yield return item;
                            }
                            targetRecordAnalized = true;
                            break;
                        }
                        lastPointedNode = pointedNode;
                    }

                    // We skipped all of the records and have not yet analized record with target key.
                    if (!targetRecordAnalized)
                    {
                        foreach (KeyValuePair<UInt32, ExtentObject> item in GetAdditionalDataStream<ExtentKey, ExtentObject>(lastPointedNode, fileID, visitedNodes))
                        {
                            yield return item;
                        }
                    }
                    break;
                // Leaf node
                case HfsConstants.BT_LEAF_NODE:
                    bool searchComplete = false;
                    foreach (UInt16 offset in offsets)
                    {
                        key = (ExtentKey)CustomMarshaler.PtrToStructure(nodeData, typeof(ExtentKey), offset);
                        int cmpRes = CompareKeys(key, fileID);
                        if (cmpRes == 0)
                        {
                            // startBlock field is at the same offset for HFSExtentKey and HFSPlusExtentKey. It is the file offset of first block in the extent.
                            UInt32 fileOffset = Convert.ToUInt32(key.GetType().GetField("startBlock").GetValue(key));
                            // The extent record directly follows its key in the node.
                            ExtentObject extent = (ExtentObject)CustomMarshaler.PtrToStructure(nodeData, typeof(ExtentObject), offset + CustomMarshaler.SizeOf(key));
                            yield return new KeyValuePair<uint, ExtentObject>(fileOffset, extent);
                        }
                        else if (cmpRes == 1)
                        {
                            // Keys are sorted, so the first greater key ends the search here and
                            // in every later leaf.
                            searchComplete = true;
                            break;
                        }
                    }
                    // Matches can continue into the next leaf; an fLink of 0 marks the last leaf.
                    if (!searchComplete && nodeDescriptor.fLink != 0)
                    {
                        foreach (KeyValuePair<uint, ExtentObject> item in GetAdditionalDataStream<ExtentKey, ExtentObject>(nodeDescriptor.fLink, fileID, visitedNodes))
                        {
                            yield return item;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// This method is used to compare keys only by FileID and ForkType fields.
        /// Result: +1 if originalKey comes after fileID in overflow extents file.
        ///          0 if fileID is equal to fileID field of originalKey.
        ///         -1 if originalKey comes before fileID in overflow extents file.
        /// </summary>
        /// <typeparam name="ExtentKey">Extent key type. Either HFSExtentKey or HFSPlusExtentKey.</typeparam>
        /// <param name="originalKey">Key from file system structure. HFSExtentKey or HFSPlusExtentKey</param>
        /// <param name="fileID">CNID</param>
        private int CompareKeys<ExtentKey>(ExtentKey originalKey, uint fileID)
        {
            // "fileID" is offset 2 (bytes), "forkType" is offset 8 (bytes) for HFSExtentKey and HFSPlusExtentKey
            UInt32 keyFileID = Convert.ToUInt32(originalKey.GetType().GetField("fileID").GetValue(originalKey));
            // A matching fileID with a nonzero forkType sorts after the data fork, so only
            // data-fork records (forkType 0) compare equal. Key types must declare public fields
            // named fileID and forkType; otherwise GetField returns null and this call throws.
            if (keyFileID == fileID && Convert.ToByte(originalKey.GetType().GetField("forkType").GetValue(originalKey)) != 0)
            {
                return 1;
            }
            if (keyFileID < fileID)
            {
                return -1;
            }
            else if(keyFileID == fileID)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }
    }
}

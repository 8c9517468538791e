/*
 * Enumerates the index entries stored in a non-resident index allocation. The transport's extents
 * map the attribute onto volume clusters, the mapped space is read as consecutive blocks of
 * indexBlockSize bytes, and NTFSIndexBlock parses each block, fixes it up and splits it into
 * entries. Both enumerations are lazy, so reading happens only as entries are consumed, and a bad
 * block throws mid-enumeration.
 */
using Common;
using System.Collections.Generic;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Представляет непосредственное содержимое атрибута $INDEX_ALLOCATION
    /// Этот атрибут указывает на консолидированные индексные ноды, которые образуют b-tree
    /// </summary>
    public sealed class NtfsIndexBlockAttr 
    {
        private readonly ExtentList __ExtentList;

        public NtfsIndexBlockAttr(NtfsNonResidentTransport transport)
        {
            // Only the extent list is kept; the transport is not used afterwards.
            this.__ExtentList = transport.Extents;
        }

        private IEnumerable<NTFSIndexBlock> EnumIndexBlocks(IClusterSpace volumeSpace, uint indexBlockSize, uint sectorSize)
        {

            ClusterLinearizer linear = new ClusterLinearizer(new Space.MappedClusterSpace(volumeSpace, this.__ExtentList));

            foreach(var seg in linear.ReadAllByBlocks(indexBlockSize))
            {
                yield return new NTFSIndexBlock(seg, sectorSize);
            }
        }
        public IEnumerable<NTFSIndexEntry> EnumEntries(IClusterSpace volumeSpace, uint indexBlockSize, uint sectorSize)
        {
            foreach (var indBlock in this.EnumIndexBlocks(volumeSpace, indexBlockSize, sectorSize))
            {
                foreach(NTFSIndexEntry entry in indBlock.EnumEntries())
                {
                    yield return entry;
                }
            }
        }
    }
}

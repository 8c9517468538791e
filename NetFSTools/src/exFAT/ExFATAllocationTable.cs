/*
 * Follows exFAT cluster chains through the FAT and returns them as an ExtentList. Each link
 * becomes a one-cluster mapping, numbered from 2-based cluster numbers down to zero-based
 * data-region indexes, and an abort at any step returns an empty list. GetNextCluster reads one
 * FAT entry per call by loading the cluster that holds it.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.exFAT
{
    public class ExFATAllocationTable
    {
        private readonly IClusterSpace __FATSpace;

        public ExFATAllocationTable(IClusterSpace fatSpace)
        {
            __FATSpace = fatSpace ?? throw new ArgumentNullException();
        }

        public ExtentList GetChainForCluster(uint currentCluster, FSFileAbortToken abortHelper)
        {
            if (currentCluster < 2)
                throw new ArgumentException("start cluster for chain should be >= 2");

            if (abortHelper.IsAborted)
                return new ExtentList();

            uint nextCluster = 0;
            ExtentList clusterChain = new ExtentList();
            // Cluster numbers start at 2, so subtracting 2 maps the first cluster to data-region
            // index 0. It is recorded at file position 0.
            clusterChain.AddMapping(0, currentCluster - 2, 1);
            UInt32 i = 1;
            // Values at or above 0xFFFFFFF7 are the bad-cluster and end-of-chain markers, so the
            // chain ends there. A free entry (0) also ends it.
            while ((nextCluster = GetNextCluster(currentCluster)) < 0xFFFFFFF7)
            {
                if (nextCluster == 0)
                    break;
                
                // An abort partway through discards what has been collected rather than returning
                // a partial chain.
                if (abortHelper.IsAborted)
                    return new ExtentList();
                
                clusterChain.AddMapping(i++, nextCluster - 2, 1);
                currentCluster = nextCluster;
            }

            return clusterChain;
        }

        private uint GetNextCluster(uint currentCluster)
        {
            // Each FAT entry is 4 bytes, so entries are located in 512-byte units. Cluster 200
            // gives byte 800: unit 1, offset 288.
            uint FATSector = currentCluster * 4 / 512;
            uint FATOffset =  currentCluster * 4 % 512;

            Segment segment = new Segment(__FATSpace.ClusterSize);
            __FATSpace.ReadClusters(FATSector, 1, segment);
            
            return (uint) Marshal.ReadInt32(segment.Data, (int) FATOffset);
        }
    }
}

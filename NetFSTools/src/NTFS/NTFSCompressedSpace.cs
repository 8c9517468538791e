using Common;
using NetFSTools.Space;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Cluster space over an NTFS compressed stream: each compression block is either read raw,
    /// decompressed through the native helper, or returned as zeroes past the initialized size.
    /// </summary>
    public class NTFSCompressedSpace : MappedClusterSpace
    {        
        private uint __CompressionBlockClusters; /// Number of clusters in a compression block
        private uint __CompressionBlockSize;     /// Size, in bytes, of a compression block
        /// <summary>
        /// The cluster count per block is a power of two, so with 16 clusters the mask is 15, and
        /// curCluster &amp; ~15 gives the block start while curCluster &amp; 15 gives the offset
        /// inside it.
        /// </summary>
        private uint __CompressionBlockMask;     /// Compression block mask (number of clusters per block - 1, for "quick" divide/remainder)        
        /// <summary>
        /// One buffer of a whole decompressed block is reused by every read, so concurrent reads on
        /// the same instance would share it.
        /// </summary>
        private Segment __TmpOutBuffer;          /// Working buffer
        private UInt64 __InitializedClusters;    /// Initialized clusters (if beyond this point, then reads should be just zero returned. It reduces a lot the size of compressed files)

        /// <summary>
        /// Tag of the extents that pad a compression block
        /// </summary>
        private const ulong CompressionPaddingTag = 0xFFFFFFFFFFFFFFFEUL;

        /// <summary>
        /// Decompress a NTFS compression block
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="destSize"></param>
        /// <param name="cbStart"></param>
        /// <param name="cbSize"></param>
        /// <returns>0 if OK</returns>
        [DllImport("LLHelpers.dll", EntryPoint = "NTFSDecompress", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int NTFSDecompress(IntPtr dest, uint destSize, IntPtr cbStart, uint cbSize);


        /// <summary>
        /// Creates a new NTFSCompressedSpace instance
        /// </summary>
        /// <param name="targetSpace">The base IClusterSpace source of the decompressed space.</param>
        /// <param name="mapping">The extents to map</param>
        /// <param name="compressionUnit">Clusters in a compression unit, as log 2</param>
        /// <param name="initializedSize">Initialized size, in bytes</param>
        public NTFSCompressedSpace(IClusterSpace targetSpace, ExtentList mapping, byte compressionUnit, UInt64 initializedSize)
            : base(targetSpace, mapping)
        {
            // Initialize constants
            __CompressionBlockClusters = (uint)(1 << compressionUnit);
            // With compressionUnit 4 and 4096-byte clusters, a block is 16 clusters and 65536
            // bytes.
            __CompressionBlockSize = __CompressionBlockClusters * targetSpace.ClusterSize;            
            __CompressionBlockMask = __CompressionBlockClusters - 1;

            // Create the output buffer
            __TmpOutBuffer = new Segment(__CompressionBlockSize);

            // Initialized size is in bytes, and we convert it to clusters, rounding up
            __InitializedClusters = initializedSize / targetSpace.ClusterSize;
            // Rounding up counts a partly written last cluster as initialized; 5000 bytes with
            // 4096-byte clusters gives 2 clusters.
            if (initializedSize % targetSpace.ClusterSize != 0)
                __InitializedClusters++;
        }



        //
        // From the startIndex, finds the next compression padding extent
        //
        private Extent FindCompressionPaddingExtent(int startIndex)
        {
            for (int i = startIndex; i < Mapping.Count; i++)
            {
                Extent e = Mapping[i];
                if (e.Tag == CompressionPaddingTag)
                    return e;
            }

            return null;
        }



        /// <summary>
        /// Returns the number of compressed clusters for a given VCN, or returns -1 if VCN does not map
        /// to a cluster, or zero if it is in a non-compressed area.
        /// </summary>
        /// <param name="blockStartCluster"></param>
        /// <returns></returns>
        private Int64 GetCompressedClusters(UInt64 blockStartCluster)
        {
            // Search the extent, and detect the problems
            int i = Mapping.MappingIndexFor(blockStartCluster);
            // A negative result lets ReadClusters raise an access violation for an unmapped
            // cluster.
            if (i < 0)
                return -1;

            Extent startExtent = Mapping[i];

            // If the extent found is itself padding, then report zero compressed clusters
            if (startExtent.Tag == CompressionPaddingTag)
                return 0;

            // If there is no padding extent after this one, clearly the rest is not compressed
            Extent paddingExtent = FindCompressionPaddingExtent(i + 1);
            // Only a padding extent following the data marks a block as compressed; without one
            // the block is read raw.
            if (paddingExtent == null)
                return 0;

            // We calculate the offset from start in clusters...
            ulong clustersFromStart = blockStartCluster - startExtent.Vcn;

            // Calculate the size in clusters from this compression extent...
            ulong compressedClusters = paddingExtent.Vcn - startExtent.Vcn - clustersFromStart;


            // If this is shorter than the compression block we're aiming for, and there is a nice padding at the end (aligning to the cluster), then we're done...
            if (compressedClusters < __CompressionBlockClusters && ((compressedClusters + paddingExtent.Length) & __CompressionBlockMask) == 0)
            {
                // If this block falls beyond the initialized data part, return zero...
                if (blockStartCluster+compressedClusters <= __InitializedClusters)
                    return (Int64)compressedClusters;

                return 0;
            }

            // The padding extent is too far away..., so we return zero
            return 0;
        }


        /// <summary>
        /// Reads clusters from this space
        /// </summary>
        /// <param name="startCluster"></param>
        /// <param name="clusterCount"></param>
        /// <param name="destination"></param>
        public override void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            SpaceException.AssertParameters(this, startCluster, clusterCount, destination);

            // Initialize reading
            UInt32 clusterSize = ClusterSize;
            ulong curCluster = startCluster;
            
            int mappingIndex = Mapping.MappingIndexFor(curCluster);
            
            uint destinationOffset = 0;
            while(clusterCount>0)
            {
                uint thisClusterCount;
                uint thisReadSize;

                // Get the number of compressed clusters of this compression block
                Int64 compressedClusters = GetCompressedClusters(curCluster & ~__CompressionBlockMask);

                if (compressedClusters<0)
                {
                    // The exception reports the whole requested range, not only the cluster that
                    // failed to map.
                    throw new SpaceAccessViolationException(startCluster, clusterCount, ClusterCount);
                }

                if (compressedClusters > 0)
                {                    
                    // Read the compressed cluster...                    
                    uint numBytesRead = (uint)(compressedClusters * clusterSize);

                    Segment readData = new Segment(numBytesRead);
                    // Reading starts at the block start, since the compressed data always begins
                    // there even when the request starts mid-block.
                    base.ReadClusters(curCluster & ~__CompressionBlockMask, (uint)compressedClusters, readData);

                    // The native call always decompresses into a full block size buffer; any
                    // nonzero return becomes an NTFSException.
                    int decompressResult = NTFSDecompress(__TmpOutBuffer.Data, __CompressionBlockSize, readData.Data, numBytesRead);
                    if (decompressResult != 0)
                    {
                        throw new NTFSException(Str.Get("NTFSException_DecompressionFailed"));
                    }

                    // Offset of the requested cluster inside the decompressed block, used to skip
                    // the leading clusters of the block.
                    ulong decompressionOffset = curCluster & __CompressionBlockMask;

                    // How much data do we need to copy?
                    thisClusterCount = (uint)(__CompressionBlockClusters - decompressionOffset);
                    // A read that ends inside the block copies only the requested clusters.
                    if (thisClusterCount > clusterCount)
                        thisClusterCount = clusterCount;                    

                    thisReadSize = thisClusterCount * clusterSize;
                    destination.FillFrom(__TmpOutBuffer, (uint)decompressionOffset * clusterSize, destinationOffset, thisReadSize);                    
                }
                else
                {
                    // Uncompressed reads stop at the end of the current block, so each pass
                    // stays within one block.
                    thisClusterCount = Math.Min(__CompressionBlockClusters - (uint)(curCluster & __CompressionBlockMask), clusterCount);
                    thisReadSize = thisClusterCount * clusterSize;

                    int zeroClusters;
                    // Completely outside initialized data? We just return zeroes
                    if (curCluster + thisClusterCount <= __InitializedClusters)                        
                    {
                        zeroClusters = 0;
                    }
                    else
                    {                        
                        // Clusters from the initialized end onward are zeroed, not read; starting
                        // at cluster 14 with 4 clusters and 16 initialized gives 2 zero clusters.
                        zeroClusters = (int)Math.Min(curCluster + thisClusterCount - __InitializedClusters, thisClusterCount);
                    }                    

                    // Fill from the disk
                    uint nonZeroClusters = (uint)((ulong)thisClusterCount - (ulong)zeroClusters);
                    // Initialized clusters are read first, so the zero fill below always follows
                    // them in the destination.
                    if(nonZeroClusters>0) 
                        base.ReadClusters(curCluster, nonZeroClusters, destination.Slice(destinationOffset));

                    // Fill with zero        
                    if (zeroClusters>0)
                    {
                        uint zeroOffset = destinationOffset + (nonZeroClusters * clusterSize);
                        uint numZeroBytes = ((uint)zeroClusters) * clusterSize;
                        destination.FillZero(zeroOffset, numZeroBytes);
                    }
                }

                // Continue machinery
                clusterCount -= thisClusterCount;
                curCluster += thisClusterCount;
                destinationOffset += thisReadSize;
            }                               
        }        
    }
}

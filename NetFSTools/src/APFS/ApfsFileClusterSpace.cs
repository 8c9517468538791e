/*
 * Reads a file's clusters through its mapped extent list, passing each read to the volume with
 * decryption on and the crypto id for the first requested block.
 */
using NetFSTools.APFS.Exception;
using Common;
using NetFSTools.Space;

namespace NetFSTools.APFS
{
    public class ApfsFileClusterSpace : MappedClusterSpace
    {
        private readonly ApfsVolume __Volume;

        public ApfsFileClusterSpace(ApfsVolume volume, ExtentList mapping) : base(volume.Space, mapping)
        {
            __Volume = volume;
        }

        protected override void ReadClustersInternal(ulong startCluster, Extent currentExtent, uint clusterCount, Segment destination)
        {
            if (!(currentExtent is ApfsExtent apfsExtent))
            {
                throw new ApfsValidationException();
            }

            // The crypto id moves forward by startCluster minus the extent's Tag; Tag 500,
            // CryptoId 900 and startCluster 503 give 903. A failed read or decryption throws
            // IOException.
            if (!__Volume.ReadBlocks(destination, startCluster, clusterCount, true, apfsExtent.CryptoId + (startCluster - apfsExtent.Tag)))
            {
                throw new System.IO.IOException("Failed to read or decrypt file blocks.");
            }
        }
    }
}

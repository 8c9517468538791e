/*
 * Reads clusters straight into a managed byte array by pinning it and wrapping the pinned memory
 * in a Segment for a single ReadClusters call.
 */
using System;
using Common;

namespace NetFSTools.Space
{
    public static class ClusterSpaceHelpers
    {
        public static unsafe void ReadClusters(IClusterSpace space, ulong startCluster, uint clusterCount, byte[] destination)
        {
            // An empty array makes indexing element 0 throw before any read happens.
            fixed (byte* ptr = &destination[0])
            {
                Segment dest = new Segment(new IntPtr(ptr), (uint)destination.Length, false);
                try
                {
                    space.ReadClusters(startCluster, clusterCount, dest);
                }
                finally
                {
                    GC.SuppressFinalize(dest);
                }
            }
        }
    }
}

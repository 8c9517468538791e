/*
 * Lets callers read clusters straight into a managed byte array rather than a Segment.
 */
namespace NetFSTools
{
    public static class ClusterSpaceHelpers
    {
        public static void ReadClusters(Common.IClusterSpace space, ulong startCluster, uint clusterCount, byte[] destination)
        {
            unsafe
            {
                // Pins the array so the raw pointer stays valid while the space writes into it; an
                // empty array throws here on destination[0].
                fixed (byte* destinationPointer = &destination[0])
                {
                    Common.Segment destSegment = new Common.Segment((System.IntPtr)destinationPointer, (uint)destination.Length, false);
                    try
                    {
                        space.ReadClusters(startCluster, clusterCount, destSegment, true);
                    } //-- try
                    finally
                    {
                        // The wrapper's finalizer is suppressed whether the read succeeds or
                        // throws.
                        System.GC.SuppressFinalize(destSegment);
                    } //-- finally
                } //-- fixed
            } //-- unsafe
        }

    }
}

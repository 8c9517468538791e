/*
 * Presents one logical volume as a read-only cluster space built from regions of the group's
 * physical volumes. Create maps each segment to a bounded region of the physical volume named by
 * its first stripe, and joins several regions with StrippedSpace. Reads, sizes and
 * relative-to-absolute mapping go to that assembled space. GetAbsoluteSector() computes the disk
 * sector where the volume's first extent begins. Writing is not supported.
 */
using Common;
using NetFSTools.LVM.Structures;
using NetFSTools.Space;
using System.Collections.Generic;
using System.Linq;

namespace NetFSTools.LVM
{
    internal class LVMLogicalVolumeReadable : IClusterSpace
    {
        /// <summary>
        /// Readables for every physical volume of the group, looked up by name.
        /// </summary>
        readonly IReadOnlyList<LVMPhysicalVolumeReadable> __PhysicalVolumeReadables;
        readonly LogicalVolume __LogicalVolume;
        /// <summary>
        /// Start sector of the whole container record, the base for GetAbsoluteSector().
        /// </summary>
        readonly ulong __PhysicalVolumeStartSector;
        readonly ulong __ExtentSizeInSectors;
        /// <summary>
        /// The assembled space that every read goes through.
        /// </summary>
        readonly IClusterSpace __Readable;

        public uint ClusterSize => __Readable.ClusterSize;
        public ulong ClusterCount => __Readable.ClusterCount;

        private LVMLogicalVolumeReadable(IReadOnlyList<LVMPhysicalVolumeReadable> physicalVolumeReadables, LogicalVolume logicalVolume, ulong physicalVolumeStartSector,ulong extentSizeInSectors,IClusterSpace readable)
        {
            __PhysicalVolumeReadables = physicalVolumeReadables;
            __LogicalVolume = logicalVolume;
            __PhysicalVolumeStartSector = physicalVolumeStartSector;
            __ExtentSizeInSectors = extentSizeInSectors;
            __Readable = readable;
        }

        /// <summary>
        /// Uses only the first stripe of the first segment. Example: container start 2048, that
        /// volume's StartExtentInSectors 2048, StartExtent 2 and 8192 sectors per extent give 2048
        /// + 2048 + 16384 = 20480.
        /// </summary>
        public ulong GetAbsoluteSector()
        {
            /*
             *             N
             * S = ( SUM ( S  ) ) + ( ( E - 1 ) * SECTORS_PER_EXTENT ) + O
             *            n=1    n                               mda
             *
             * where
             *
             * S = sector on disk to write to.
             * n = stripe count.
             * S = sectors of stripe n on disk. [0].
             *  n
             * E = extent number to write to.
             * O = offset in sectors of metadata area (128 if header size is 128 bytes and sector size is 512).
             *  mda
             * 
             * [0] - these will be the same for almost all Red Hat metadata.
             */

            var partInfo = GetPhysicalVolumeStartSectors(__LogicalVolume, __PhysicalVolumeReadables);
            var relativeClusters = __LogicalVolume.Segments.First().Stripes.First().StartExtent * __ExtentSizeInSectors;
            return __PhysicalVolumeStartSector + partInfo + relativeClusters;
        }

        public static LVMLogicalVolumeReadable Create(IReadOnlyList<LVMPhysicalVolumeReadable> physicalVolumeReadables, LogicalVolume logicalVolume, ulong physicalVolumeStartSector,ulong extentSizeInSectors)
            => new LVMLogicalVolumeReadable(physicalVolumeReadables, logicalVolume, physicalVolumeStartSector, extentSizeInSectors, AssembleReadable(logicalVolume, physicalVolumeReadables));

        /// <summary>
        /// Segments are mapped in order. A non-linear segment throws NotImplementedException, which
        /// GetFileSystems catches. With no segments, First throws.
        /// </summary>
        private static IClusterSpace AssembleReadable(LogicalVolume logicalVolume, IReadOnlyList<LVMPhysicalVolumeReadable> physicalVolumeReadables)
        {
            List<IClusterSpace> clusterSpaces =
                logicalVolume.Segments.Select(segment =>
                {
                    if (segment.AllSegmentsLinear())
                        return ReadableFromStripe(segment.Stripes.First(), segment, physicalVolumeReadables);
                    throw new System.NotImplementedException("Non-linear segments are not supported yet");
                }).ToList();

            if (clusterSpaces.Count <= 1) //The conversion in StrippedSpace causes significant slow-down to the file system reading performance. So, ignore it, then there is only 1 segment.
                return clusterSpaces.First();

            // Regions are passed in segment order.
            return new StrippedSpace(clusterSpaces);
        }

        private static IClusterSpace ReadableFromStripe(
            LogicalVolumeStripe stripe,
            LogicalVolumeSegment segment,
            IReadOnlyList<LVMPhysicalVolumeReadable> physicalVolumeReadables)
        {
            // Assuming that all extents are the same size
            uint stripesInSegmentCount = segment.StripeCount; //For most of partition is 1.

            // Throws PhysicalVolumeNotFoundException when no readable has the stripe's volume
            // name.
            LVMPhysicalVolumeReadable physicalVolumeReadable = physicalVolumeReadables.FirstOrDefault(pv => pv.PhysicalVolume.Name == stripe.PhysicalVolumeName) ??
                                                               throw new Exceptions.PhysicalVolumeNotFoundException(stripe.PhysicalVolumeName);

            // Example: with 8192 sectors per extent, StartExtent 2, ExtentCount 10 and one stripe,
            // the region starts at 16384 and spans 81920 sectors of the physical volume.
            ulong stripeStartSector = stripe.StartExtent * physicalVolumeReadable.ExtentSizeInSectors;
            ulong stripeSizeInSectors = segment.ExtentCount * physicalVolumeReadable.ExtentSizeInSectors / stripesInSegmentCount;
            return new BoundedClusterSpace(physicalVolumeReadable, stripeStartSector, stripeSizeInSectors);
        }

        /// <summary>
        /// Returns the named volume's StartExtentInSectors, the offset added in
        /// GetAbsoluteSector(). Throws if the first stripe's volume is not among the readables.
        /// </summary>
        private static ulong GetPhysicalVolumeStartSectors(LogicalVolume logicalVolume, IReadOnlyList<LVMPhysicalVolumeReadable> physicalVolumeReadables)
        {
            string physicalVolumeName = logicalVolume.Segments.First().Stripes.First().PhysicalVolumeName;

            LVMPhysicalVolumeReadable physicalVolumeReadable =
                physicalVolumeReadables.FirstOrDefault(pv => pv.PhysicalVolume.Name == physicalVolumeName) ??
                throw new Exceptions.PhysicalVolumeNotFoundException(physicalVolumeName);

            return physicalVolumeReadable.PhysicalVolume.StartExtentInSectors;
        }
        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination) => __Readable.ReadClusters(startCluster, clusterCount, destination);
        /// <summary>
        /// Writing always throws NotImplementedException.
        /// </summary>
        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite) => throw new System.NotImplementedException();
        /// <summary>
        /// Maps through the assembled space, unlike the parameterless overload above.
        /// </summary>
        public long GetAbsoluteSector(long relativeSector) => __Readable.GetAbsoluteSector(relativeSector);
    }

}

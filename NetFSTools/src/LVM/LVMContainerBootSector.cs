/*
 * Parses one LVM physical volume label and the volume group metadata it points to. Create reads
 * the label sector, checks its signature, then reads the physical volume header and extension that
 * follow it. It finds where the physical volume starts from the label's own sector number, then
 * follows the first metadata area to its first raw location, which holds the group text.
 * FindBootSectorLBA is a separate probe that looks for a label within a few sectors. Format checks
 * fail with PartitionException.
 */
using Common;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using NetFSTools.LVM.Structures;
using NetFSTools.Space;

namespace NetFSTools.LVM
{
    internal class LVMContainerBootSector
    {
        /// <summary>
        /// Byte size used for the label buffer, for structure reads and for the label probe's slice
        /// step.
        /// </summary>
        public const int LVM_SECTOR_SIZE = 512;
        /// <summary>
        /// Number of sectors probed for a label by FindBootSectorLBA.
        /// </summary>
        private const int PV_LABEL_HEADER_LOCATION_SECTOR_COUNT = 4;

        /// <summary>
        /// Holds the name passed to Create, unchanged.
        /// </summary>
        public readonly string MbrOrGptLabel;
        /// <summary>
        /// LBA where the label was read; StartSector is where the physical volume itself begins.
        /// </summary>
        public readonly ulong BootSectorLBA;
        public readonly ulong StartSector;
        /// <summary>
        /// Device size of this physical volume as listed in the group metadata.
        /// </summary>
        public readonly ulong SectorCount;
        public readonly (PVLabelHeader, PVHeader, PVHeaderExtension) PVHeaders;
        public readonly VolumeGroup VolumeGroup;

        private LVMContainerBootSector(
            string mbrOrGptLabel,
            ulong bootSectorLBA,
            ulong startSector,
            ulong sectorCount,
            (PVLabelHeader, PVHeader, PVHeaderExtension) pvHeaders,
            VolumeGroup volumeGroup
            )
        {
            MbrOrGptLabel = mbrOrGptLabel;
            BootSectorLBA = bootSectorLBA;
            StartSector = startSector;
            SectorCount = sectorCount;
            PVHeaders = pvHeaders;
            VolumeGroup = volumeGroup;
        }

        /// <summary>
        /// startingSector must be the sector that holds the label.
        /// </summary>
        public static LVMContainerBootSector Create(IClusterSpace space, ulong startingSector, string containerName)
        {
            Segment buffer = new Segment(LVM_SECTOR_SIZE);
            space.ReadClusters(startingSector, 1, buffer);

            int offset = 0;
            // Load and verify label header
            PVLabelHeader pvLabelHeader = Marshal.PtrToStructure<PVLabelHeader>(buffer.Data);
            if (pvLabelHeader.SignatureString != "LABELONE")
            {
                throw new PartitionException(Str.Get("FileRecovery_LVM_Invalid"));
            }
            // The header and extension follow the label header back to back, and each advances
            // offset by its own parsed size.
            offset += Marshal.SizeOf<PVLabelHeader>();

            // Load PV header (physical volume header)
            PVHeader pvHeader = new PVHeader(buffer.Slice((ulong)offset));
            offset += pvHeader.SizeInBytes;

            // Load PV header extension
            PVHeaderExtension pvHeaderExtension = new PVHeaderExtension(buffer.Slice((ulong)offset));
            offset += pvHeaderExtension.SizeInBytes;


            // Example: a label found at LBA 2049 whose header says it is sector 1 of its volume
            // gives a volume start of 2048.
            ulong shiftedStartSector = GetShiftedStartSector(startingSector, pvLabelHeader);
            // Metadata offsets are relative to the volume start, so reads go through a space
            // rebased there that runs to the end of the underlying space.
            IClusterSpace boundaryReadable = new BoundedClusterSpace(space, shiftedStartSector, space.ClusterCount - shiftedStartSector);
            
            MetadataAreaHeader? metadataArea = FindMetadataAreaHeader(boundaryReadable, pvHeader);

            if(!metadataArea.HasValue)
            {
                throw new PartitionException(Str.Get("FileRecovery_LVM_InvalidMetadataArea"));
            }
            
            // A metadata area with no raw locations holds no group text.
            if (metadataArea.Value.RawLocationDescriptors.Count <= 0)
            {
                throw new PartitionException(Str.Get("FileRecovery_LVM_VolumeGroupIsNotExist", startingSector));
            }

            VolumeGroup volumeGroup;
            // Any failure while locating, bounding or parsing the group text is reported as an
            // empty group.
            try
            {
                volumeGroup = FindVolumeGroupSection(boundaryReadable, metadataArea.Value).VolumeGroup;
            }
            catch
            {
                throw new PartitionException(Str.Get("FileRecovery_LVM_EmptyVolumeGroup", startingSector));
            }

            // The physical volume entry whose Id without dashes equals this label's UUID supplies
            // the size; First throws if none matches.
            ulong sectorCount = volumeGroup.PhysicalVolumes.First(pv => pv.IdWithoutDashes == pvHeader.UUID).DeviceSizeInSectors;
            
            return new LVMContainerBootSector(
                containerName,
                startingSector,
                shiftedStartSector,
                sectorCount,
                (pvLabelHeader, pvHeader, pvHeaderExtension),
                volumeGroup
            );
        }
        
        private static ulong GetShiftedStartSector(ulong pvLabelHeaderLBA, PVLabelHeader pvLabelHeader)
        {
            // This is a ulong subtraction, so the label's sector number is taken to be no larger
            // than its LBA.
            return pvLabelHeaderLBA - pvLabelHeader.SectorNumber;
        }

        /// <summary>
        /// Allocates sectorsCount * LVM_SECTOR_SIZE bytes, reads that many clusters and hands the
        /// buffer to transform.
        /// </summary>
        private static T ReadStructure<T>(IClusterSpace readable, ulong startSector, uint sectorsCount, Func<Segment, T> transform)
        {
            Segment buffer = new Segment(sectorsCount * LVM_SECTOR_SIZE);
            readable.ReadClusters(startSector, sectorsCount, buffer);
            return transform(buffer);
        }

        private static MetadataAreaHeader? FindMetadataAreaHeader(IClusterSpace readable,PVHeader pvHeader)
        {
            // Only the first metadata area descriptor is used, and integer division turns its byte
            // offset into a sector. Example: offset 4096 with 512-byte clusters gives sector 8.
            ulong absoluteOffsetInBytes = pvHeader.MetadataAreaDescriptors.First().StartOffsetInBytes;
            ulong metadataStartSector = absoluteOffsetInBytes / readable.ClusterSize;

            MetadataAreaHeader metadataAreaHeader = ReadStructure(readable, metadataStartSector, 1, buffer => new MetadataAreaHeader(buffer));
            // Returns null when the header lacks the fixed signature; Create turns that null into
            // an exception.
            if (metadataAreaHeader.Signature != " LVM2 x[5A%r0N*>")
                return null;

            return metadataAreaHeader;
        }

        private static VolumeGroupSection FindVolumeGroupSection(IClusterSpace readable, MetadataAreaHeader metadataAreaHeader)
        {
            DataAreaDescriptor dataAreaDescriptor = metadataAreaHeader.RawLocationDescriptors[0].DataDescriptor;
            // The raw location offset is relative to the metadata area start. Example: an area at
            // 4096 and a location at 1024, with 512-byte clusters, give sector (4096 + 1024) / 512
            // = 10.
            ulong vgStartSector = (metadataAreaHeader.StartOffsetInBytes + dataAreaDescriptor.StartOffsetInBytes) / readable.ClusterSize;
            ulong metadataSizeInBytes = dataAreaDescriptor.SizeInBytes;
            // The size must fit in an int, because it is passed to VolumeGroupSection.Create as an
            // int.
            if (metadataSizeInBytes > int.MaxValue)
            {
                throw new PartitionException(Str.Get("FileRecovery_LVM_InvalidMetadataArea"));
            }
            // Rounded up to whole clusters: 1500 bytes with 512-byte clusters reads 3.
            uint metadataSizeInSectors = (uint)Math.Ceiling((double)metadataSizeInBytes / readable.ClusterSize);
            // The start is tested first, so the subtraction in the size test cannot wrap around.
            if (vgStartSector >= readable.ClusterCount || metadataSizeInSectors > readable.ClusterCount - vgStartSector)
            {
                throw new PartitionException(Str.Get("FileRecovery_LVM_InvalidMetadataArea"));
            }
            
            // The parser gets the exact byte size, not the rounded-up buffer length.
            return ReadStructure(
                readable,
                vgStartSector,
                metadataSizeInSectors,
                buffer => VolumeGroupSection.Create(buffer, (int)metadataSizeInBytes)
            );
        }

        /// <summary>
        /// Reads PV_LABEL_HEADER_LOCATION_SECTOR_COUNT clusters from startSector and tests a slice
        /// at each LVM_SECTOR_SIZE step. Returns startSector plus the index of the first slice that
        /// holds a valid label, or null when none of them does.
        /// </summary>
        public static ulong? FindBootSectorLBA(IClusterSpace space, ulong startSector)
        {
            uint clusterSize = space.ClusterSize;
            LVMContainerBootSectorValidator vld = new LVMContainerBootSectorValidator();
            Segment buffer = new Segment(clusterSize * PV_LABEL_HEADER_LOCATION_SECTOR_COUNT);
            space.ReadClusters(startSector, PV_LABEL_HEADER_LOCATION_SECTOR_COUNT, buffer);
            
            for (int i = 0; i < PV_LABEL_HEADER_LOCATION_SECTOR_COUNT; ++i)
            {
                uint tagValue = 0;
                Segment destination = buffer.Slice((ulong)(i * LVM_SECTOR_SIZE));
                // A null context is passed because the validator only looks at the signature.
                EStructureValidationStatus statusValidation = vld.Validate(destination, null, ref tagValue);
                if (statusValidation == EStructureValidationStatus.Valid)
                    return startSector + (uint)i;
            }
            return null;
        }
    }
}

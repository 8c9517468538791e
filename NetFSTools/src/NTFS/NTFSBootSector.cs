using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// NTFS boot sector (the first 512 bytes of the volume), read through NTFS_BOOT_SECTOR.
    /// </summary>
    public class NTFSBootSector
    {
        /// <summary>
        /// "NTFS    " read as a little-endian 64-bit number.
        /// </summary>
        private const ulong NTFS_OEM_ID = 0x202020205346544EUL;

        private const ushort END_OF_SECTOR_MARKER = 0xAA55;

        private readonly NTFS_BOOT_SECTOR __BootSector;

        /// <summary>
        /// Reads the boot sector from the start of the segment.
        /// </summary>
        /// <param name="data">At least 512 bytes holding the boot sector.</param>
        /// <exception cref="NTFSException">The segment holds no NTFS boot sector.</exception>
        public NTFSBootSector(Segment data)
        {
            if (!IsNTFSBootSector(data))
            {
                throw new NTFSException(Str.Get("NTFSException_InvalidBootSector"));
            }
            __BootSector = Read(data);
        }

        private static NTFS_BOOT_SECTOR Read(Segment data) => (NTFS_BOOT_SECTOR)Marshal.PtrToStructure(data.Data, typeof(NTFS_BOOT_SECTOR));

        /// <summary>
        /// Tells whether the segment starts with an NTFS boot sector: the OEM id, the end marker,
        /// a power-of-two sector size of 256 to 4096 bytes, a power-of-two cluster and record sizes.
        /// </summary>
        public static bool IsNTFSBootSector(Segment data)
        {
            if (data == null || data.Size < 512)
            {
                return false;
            }
            NTFS_BOOT_SECTOR bs = Read(data);
            ushort bps = bs.bpb.bytes_per_sector;
            byte spc = bs.bpb.sectors_per_cluster;
            return bs.oem_id == NTFS_OEM_ID && bs.end_of_sector_marker == END_OF_SECTOR_MARKER
                && bps >= 256 && bps <= 4096 && (bps & (bps - 1)) == 0
                && spc != 0 && (spc & (spc - 1)) == 0
                && IsValidRecordSize(bs.clusters_per_mft_record) && IsValidRecordSize(bs.clusters_per_index_record);
        }

        /// <summary>
        /// A positive value counts clusters (a power of two); a negative value -n means 2^n bytes.
        /// </summary>
        private static bool IsValidRecordSize(sbyte value)
        {
            return value > 0 ? (value & (value - 1)) == 0 : value <= -9 && value >= -31;
        }

        private uint RecordSize(sbyte value)
        {
            return value > 0 ? (uint)value * ClusterSize : 1u << -value;
        }

        public uint BytesPerSector => __BootSector.bpb.bytes_per_sector;

        public uint SectorsPerCluster => __BootSector.bpb.sectors_per_cluster;

        /// <summary>
        /// Cluster size in bytes.
        /// </summary>
        public uint ClusterSize => BytesPerSector * SectorsPerCluster;

        public ulong NumberOfSectors => __BootSector.number_of_sectors;

        /// <summary>
        /// First cluster of $MFT.
        /// </summary>
        public ulong MFTlcn => __BootSector.mft_lcn;

        /// <summary>
        /// First cluster of $MFTMirr.
        /// </summary>
        public ulong MFTMirrLcn => __BootSector.mftmirr_lcn;

        /// <summary>
        /// MFT record size in bytes.
        /// </summary>
        public uint MFTRecordSize => RecordSize(__BootSector.clusters_per_mft_record);

        /// <summary>
        /// Index (INDX) record size in bytes.
        /// </summary>
        public uint IndexRecordSize => RecordSize(__BootSector.clusters_per_index_record);

        public ulong VolumeSerialNumber => __BootSector.volume_serial_number;
    }
}

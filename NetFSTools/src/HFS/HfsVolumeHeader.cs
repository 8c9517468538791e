/*
 * Recognizes and parses an HFS, HFS+ or HFSX volume header held in a segment. The static methods
 * read big-endian fields at fixed offsets and apply sanity checks to classify a segment. The
 * constructor marshals the full header structure for the detected variant and computes the volume
 * size in 512-byte sectors. It also turns the header's extents for the catalog, extents overflow,
 * allocation, attributes and startup files into ExtentList objects through ExtentListFromHeader.
 * All values are read once in the constructor; the properties only return them.
 */
using Common;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;
using System;

namespace NetFSTools.HFS
{
    public class HfsVolumeHeader
    {
        private HfsType __HFSType;
        private long __NumberOfSectors;
        private uint __BlockSize;
        private ushort __Version;
        private ushort __FirstAllocationBlock;
        private ExtentList __CatalogFile;
        private ExtentList __ExtentsOverflowFile;
        private ExtentList __AllocationFile;
        private ExtentList __AttributesFile;
        private ExtentList __StartupFile;

        /// <summary>
        /// Assigned only for HFS+ and HFSX; for a classic HFS header it keeps its default value.
        /// </summary>
        private HfsPlusVolumeHeaderFields __NativeFields;

        /// <summary>
        /// Maps the signature and version words to a FileSystemType: HFS+ needs version 4 and HFSX
        /// version 5, or the result is Unknown. The classic signature is accepted without looking
        /// at the version word, and any other signature gives Unknown.
        /// </summary>
        public static FileSystemType GetPartitionType(Segment seg)
        {
            if (seg == null)
            {
                throw new ArgumentNullException("GetPartitionType method. seg segment is null.");
            }

            System.Int16 signature = CustomMarshaler.ReadInt16(seg.Data);

            System.Int16 version = CustomMarshaler.ReadInt16(seg.Data, 2);

            if (signature == HfsPlusNativeWrapper.kHFSPlusSigWord)
            {
                if (version != 4)
                {
                    return FileSystemType.Unknown;
                }
                return FileSystemType.HFS.HFSPlus;
            }
            else if (signature == HfsPlusNativeWrapper.kHFSXSigWord)
            {
                if (version != 5)
                {
                    return FileSystemType.Unknown;
                }
                return FileSystemType.HFS.HFSX;
            }
            else if (signature != HfsNativeWrapper.HFS_SIGNATURE)
            {
                return FileSystemType.Unknown;
            }
            return FileSystemType.HFS.HFSOld;
        }

        /// <summary>
        /// Reads the classic header's signature word, the 32-bit creation time at byte 2 and the
        /// 32-bit block size at byte 20, all big-endian, and passes them to the checks below.
        /// </summary>
        public static bool IsHFSVolumeHeader(Segment seg)
        {
            if (seg == null)
            {
                throw new ArgumentNullException("IsHFSVolumeHeader method. Segment is null.");
            }
            ushort signature = (ushort)CustomMarshaler.ReadInt16(seg.Data);
            uint createTime = (uint)CustomMarshaler.ReadInt32(seg.Data, 2);
            uint blockSize = (uint)CustomMarshaler.ReadInt32(seg.Data, 20);
            return IsHFSVolumeHeader(signature, createTime, blockSize);
        }

        /// <summary>
        /// All three must hold: the classic signature, a non-zero creation time, and a block size
        /// divisible by 512. A block size of 0 also passes.
        /// </summary>
        public static bool IsHFSVolumeHeader(ushort signature, uint createTime, uint blockSize)
        {
            if (signature != HfsNativeWrapper.HFS_SIGNATURE)
            {
                return false;
            }
            if (createTime == 0)
            {
                return false;
            }
            if (blockSize % 512 != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gathers the signature, the version, total blocks at byte 44, free blocks at byte 48, and
        /// eight 32-bit words starting at kOffsetOfFinderInfoField.
        /// </summary>
        public static bool IsHFSPlusVolumeHeader(Segment seg)
        {
            if (seg == null)
            {
                throw new ArgumentNullException("IsHFSVolumeHeader method. Segment is null.");
            }
            ushort signature = (ushort)CustomMarshaler.ReadInt16(seg.Data);
            ushort version = (ushort)CustomMarshaler.ReadInt16(seg.Data, 2);
            uint totalblocks = (uint)CustomMarshaler.ReadInt32(seg.Data, 44);
            uint freeblocks = (uint)CustomMarshaler.ReadInt32(seg.Data, 48);
            uint[] finderInfo = new uint[8];
            for (int i = 0; i < 8; i++)
            {
                finderInfo[i] = (uint)CustomMarshaler.ReadInt32(seg.Data, HfsPlusNativeWrapper.kOffsetOfFinderInfoField + 4 * i);
            }
            return IsHFSPlusVolumeHeader(signature, version, totalblocks, freeblocks, finderInfo);
        }

        /// <summary>
        /// The version must match the signature (4 for HFS+, 5 for HFSX), free blocks may not
        /// exceed total blocks, and the first finder-info word must equal the fourth or the sixth.
        /// Example: 7,0,0,7,0,0,0,0 passes; 7,0,0,1,0,2,0,0 fails.
        /// </summary>
        public static bool IsHFSPlusVolumeHeader(ushort signature, ushort version, uint totalblocks, uint freeblocks, uint[] finderInfo)
        {
            switch (signature)
            {
                case HfsPlusNativeWrapper.kHFSPlusSigWord:
                    if (version != 4)
                    {
                        return false;
                    }
                    break;
                case HfsPlusNativeWrapper.kHFSXSigWord:
                    if (version != 5)
                    {
                        return false;
                    }
                    break;
                default:
                    return false;
            }
            if (totalblocks < freeblocks)
            {
                return false;
            }
            if (finderInfo[0] != finderInfo[3] && finderInfo[0] != finderInfo[5])
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// GetHfsType throws for an unknown signature, so a constructed header always has one of
        /// the three types.
        /// </summary>
        public HfsVolumeHeader(Segment seg)
        {
            __HFSType = HfsHelper.GetHfsType(seg);
            if (__HFSType == HfsType.HfsPlus || __HFSType == HfsType.Hfsx)
            {
                HfsPlusVolumeHeaderFields headerFields = (HfsPlusVolumeHeaderFields)CustomMarshaler.PtrToStructure(seg, typeof(HfsPlusVolumeHeaderFields));
                __NativeFields = headerFields;
                // totalBlocks is widened to long before the multiply. Example: blockSize 4096 and
                // totalBlocks 1000 give 1000 * 8 = 8000 sectors.
                __NumberOfSectors = headerFields.totalBlocks * (long)(headerFields.blockSize / 512);
                __BlockSize = headerFields.blockSize;
                __Version = headerFields.version;
                // No allocation-start offset is applied on this path; the extent lists use plain
                // block-to-sector scaling.
                __FirstAllocationBlock = 0;
                __CatalogFile = ExtentListFromHeader.Get(headerFields.catalogFile, __BlockSize);
                __ExtentsOverflowFile = ExtentListFromHeader.Get(headerFields.extentsFile, __BlockSize);
                __AllocationFile = ExtentListFromHeader.Get(headerFields.allocationFile, __BlockSize);
                __AttributesFile = ExtentListFromHeader.Get(headerFields.attributesFile, __BlockSize);
                __StartupFile = ExtentListFromHeader.Get(headerFields.startupFile, __BlockSize);

                return;
            }

            if (__HFSType == HfsType.Hfs)
            {
                HfsVolumeHeaderFields headerFields = (HfsVolumeHeaderFields)CustomMarshaler.PtrToStructure(seg, typeof(HfsVolumeHeaderFields));
                // One extra block is counted when firstAllocationBlock is non-zero. Example:
                // blockSize 1024, totalBlocks 500 and firstAllocationBlock 3 give (500 + 1) * 2 =
                // 1002 sectors.
                __NumberOfSectors = (headerFields.totalBlocks + (headerFields.firstAllocationBlock > 0 ? 1 : 0)) * (long)(headerFields.blockSize / 512);
                __BlockSize = headerFields.blockSize;
                __Version = 0;
                __FirstAllocationBlock = headerFields.firstAllocationBlock;
                // Extent starts here are shifted by firstAllocationBlock, which is added after the
                // scaling to sectors.
                __CatalogFile = ExtentListFromHeader.Get(headerFields.catalogFile, __BlockSize, __FirstAllocationBlock);
                __ExtentsOverflowFile = ExtentListFromHeader.Get(headerFields.extentsOverflowFile, __BlockSize, __FirstAllocationBlock);
                // The allocation file comes from volumeBitmapFirstBlock with a fixed length, and
                // the attributes and startup lists are left empty.
                __AllocationFile = ExtentListFromHeader.Get(headerFields.volumeBitmapFirstBlock);
                __AttributesFile = new ExtentList();
                __StartupFile = new ExtentList();
            }
        }

        public HfsPlusVolumeHeaderFields NativeFields
        {
            get
            {
                return __NativeFields;
            }
        }

        public HfsType HFSType
        {
            get
            {
                return __HFSType;
            }
        }

        public long NumberOfSectors
        {
            get
            {
                return __NumberOfSectors;
            }
        }

        public uint BlockSize
        {
            get
            {
                return __BlockSize;
            }
        }

        public ushort Version
        {
            get
            {
                return __Version;
            }
        }

        public ushort FirstAllocationBlock
        {
            get
            {
                return __FirstAllocationBlock;
            }
        }

        public ExtentList CatalogFile
        {
            get
            {
                return __CatalogFile;
            }
        }

        public ExtentList ExtentsOverflowFile
        {
            get
            {
                return __ExtentsOverflowFile;
            }
        }

        public ExtentList AllocationFile
        {
            get
            {
                return __AllocationFile;
            }
        }

        public ExtentList AttributesFile
        {
            get
            {
                return __AttributesFile;
            }
        }

        public ExtentList StartupFile
        {
            get
            {
                return __StartupFile;
            }
        }
    }
}

/*
 * Reads the volume header from a Segment and exposes its geometry and the extent lists of the
 * special files. The static methods look only at the 16-bit signature at offset 0 and the version
 * at offset 2. They decide whether the bytes are HFS, HFS+ or HFSX. The constructor chooses the
 * struct layout from the signature alone. It then fills the common fields, converting the native
 * extent descriptors through ExtentListFromHeader with the volume block size.
 */
using System;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;
using Common;

namespace NetFSTools.HFS
{
    public class HFSVolumeHeader
    {
        const short HFSPlusSignature = 0x482B;
        const short HFSPlusVersion = 4;
        const short HFSXSignature = 0x4858;
        const short HFSXVersion = 5;
        const short HFSSignature = 0x4244;

        HFSType __HFSType;
        long __NumberOfSectors;
        uint __BlockSize;
        ushort __Version;
        ushort __FirstAllocationBlock;
        ExtentList __CatalogFile;
        ExtentList __ExtentsOverflowFile;
        ExtentList __AllocationFile;
        ExtentList __AttributesFile;
        ExtentList __StartupFile;
        HFSPlusVolumeHeaderFields __NativeFields;

        /// <summary>
        /// HFS+ and HFSX are recognised only with their matching version constant, so an HFS+
        /// signature with version 5 gives UNKPartition. Classic HFS is accepted with any version
        /// value.
        /// </summary>
        public static EPartitionType GetPartitionType(Segment seg)
        {
            if (seg == null)
                throw new ArgumentNullException("GetPartitionType method. Segment is null.");
            short signature = CustomMarshaler.ReadInt16(seg.Data, 0);
            short version = CustomMarshaler.ReadInt16(seg.Data, 2);
            if (signature == HFSPlusSignature)
            {
                if (version == HFSPlusVersion)
                    return EPartitionType.HFSPlusPartition;
                else
                    return EPartitionType.UNKPartition;
            }
            if (signature == HFSXSignature)
            {
                if (version == HFSXVersion)
                    return EPartitionType.HFSXPartition;
                else
                    return EPartitionType.UNKPartition;
            }
            if (signature == HFSSignature)
                return EPartitionType.HFSPartition;
            return EPartitionType.UNKPartition;
        }

        public static bool IsHFSVolumeHeader(Segment seg)
        {
            if (seg == null)
                throw new ArgumentNullException("IsHFSVolumeHeader method. Segment is null.");
            short signature = CustomMarshaler.ReadInt16(seg.Data, 0);
            short version = CustomMarshaler.ReadInt16(seg.Data, 2);

            return IsHFSVolumeHeader(signature, version);
        }

        /// <summary>
        /// This uses the same rules as GetPartitionType but returns a bool, so the two methods must
        /// be changed together to stay consistent.
        /// </summary>
        public static bool IsHFSVolumeHeader(short signature, short version)
        {
            if (signature == HFSPlusSignature)
            {
                if (version == HFSPlusVersion)
                    return true;
                else
                    return false;
            }
            if (signature == HFSXSignature)
            {
                if (version == HFSXVersion)
                    return true;
                else
                    return false;
            }
            if (signature == HFSSignature)
                return true;
            return false;
        }

        public HFSVolumeHeader(Segment seg)
        {
            if (seg == null)
                throw new ArgumentNullException("HFSVolumeHeader c-tor. Segment is null.");
            short signature = CustomMarshaler.ReadInt16(seg.Data, 0);
            // Every signature other than the two HFS+ variants falls to HFS, unknown ones
            // included. The bytes are then parsed in the classic layout without any check, so
            // IsHFSVolumeHeader is the test that tells the formats apart.
            switch (signature)
            {
                case HFSPlusSignature:
                    __HFSType = HFS.HFSType.HFSPlus;
                    break;
                case HFSXSignature:
                    __HFSType = HFS.HFSType.HFSX;
                    break;
                default:
                    __HFSType = HFS.HFSType.HFS;
                    break;
            }

            if (__HFSType == HFSType.HFSPlus ||
                __HFSType == HFSType.HFSX)
            {
                HFSPlusVolumeHeaderFields nativeFields = (HFSPlusVolumeHeaderFields)
                    CustomMarshaler.PtrToStructure(seg, typeof(HFSPlusVolumeHeaderFields));
                // NativeFields is assigned only in this branch, so for classic HFS it keeps its
                // default value.
                __NativeFields = nativeFields;
                // Counts 512-byte sectors. The cast to long comes before the multiply so that the
                // product is not limited to 32 bits. For example, 1000 blocks of 4096 bytes give
                // 1000 * 8 = 8000 sectors.
                __NumberOfSectors = (long)nativeFields.totalBlocks * (nativeFields.blockSize / 512);
                __BlockSize = nativeFields.blockSize;
                __Version = nativeFields.version;
                // HFS+ extents are already counted from the start of the volume, so no block
                // offset is needed.
                __FirstAllocationBlock = 0;
                __CatalogFile = ExtentListFromHeader.Get(nativeFields.catalogFile, __BlockSize);
                __ExtentsOverflowFile = ExtentListFromHeader.Get(nativeFields.extentsFile, __BlockSize);
                __AllocationFile = ExtentListFromHeader.Get(nativeFields.allocationFile, __BlockSize);
                __AttributesFile = ExtentListFromHeader.Get(nativeFields.attributesFile, __BlockSize);
                __StartupFile = ExtentListFromHeader.Get(nativeFields.startupFile, __BlockSize);
            }
            else if (__HFSType == HFSType.HFS)
            {
                HFSVolumeHeaderFields hfsNativeFields =
                    (HFSVolumeHeaderFields)CustomMarshaler.PtrToStructure(seg, typeof(HFSVolumeHeaderFields));
                // One extra block is counted when firstAllocationBlock is nonzero. For example,
                // totalBlocks 100, blockSize 1024 and firstAllocationBlock 6 give (100 + 1) * 2 =
                // 202 sectors.
                __NumberOfSectors = (hfsNativeFields.totalBlocks + (hfsNativeFields.firstAllocationBlock > 0 ? 1 : 0)) * (hfsNativeFields.blockSize / 512);
                __BlockSize = hfsNativeFields.blockSize;
                __Version = 0;
                __FirstAllocationBlock = hfsNativeFields.firstAllocationBlock;
                // Classic HFS extents are passed firstAllocationBlock as well, because their block
                // numbers are relative to that block. The bitmap, by contrast, is built from
                // volumeBitmapFirstBlock alone.
                __CatalogFile = ExtentListFromHeader.Get(hfsNativeFields.catalogFile, __BlockSize, __FirstAllocationBlock);
                __ExtentsOverflowFile = ExtentListFromHeader.Get(hfsNativeFields.extentsOverflowFile, __BlockSize, __FirstAllocationBlock);
                __AllocationFile = ExtentListFromHeader.Get(hfsNativeFields.volumeBitmapFirstBlock);
                // Classic HFS has no attributes or startup file here, so empty lists stand in and
                // callers never get null.
                __AttributesFile = new ExtentList();
                __StartupFile = new ExtentList();
            }
        }

        public HFSPlusVolumeHeaderFields NativeFields
        {
            get { return __NativeFields; }
        }

        public HFSType HFSType
        {
            get { return __HFSType; }
        }

        public Int64 NumberOfSectors
        {
            get { return __NumberOfSectors; }
        }

        public uint BlockSize
        {
            get { return __BlockSize; }
        }

        public ushort Version
        {
            get { return __Version; }
        }

        public ushort FirstAllocationBlock
        {
            get { return __FirstAllocationBlock; }
        }

        public ExtentList CatalogFile
        {
            get { return __CatalogFile; }
        }

        public ExtentList ExtentsOverflowFile
        {
            get { return __ExtentsOverflowFile; }
        }

        public ExtentList AllocationFile
        {
            get { return __AllocationFile; }
        }

        public ExtentList AttributesFile
        {
            get { return __AttributesFile; }
        }

        public ExtentList StartupFile
        {
            get { return __StartupFile; }
        }
    }
}

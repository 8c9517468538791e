/*
 * Finds catalog records by scanning raw segments for bytes that look like a catalog key followed
 * by a file or folder record, on classic HFS, HFS+ and HFSX volumes. PrepareForRecover must run
 * first: it replaces the scan result with one built from the catalog file, and ParseCatalogRecord
 * drops any found record whose entry is found there with the same name. GetDeletedEntities then
 * picks the scanner for the volume type. Each scanner pre-filters offsets with IsValidOffset and
 * IsValidKey, marshals the key, reads the record type after it and hands the rest to
 * ParseCatalogRecord. The static helpers read the volume-header cluster and identify the variant
 * from its signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using NetFSTools.HFS.DataStructures;
using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;

namespace NetFSTools.HFS
{
    public class HfsHelper
    {
        /// <summary>
        /// Cluster index handed to ReadClusters in GetVolumeHeaderSegment, which reads one cluster
        /// from it into a 512-byte segment.
        /// </summary>
        private const uint VOLUME_HEADER_SECTOR = 2;

        /// <summary>
        /// Record-type values that ParseCatalogRecord decodes as files. IsValidRecordType accepts
        /// exactly the four values held by this list and __DirectoryRecordTypes.
        /// </summary>
        private readonly List<Int16> __FileRecordTypes = new List<short>()
            { 512, 2 };

        private readonly List<Int16> __DirectoryRecordTypes = new List<short>()
            { 256, 1 };

        private readonly HfsExtentOverflowBTree __ExtentsOverflowTree;
        private readonly HfsFileSystem           __HfsFileSystem;
        private readonly HfsType                 __Type;

        /// <summary>
        /// Cluster size of the file system's space, passed to ParseFile for every file record.
        /// </summary>
        private readonly uint __BlockSize;

        /// <summary>
        /// Progress callback that PrepareForRecover forwards to GetAllFoldersAndIds; set it before
        /// that call to receive updates.
        /// </summary>
        public Action<float, int, int> __ScanHfsProgress;

        internal HfsHelper(HfsFileSystem hfsFileSystem)
        {
            __HfsFileSystem         = hfsFileSystem ?? throw new ArgumentNullException(nameof(hfsFileSystem));
            __Type = __HfsFileSystem.VolumeHeader.HFSType;
            __ExtentsOverflowTree = __HfsFileSystem.CatalogFile.ExtentsOverflowTree;
            __BlockSize = __HfsFileSystem.Space.ClusterSize;
            // Starts empty, so until PrepareForRecover runs, ParseCatalogRecord's lookup filters
            // nothing out.
            __ScanResult = new HfsScanResult();
        }

        private HfsScanResult __ScanResult;
        public HfsScanResult ScanResult
        {
            get => __ScanResult;
        }

        /// <summary>
        /// Empties both lists in place but keeps the same HfsScanResult instance.
        /// </summary>
        public void Clear()
        {
            if (__ScanResult != null)
            {
                __ScanResult.Entities.Clear();
                __ScanResult.Folders.Clear();
            }
        }

        /// <summary>
        /// Must run before GetDeletedEntities, because ParseCatalogRecord binary-searches the
        /// Entities list of the scan result built here; the token is passed through to that catalog
        /// scan.
        /// </summary>
        internal void PrepareForRecover(System.Threading.CancellationToken token)
        {
            Clear();
            __ScanResult = __HfsFileSystem.CatalogFile.GetAllFoldersAndIds(token, __ScanHfsProgress);
        }

        public IEnumerable<HfsCatalogRecord> GetDeletedEntities(Segment segment)
        {
            if (segment == null)
            {
                throw new ArgumentNullException(nameof(segment));
            }
            
            // Classic HFS uses the eager byte-by-byte parser. HFS+ and HFSX use the lazy iterator,
            // so for them parsing, and the scan-result lookup, happen only when the caller
            // enumerates.
            return __Type == HfsType.Hfs
                   ? ParseSegmentOldHfs(segment)
                   : ParseSegmentHfsPlus(segment);
        }

        /// <summary>
        /// Checks a marshaled key's name against its stored key length. Example: for the name
        /// "abc", a classic HFS key passes with keyLength 9 (or 0), and an HFS+/HFSX key only with
        /// keyLength 12, two bytes per character plus six.
        /// </summary>
        private bool IsValidKey(string keyName, ushort keyLength)
        {
            if (string.IsNullOrEmpty(keyName) || keyName.Length > 255)
            {
                return false;
            }

            switch (__Type)
            {
                case HfsType.Hfs:
                    if (keyLength > 0 && keyLength != keyName.Length + 6)
                    {
                        return false;
                    }
                    break;
                case HfsType.HfsPlus:
                case HfsType.Hfsx:
                    if (keyName.Contains('\0') || keyLength != (keyName.Length * 2) + 6)
                    {
                        return false;
                    }
                    break;
                default:
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Used only on the HFS+ path; the classic path relies on ParseCatalogRecord returning null
        /// for any other type.
        /// </summary>
        private static bool IsValidRecordType(short recordType)
        {
            switch (recordType)
            {
                case 1:
                case 2:
                case 256:
                case 512:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Cheap pre-filter run before a key is marshaled at offset. Classic HFS accepts every
        /// offset. HFS+/HFSX read big-endian words at offset and offset + 6 and reject the spot
        /// when the first is 0 or either exceeds 255. Example: 0x0006 and 0x0001 pass; 0x0000 or
        /// 0x0100 fail.
        /// </summary>
        private bool IsValidOffset(UInt16 offset, Segment segment)
        {
            if (__Type != HfsType.Hfs)
            {
                UInt16 maybeStartBlock   = (UInt16)CustomMarshaler.ReadInt16(segment.Data, offset);
                UInt16 maybeBlockCount   = (UInt16)CustomMarshaler.ReadInt16(segment.Data, offset + 6);
                if (maybeStartBlock == 0)
                {
                    return false;
                }

                if (maybeStartBlock > 255 || maybeBlockCount > 255)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Decodes the record body, which starts right after the key at offset + SizeOf(key), as
        /// the folder or file structure chosen by recordType, trying folder types first. Any
        /// exception or empty name yields null, and so does an unknown type, because neither list
        /// contains it.
        /// </summary>
        private HfsCatalogRecord ParseCatalogRecord<CatalogFileType, CatalogFolderType>(Segment segment, Int16 recordType, object currentKey, UInt16 offset)
        {
            HfsCatalogRecord result = null;
            try
            {
                if (__DirectoryRecordTypes.Contains(recordType))
                {
                    var folder = HfsCatalogRecord.ParseFolder((CatalogFolderType)CustomMarshaler.PtrToStructure(segment, typeof(CatalogFolderType), offset + CustomMarshaler.SizeOf(currentKey)), currentKey);
                    if (!string.IsNullOrEmpty(folder.Name))
                    {
                        result = folder;
                    }
                }
                else if (__FileRecordTypes.Contains(recordType))
                {
                    var file = HfsCatalogRecord.ParseFile((CatalogFileType)CustomMarshaler.PtrToStructure(segment, typeof(CatalogFileType), offset + CustomMarshaler.SizeOf(currentKey)), currentKey, __BlockSize, __ExtentsOverflowTree);
                    if (!string.IsNullOrEmpty(file.Name))
                    {
                        result = file;
                    }
                }
            }
            catch
            {
                return null;
            }

            if (result == null)
            {
                return null;
            }

            // The lookup needs Entities sorted in HfsCompareEntity's order. A hit whose stored
            // name equals the record's name means the record is already in the scan result, so it
            // is dropped; a hit with a different name is kept.
            var entity = new HfsCompareEntity(result.ID, result.Name);

            var index = __ScanResult.Entities.BinarySearch(entity);
            if (index >= 0)
            {
                if (result.Name.Equals(__ScanResult.Entities[index].Name))
                {
                    return null;
                }
            }

            return result;
        }

        #region oldhfs

        /// <summary>
        /// Tries every byte offset from 4 to the end of the segment and collects results into a
        /// list; a marshaling failure just moves on to the next offset.
        /// </summary>
        private IEnumerable<HfsCatalogRecord> ParseSegmentOldHfs(Segment segment)
        {
            List<HfsCatalogRecord> result = new List<HfsCatalogRecord>();
            for (UInt16 offset = 4; offset < segment.Size; offset++)
            {
                if (IsValidOffset(offset, segment))
                {
                    HfsCatalogKey key;

                    try
                    {
                        key = (HfsCatalogKey)CustomMarshaler.PtrToStructure(segment, typeof(HfsCatalogKey), offset);
                    }
                    catch(Exception) { continue; }
                    

                    if (IsValidKey(key.nodeName, key.keyLength))
                    {
                        System.Int16 recordType;
                        try
                        {
                            // The record type is the big-endian word right after the key. For
                            // HfsCatalogKey, SizeOf rounds an odd keyLength down, so keyLength 9
                            // and keyLength 8 both put it at offset + 10.
                            recordType = CustomMarshaler.ReadInt16(segment.Data, offset + CustomMarshaler.SizeOf(key));
                            // The HFS path decodes the body with the classic HFS file and folder layouts.
                            HfsCatalogRecord currentItem = ParseCatalogRecord<HfsCatalogFile, HfsCatalogFolder>(segment, recordType, key, offset);
                            if (currentItem != null)
                            {
                                result.Add(currentItem);
                            }
                        }
                        catch(Exception) { continue; }
                    }
                }
            }
            return result;
        }



        #endregion


        #region hfsplus

        /// <summary>
        /// Walks even offsets from 4 in two-byte steps. Every path through the loop, including
        /// failures and rejected record types, advances by exactly two.
        /// </summary>
        private IEnumerable<HfsCatalogRecord> ParseSegmentHfsPlus(Segment segment)
        {
            UInt16 hfsKeyOffset     = 4;

            UInt16 endPos           = (UInt16)(segment.Size - 0x1E);
            UInt16 offset           = hfsKeyOffset;

            while (offset < endPos)
            {
                HfsCatalogRecord currentItem = null;
                if (IsValidOffset(offset, segment))
                {
                    HfsPlusCatalogKey key;
                    try
                    {
                        key = (HfsPlusCatalogKey)CustomMarshaler.PtrToStructure(segment, typeof(HfsPlusCatalogKey), offset);
                    }
                    catch { offset += 2; continue; }


                    if (IsValidKey(key.nodeName, key.keyLength))
                    {
                        try
                        {
                            Int16 recordType = CustomMarshaler.ReadInt16(segment.Data, offset + CustomMarshaler.SizeOf(key));
                            // Rejecting here skips the structure marshaling for types that
                            // ParseCatalogRecord would discard anyway.
                            if (!IsValidRecordType(recordType))
                            {
                                offset += 2;
                                continue;   //skip this step and go forward
                            }
                            currentItem = ParseCatalogRecord<HfsPlusCatalogFile, HfsPlusCatalogFolder>(segment, recordType, key, offset);
                        }
                        catch { }

                        if (currentItem != null)
                        {
                            yield return currentItem;
                        }
                    }
                }

                offset += 2;
            }
        }

        #endregion

        /// <summary>
        /// Identifies the variant from the big-endian signature word at the start of the segment;
        /// any other value throws PartitionException carrying the signature.
        /// </summary>
        internal static HfsType GetHfsType(Segment segment)
        {
            if (segment == null)
            {
                throw new ArgumentNullException("HFSVolumeHeader c-tor. Segment is null.");
            }

            System.Int16 signature = CustomMarshaler.ReadInt16(segment.Data);
            switch (signature)
            {
                case HfsPlusNativeWrapper.kHFSPlusSigWord:
                    return HfsType.HfsPlus;
                case HfsPlusNativeWrapper.kHFSXSigWord:
                    return HfsType.Hfsx;
                case HfsNativeWrapper.HFS_SIGNATURE: 
                    return HfsType.Hfs;
                default:
                    throw new PartitionException(Common.Str.Get("HFS_InvalidHFSSignature", signature.ToString()));
            }
        }

        /// <summary>
        /// The returned segment starts with the signature word that GetHfsType reads.
        /// </summary>
        internal static Common.Segment GetVolumeHeaderSegment(Common.IClusterSpace space)
        {
            Segment result = new Common.Segment(512);
            space.ReadClusters(VOLUME_HEADER_SECTOR, 1, result);
            return result;
        }
    }
}

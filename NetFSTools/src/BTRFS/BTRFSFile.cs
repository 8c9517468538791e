/*
 * Maps a btrfs file's bytes onto the EXTENT_DATA items in its inode's tree, so the file can be
 * read, its used clusters listed and compression detected. IsCompressed, GetUsedClusters and
 * ReadFile each step through file offsets with a new path per step and call LookupFileExtent. That
 * call either leaves the path on the extent covering the offset or reports where the next extent
 * starts, or ulong.MaxValue when none follows; the gap up to that point is a hole. ReadFile hands
 * each extent to ReadFileExtent, which splits into inline, preallocated or sparse, regular and
 * compressed cases. The inode is resolved once in Create and shared by every lookup.
 */
using Common;
using NetFSTools.BTRFS.DataStructures;
using NetFSTools.BTRFS.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetFSTools.BTRFS
{
    public class BTRFSFile : IFsFile
    {
        /// <summary>
        /// The name entry serves as both Descriptor and Identifier, and supplies the FileSize that
        /// bounds every offset walk below.
        /// </summary>
        internal readonly BTRFSFileNameInfo FileNameInfo;
        /// <summary>
        /// Inode resolved once at creation; its number and root tree form the search key for every
        /// extent lookup.
        /// </summary>
        private readonly BTRFSInode __Inode;
        private readonly BTRFSFileSystem __FS;
        public object Descriptor => FileNameInfo;
        public object Identifier => Descriptor;
        public string SymbolicLink => null;

        private BTRFSFile(BTRFSFileNameInfo nameInfo, BTRFSInode inode, BTRFSFileSystem fileSystem)
        {
            FileNameInfo = nameInfo;
            __Inode = inode;
            __FS = fileSystem;
        }

        internal static BTRFSFile Create(BTRFSFileNameInfo nameInfo, BTRFSFileSystem fs)
        {
            // Resolves the inode from the name entry up front, so lookups do not repeat that step.
            return new BTRFSFile(nameInfo, nameInfo.GetInode(fs), fs);
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            return Enumerable.Repeat(FileNameInfo, 1);
        }

        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
        {
            // The file exposes exactly one data stream, wrapping this object.
            return Enumerable.Repeat(new BTRFSFileLinearSpace(this), 1);
        }

        public ExtentList GetMetadataClusters()
        {
            throw new NotSupportedException();
        }

        public ExtentList GetMetadataSectors(ulong startSector)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Checks if the file is compressed.
        /// </summary>
        /// <returns>
        /// True if at least one file extent is compressed, false otherwise.
        /// </returns>
        public bool IsCompressed()
        {
            // A miss jumps offset to the next extent's start; when none follows, Found is
            // ulong.MaxValue, which exceeds FileSize and ends the loop.
            for (ulong offset = 0; offset < FileNameInfo.FileSize;)
            {
                BTRFSPath path = BTRFSPath.Create();
                var lookResult = LookupFileExtent(path, offset);
                if (!lookResult.Success)
                {
                    offset = lookResult.Found;
                    continue;
                }

                BTRFSFileExtentItem fileExtent = path.GetStructure(0,
                    (Segment it) => new BTRFSFileExtentItem(it));
                
                if (fileExtent.Compression != 0) 
                    return true;
                
                // Inline extents advance by their decompressed length, others by NumBytes from the
                // item's own key offset, so a lookup that landed mid-extent still resumes at that
                // extent's end.
                offset = path.GetKey(0).Offset + (fileExtent.Type == BTRFSConstants.BTRFS_FILE_EXTENT_INLINE ? fileExtent.RamBytes : fileExtent.NumBytes);
            }
            return false;
        }

        public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
        {
            // Builds a VCN-to-cluster map; runs that are contiguous both on disk and in VCN are
            // merged into one Extent before being added. An abort stops the loop and returns what
            // was gathered so far.
            ExtentList result = new ExtentList();
            ulong logical = 0;
            ulong vcn = 0;
            Extent current_extent = null;
            uint cluster_size = __FS.Space.ClusterSize;
            while (logical < FileNameInfo.FileSize && !abortHelper.IsAborted)
            {
                BTRFSPath path = BTRFSPath.Create();
                var lookResult = LookupFileExtent(path, logical);
                if (!lookResult.Success)
                {
                    if (lookResult.Found == ulong.MaxValue) // No extent follows: with no-holes (btrfs's default) the rest of the file is a hole, as ReadFile reads it
                        break;
                    else // Found < max - a hole
                    {
                        if (current_extent != null)
                        {
                            result.AddMapping(current_extent);
                            current_extent = null;
                        }
                        ulong hole_size = lookResult.Found - logical;
                        logical += hole_size;
                        // Integer division, so a hole shorter than one cluster does not advance
                        // the VCN.
                        vcn += hole_size / cluster_size;
                        continue;
                    }
                }

                BTRFSKey key = path.GetKey(0);
                BTRFSFileExtentItem fileExtentItem = path.GetStructure<BTRFSFileExtentItem>(0,
                    (Segment it) => new BTRFSFileExtentItem(it));
                
                if (fileExtentItem.Type == BTRFSConstants.BTRFS_FILE_EXTENT_INLINE)
                {
                    ulong data_size = fileExtentItem.RamBytes;
                    logical += data_size;
                    // Rounds up: 100 inline bytes with 4096-byte clusters give 1 cluster.
                    ulong inline_cluster_count = (ulong)Math.Ceiling((float)fileExtentItem.RamBytes / (float)cluster_size);
                    if (current_extent != null)
                    {
                        result.AddMapping(current_extent);
                        current_extent = null;
                    }
                    // Inline data lives inside the leaf itself, so the mapped cluster is the one
                    // holding the bytes after the item's first 21, offset past the node header. It
                    // is added on its own, never merged.
                    result.AddMapping(vcn, __FS.MappingTree.LogicalBytenrToCluster(path.Nodes[0].Start + path.GetItem(0).Offset + 21 + BTRFSConstants.BTRFS_HEADER_SIZE), inline_cluster_count);
                    vcn += inline_cluster_count;
                    continue;
                }
                
                // Uncompressed: start at DiskBytenr plus the extent's Offset plus how far logical
                // sits past the key, so a lookup that hit a preceding item starts mid-extent.
                // Compressed: always the whole on-disk extent.
                ulong extent_start = (fileExtentItem.Compression != 0 ? fileExtentItem.DiskBytenr : fileExtentItem.DiskBytenr + fileExtentItem.Offset + logical - key.Offset);
                // Example, uncompressed: key.Offset 0, NumBytes 12288, logical 4096 gives 8192
                // remaining bytes, and with 4096-byte clusters cluster_count is 2.
                ulong extent_length = (fileExtentItem.Compression != 0 ? fileExtentItem.RamBytes : key.Offset + fileExtentItem.NumBytes - logical);
                ulong cluster_count = (fileExtentItem.Compression != 0 ? fileExtentItem.DiskNumBytes : extent_length) / cluster_size;
                ulong cluster_number = __FS.MappingTree.LogicalBytenrToCluster(extent_start);
                
                // Preallocated and zero-bytenr extents close the current run but still advance vcn
                // and logical below, leaving a VCN gap.
                if (fileExtentItem.Type == BTRFSConstants.BTRFS_FILE_EXTENT_PREALLOC || fileExtentItem.DiskBytenr == 0) // hole
                {
                    if (current_extent != null)
                    {
                        result.AddMapping(current_extent);
                        current_extent = null;
                    }
                }
                else if (current_extent != null && current_extent.Tag + current_extent.Length == cluster_number && current_extent.Vcn + current_extent.Length == vcn)
                {
                    current_extent = new Extent(current_extent.Vcn, current_extent.Tag, current_extent.Length + cluster_count);
                }
                else
                {
                    if (current_extent != null)
                        result.AddMapping(current_extent);
                    current_extent = new Extent(vcn, cluster_number, cluster_count);
                }
                vcn += cluster_count;
                logical += extent_length;
            }
            if (current_extent != null)
                result.AddMapping(current_extent);
            return result;
        }

        /// <summary>
        /// Fills dst with count bytes from file offset start, zero-filling holes, and returns the
        /// bytes produced; a failed extent read stops early with a short count.
        /// </summary>
        internal ulong? ReadFile(ulong start, uint count, Segment dst)
        {
            uint dst_cursor = 0;
            Segment local_dst = dst;
            while (dst_cursor < count)
            {
                BTRFSPath path = BTRFSPath.Create();
                var lookResult = LookupFileExtent(path, start + dst_cursor);
                if (!lookResult.Success)
                {
                    // Found is an absolute file offset; clamping it to count makes a trailing hole
                    // with Found ulong.MaxValue fill the rest. Example: start 0, count 8192,
                    // cursor 0, next extent at 4096 gives 4096 zero bytes.
                    ulong hole_size = Math.Min(lookResult.Found - start, (ulong)count) - dst_cursor;
                    local_dst.FillZero(0, (uint)hole_size);
                    dst_cursor += (uint)hole_size;
                    local_dst = dst.Slice(dst_cursor);
                    continue;
                }
                ulong? size = ReadFileExtent(path, start + dst_cursor, local_dst, count - dst_cursor);
                if (!size.HasValue)
                    break;
                dst_cursor += (uint)size.Value;
                local_dst = dst.Slice(dst_cursor);
            }
            return dst_cursor;
        }

        /// <summary>
        /// Returns Success with the path on the covering extent, or failure with Found as the next
        /// extent's file offset, or ulong.MaxValue when none follows.
        /// </summary>
        private (bool Success, ulong Found) LookupFileExtent(BTRFSPath path, ulong fileOffset)
        {
            BTRFSKey key = new BTRFSKey(__Inode.Ino, BTRFSConstants.BTRFS_EXTENT_DATA_KEY, fileOffset);
            if (__Inode.Root.SearchKey(key, path))
                return (true, 0);
            
            // The slot is that of the first key above the offset. When no item precedes it (slot 0),
            // or the item before is not one of this file's extents, NextItem looks at that key.
            if (path.Slots[0]-- == 0)
                return NextItem(path);

            BTRFSKey found = path.GetKey(0);
            if (found.ObjectId != __Inode.Ino || found.Type != BTRFSConstants.BTRFS_EXTENT_DATA_KEY)
                return NextItem(path);
            
            if (found.Type == BTRFSConstants.BTRFS_EXTENT_DATA_KEY)
            {
                BTRFSFileExtentItem fileExtent = path.GetStructure<BTRFSFileExtentItem>(0,
                    (Segment it) => new BTRFSFileExtentItem(it));
                if (fileExtent.Type == BTRFSConstants.BTRFS_FILE_EXTENT_INLINE && found.Offset != 0) 
                    throw new PartitionException($"unexpected inline extent at inode {__Inode.Ino} file offset {found.Offset}");
                
                // Inline extents are taken to cover one sector here; regular and prealloc extents
                // cover NumBytes.
                ulong len = fileExtent.Type == BTRFSConstants.BTRFS_FILE_EXTENT_INLINE ? 
                    __FS.Superblock.SectorSize : fileExtent.NumBytes;
                
                // Example: item at 0 with NumBytes 8192 covers offset 4096, so the path is left on
                // it.
                if (found.Offset + len > fileOffset)
                    return (true, 0);
            }

            return NextItem(path);
        }

        /// <summary>
        /// Moves the path one item forward, crossing into the next leaf when the slot passes the
        /// item count, and reports that item's offset only if it is still an extent of this inode.
        /// </summary>
        private (bool Success, ulong Found) NextItem(BTRFSPath path)
        {
            const ulong max = ulong.MaxValue;
            
            path.Slots[0]++;
            if (path.Slots[0] >= (long)(ulong)path.Nodes[0].Header.Nritems)
            {
                if (!path.NextLeaf())
                    return (false, max);
            }

            BTRFSKey found = path.GetKey(0);
            if (found.ObjectId != __Inode.Ino || found.Type != BTRFSConstants.BTRFS_EXTENT_DATA_KEY)
                return (false, max);
            
            return (false, found.Offset);
        }

        private ulong? ReadFileExtent(BTRFSPath path, ulong fileOffset, Segment dst, uint numBytes)
        {
            BTRFSKey key = path.GetKey(0);
            BTRFSFileExtentItem fileExtent = path.GetStructure<BTRFSFileExtentItem>(0, 
                (Segment it) => new BTRFSFileExtentItem(it));

            if (fileExtent.Compression != 0)
            {
                return ReadCompressedFileExtent(path, fileOffset, dst, fileExtent, numBytes);
            }

            if (fileExtent.Type == BTRFSConstants.BTRFS_FILE_EXTENT_INLINE)
            {
                ulong inline_item_size = path.GetItem(0).Size;
                // Rejects items too short to hold the claimed RamBytes after their first 21 bytes.
                if (inline_item_size < 21 || fileExtent.RamBytes > inline_item_size - 21)
                    return null;
                ulong inline_offset = fileOffset - key.Offset;
                ulong available = Math.Min(fileExtent.RamBytes - inline_offset, numBytes);
                var data = path.Nodes[0].Data;
                // The item's data offset is added to the node header size to index the node's
                // buffer.
                ulong offset = path.GetItem(0).Offset + 21 + BTRFSConstants.BTRFS_HEADER_SIZE + inline_offset;
                data.ReadData(offset, (uint)available, dst);
                return available;
            }

            ulong extentSize = fileExtent.NumBytes;
            // Clamps to whichever ends first, the extent or the request. Example: key.Offset 0,
            // NumBytes 8192, fileOffset 4096, numBytes 65536 gives 4096.
            ulong extentAvailable = Math.Min(key.Offset + extentSize, fileOffset + numBytes) - fileOffset;

            if (fileExtent.Type == BTRFSConstants.BTRFS_FILE_EXTENT_PREALLOC || fileExtent.DiskBytenr == 0)
            {
                // Preallocated and sparse extents read as zeros without touching disk.
                dst.FillZero(0, (uint)extentAvailable);
                return extentAvailable;
            }

            ulong dataBytenr = fileExtent.DiskBytenr + fileExtent.Offset + fileOffset - key.Offset;

            ulong total = 0;
            Segment dstRest = dst;
            // ReadData may return fewer bytes than asked, so reading repeats, passing the running
            // total as the offset and advancing the destination slice.
            while(total < extentAvailable)
            {
                total += __FS.ExtentTree.ReadData(dataBytenr, total, extentAvailable - total, dstRest);
                dstRest = dst.Slice(total);
            }
            return total > 0 ? total : null;
        }

        /// <summary>
        /// Reads a compressed file extent from its disk location and decompresses it into a destination buffer.
        /// </summary>
        /// <param name="path">The BTRFS search path to the file extent.</param>
        /// <param name="fileOffset">The logical offset within the file (start byte).</param>
        /// <param name="dst">The destination segment where decompressed data will be written.</param>
        /// <param name="fileExtent">The BTRFS file extent structure containing mapping info.</param>
        /// <param name="bytesCount">The number of bytes to read from the extent.</param>
        /// <returns>
        /// A nullable ulong:
        /// <list type="bullet">
        /// <item><description>Returns <see langword="null"/> if the extent stream type is unsupported or the entire compressed block could not be read.</description></item>
        /// <item><description>Returns the number of decompressed bytes written into <paramref name="dst"/>.</description></item>
        /// </list>
        /// </returns>
        /// <remarks>
        /// This method fully decompresses the extent's on-disk data into an intermediate buffer before copying
        /// the requested bytes to <paramref name="dst"/>. The bytes copied correspond to the relative offset calculation:
        /// <c>fileOffset - key.Offset + fileExtent.Offset</c>.
        /// </remarks>
        private ulong? ReadCompressedFileExtent(BTRFSPath path, ulong fileOffset, Segment dst, BTRFSFileExtentItem fileExtent, uint bytesCount)
       {
            byte type = fileExtent.Type;
            byte compression_type  = fileExtent.Compression;
            // Only inline and regular extents are handled; a compressed preallocated extent yields
            // null.
            if (type != BTRFSConstants.BTRFS_FILE_EXTENT_INLINE && type != BTRFSConstants.BTRFS_FILE_EXTENT_REG)
                return null;
    
            if (type == BTRFSConstants.BTRFS_FILE_EXTENT_INLINE)
            {
                // A compressed inline extent is read only from file offset 0; any other start
                // yields null.
                if (fileOffset != 0)
                    return null;
                return ReadCompressedInline(path, fileExtent, dst);
            }

            // Both sizes must fit an int for the buffers, and Offset plus NumBytes must stay
            // within RamBytes so the copied range lies inside the decompressed data.
            if (fileExtent.RamBytes > int.MaxValue || fileExtent.DiskNumBytes > int.MaxValue ||
                fileExtent.Offset > fileExtent.RamBytes || fileExtent.NumBytes > fileExtent.RamBytes - fileExtent.Offset)
                return null;
            
            Segment disk_buffer = new Segment(fileExtent.DiskNumBytes);
            Segment ram_buffer = new Segment((int)fileExtent.RamBytes);
            ulong disk_bytenr = fileExtent.DiskBytenr;
            // The whole compressed extent must be read; a short read yields null.
            if (__FS.ExtentTree.ReadData(disk_bytenr, 0, disk_buffer.Size, disk_buffer) != disk_buffer.Size)
                return null;
            BTRFSCompression.Decompress(disk_buffer, ram_buffer, compression_type, __FS.Superblock.SectorSize);
            BTRFSKey key = path.GetKey(0);
            ulong byte_offset = fileOffset - key.Offset + fileExtent.Offset;
            // Example: key.Offset 0, extent Offset 4096, NumBytes 8192, fileOffset 4096,
            // bytesCount 65536 gives byte_offset 8192 and total_bytes min(69632, 8192) - 4096 =
            // 4096.
            uint total_bytes = (uint)(Math.Min(fileOffset + bytesCount, key.Offset + fileExtent.NumBytes) - fileOffset);
            dst.FillFrom(ram_buffer, (uint)byte_offset, 0, total_bytes);
            return (ulong)total_bytes;
        }

        private ulong? ReadCompressedInline(BTRFSPath path, BTRFSFileExtentItem fileExtent, Segment dst)
        {
            ulong item_size = path.GetItem(0).Size;
            // The compressed payload is the item bytes after the first 21, and dst must hold the
            // full RamBytes.
            if (item_size < 21 || fileExtent.RamBytes > dst.Size)
                return null;
            ulong extent_size = item_size - 21;
            byte compression_type = fileExtent.Compression;
            ulong itemDataStart = path.GetItem(0).Offset + 21 + BTRFSConstants.BTRFS_HEADER_SIZE;
            // The result is whatever Decompress returns, used as the byte count written into the
            // first RamBytes of dst.
            return BTRFSCompression.Decompress(path.Nodes[0].Data.Slice(itemDataStart, extent_size), dst.Slice(0, fileExtent.RamBytes), compression_type, __FS.Superblock.SectorSize);
        }

    }
}

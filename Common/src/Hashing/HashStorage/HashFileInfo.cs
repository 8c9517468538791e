/*
 * Reads and writes a fixed-size, byte-packed header block of a hash file that holds up to 32 chunk
 * headers, and chains further blocks through NextInfoOffset when the slots fill. Each block stores
 * its own file position in CurrentOffset, so Save can write it back in place after a change. Add,
 * RemoveChunk, GetAllPlacedChunks and GetOffsetForNewChunk each scan the current block first and
 * then follow the chain through GetNextFileInfo. GetNextFileInfo reads the next block or, when
 * asked, appends a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Common.Hashing.HashStorage.ChunkEntities;
using Common.Hashing.HashStorage.Enums;

namespace Common.Hashing.HashStorage
{
    /// <summary>
    /// Pack = 1 and the field order fix the on-disk byte layout, so reordering or resizing a field
    /// changes both the file format and Size().
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HashFileInfo
    {
        public const int CHUNK_INFO_COUNT = 32;
        public const uint BYTE_PREFIX = 2;

        internal uint Version;
        public HashType HashType;
        internal HashList HashList;
        /// <summary>
        /// File offset of the next block in the chain; 0 means there is no next block.
        /// </summary>
        internal ulong NextInfoOffset;
        /// <summary>
        /// File position of this block, where Save writes it.
        /// </summary>
        internal ulong CurrentOffset;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        internal byte[] FileId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CHUNK_INFO_COUNT)]
        internal HashChunkHeader[] HashChunkHeaders;

        /// <summary>
        /// fileId should hold 16 bytes to match the marshalled size of FileId.
        /// </summary>
        internal HashFileInfo(HashType type, byte[] fileId)
        {
            this.HashType = type;
            HashChunkHeaders = new HashChunkHeader[CHUNK_INFO_COUNT];
            NextInfoOffset = 0;
            CurrentOffset = 0;
            Version = 1;
            HashList = HashList.Unknown;
            FileId = fileId;
        }

        /// <summary>
        /// Every block in the chain takes exactly this many bytes, including all 32 chunk headers.
        /// </summary>
        internal static int Size()
        {
            return Marshal.SizeOf(typeof(HashFileInfo));
        }

        internal void Save(FileStream fs)
        {
            fs.Seek((long)CurrentOffset, SeekOrigin.Begin);
            var data = ToBytes(this);
            fs.Write(data, 0, data.Length);
        }


        /// <summary>
        /// Only slots whose status is Unknown are filled, so Deleted slots are not reused. When all
        /// 32 slots are taken, the header goes to the next block, which is created if needed.
        /// </summary>
        internal void Add(HashChunkHeader header, FileStream fs)
        {
            for (int i = 0; i < CHUNK_INFO_COUNT; i++)
            {
                if (HashChunkHeaders[i].Status == HashChunkStatus.Unknown)
                {
                    HashChunkHeaders[i] = header;
                    Save(fs);
                    return;
                }
            }

            var nextInfo = GetNextFileInfo(fs, true);
            if (nextInfo.HasValue)
                nextInfo.Value.Add(header, fs);

        }

        internal void RemoveChunk(FileStream fs, Guid guid)
        {

            for (int i = 0; i < HashChunkHeaders.Length; i++)
            {
                HashChunkHeader header = HashChunkHeaders[i];
                if (new Guid(header.chunkId) == guid)
                {
                    // The chunk is only marked Deleted, and its slot and data stay where they are.
                    header.Status = HashChunkStatus.Deleted;
                    HashChunkHeaders[i] = header;
                    Save(fs);
                    return;
                }
            }

            var info = GetNextFileInfo(fs, false);
            if (!info.HasValue)
                return;
            info.Value.RemoveChunk(fs, guid);
        }

        internal IEnumerable<HashChunkHeader> GetAllPlacedChunks(FileStream fs)
        {
            foreach (var header in HashChunkHeaders)
            {
                if (header.Status == HashChunkStatus.Placed)
                {
                    yield return header;
                }
            }

            var info = GetNextFileInfo(fs, false);
            if (!info.HasValue)
                yield break;
            foreach (var chunk in info.Value.GetAllPlacedChunks(fs))
                yield return chunk;
        }

        /// <summary>
        /// A new block is placed at the end of slot 31's chunk; for example, Offset 5000 and Size
        /// 300 place it at 5300. This block is saved first so that the link to the new block is
        /// stored.
        /// </summary>
        private HashFileInfo? GetNextFileInfo(FileStream fs, bool createIfNotExist)
        {
            var lastHeader = HashChunkHeaders[31];
            var lastOffset = lastHeader.Offset + lastHeader.Size;

            if (NextInfoOffset == 0)
            {
                if (!createIfNotExist)
                    return null;
                var newInfo = new HashFileInfo(HashType, FileId);
                NextInfoOffset = lastOffset;
                this.Save(fs);
                newInfo.CurrentOffset = lastOffset;
                newInfo.Save(fs);
                return newInfo;
            }

            var data = new byte[Size()];
            fs.Seek((long)NextInfoOffset, SeekOrigin.Begin);
            fs.Read(data, 0, data.Length);
            return FromBytes(data);
        }

        /// <summary>
        /// Returns the file offset for the next chunk's data, and moves on to the next block when
        /// slot 31 is already used.
        /// </summary>
        public ulong GetOffsetForNewChunk(FileStream fs)
        {
            if (HashChunkHeaders[31].Status != HashChunkStatus.Unknown)
            {
                var nextHashFileInfo = GetNextFileInfo(fs, true);
                if (nextHashFileInfo.HasValue)
                    return nextHashFileInfo.Value.GetOffsetForNewChunk(fs);
                throw new Exception("GetOffsetForNewChunk");
            }

            // For example, if the last non-Unknown header has Offset 1000 and Size 200, the result
            // is 1200. Deleted headers count here too, so space after them is not reused.
            if (HashChunkHeaders.Any(e => e.Status == HashChunkStatus.Placed))
            {
                var header = HashChunkHeaders.LastOrDefault(e => e.Status != HashChunkStatus.Unknown);
                return header.Offset + header.Size;
            }
            // With no placed chunk, data starts right after this block; a block at CurrentOffset 0
            // gives Size().
            return CurrentOffset + (ulong)Size();
        }

        /// <summary>
        /// Marshals the struct through unmanaged memory into a Size()-byte array, which is the form
        /// Save writes.
        /// </summary>
        public static byte[] ToBytes(HashFileInfo info)
        {
            var size = Size();
            var arr = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(info, ptr, true);
            Marshal.Copy(ptr, arr, 0, size);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }

        /// <summary>
        /// Reverses ToBytes; arr must hold at least Size() bytes.
        /// </summary>
        public static HashFileInfo FromBytes(byte[] arr)
        {
            var size = Size();
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(arr, 0, ptr, size);
            HashFileInfo info = (HashFileInfo)Marshal.PtrToStructure(ptr, typeof(HashFileInfo));
            Marshal.FreeHGlobal(ptr);
            return info;
        }

        /// <summary>
        /// The first block is read from offset 0.
        /// </summary>
        public static HashFileInfo FromHashFile(Stream fs)
        {
            fs.Seek(0, SeekOrigin.Begin);
            var data = new byte[Size()];
            fs.Read(data, 0, data.Length);
            return FromBytes(data);
        }

        /// <summary>
        /// Builds a fresh block whose FileId is the guid's 16 bytes.
        /// </summary>
        public static HashFileInfo FromHashSourceInfo(HashSourceInfo sourceInfo, Guid guid)
        {
            return new HashFileInfo(sourceInfo.SelectedHashType, guid.ToByteArray());
        }
    }
}

using System.Collections.Generic;
using Common;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// An NTFS directory: a file whose $I30 index (the index root in the record and the index
    /// blocks of its index allocation) holds one $FILE_NAME key per entry.
    /// </summary>
    public abstract class NTFSBaseDirectory : NtfsFile, IFSDirectory
    {
        private readonly uint __IndexBlockSize;
        private readonly uint __SectorSize;

        /// <param name="indexBlockSize">Size of an index block in bytes.</param>
        /// <param name="sectorSize">Size of a sector in bytes (the update sequence stride).</param>
        protected NTFSBaseDirectory(uint indexBlockSize, uint sectorSize)
        {
            __IndexBlockSize = indexBlockSize;
            __SectorSize = sectorSize;
        }

        /// <summary>
        /// Enumerates the entries that this kind of directory shows.
        /// </summary>
        public abstract IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem fileSystem, bool fast = false);

        /// <summary>
        /// Enumerates the file name keys of every index entry: those in the index root first,
        /// then those in the index blocks read from the volume.
        /// </summary>
        /// <param name="volumeSpace">Volume cluster space.</param>
        public IEnumerable<NTFSFileNameAttr> EnumDirContents(IClusterSpace volumeSpace)
        {
            foreach (NTFSIndexRootAttr root in IndexRoots)
            {
                foreach (NTFSIndexEntry entry in root.EnumEntries())
                {
                    yield return FileNameOf(entry);
                }
            }
            foreach (NtfsIndexBlockAttr block in IndexBlocks)
            {
                foreach (NTFSIndexEntry entry in block.EnumEntries(volumeSpace, __IndexBlockSize, __SectorSize))
                {
                    yield return FileNameOf(entry);
                }
            }
        }

        private static NTFSFileNameAttr FileNameOf(NTFSIndexEntry entry)
        {
            return new NTFSFileNameAttr(entry.Key, 0, entry.KeyLength, entry.IndexedFileMftRef);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Directory within NTFS volume, with functions for enumerating
    /// files and directories.
    /// </summary>
    public class NTFSDirectory : NTFSBaseDirectory
    {
        /// <summary>
        /// Constructs an instance of this folder
        /// </summary>
        /// <param name="indexBlockSize">Size of an index block</param>
        /// <param name="sectorSize">Size of a sector</param>                        
        public NTFSDirectory(UInt32 indexBlockSize, uint sectorSize) : base(indexBlockSize, sectorSize)
        {
        }


        /// <summary>
        /// Builds a list of FileNameAttr from this directory
        /// </summary>
        /// <param name="fileSystem"></param>
        /// <param name="fast"></param>
        /// <returns></returns>
        public override IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem fileSystem, bool fast = false)
        {
            // A directory that is a symbolic link yields no entries.
            if (this.SymbolicLink != null)
            {
                // We are a link, and are a link actually, don't return any file
                yield break;
            }

            // With fast off, each entry's MFT record is read and its own reference checked; with
            // fast on, only the reference stored in the name attribute is checked.
            foreach (NTFSFileNameAttr fnAttr in EnumDirContents(fileSystem.Space))
            {
                if (!fast)
                {
                    NtfsFileEntry entry = (fileSystem as NtfsFileSystem).MFT.ReadMftEntry(fnAttr.MFTRef);

                    // Skip all files that are in fact metafiles of the file system...
                    if (entry.MftRef > 23)
                    {
                        yield return fnAttr;
                    }
                }
                else if ((fnAttr.MFTRef & NetFSConstants.NTFS_MFT_REF_MASK) > 23)
                    yield return fnAttr;
            }
        }
    }
}

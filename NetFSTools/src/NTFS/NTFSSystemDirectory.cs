using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools.NTFS
    {
    /// <summary>
    /// The $systemdirectory class.
    /// </summary>
    /// <remarks>
    /// I do not know why, but system root (named $systemdirectory on 3.0 and :$systemdirectory on 1.2)
    /// has some hidden entries.
    /// </remarks>
    public class NTFSSystemDirectory:NTFSBaseDirectory
        {
        /// <summary>
        /// Builds a new NTFS system directory.
        /// </summary>
        /// <param name="indexBlockSize">Directory index block size in bytes.</param>
        /// <param name="sectorSize">Volume sector size in bytes.</param>
        public NTFSSystemDirectory(uint indexBlockSize, uint sectorSize)
            : base(indexBlockSize, sectorSize) { }

        /// <summary>
        /// Enumerates entries of the system directory in a usefull way (filter out unneeded, unavailable stuff)
        /// </summary>
        /// <param name="fileSystem">File system containing MFT and cluster space.</param>
        /// <param name="fast">
        /// If set to <b>true</b> then fast mode is used -> only MFTRef is checked. <br/>
        /// If set to <b>false</b> (default) then MFT is readed and the first record reference is checked
        /// </param>
        /// <exception cref="ArgumentNullException">Parameter fileSystem is null.</exception>
        public override IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem fileSystem, bool fast = false)
            {
            // This is an iterator, so the null check runs only when enumeration starts, not when
            // the method is called.
            if (fileSystem == null)
                {
                throw new ArgumentNullException(nameof(fileSystem));
                }
            foreach (NTFSFileNameAttr fnAttr in EnumDirContents(fileSystem.Space))
                {
                if (!fast)
                    {//slow mode
                    // Slow mode requires an NtfsFileSystem; with any other IFileSystem, sys is
                    // null.
                    NtfsFileSystem sys = fileSystem as NtfsFileSystem;
                    NtfsFileEntry entry=sys.MFT.ReadMftEntry(fnAttr.MFTRef);
                    // Only the low MFT records, those below 24, are listed; every other entry in
                    // the root index is skipped.
                    if (entry.MftRef < 24UL)
                        {
                        yield return fnAttr;
                        }
                    }
                else
                    {
                    // The mask is applied to the raw reference before comparing it with 24, and no
                    // MFT read is made.
                    if ((fnAttr.MFTRef & NetFSConstants.NTFS_MFT_REF_MASK) < 24UL)
                        {
                        yield return fnAttr;
                        }
                    }
                }
            }


        }
    }

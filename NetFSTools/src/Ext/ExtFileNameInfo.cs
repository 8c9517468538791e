/*
 * Builds one directory entry from a buffer holding a directory block and exposes it through the
 * file-name and attribute interfaces. The constructor checks the offset and name length against
 * the buffer, then parses the record with `ExtEntryRecord.Parse` and decodes the name with the
 * file-system encoding. It loads the inode only when the inode number is nonzero. `UsedOffset`
 * carries the record length so callers can step to the next entry, and 0 marks an end-of-block or
 * rejected entry. `Create` reads a single cluster and passes it in.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.Ext;

public class ExtFileNameInfo : IFileNameInfo, IFileAttributes
{
    #region Fields

    private readonly ExtInode __Inode;
    private readonly ExtDescriptor __Descriptor;

    #endregion

    #region Constructors and destructor
    public ExtFileNameInfo(
        ExtFileSystem fileSystem,
        Segment spaceData,
        ulong offset)
    {
        if (spaceData == null)
            throw new ArgumentNullException(nameof(spaceData));

        var entryOffset = (int)offset;
        // An offset equal to the block size lies past the last entry. The object is returned with
        // `UsedOffset` 0 and no name or inode.
        if (entryOffset == (long)fileSystem.Superblock.BlockSize)
        {
            UsedOffset = 0;
            return;
        }

        var segmentSize = Helper.GetByteArray(spaceData).Count();
        var nameLengthOffset = ExtHelper.SIZEOF_U32 + ExtHelper.SIZEOF_U16;
        var entryHeaderSize = nameLengthOffset + 2 * ExtHelper.SIZEOF_U8;

        // The 8-byte entry header must fit in the buffer. With a 4096-byte buffer, offset 4088
        // passes and offset 4089 is rejected.
        if (segmentSize < entryHeaderSize || offset > (ulong)(segmentSize - entryHeaderSize))
        {
            UsedOffset = 0;
            return;
        }

        // The name-length byte sits right after the inode number and record length. It is read
        // first so that the name can be bounds-checked before `Parse` copies it.
        var nameLength = Marshal.ReadByte(spaceData.Data, entryOffset + nameLengthOffset);
        // The name must fit after the header. For example, offset 4000 in a 4096-byte buffer
        // allows at most 88 name bytes.
        if (nameLength > segmentSize - entryOffset - entryHeaderSize)
        {
            UsedOffset = 0;
            return;
        }

        var entryRecord = ExtEntryRecord.Parse(spaceData.Data, entryOffset);

        InodeNumber = entryRecord.InodeNumber;
        BinaryFileName = entryRecord.BinaryFileName;
        FileName = fileSystem.Encoding.GetString(BinaryFileName);
        FileName = Helper.ConvertInvalidFileNameCharacters(FileName);
        UsedOffset = entryRecord.Length;

        // An inode number of 0 leaves `__Inode` null, as do the early returns above. The
        // inode-backed properties below must therefore not be read for such entries.
        if (InodeNumber != 0)
            __Inode = new ExtInode(fileSystem, InodeNumber);

        __Descriptor.FileNameInfo = this;
    }

    #endregion

    #region IFileNameInfo Members

    public uint InodeNumber { get; }

    public object Descriptor => __Descriptor;

    public DateTime AccessTime
    {
        get
        {
            // Inode times are seconds from 1970-01-01. For example, `i_atime` 86400 gives
            // 1970-01-02, with an unspecified `DateTime` kind.
            var origin = new DateTime(1970, 1, 1);
            return origin.AddSeconds(__Inode.InodeFields.i_atime);
        }
    }

    public FileAttributes Attributes
    {
        get
        {
            // Only two flags are ever set, so a directory or any other type returns no flags.
            FileAttributes attrubutes = 0;

            if (__Inode.IsLink)
            {
                attrubutes |= FileAttributes.SymbolicLink;
            }
            if (__Inode.IsRegularFile)
            {
                attrubutes |= FileAttributes.Archive;
            }

            return attrubutes;
        }
    }

    public DateTime CreateTime
    {
        get
        {
            var origin = new DateTime(1970, 1, 1);
            return origin.AddSeconds(__Inode.InodeFields.i_ctime);
        }
    }

    public string FileName { get; }

    public byte[] BinaryFileName { get; }

    public bool IsAlias => false;

    public bool IsDirectory => __Inode.IsDirectory;

    public DateTime ModifyTime
    {
        get
        {
            var origin = new DateTime(1970, 1, 1);
            return origin.AddSeconds(__Inode.InodeFields.i_mtime);
        }
    }

    public ulong UsedOffset { get; }

    public ulong FileSize
    {
        get
        {
            // For dynamic-revision file systems, regular files take `i_dir_acl` as the high 32
            // bits of the size. For example, `i_dir_acl` 1 and `i_size` 16 give 4294967312, and
            // other non-link types report 0. Links and older revisions use `i_size` alone.
            if (__Inode.FileSystem.Superblock.CommonFields.s_rev_level >= ExtHelper.EXT_DYNAMIC_REV
                && !__Inode.IsLink)
            {
                return __Inode.IsRegularFile ? ((ulong)__Inode.InodeFields.i_dir_acl << 32) + __Inode.InodeFields.i_size : 0;
            }
            return __Inode.InodeFields.i_size;

        }
    }

    #endregion

    #region Others Methods

    public static ExtFileNameInfo Create(
        ExtFileSystem fileSystem,
        ulong blockNumber,
        IClusterSpace space,
        ulong offset)
    {
        // The cluster at `blockNumber` is taken as the directory block, so `offset` has to fall
        // inside that single cluster.
        var segment = new Segment(space.ClusterSize);
        space.ReadClusters(blockNumber, 1, segment);

        return new ExtFileNameInfo(fileSystem, segment, offset);
    }

    #endregion
}

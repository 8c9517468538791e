/*
 * Reads one NTFS $FILE_NAME attribute body straight out of a Segment's memory buffer at a given
 * offset and presents it through IFileNameInfo and IFileAttributes. Apart from the MFT reference
 * passed in, nothing is copied. Each property reads its bytes with Marshal at a fixed offset every
 * time it is called, following the standard layout: parent reference, four FILETIME stamps, sizes,
 * flags, name length, name type and a UTF-16 name at byte 66. The constructor rejects attributes
 * that overflow the segment, carry other name-type bits or have an empty or overlong name.
 * ModifyFileName replaces the reported name without touching the buffer.
 */
using System;
using Common;
using System.Runtime.InteropServices;
using NetFSTools.NTFS;

namespace NetFSTools
{
    public class NtfsFileNameAttribute : IFileNameInfo, IFileAttributes
    {
        /// <summary>
        /// Owner of the raw bytes; this object keeps only an offset into it, so the segment's Data
        /// must stay valid for as long as properties are read.
        /// </summary>
        readonly Segment __Segment;
        readonly uint __Offset;
        /// <summary>
        /// When non-null, replaces the on-disk name returned by FileName.
        /// </summary>
        string __CustomFileName;
        public NtfsFileNameAttribute(Segment segment, uint offset, uint attrSize, ulong mftRef)
        {
            __Segment = segment;
            MftRef = mftRef;
            __Offset = offset;

            // The whole attribute must lie inside the segment before its fields are trusted.
            if (offset + attrSize > segment.Size)
                throw new NTFSException(StringsHelper.GetResource("NTFSFileNameAttr_OverflowsSegment"));

            // The name-type byte at offset 65 may carry only the WIN32 and DOS flags; a value of
            // zero also passes this test.
            if ((this.FileNameType & ~(FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32 | FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS)) != 0)
                throw new NTFSException(StringsHelper.GetResource("NTFSFileNameAttr_InvalidFileType"));

            // The name starts at byte 66 and takes two bytes per character: with offset 24 and a
            // length of 10, it ends at 24 + 66 + 20 = 110, which must not exceed Size.
            if (__Offset + 66 + 2u * this.FileNameLength > segment.Size)
                throw new NTFSException(StringsHelper.GetResource("NTFSFileNameAttr_InvalidNameLength"));
            if (this.FileNameLength == 0)
                throw new NTFSException(StringsHelper.GetResource("NTFSFileNameAttr_ZeroNameLength"));
        }
        
        #region properties
        #region raw members
        public ulong ParentDirectoryMftRef
        {
            // The full 64-bit parent reference, sequence part included; ParentDirectoryDescriptor
            // returns this value boxed.
            get { unchecked { return (ulong)Marshal.ReadInt64(__Segment.Data, (int)__Offset); } }
        }
        public ulong ParentDirectoryMftNumber
        {
            // Reads only the first four bytes of the parent reference, so on a little-endian
            // machine this is its low 32 bits, without the sequence number kept in the top two
            // bytes.
            get { unchecked { return (uint)Marshal.ReadInt32(__Segment.Data, (int)__Offset); } }
        }
        public long AllocatedSize
        {
            get { return Marshal.ReadInt64(__Segment.Data, (int)__Offset + 40); }
        }
        public ulong FileSize
        {
            get { unchecked { return (ulong) Marshal.ReadInt64(__Segment.Data, (int)__Offset + 48); } }
        }
        public ulong MftRef { get; private set;}
        private FILE_ATTR_FLAGS FileAttrFlags
        {
            get
            {
                unchecked
                {
                    // The flags at offset 56 are read and then byte-reversed, so 0x00000020
                    // becomes 0x20000000; every FILE_ATTR_FLAGS test in this class is made against
                    // the reversed value.
                    uint flags = (uint)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 56);

                    uint b1 = (flags >> 0) & 0xff;
                    uint b2 = (flags >> 8) & 0xff;
                    uint b3 = (flags >> 16) & 0xff;
                    uint b4 = (flags >> 24) & 0xff;

                    flags = (b1 << 24) | (b2 << 16) | (b3 << 8) | (b4 << 0);
                    return (FILE_ATTR_FLAGS)flags;
                }
            }
        }
        public ushort PackedEaSize
        {
            // PackedEaSize and ReparsePointTag both read from offset 60, so they are two views of
            // the same bytes.
            get { unchecked { return (ushort)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 60); } }
        }
        public uint ReparsePointTag
        {
            get { unchecked { return (uint)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 60); } }
        }
        byte FileNameLength
        {
            // The length counts UTF-16 characters, not bytes.
            get { return Marshal.ReadByte(__Segment.Data, (int)__Offset + 64); }
        }
        FILE_NAME_TYPE_FLAGS FileNameType
        {
            get { unchecked { return (FILE_NAME_TYPE_FLAGS)Marshal.ReadByte(__Segment.Data, (int)__Offset + 65); } }
        }
        #endregion

        /// <summary> Gets if this instance is a long filename or long+8.3 one </summary>
        public bool IsWin32FileName
        {
            get { return (FileNameType & FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32) == FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32; }
        }
        /// <summary> Gets if this instance is a long-name without the 8.3 name </summary>
        public bool IsWin32FileNameOnly
        {
            get { return (FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32); }
        }
        /// <summary> Gets if this instance is a 8.3 name or a long+8.3 one </summary>
        public bool IsDosFileName
        {
            get { return (FileNameType & FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS) == FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS; }
        }
        /// <summary> Gets if this instance is a 8.3 name without the long one </summary>
        bool IsDosFileNameOnly
        {
            get { return (FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS); }
        }
        /// <summary> Gets if this instance is a Posix long name in a case sensitive FS </summary>
        public bool IsPosixFileName
        {
            get { return (FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_POSIX); }
        }


        #region IFileNameInfo & FileNameItem members
        public string FileName
        {
            get
            {
                // A custom name takes priority; otherwise FileNameLength characters are decoded
                // from byte 66, a range the constructor's bounds check keeps inside the segment.
                return __CustomFileName ?? Marshal.PtrToStringUni((IntPtr)((long)__Segment.Data + __Offset + 66), FileNameLength);
            }
        }
        public DateTime LastMftChangeTime
        {
            get
            {
                // Each timestamp is the raw 64-bit FILETIME at its offset, converted through
                // FsHelper.SafeFromFileTime on every read.
                return FsHelper.SafeFromFileTime(
                        Marshal.ReadInt64(__Segment.Data, (int)__Offset + 24)    // MFTChangeTime
                    );
            }
        }
        public DateTime CreateTime
        {
            get
            {
                return FsHelper.SafeFromFileTime(
                        Marshal.ReadInt64(__Segment.Data, (int)__Offset + 8)    // CreateTime
                    );
            }
        }
        public DateTime ModifyTime
        {
            get
            {
                return FsHelper.SafeFromFileTime(
                        Marshal.ReadInt64(__Segment.Data, (int)__Offset + 16)    // ModifyTime
                    );
            }
        }
        public DateTime AccessTime
        {
            get
            {
                return FsHelper.SafeFromFileTime(
                        Marshal.ReadInt64(__Segment.Data, (int)__Offset + 32)    // AccessTime
                    );
            }
        }
        public FileAttributes Attributes
        {
            get
            {
                // Only hidden, archive, read-only, system and temporary are carried over; the
                // directory flag is exposed through IsDirectory instead, and any other flag is
                // dropped.
                FileAttributes FlagsCombine = 0;

                FILE_ATTR_FLAGS vAttrFlags = FileAttrFlags;
                if ((vAttrFlags & FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN) == FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN)
                    FlagsCombine |= FileAttributes.Hidden;
                if ((vAttrFlags & FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE) == FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE)
                    FlagsCombine |= FileAttributes.Archive;
                if ((vAttrFlags & FILE_ATTR_FLAGS.FILE_ATTR_READONLY) == FILE_ATTR_FLAGS.FILE_ATTR_READONLY)
                    FlagsCombine |= FileAttributes.ReadOnly;
                if ((vAttrFlags & FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM) == FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM)
                    FlagsCombine |= FileAttributes.System;
                if ((vAttrFlags & FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY) == FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY)
                    FlagsCombine |= FileAttributes.Temporary;

                return FlagsCombine;

            }
        }
        public object ParentDirectoryDescriptor
        {
            get
            {
                // Returned as a boxed ulong, so it can be compared by value with another item's
                // Descriptor.
                return ParentDirectoryMftRef;
            }
        }
        public object Descriptor
        {
            get
            {
                return MftRef;
            }
        }
        public bool IsDirectory
        {
            get { return (FileAttrFlags & FILE_ATTR_FLAGS.FILE_ATTR_DIRECTORY) == FILE_ATTR_FLAGS.FILE_ATTR_DIRECTORY; }
        }
        public bool IsAlias
        {
            // True only for an exact DOS type, so a combined WIN32 and DOS name is not reported as
            // an alias.
            get { return IsDosFileNameOnly; }
        }
        public void ModifyFileName(string fileName)
        {
            // Changes only what FileName returns, and the segment bytes stay as they are; passing
            // null brings back the on-disk name.
            __CustomFileName = fileName;
        }
        #endregion
        #endregion
    }
}

/*
 * Decodes an NTFS file name attribute body in place from a segment buffer. The constructor checks
 * that the attribute, its name type byte and its name fit and are sane. After that, most
 * properties read their field at a fixed offset from __Offset on each access, so values reflect
 * the segment's bytes at the time of the call. Times go through FsHelper.SafeFromFileTime, flag
 * bits are translated into FileAttributes values, and the name is read as UTF-16 text whose
 * character count is the byte at offset 64.
 */
using Common;
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Класс для работы с атрибутом Long File Name
    /// </summary>
    public class NTFSFileNameAttr : IFileNameInfo, IFileAttributes
    {
        /// <summary>
        /// Buffer holding the attribute body; every field read below is relative to __Offset inside
        /// it.
        /// </summary>
        private readonly Segment __Segment;
        private readonly uint __Offset;
        /// <summary>
        /// Reference of the record this attribute came from, as given by the caller; it backs
        /// MFTRef and Descriptor, unlike ParentDirectoryMFTRef, which is read from the attribute
        /// bytes.
        /// </summary>
        private readonly UInt64 __MFTRef;

        public NTFSFileNameAttr(Segment segment, uint offset, uint attributeSize, UInt64 mftRef)
        {
            this.__Segment = segment;
            this.__MFTRef = mftRef;
            this.__Offset = offset;

            // The checks run in a set order: attribute extent, name type byte at offset+65, name
            // extent, then a non-empty name.
            if(offset + attributeSize > segment.Size)
            {
                throw new NTFSException(Str.Get("NTFSFileNameAttr_OverflowsSegment"));
            }

            // Any type bit outside the four known name namespaces rejects the attribute.
            if((this.FileNameType & ~(FILE_NAME_TYPE_FLAGS.FILE_NAME_POSIX | FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32 | 
                FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS | FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32_AND_DOS)) != 0)
            {
                throw new NTFSException(Str.Get("NTFSFileNameAttr_InvalidFileType"));
            }

            // The name starts 66 bytes in and takes 2 bytes per character; for FileNameLength 12
            // it ends 66 + 24 = 90 bytes past the attribute start, which must still lie within the
            // segment.
            if (this.__Offset + 66 + 2u * this.FileNameLength > segment.Size)
            {
                throw new NTFSException(Str.Get("NTFSFileNameAttr_InvalidNameLength"));
            }

            if(this.FileNameLength == 0)
            {
                throw new NTFSException(Str.Get("NTFSFileNameAttr_ZeroNameLength"));
            }
        }

        /// <summary>
        /// Возвращает ссылку файла, на родительскую директорию.
        /// </summary>
        public UInt64 ParentDirectoryMFTRef => (UInt64)Marshal.ReadInt64(this.__Segment.Data, (int)this.__Offset);

        /// <summary>
        /// Возвращает номер MFT записи, с которой ассоциирован данный атрибут. Использовать для декорирования MFT записей.
        /// </summary>
        public UInt64 ParentDirectoryMFTNumber => (UInt64)Marshal.ReadInt32(this.__Segment.Data, (int)this.__Offset);

        /// <summary>
        /// Offsets 40 and 48 hold the allocated size and the data size as 64-bit values.
        /// </summary>
        public Int64 AllocatedSize => Marshal.ReadInt64(__Segment.Data, (int)this.__Offset + 40);

        public UInt64 FileSize => (UInt64)Marshal.ReadInt64(this.__Segment.Data, (int)this.__Offset + 48);

        public UInt64 MFTRef => this.__MFTRef;

        public FILE_ATTR_FLAGS FileAttrFlags
        {
            get
            {
                // The 32-bit flag word has its byte order reversed before the cast: a read value
                // of 0x00000020 comes back as 0x20000000.
                int val = Marshal.ReadInt32(this.__Segment.Data, (int)this.__Offset + 56);
                uint a, b, c, d;
                a = ((uint)val & 0xFFu) << 24;
                b = ((uint)(val >>> 8) & 0xFFu) << 16;
                c = ((uint)(val >>> 16) & 0xFFu) << 8;
                d = ((uint)(val >>> 24) & 0xFFu);
                return (FILE_ATTR_FLAGS)(int)(a | b | c | d);
            }
        }
        /// <summary>
        /// Both properties read the same bytes at offset 60, at 16 and at 32 bits; which reading is
        /// meaningful is left to the caller.
        /// </summary>
        public UInt16 PackedEASize => (UInt16)Marshal.ReadInt16(this.__Segment.Data, (int)this.__Offset + 60);
        public UInt32 ReparsePointTag => (UInt32)Marshal.ReadInt32(this.__Segment.Data, (int)this.__Offset + 60);

        /// <summary>
        /// The length counts UTF-16 characters, not bytes, and the constructor rejects zero.
        /// </summary>
        public byte FileNameLength => Marshal.ReadByte(this.__Segment.Data, (int)this.__Offset + 64);
        public FILE_NAME_TYPE_FLAGS FileNameType => (FILE_NAME_TYPE_FLAGS)Marshal.ReadByte(this.__Segment.Data, (int)this.__Offset + 65);

        public bool IsWin32FileName => (this.FileNameType & FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32) == FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32;
        public bool IsWin32FileNameOnly => this.FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32;
        public bool IsDOSFileName => (this.FileNameType & FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS) == FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS;
        public bool IsDOSFileNameOnly => this.FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS;
        public bool IsPosixFileName => this.FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_POSIX;

        /// <summary>
        /// Reads FileNameLength characters starting 66 bytes into the attribute, the span the
        /// constructor bounded.
        /// </summary>
        public string FileName => Marshal.PtrToStringUni(this.__Segment.Data + (int)this.__Offset + 66, (Int32)this.FileNameLength);

        /// <summary>
        /// Timestamps are 64-bit values at offsets 8 (creation), 16 (modification), 24 (record
        /// change) and 32 (access).
        /// </summary>
        public DateTime LastMFTChangeTime => FsHelper.SafeFromFileTime(Marshal.ReadInt64(this.__Segment.Data, (int)this.__Offset + 24));

        public DateTime CreateTime => FsHelper.SafeFromFileTime(Marshal.ReadInt64(this.__Segment.Data, (int)this.__Offset + 8));

        public DateTime ModifyTime => FsHelper.SafeFromFileTime(Marshal.ReadInt64(this.__Segment.Data, (int)this.__Offset + 16));

        public DateTime AccessTime => FsHelper.SafeFromFileTime(Marshal.ReadInt64(this.__Segment.Data, (int)this.__Offset + 32));

        public FileAttributes Attributes
        {
            get
            {
                // Only hidden, archive, read-only, system and temporary carry over. Either
                // FILE_ATTR_HIDDEN or FILE_ATTR_UNIX_HIDDEN sets Hidden, and the directory flag is
                // exposed only through IsDirectory.
                FileAttributes result = 0;
                FILE_ATTR_FLAGS flags = this.FileAttrFlags;

                if ((flags & FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN) == FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN || 
                    (flags & FILE_ATTR_FLAGS.FILE_ATTR_UNIX_HIDDEN) == FILE_ATTR_FLAGS.FILE_ATTR_UNIX_HIDDEN)
                {
                    result |= FileAttributes.Hidden;
                }

                if ((flags & FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE) == FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE)
                {
                    result |= FileAttributes.Archive;
                }

                if ((flags & FILE_ATTR_FLAGS.FILE_ATTR_READONLY) == FILE_ATTR_FLAGS.FILE_ATTR_READONLY)
                {
                    result |= FileAttributes.ReadOnly;
                }
                if ((flags & FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM) == FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM)
                {
                    result |= FileAttributes.System;
                }
                if ((flags & FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY) == FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY)
                {
                    result |= FileAttributes.Temporary;
                }
                return result;
            }
        }
        
        /// <summary>
        /// Identifies the entry by the record reference given to the constructor, boxed as a
        /// UInt64.
        /// </summary>
        public object Descriptor => this.__MFTRef;
        

        public bool IsDirectory => ((this.FileAttrFlags & FILE_ATTR_FLAGS.FILE_ATTR_DIRECTORY) == FILE_ATTR_FLAGS.FILE_ATTR_DIRECTORY);
        
        /// <summary>
        /// True only when the name type equals the DOS namespace exactly, so a name in the combined
        /// Win32-and-DOS namespace is not an alias.
        /// </summary>
        public bool IsAlias
        {
            get
            {
                if (this.IsDOSFileNameOnly)
                    return true;
                return false;
            }
        }
    }
}

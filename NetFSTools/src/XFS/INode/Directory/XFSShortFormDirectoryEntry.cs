using System.Runtime.InteropServices;
using System.Text;
using Common;
using NetFSTools.HFS.Utils;

namespace NetFSTools.XFS.INode.Directory
{
    /// <summary>
    /// An entry of a short-form directory kept in the inode: name length (1), offset (2), name,
    /// file type (1, when the volume stores it) and the inode number (4, or 8 when the directory
    /// has entries that need 64-bit inode numbers).
    /// </summary>
    public class XFSShortFormDirectoryEntry : IXFSEntryDescriptor
    {
        public string Name { get; set; }
        public XFSFileType EntryType { get; set; }
        public ulong InodeNumber { get; set; }
        public ulong EntrySizeInBytes { get; init; }

        public static XFSShortFormDirectoryEntry Create(Segment buffer, ushort offset, bool hasFileType, bool hasEntriesNeeding64BitInodes, Encoding encoding)
        {
            byte nameLength = Marshal.ReadByte(buffer.Data, offset);
            byte[] name = new byte[nameLength];
            Marshal.Copy(buffer.Data + offset + 3, name, 0, nameLength);
            int inodeOffset = offset + 3 + nameLength + (hasFileType ? 1 : 0);

            return new XFSShortFormDirectoryEntry
            {
                Name = encoding.GetString(name),
                EntryType = hasFileType ? (XFSFileType)Marshal.ReadByte(buffer.Data, inodeOffset - 1) : XFSFileType.UNKNOWN,
                InodeNumber = hasEntriesNeeding64BitInodes
                    ? (ulong)CustomMarshaler.ReadInt64(buffer.Data, inodeOffset)
                    : (uint)CustomMarshaler.ReadInt32(buffer.Data, inodeOffset),
                EntrySizeInBytes = (ulong)(inodeOffset - offset + (hasEntriesNeeding64BitInodes ? 8 : 4)),
            };
        }
    }
}

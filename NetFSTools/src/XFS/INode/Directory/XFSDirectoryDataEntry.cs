using System.Runtime.InteropServices;
using System.Text;
using Common;
using NetFSTools.HFS.Utils;

namespace NetFSTools.XFS.INode.Directory
{
    /// <summary>
    /// An entry of a directory data block: inode number (8), name length (1), name, file type (1,
    /// when the volume stores it) and a 2-byte tag. An unused region starts with the free tag 0xFFFF
    /// and its length instead.
    /// </summary>
    public class XFSDirectoryDataEntry : IXFSEntryDescriptor
    {
        private const ushort FREE_TAG = 0xFFFF;
        private const int TAG_SIZE = 2;

        public string Name { get; set; }
        public XFSFileType EntryType { get; set; }
        public ulong InodeNumber { get; set; }
        public ulong EntrySizeInBytes { get; init; }

        /// <summary>
        /// Reads the entry at offset; for an unused region it moves offset past it and returns null.
        /// </summary>
        public static XFSDirectoryDataEntry Create(Segment buffer, ref ushort offset, Encoding encoding, bool hasFileType)
        {
            if ((ushort)CustomMarshaler.ReadInt16(buffer.Data, offset) == FREE_TAG)
            {
                ushort length = (ushort)CustomMarshaler.ReadInt16(buffer.Data, offset + 2);
                if (length == 0)
                {
                    throw new InvalidDataException("Unused directory region of length 0.");
                }

                offset += length;
                return null;
            }

            ulong inodeNumber = (ulong)CustomMarshaler.ReadInt64(buffer.Data, offset);
            byte nameLength = Marshal.ReadByte(buffer.Data, offset + 8);
            byte[] name = new byte[nameLength];
            Marshal.Copy(buffer.Data + offset + 9, name, 0, nameLength);
            int typeSize = hasFileType ? 1 : 0;

            return new XFSDirectoryDataEntry
            {
                Name = encoding.GetString(name),
                EntryType = hasFileType ? (XFSFileType)Marshal.ReadByte(buffer.Data, offset + 9 + nameLength) : XFSFileType.UNKNOWN,
                InodeNumber = inodeNumber,
                EntrySizeInBytes = (ulong)(9 + nameLength + typeSize + TAG_SIZE),
            };
        }
    }
}

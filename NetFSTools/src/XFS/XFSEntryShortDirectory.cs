/*
 * Reads a short-form directory whose entries live inline in the inode's data fork. The constructor
 * copies the whole fork into a segment, reads the entry count and the 64-bit-inode entry count
 * from its first two bytes, and skips the field that follows. EnumDirContents then walks the
 * entries from that offset, with each entry's size giving the position of the next.
 */
using NetFSTools.XFS.INode;
using NetFSTools.XFS.INode.Directory;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using Common;

namespace NetFSTools.XFS 
{
    public class XFSEntryShortDirectory : XFSEntryDirectory
    {
        private Segment __Segment;
        private readonly ushort __ReadOffset;
        private byte __EntryCount;
        private byte __I8EntryCount;
        private bool __HasEntriesNeeding64BitInodes;
        private System.Text.Encoding __Encoding;

        public XFSEntryShortDirectory(XFSInode inode, System.Text.Encoding encoding) : base(inode)
        {
            __Encoding = encoding;
            __Segment = ReadSegment();

            __EntryCount = Marshal.ReadByte(__Segment.Data, __ReadOffset++);
            __I8EntryCount = Marshal.ReadByte(__Segment.Data, __ReadOffset++);

            // A nonzero 64-bit count makes the skipped field 8 bytes instead of 4, so entries
            // start at offset 10 rather than 6, and the flag is passed to each entry parser.
            if (__I8EntryCount > 0)
            {
                __ReadOffset += 8;
                __HasEntriesNeeding64BitInodes = true;
            }
            else
            {
                __ReadOffset += 4;
                __HasEntriesNeeding64BitInodes = false;
            }
        }

        public override IEnumerable<IXFSEntryDescriptor> EnumDirContents()
        {          
            ushort entryOffset = __ReadOffset;
            
            for (int i = 0; i < __EntryCount; i++)
            {
                var entryDesc = XFSShortFormDirectoryEntry.Create(__Segment, entryOffset, 
                    Inode.Superblock.HasFileType, __HasEntriesNeeding64BitInodes, __Encoding);
                
                entryOffset += (ushort)entryDesc.EntrySizeInBytes;

                yield return entryDesc;
            }
        }

        private Segment ReadSegment()
        {
            Segment dst = new Segment(Inode.DataFork.Size);
            Inode.DataFork.ReadData(0, (uint)Inode.DataFork.Size, dst);
            return dst;
        }
    }
}

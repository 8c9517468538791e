/*
 * Extracts the print name from a reparse buffer in the REPARSE_DATA_BUFFER layout used by symbolic
 * links and mount points. Any other tag, a buffer too short for the header, or a name running past
 * the buffer leaves PrintName null.
 */
using Common;
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
{
    class NTFSReparsePoint
    {
        private const UInt32 IO_REPARSE_TAG_SYMLINK = 0xA000000C;
        private const UInt32 IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        public string PrintName { get;}

        public NTFSReparsePoint(Segment buffer)
        {
            int reparse_tag;
            int pos;
            int p;
            short PrintOffset, PrintLen;
            long bufferSize = (long)buffer.Size;
            if (bufferSize < 4)
            {
                this.PrintName = null;
                return;
            }
            reparse_tag = Marshal.ReadInt32(buffer.Data);

            // Tags are tested as bit masks: a tag passes if it contains every bit of either
            // constant.
            if ((reparse_tag & IO_REPARSE_TAG_SYMLINK) != IO_REPARSE_TAG_SYMLINK &&
                ((reparse_tag & IO_REPARSE_TAG_MOUNT_POINT) != IO_REPARSE_TAG_MOUNT_POINT))
            {
                this.PrintName = null;
                return;
            }
            // Skips the data length, reserved field, substitute name offset and substitute name
            // length, reaching the print name offset at byte 12.
            pos = 4;
            pos += 2;

            pos += 2;

            pos += 2;

            pos += 2;

            if (pos + 4 > bufferSize)
            {
                this.PrintName = null;
                return;
            }

            PrintOffset = Marshal.ReadInt16(buffer.Data + pos);
            pos += 2;
            PrintLen = Marshal.ReadInt16(buffer.Data + pos);
            pos += 2;

            // Only symbolic link buffers carry a 4-byte flags field, so their path buffer starts
            // at byte 20 rather than 16.
            if ((reparse_tag & IO_REPARSE_TAG_SYMLINK) == IO_REPARSE_TAG_SYMLINK)
            {
                /* Flags */
                pos += 4;
            }

            // The print offset is relative to the path buffer and PrintLen is in bytes: a mount
            // point with offset 32 and length 6 reads 3 characters at byte 48.
            p = pos + PrintOffset;

            if (PrintOffset < 0 || PrintLen < 0 || (long)p + PrintLen > bufferSize)
            {
                this.PrintName = null;
                return;
            }

            this.PrintName = Marshal.PtrToStringUni(buffer.Data + p, (Int32)PrintLen / 2);
        }
    }
}

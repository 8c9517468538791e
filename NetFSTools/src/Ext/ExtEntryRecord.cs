/*
 * Decodes one directory-entry record from unmanaged memory at a byte offset. It reads the inode
 * number, record length, name length and file type one after another, then copies `NameLength`
 * name bytes that follow this header.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.Ext;

internal struct ExtEntryRecord
{
    #region Public Static Methods

    public static ExtEntryRecord Parse(
        nint data,
        int offset)
    {
        var entryRecord = new ExtEntryRecord();

        var memoryOffset = offset;

        entryRecord.InodeNumber = (uint)Marshal.ReadInt32(data, memoryOffset);
        memoryOffset += ExtHelper.SIZEOF_U32;

        // This is the full record length, which callers such as `ExtFileNameInfo` use as the step
        // to the next entry in the block.
        entryRecord.Length = (ushort)Marshal.ReadInt16(data, memoryOffset);
        memoryOffset += ExtHelper.SIZEOF_U16;

        entryRecord.NameLength = Marshal.ReadByte(data, memoryOffset);
        memoryOffset += ExtHelper.SIZEOF_U8;

        entryRecord.FileType = Marshal.ReadByte(data, memoryOffset);
        memoryOffset += ExtHelper.SIZEOF_U8;

        // Parse does no bounds checking, so the caller must ensure that the header plus
        // `NameLength` bytes lie inside the memory at `data`. A zero name length yields an empty
        // array.
        var binaryFileName = new byte[entryRecord.NameLength];

        for (var i = 0; i < entryRecord.NameLength; i++)
        {
            binaryFileName[i] = Marshal.ReadByte(data, memoryOffset + i);
        }

        entryRecord.BinaryFileName = binaryFileName;

        return entryRecord;
    }

    #endregion

    #region Fields

    public uint InodeNumber;
    public ushort Length;
    public byte NameLength;
    public byte FileType;
    public byte[] BinaryFileName;

    #endregion
}

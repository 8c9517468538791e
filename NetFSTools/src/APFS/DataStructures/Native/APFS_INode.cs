using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

/// <summary>
/// The fixed 92-byte part of an inode record's value; the extended fields follow it. Times are
/// nanoseconds since 1970.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_INode
{
    private const uint UF_COMPRESSED = 0x20;

    internal readonly ulong ParentId;
    /// <summary>
    /// The id of the data stream: file extent records are keyed by it.
    /// </summary>
    internal readonly ulong ObjectId;
    internal readonly ulong CTime;
    internal readonly ulong MTime;
    internal readonly ulong ChangeTime;
    internal readonly ulong Atime;
    internal readonly ulong InternalFlags;
    internal readonly int ChildrenOrLinks;
    internal readonly uint DefaultProtectionClass;
    internal readonly uint WriteGenerationCounter;
    internal readonly uint BsdFlags;
    internal readonly uint Owner;
    internal readonly uint Group;
    internal readonly ushort Mode;
    internal readonly ushort Pad1;
    internal readonly ulong UncompressedSize;

    internal bool IsCompressed => (BsdFlags & UF_COMPRESSED) != 0;
}

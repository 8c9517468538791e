namespace NetFSTools.APFS;

using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS.DataStructures.Native.BTree;

/// <summary>
/// A B-tree node block: the header, the table of contents, keys growing from the start of the
/// key area and values growing back from the end (from the tree info in a root node).
/// </summary>
public class BTreeNode
{
    private const ushort BTNODE_ROOT = 0x1;
    private const ushort BTNODE_FIXED_KV_SIZE = 0x4;
    private const uint CHILD_ID_SIZE = sizeof(ulong);

    private readonly Segment __Data;
    private readonly APFS_BTreeHeader __Header;
    private readonly uint __KeySize;
    private readonly uint __ValSize;

    /// <summary>
    /// keySize and valSize are the tree's fixed sizes; only nodes flagged as fixed use them.
    /// </summary>
    internal BTreeNode(Segment data, uint keySize, uint valSize)
    {
        __Data = data;
        __Header = Marshal.PtrToStructure<APFS_BTreeHeader>(data.Data);
        __KeySize = keySize;
        __ValSize = valSize;
    }

    public ushort Level => __Header.Level;

    public uint EntriesCount => __Header.EntriesCount;

    public bool IsIndexNode => Level > 0;

    /// <summary>
    /// An index past the last entry gives an empty entry.
    /// </summary>
    public ApfsBTreeEntry GetEntry(uint index)
    {
        if (index >= EntriesCount)
        {
            return new ApfsBTreeEntry();
        }

        var headerSize = (uint)Marshal.SizeOf<APFS_BTreeHeader>();
        var tableStart = headerSize + __Header.TableSpace.Offset;
        var keyStart = tableStart + __Header.TableSpace.Length;
        var valueEnd = (__Header.Flags & BTNODE_ROOT) != 0 ? __Data.Size - (ulong)Marshal.SizeOf<APFS_BTreeInfo>() : __Data.Size;

        APFS_BTreeEntry toc;
        if ((__Header.Flags & BTNODE_FIXED_KV_SIZE) != 0)
        {
            var fixedToc = Marshal.PtrToStructure<APFS_BTreeEntryFixed>(__Data.Data + (int)(tableStart + index * Marshal.SizeOf<APFS_BTreeEntryFixed>()));
            toc = new APFS_BTreeEntry
            {
                KeyOffset = fixedToc.KeyOffset,
                KeyLength = (ushort)__KeySize,
                ValueOffset = fixedToc.ValueOffset,
                ValueLength = (ushort)(IsIndexNode ? CHILD_ID_SIZE : __ValSize),
            };
        }
        else
        {
            toc = Marshal.PtrToStructure<APFS_BTreeEntry>(__Data.Data + (int)(tableStart + index * Marshal.SizeOf<APFS_BTreeEntry>()));
        }

        return new ApfsBTreeEntry
        {
            Key = __Data.Slice(keyStart + toc.KeyOffset, toc.KeyLength),
            Val = __Data.Slice(valueEnd - toc.ValueOffset, toc.ValueLength),
        };
    }
}

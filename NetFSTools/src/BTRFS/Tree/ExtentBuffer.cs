using System.Runtime.InteropServices;
using Common;
using NetFSTools.BTRFS.DataStructures;

namespace NetFSTools.BTRFS.Tree
{
  /// <summary>
  /// A block read at a logical address through the CacheTree: a tree node (header, then items or
  /// key pointers) or, for file data, plain bytes.
  /// </summary>
  internal class ExtentBuffer
  {
    // struct btrfs_key_ptr: key, blockptr, generation
    private const Int32 KEY_PTR_SIZE = BTRFSConstants.BTRFS_KEY_SIZE + 16;

    public readonly UInt64 Start;
    public readonly UInt32 Len;
    public readonly Segment Data;
    public readonly BTRFSHeader Header;
    private readonly CacheTree __Tree;

    public ExtentBuffer(UInt64 start, UInt32 len, Segment data, CacheTree tree)
    {
      this.Start = start;
      this.Len = len;
      this.Data = data;
      this.__Tree = tree;
      this.Header = Marshal.PtrToStructure<BTRFSHeader>(data.Data);
    }

    /// <summary>
    /// The key of key pointer <paramref name="slot"/> of an inner node.
    /// </summary>
    public BTRFSKey GetNodeKey(Int32 slot)
    {
      return Marshal.PtrToStructure<BTRFSKey>(this.Data.Data + BTRFSConstants.BTRFS_HEADER_SIZE + slot * KEY_PTR_SIZE);
    }

    /// <summary>
    /// The child node that key pointer <paramref name="slot"/> of an inner node points to.
    /// </summary>
    public ExtentBuffer ReadChild(Int32 slot)
    {
      UInt64 blockptr = (UInt64)Marshal.ReadInt64(this.Data.Data + BTRFSConstants.BTRFS_HEADER_SIZE + slot * KEY_PTR_SIZE + BTRFSConstants.BTRFS_KEY_SIZE);
      return this.__Tree.ReedTreeBlock(blockptr, true);
    }
  }
}

/*
 * Reads items from a tree leaf. Item headers follow the block header at a fixed stride, so slot 2
 * starts at HEADER_SIZE + 2 * ITEM_SIZE.
 */
using Common;
using NetFSTools.BTRFS.DataStructures;
using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS
{
  internal static class BTRFSHelper
  {
    public static T GetStructureByItemPtr<T>(Segment data, int slot, Func<Segment, T> factory)
    {
      var item = GetBTRFSItem(data, slot);
      // An item's Offset counts from the end of the block header, not from the start of the block.
      return factory(data.Slice(BTRFSConstants.BTRFS_HEADER_SIZE + item.Offset));
    }

    public static BTRFSKey GetItemKey(Segment data, int slot)
    {
      var item = GetBTRFSItem(data, slot);
      return item.Key;
    }

    public static BTRFSItem GetBTRFSItem(Segment data, int slot)
    {
      return Marshal.PtrToStructure<BTRFSItem>(data.Data + BTRFSConstants.BTRFS_HEADER_SIZE + (slot * BTRFSConstants.BTRFS_ITEM_SIZE));
    }
  }
}

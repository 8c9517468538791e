/*
 * Wraps the root tree's BTRFSRoot to find a root item by object id and to forward key-range
 * searches.
 */
using Common;
using NetFSTools.BTRFS.DataStructures;
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.Tree
{
  internal class TreeRoot
  {
    private readonly BTRFSRoot Root;

    public TreeRoot(BTRFSRoot root)
    {
      this.Root = root;
    }

    public (BTRFSKey, BTRFSRootItem)? SearchRootItem(UInt64 rootId)
    {
      BTRFSPath path = BTRFSPath.Create();
      BTRFSKeyRange keyRange = new BTRFSKeyRange(rootId, BTRFSConstants.BTRFS_ROOT_ITEM_KEY, BTRFSConstants.BTRFS_ROOT_ITEM_KEY, 0, UInt64.MaxValue);

      // If there is no root item for the id, the result is null; otherwise the first match, at
      // slot 0, is read as a raw struct and returned with its key.
      if (!this.Root.SearchKeysStart(keyRange, path))
      {
        return null;
      }

      BTRFSRootItem rootItem = path.GetStructure(0, data => Marshal.PtrToStructure<BTRFSRootItem>(data.Data));

      return (path.GetKey(0), rootItem);
    }

    public Boolean SearchKeysStart(BTRFSKeyRange range, BTRFSPath path)
    {
      return this.Root.SearchKeysStart(range, path);
    }
  }
}

/*
 * Walks the chunk tree, first over the device items and then over every chunk item. Each chunk
 * item is handed to MappingTree so that later logical reads can be translated. A failed first
 * search, or a negative step result, throws PartitionException.
 */
using NetFSTools.BTRFS.DataStructures;
using System;

namespace NetFSTools.BTRFS.Tree
{
  internal class ChunkTree
  {
    private readonly BTRFSRoot Root;

    private const String FAILED_TO_READ_CHUNK_ITEM = "Failed to read chunk items";

    public ChunkTree(BTRFSRoot root)
    {
      this.Root = root;
    }

    public void ReadChunkTree(MappingTree mappingTree)
    {
      ReadDevItems();
      ReadChunkTreeItems(mappingTree);

    }

    private void ReadDevItems()
    {
      BTRFSKeyRange keyRange = new BTRFSKeyRange(BTRFSConstants.BTRFS_DEV_ITEMS_OBJECTID, BTRFSConstants.BTRFS_DEV_ITEM_KEY, BTRFSConstants.BTRFS_DEV_ITEM_KEY, 0, UInt64.MaxValue);
      BTRFSPath path = BTRFSPath.Create();

      if (!this.Root.SearchKeysStart(keyRange, path))
      {
        throw new PartitionException(FAILED_TO_READ_CHUNK_ITEM);
      }

      Int32 ret;
      // A result of 0 from SearchKeysNext means the path moved to another item in range, a
      // positive value means the range is used up, and a negative value is an error.
      do
      {
        ret = path.SearchKeysNext(keyRange);
        if (ret < 0)
        {
          throw new PartitionException(FAILED_TO_READ_CHUNK_ITEM);
        }
      } while (ret <= 0);

    }


    private void ReadChunkTreeItems(MappingTree mappingTree)
    {
      BTRFSKeyRange range = new BTRFSKeyRange(BTRFSConstants.BTRFS_FIRST_CHUNK_TREE_OBJECTID, BTRFSConstants.BTRFS_CHUNK_ITEM_KEY, BTRFSConstants.BTRFS_CHUNK_ITEM_KEY, 0, UInt64.MaxValue);
      BTRFSPath path = BTRFSPath.Create();

      if (!this.Root.SearchKeysStart(range, path))
      {
        throw new PartitionException(FAILED_TO_READ_CHUNK_ITEM);
      }

      Int32 ret;
      do
      {
        // Slot 0 is the item the path points to now. The key's offset becomes the chunk's logical
        // start in MappingTree, and chunks already added from the system chunk array stay as they
        // were.
        BTRFSKey key = path.GetKey(0);
        BTRFSChunk chunk = path.GetStructure(0, data => new BTRFSChunk(data));

        mappingTree.AddMapChunk(key, chunk);

        ret = path.SearchKeysNext(range);
        if (ret < 0)
        {
          throw new PartitionException(FAILED_TO_READ_CHUNK_ITEM);
        }
      } while (ret <= 0);
    }
  }
}

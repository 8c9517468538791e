namespace Common.Hashing.HashStorage.ChunkEntities
{
   /// <summary>
   /// State of a chunk slot in a file header. Unknown (0) is a slot never used.
   /// </summary>
   public enum HashChunkStatus
   {
      Unknown = 0,
      Placed = 1,
      Deleted = 2,
   }
}

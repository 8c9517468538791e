using System;
using System.Threading;
using Common.Hashing.HashStorage.ChunkEntities;
using Common.Hashing.HashStorage.Enums;

namespace Common.Hashing.HashStorage.Tasks
{
   public static class HashStorageTasks
   {
      /// <summary>
      /// Imports a hash file into the storage and waits for the end, with no cancellation and no
      /// progress reports.
      /// </summary>
      public static Tuple<HashFileResult, HashChunk, String> Join(this HashStorage storage, HashSourceInfo sourceInfo, HashList type)
      {
         return storage.Join(sourceInfo, type, CancellationToken.None, null);
      }
   }
}

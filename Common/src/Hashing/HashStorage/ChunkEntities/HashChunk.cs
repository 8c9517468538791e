using System;
using System.IO;
using System.Threading;

namespace Common.Hashing.HashStorage.ChunkEntities
{
   /// <summary>
   /// One imported hash set inside a hash file. At Offset the chunk holds its 2^20-bucket header
   /// table, followed by the sub-hashes of all buckets, each bucket's sub-hashes stored together.
   /// Only the header table can be held in memory; the sub-hashes are read from the file on lookup.
   /// </summary>
   public class HashChunk
   {
      #region fields

      private readonly HashFile __HashFile;
      private readonly Int64 __Offset;
      private readonly UInt64 __Elements;
      private readonly Guid __Id;
      private readonly String __Name;
      private readonly HeaderTable20Bit __HeaderTable;
      private Boolean __Loaded;

      #endregion //fields

      #region properties

      public FileStream Stream
      {
         // The file reopens its stream when it changes access, so the current one is asked for
         // each time.
         get { return __HashFile.Stream; }
      }

      public Int64 Offset
      {
         get { return __Offset; }
      }

      public UInt32 SubHashLen
      {
         get { return __HashFile.HashLenght - 2; }
      }

      public UInt64 Elements
      {
         get { return __Elements; }
      }

      public Guid Id
      {
         get { return __Id; }
      }

      public String Name
      {
         get { return __Name; }
      }

      public Guid FileGuid
      {
         get { return __HashFile.FileGuid; }
      }

      /// <summary>
      /// Only loaded chunks take part in lookups
      /// </summary>
      public Boolean Loaded
      {
         get { return __Loaded; }
      }

      public Boolean IsEnable { get; set; }

      #endregion //properties

      public HashChunk(HashFile hashFile, UInt64 offset, UInt64 elements, Guid id, String name)
      {
         __HashFile = hashFile ?? throw new ArgumentNullException("hashFile");
         __Offset = (Int64)offset;
         __Elements = elements;
         __Id = id;
         __Name = name;
         __Loaded = false;
         IsEnable = true;
         __HeaderTable = new HeaderTable20Bit(this);
      }

      #region methods

      /// <summary>
      /// Writes the header table of a new chunk from the number of hashes of each bucket. The
      /// chunk is then ready for lookups.
      /// </summary>
      internal void Initialize(UInt32[] counts)
      {
         __HeaderTable.Initialize(counts);
         __Loaded = true;
      }

      internal HashHeader GetHeader(UInt32 id)
      {
         return __HeaderTable.Get(id);
      }

      /// <summary>
      /// Bytes the chunk takes in the file
      /// </summary>
      public Int64 GetSize()
      {
         return HeaderTable20Bit.Size() + (Int64)(__Elements * SubHashLen);
      }

      /// <param name="staticHeaders">Keep the header table in memory</param>
      /// <param name="token">Cancellation token; a cancelled load leaves the chunk unloaded</param>
      public void Load(Boolean staticHeaders, CancellationToken token)
      {
         __HeaderTable.Load(staticHeaders, token);
         __Loaded = !token.IsCancellationRequested;
      }

      public void UnLoad()
      {
         __HeaderTable.UnLoad();
         __Loaded = false;
      }

      /// <summary>
      /// Looks for a sub-hash among the sub-hashes of bucket id.
      /// </summary>
      internal Boolean Exist(UInt32 id, Byte[] subHash)
      {
         var header = GetHeader(id);
         if (header.Elements == 0)
         {
            return false;
         }

         var subHashLen = (Int32)SubHashLen;
         var data = new Byte[header.Elements * subHashLen];
         Stream.Seek(__Offset + HeaderTable20Bit.Size() + header.StartOffset, SeekOrigin.Begin);
         var readed = 0;
         while (readed < data.Length)
         {
            var count = Stream.Read(data, readed, data.Length - readed);
            if (count <= 0)
            {
               throw new EndOfStreamException();
            }
            readed += count;
         }

         for (var position = 0; position < data.Length; position += subHashLen)
         {
            var i = 0;
            while (i < subHashLen && data[position + i] == subHash[i])
            {
               i++;
            }
            if (i == subHashLen)
            {
               return true;
            }
         }
         return false;
      }

      public override String ToString()
      {
         return String.Format("{0} ({1}): {2} hashes, offset {3}, size {4}, {5}{6}", __Name, __Id, __Elements, __Offset, GetSize(),
            __Loaded ? "loaded" : "not loaded", IsEnable ? "" : ", disabled");
      }

      #endregion //methods
   }
}

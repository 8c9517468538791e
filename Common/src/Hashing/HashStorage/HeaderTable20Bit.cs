using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Common.Hashing.HashStorage.ChunkEntities;

namespace Common.Hashing.HashStorage
{
   /// <summary>
   /// A fixed table of 2^20 headers at the start of a chunk, one per bucket. Each header gives
   /// where that bucket's entries start and how many it holds.
   /// </summary>
   internal class HeaderTable20Bit
   {
      private Boolean __IsStatic;
      private Boolean __Loaded;
      private readonly HashChunk __HashChunk;
      private readonly Int32 __SizeOfHashHeader;
      private readonly HeaderConverter __Converter;
      private readonly UInt32 __SubHashLen;
      private HashHeader[] __Headers;
      
      private FileStream Stream
      { get { return __HashChunk.Stream; } }

      internal HashHeader[] Headers
      { get { return __Headers; } }

      public Boolean IsStatic
      {
         get { return __IsStatic; }
      }

      internal HeaderTable20Bit(HashChunk hashChunk)
      {
         if (hashChunk == null)
         {
            throw new ArgumentNullException("hashChunk");
         }

         __HashChunk = hashChunk;
         __SizeOfHashHeader = Marshal.SizeOf(typeof(HashHeader));
         __Converter = new HeaderConverter(__SizeOfHashHeader);
         __Loaded = false;
         __SubHashLen = __HashChunk.SubHashLen;
      }

      internal HashHeader Get(UInt32 hashId)
      {
         // In static mode, once loaded, headers come from memory. Otherwise every lookup seeks and
         // reads one header from the stream.
         if(__IsStatic && __Loaded)
         {
            return __Headers[hashId];
         }

         // The position is the chunk offset plus hashId × 12. hashId must be below Count().
         Stream.Seek(__HashChunk.Offset + hashId * __SizeOfHashHeader, SeekOrigin.Begin);
         var buffer = new Byte[__SizeOfHashHeader];
         Stream.Read(buffer, 0, buffer.Length);
         return __Converter.FromBytes(buffer);
      }


      /// <summary>
      /// Устанавливает начальный заголовок
      /// </summary>
      /// <exception cref="ArgumentNullException"><paramref name="counts"/> равно null</exception>
      /// <exception cref="ArgumentOutOfRangeException"><paramref name="counts.Length"/> не равно размеру таблицы</exception>
      /// <param name="counts">Массив количества элементов для каждого из заголовков</param>
      internal void Initialize(UInt32[] counts)
      {
         if (counts == null)
         {
            throw new ArgumentNullException("counts");
         }
         if (counts.Length != Count())
         {
            throw new ArgumentOutOfRangeException(counts.Length.ToString());
         }

         __Loaded = true;
         if (__Headers == null)
         {
            __Headers = new HashHeader[Count()];
         }
         Int64 offset = 0;
         for (var i = 0; i < Count(); i++)
         {
            __Headers[i].Elements = counts[i];
            __Headers[i].StartOffset = offset;
            // Offsets are relative to the data area. Example: counts {3, 2} with SubHashLen 4 give
            // offsets 0 and 12. The product is computed in 32 bits, so a bucket over 4 GiB would
            // wrap.
            offset += __Headers[i].Elements * __SubHashLen;
         }

         Stream.Seek(__HashChunk.Offset, SeekOrigin.Begin);
         for (var i = 0; i < Count(); i++)
         {
            Stream.Write(__Converter.ToBytes(__Headers[i]), 0, __SizeOfHashHeader);
         }
      }

      /// <summary>
      /// Читает таблицу хэшей
      /// </summary>
      /// <param name="staticHeaders">Загружать заголовки в память или нет</param>
      /// <param name="token">Токен отмены</param>
      internal void Load(Boolean staticHeaders, CancellationToken token )
      {
         // --> весь кэш мы грузить не можем, поэтому просто смещаемся в начало того, что должно было загрузиться
         // --> и, если кэшируем таблицу, вычитывем ее

         if (staticHeaders != __IsStatic)
         {
            // A mode switch drops any cached headers so they are reread under the new mode.
            UnLoad();
            __IsStatic = staticHeaders;
         }

         if (__Loaded)
         {
            return;
         }

         // In non-static mode nothing is cached, and __Loaded stays false.
         if(!__IsStatic)
         {
            return;
         }
         __Headers = new HashHeader[Count()];

         Stream.Seek(__HashChunk.Offset, SeekOrigin.Begin);
         var buffer = new Byte[__SizeOfHashHeader];
         for (var i = 0; i < Count(); i++)
         {
            if(token.IsCancellationRequested)
            {
               // On cancel the table is left partly filled and not marked loaded, so the next Load
               // reads it again.
               return;
            }
            Stream.Read(buffer, 0, buffer.Length);
            __Headers[i] = __Converter.FromBytes(buffer);
         }

         __Loaded = true;
      }

      internal void UnLoad()
      {
         __Loaded = false;
         __Headers = null;
      }

      /// <summary>
      /// Возвращает размер таблицы
      /// </summary>
      internal static Int64 Size()
      {
         // 12 × 1 048 576 = 12 582 912 bytes.
         return HashHeader.Size() * Count();
      }

      /// <summary>
      /// Возвращает размер таблицы
      /// </summary>
      internal static UInt32 Count()
      {
         return 1 << 20;
      }
   }
}

using System;
using System.Runtime.InteropServices;

namespace Common.Hashing.HashStorage.ChunkEntities
{
   /// <summary>
   /// One chunk slot of a HashFileInfo block, written to the file with it. Pack = 1 keeps the
   /// record free of padding; Name holds at most NAME_LENGTH - 1 characters.
   /// </summary>
   [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
   public struct HashChunkHeader
   {
      public const int NAME_LENGTH = 128;

      /// <summary>
      /// Position of the chunk (its header table) in the file
      /// </summary>
      public UInt64 Offset;

      /// <summary>
      /// Bytes taken by the chunk: header table and sub-hashes
      /// </summary>
      public UInt64 Size;

      /// <summary>
      /// Number of hashes
      /// </summary>
      public UInt64 Elements;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NAME_LENGTH)]
      public String Name;

      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
      public Byte[] chunkId;

      public HashChunkStatus Status;

      public HashChunkHeader(Int64 offset, Int64 size, UInt64 elements, String name, Guid chunkId, HashChunkStatus status)
      {
         Offset = (UInt64)offset;
         Size = (UInt64)size;
         Elements = elements;
         Name = name;
         this.chunkId = chunkId.ToByteArray();
         Status = status;
      }
   }
}

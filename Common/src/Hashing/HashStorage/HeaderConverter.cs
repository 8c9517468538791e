/*
 * Converts HashHeader values to and from their marshalled byte form through one unmanaged buffer
 * of the given size, allocated on first use and reused afterwards. ToBytes returns the same
 * internal array on every call, so its contents must be written out before the next call
 * overwrites them. FromBytes copies the first headerSize bytes of its input, so the input must
 * hold at least that many.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.Hashing.HashStorage
{
   /// <summary>
   /// Конвертер заголовков
   /// </summary>
   internal class HeaderConverter
   {
      #region fields

      private Byte[] __Buffer;
      private IntPtr __IntPtr;
      /// <summary>
      /// Number of bytes copied each way; HeaderTable20Bit passes Marshal.SizeOf of HashHeader.
      /// </summary>
      private readonly Int32 __HeaderSize;

      #endregion //fields

      /// <summary>
      /// Конструктор
      /// </summary>
      public HeaderConverter(Int32 headerSize)
      {
         __IntPtr = IntPtr.Zero;
         __HeaderSize = headerSize;

      }

      /// <summary>
      /// Преобразует заголовок в набор байтов
      /// </summary>
      public Byte[] ToBytes(HashHeader header)
      {
         if (__Buffer == null)
         {
            __Buffer = new Byte[__HeaderSize];
         }
         if (__IntPtr == IntPtr.Zero)
         {
            __IntPtr = Marshal.AllocHGlobal(__HeaderSize);
         }
         Marshal.StructureToPtr(header, __IntPtr, true);
         Marshal.Copy(__IntPtr, __Buffer, 0, __HeaderSize);
         return __Buffer;
      }

      /// <summary>
      /// Преобразует набор байтов в заголовок
      /// </summary>
      public HashHeader FromBytes(Byte[] bytes)
      {
         if (bytes == null)
         {
            throw new ArgumentNullException("bytes");
         }
         if (__IntPtr == IntPtr.Zero)
         {
            __IntPtr = Marshal.AllocHGlobal(__HeaderSize);
         }
         Marshal.Copy(bytes, 0, __IntPtr, __HeaderSize);
         return (HashHeader)Marshal.PtrToStructure(__IntPtr, typeof(HashHeader));
      }
   }
}

/*
 * Describes one fixed-size header record giving the offset where a run of entries starts and how
 * many entries it holds, and reports its marshalled byte size.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.Hashing.HashStorage
{
   #region struct HashHeader

   /// <summary>
   /// With Pack = 1 there is no padding, so the marshalled size is 8 + 4 = 12 bytes.
   /// </summary>
   [StructLayout(LayoutKind.Sequential, Pack = 1)]
   internal struct HashHeader
   {
      #region fields

      /// <summary>
      /// Начало списка элементов
      /// </summary>
      public Int64 StartOffset;

      /// <summary>
      /// Количество
      /// </summary>
      public UInt32 Elements;

      #endregion //fields

      #region methods

      public static int Size()
      {
         return Marshal.SizeOf(typeof(HashHeader));
      }
      
      #endregion //methods

   }

   #endregion //struct HashHeader
}

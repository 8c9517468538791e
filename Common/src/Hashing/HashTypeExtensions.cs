using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Hashing
{
   public static class HashTypeExtensions
   {
      /// <summary>
      /// Length of the digest in bytes.
      /// </summary>
      public static UInt32 GetLength(this HashType type)
      {
         switch (type)
         {
            case HashType.MD5:
               return 16;
            case HashType.SHA1:
               return 20;
            case HashType.SHA512:
               return 64;
            default:
               throw new ArgumentOutOfRangeException(type.ToString());
         }
      }

      public static Boolean IsValid(this HashType type)
      {
         return Enum.IsDefined(typeof(HashType), type);
      }

      /// <summary>
      /// Each defined value once, the alias names left out.
      /// </summary>
      public static IEnumerable<HashType> GetAllTypes()
      {
         return Enum.GetValues(typeof(HashType)).Cast<HashType>().Distinct();
      }
   }
}

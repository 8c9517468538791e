using System;
using Common.Hashing.HashStorage.Enums;

namespace Common.Hashing.HashStorage
{
   /// <summary>
   /// Hash sets that a file filter (GUILib's BlackWhiteHashSet) asks which list a hash is in.
   /// </summary>
   public interface IHashStorage
   {
      /// <summary>
      /// The list (Black or White) that holds the hex string hash of the given type, None when no
      /// list holds it. The filter passes false for the flag.
      /// </summary>
      HashList ContainsSync(String hash, HashType hashType, Boolean flag);
   }
}

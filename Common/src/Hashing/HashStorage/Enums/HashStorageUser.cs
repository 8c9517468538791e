using System;

namespace Common.Hashing.HashStorage.Enums
{
   /// <summary>
   /// Users of the hash storage, combined as flags (see HashStorageUserExtension.ConstainEnum). No
   /// caller names a user yet.
   /// </summary>
   [Flags]
   public enum HashStorageUser
   {
      None = 0,
   }
}

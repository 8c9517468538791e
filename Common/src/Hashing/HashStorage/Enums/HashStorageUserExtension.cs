/*
 * Reports whether every bit set in other is also set in user, so an other of zero always matches.
 */
using System;

namespace Common.Hashing.HashStorage.Enums
{
   public static class HashStorageUserExtension
   {
      public static Boolean ConstainEnum(this HashStorageUser user, HashStorageUser other)
      {
         return (user & other) == other;
      }
   }
}

namespace Common.Hashing
{
   /// <summary>
   /// Hash algorithms. The value is stored in .hashdb file headers and in exported filter data, so
   /// 0 stays undefined: a zeroed header is not a valid file. The ht* and EWF_HASH_TYPE_* names are
   /// the same values under the names other callers use.
   /// </summary>
   public enum HashType
   {
      MD5 = 1,
      SHA1 = 2,
      SHA512 = 3,

      htMD5 = MD5,
      htSHA1 = SHA1,
      htSHA512 = SHA512,

      EWF_HASH_TYPE_MD5 = MD5,
      EWF_HASH_TYPE_SHA1 = SHA1,
   }
}

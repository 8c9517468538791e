namespace Common.Hashing.HashStorage.Enums
{
   /// <summary>
   /// Result of opening, creating or changing a hash file.
   /// </summary>
   public enum HashFileResult
   {
      Ok,
      NotAccess,
      InvalidFile,
      UnknownError,
      Aborted,
   }
}

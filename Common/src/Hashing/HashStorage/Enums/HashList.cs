namespace Common.Hashing.HashStorage.Enums
{
   /// <summary>
   /// Kind of a hash set. Stored in .hashdb file headers; Unknown (0) is the value of a file header
   /// with no list set. BlackList, WhiteList and None are the names the GUI filter uses for the same
   /// values.
   /// </summary>
   public enum HashList
   {
      Unknown = 0,
      Black = 1,
      White = 2,
      All = 3,

      None = Unknown,
      BlackList = Black,
      WhiteList = White,
   }
}

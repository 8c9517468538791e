namespace Common.Hashing.HashStorage.Enums
{
   /// <summary>
   /// Stage reported by the import progress callback: counting the hashes, then writing them.
   /// </summary>
   public enum HashSetImportStage
   {
      AnalyseFile,
      WriteHashs,
   }
}

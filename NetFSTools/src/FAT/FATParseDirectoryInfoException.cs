using System;

namespace NetFSTools.FAT
{
  public class FATParseDirectoryInfoException : Exception
  {
    public FATParseDirectoryInfoException(string message) : base(message)
    {
    }
  }
}

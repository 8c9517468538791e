// Built only while 010_NetFSTools has no project (see GUILib.csproj): the one NetFSTools member
// GUILib calls, as 010_NetFSTools/src/FSFileHelper.cs writes it. Drop this file once GUILib
// references NetFSTools.
using System;

namespace NetFSTools
{
    internal static class FsHelper
    {
        public static DateTime SafeFromFileTime(long fileTime)
        {
            try
            {
                return DateTime.FromFileTime(fileTime);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }
    }
}

using System.IO;

namespace Common
{
    /// <summary>
    /// A file or folder going into or coming out of a ZIP archive: its path, the folder it has in the
    /// archive and its name there.
    /// </summary>
    public class ZipEntryData
    {
        public ZipEntryData(string fullPath)
        {
            FullPath = fullPath;
            EntryName = Path.GetFileName(fullPath.TrimEnd('\\', '/'));
            PathInArchieve = string.Empty;
        }

        public string FullPath { get; set; }

        public string PathInArchieve { get; set; }

        public string EntryName { get; set; }
    }
}

/*
 * File-entry category: a tree of FilesCategoryEntry nodes under a root named "LogicalEntries",
 * with its columns fixed by TYPES when built through Create. Lookup and creation take
 * slash-separated paths and are delegated to the root entry.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Logical;

namespace EWFLib.L01.Sections.Categories.FileEntries
{
    internal class FilesCategory : TreeCategory<FilesCategory, FilesCategoryEntry>
    {
        private static readonly string[] TYPES = [ "p", "n", "opr", "ls", "ha", "sha", "cr", "ac", "wr", "be", "pm" ];
        public const string ID = "entry";

        public FilesCategory(IReadOnlyList<string> types)
            : base(types, t => new FilesCategoryEntry(t))
        {
            RootEntry.Name = "LogicalEntries";
            RootEntry.BinaryExtents = new List<BinaryExtent>();
        }

        public static FilesCategory Create()
        {
            return new FilesCategory(TYPES);
        }

        public override string CategoryId => ID;

        public FilesCategoryEntry? FindEntry(string path)
        {
            return RootEntry.FindChild(path);
        }

        public FilesCategoryEntry CreateEntry(string path, EntryInfo entryInfo)
        {
            return RootEntry.CreateChild(path, entryInfo);
        }

        /// <summary>
        /// A top-level "a" with child "b" yields "/a" and "/a/b"; the root itself is not named, and
        /// the set drops repeated paths.
        /// </summary>
        public IEnumerable<string> GetFileNames()
        {
            return RootEntry.Entries.All
                .SelectMany(e => e.Collect(""))
                .Select(e => e.Item1)
                .ToHashSet();
        }
    }
}

/*
 * Adds an extension that copies an IFileAttributes' creation, modification and access times and
 * its directory flag into a new EntryInfo.
 */
using Common.Logical;

namespace NetFSTools
{
    public static class IFileAttributesExtensions
    {
        /// <summary>
        /// Copy basic file information.
        /// </summary>
        public static EntryInfo GetEntryInfo(this IFileAttributes fileAttributes)
        {
            return new EntryInfo(fileAttributes.CreateTime, fileAttributes.ModifyTime, fileAttributes.AccessTime,
                fileAttributes.IsDirectory);
        }
    }
}

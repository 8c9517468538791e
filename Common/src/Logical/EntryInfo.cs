/*
 * Immutable record of an entry's creation, modification and access timestamps and whether it is a
 * directory; every field is readonly and set once in the constructor.
 */
using System;

namespace Common.Logical
{

    public class EntryInfo
    {
        public readonly DateTime AccessTime;

        public readonly DateTime CreateTime;

        public readonly DateTime ModifyTime;

        public readonly bool IsDirectory;

        /// <summary>
        /// Arguments come in create, modify, access order, unlike the field declarations, so the
        /// access time goes third.
        /// </summary>
        public EntryInfo(DateTime creationDateTime, DateTime modificationDateTime, DateTime accessDateTime, bool isDirectory)
        {
            this.CreateTime = creationDateTime;
            this.ModifyTime = modificationDateTime;
            this.AccessTime = accessDateTime;
            this.IsDirectory = isDirectory;
        }
    }
}

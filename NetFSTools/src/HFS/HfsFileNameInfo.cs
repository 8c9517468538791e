/*
 * Copies the name, ID, size, extent list and timestamps out of a catalog record once, in the
 * constructor, and exposes them as read-only values. Timestamps count seconds from the start of
 * 1904, and the attribute value depends only on the record's link flag.
 */
using System;
using Common;

namespace NetFSTools.HFS
{
    /// <summary>
    /// Name, time and size information of an HFS catalog record.
    /// </summary>
    public class HfsFileNameInfo : IFileNameInfo, IFileAttributes
    {
        private readonly bool __IsLink;

        public HfsFileNameInfo(DataStructures.HfsCatalogRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("HFSFileNameInfo c-tor. record is null.");
            }

            // Each time adds the record's seconds to the 1904 epoch, so a value of 86400 gives 2
            // January 1904 at midnight.
            AccessTime = new System.DateTime(1904, 1, 1).AddSeconds(record.AccessTime);
            CreateTime = new System.DateTime(1904, 1, 1).AddSeconds(record.CreateTime);
            ModifyTime = new System.DateTime(1904, 1, 1).AddSeconds(record.ModifyTime);
            FileName = Common.Helper.ConvertInvalidFileNameCharacters(record.Name);
            Descriptor = record.Descriptor;
            IsDirectory = record.IsDirectory;
            ID = record.ID;
            DataStream = record.DataStream;
            FileSize = record.Size;
            __IsLink = record.IsLink;
        }

        public ulong FileSize { get; }

        public ExtentList DataStream { get; }

        public uint ID { get; }

        public object Descriptor { get; }

        public System.DateTime AccessTime { get; }

        public FileAttributes Attributes
        {
            get
            {
                // A link record reports only SymbolicLink, and every other record reports only
                // Archive, whatever else the record holds.
                return __IsLink ? FileAttributes.SymbolicLink : FileAttributes.Archive;
            }
        }

        public System.DateTime CreateTime { get; }

        public string FileName { get; }

        public bool IsAlias
        {
            get
            {
                return false;
            }
        }

        public bool IsDirectory { get; }

        public System.DateTime ModifyTime { get; }
    }
}

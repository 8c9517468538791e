/*
 * Copies the fields of one HFSCatalogRecord into a read-only object that serves both as file-name
 * information and as file attributes. All values are taken once in the constructor, so later
 * changes to the record are not seen. Times are converted to DateTime here, and the getters only
 * return the stored fields.
 */
using System;
using Common;
using NetFSTools.HFS.DataStructures;
using NetFSTools.HFS.DataStructures.Native;

namespace NetFSTools.HFS
{
    public class HFSFileNameInfo : IFileNameInfo, IFileAttributes
    {
        public HFSFileNameInfo(HFSCatalogRecord record)
        {
            if (record == null)
                throw new ArgumentNullException("HFSFileNameInfo c-tor. HFSCatalogRecord is null.");
            // Each record time counts seconds from the HFS epoch, which is passed as a DateTime
            // with no time zone set, so no local-time shift is applied. For example, CreateTime
            // 86400 gives one day after the epoch.
            __AccessTime = new DateTime(1904, 1, 1).AddSeconds(record.AccessTime);
            __CreateTime = new DateTime(1904, 1, 1).AddSeconds(record.CreateTime);
            __ModifyTime = new DateTime(1904, 1, 1).AddSeconds(record.ModifyTime);
            __FileName = record.Name;
            __Descriptor = record.Descriptor;
            __IsDirecory = record.IsDirectory;
            __ID = record.ID;
            __DataStream = record.DataStream;
            __FileSize = record.Size;
            __IsLink = record.IsLink;
        }

        object __Descriptor;
        DateTime __AccessTime;
        DateTime __CreateTime;
        DateTime __ModifyTime;
        string __FileName;
        bool __IsDirecory;
        uint __ID;
        ExtentList __DataStream;
        ulong __FileSize;
        bool __IsLink;

        public ulong FileSize
        {
            get { return __FileSize; }
        }

        public ExtentList DataStream
        {
            get { return __DataStream; }
        }

        public uint ID
        {
            get { return __ID; }
        }

        public object ParentDirectoryDescriptor
        {
            // Calling this getter always throws; the record's parent is not kept.
            get { throw new NotSupportedException(); }
        }
        public object Descriptor
        {
            get { return __Descriptor; }
        }
        public DateTime AccessTime
        {
            get { return __AccessTime; }
        }
        public FileAttributes Attributes
        {
            get
            {
                // Links report only SymbolicLink. Every other entry, directories included, reports
                // only Archive.
                if (__IsLink)
                    return FileAttributes.SymbolicLink;
                return FileAttributes.Archive;
            }
        }
        public DateTime CreateTime
        {
            get { return __CreateTime; }
        }
        public string FileName
        {
            get { return __FileName; }
        }
        public bool IsAlias
        {
            get { return false; }
        }
        public bool IsDirectory
        {
            get { return __IsDirecory; }
        }
        public DateTime ModifyTime
        {
            get { return __ModifyTime; }
        }
    }
}

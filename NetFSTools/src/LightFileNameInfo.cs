/*
 * Takes a snapshot of a file-name entry, copying its timestamps, attributes, size, directory flag
 * and descriptor, and cleans the file name with Helper.ConvertInvalidFileNameCharacters.
 */
using NetFSTools.NTFS;
using System;
using Common;

namespace NetFSTools
{
    public sealed class LightFileNameInfo : IFileNameInfo, IFileAttributes
    {
        public LightFileNameInfo(IFileNameInfo fileNameInfo, bool isDeletedNtfsFile = false)
        {
            // A null source is rejected up front because every property is copied from it.
            if (fileNameInfo == null) throw new ArgumentNullException(nameof(fileNameInfo));

            this.AccessTime = fileNameInfo.AccessTime;
            this.Attributes = fileNameInfo.Attributes;
            this.CreateTime = fileNameInfo.CreateTime;
            this.FileName = Helper.ConvertInvalidFileNameCharacters(fileNameInfo.FileName);
            this.IsAlias = fileNameInfo.IsAlias;
            this.IsDirectory = fileNameInfo.IsDirectory;
            this.ModifyTime = fileNameInfo.ModifyTime;
            this.FileSize = fileNameInfo.FileSize;
            this.Descriptor = fileNameInfo.Descriptor;

            // The parent directory number is kept only for NTFS name attributes flagged as
            // deleted; in every other case the field stays null.
            var ntfsNameInfo = fileNameInfo as NTFSFileNameAttr;
            if (ntfsNameInfo != null)
            {
                this.__ParentDirectoryNumber = isDeletedNtfsFile ? (ulong?)ntfsNameInfo.ParentDirectoryMFTNumber : null;
            }
        }

        private readonly ulong? __ParentDirectoryNumber;

        public System.DateTime AccessTime { get; private set; }

        public FileAttributes Attributes { get; private set; }

        public System.DateTime CreateTime { get; private set; }

        public string FileName { get; private set; }

        public bool IsAlias { get; private set; }

        public bool IsDirectory { get; private set; }

        public System.DateTime ModifyTime { get; private set; }

        public ulong FileSize { get; private set; }

        /// <summary>
        /// Throws NotSupportedException whenever no parent number was stored, so it may only be
        /// read for entries built from deleted NTFS name attributes.
        /// </summary>
        public long ParentDirectoryNumber
        {
            get
            {
                if (this.__ParentDirectoryNumber.HasValue)
                    return (long)this.__ParentDirectoryNumber.Value;

                throw new NotSupportedException("This property must not be used");
            }
        }

        public object Descriptor { get; private set; }
    }
}

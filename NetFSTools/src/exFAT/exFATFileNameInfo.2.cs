/*
 * Parses an exFAT file directory entry set, held as raw bytes, into a file name, timestamps,
 * attributes, size and start cluster, and maps the file's clusters. The constructor checks the
 * primary file entry, walks the 32-byte secondary entries that entry announces, keeps the stream
 * information entry and joins the name entries in order, then stores a copy of the whole input as
 * Descriptor. GetClusterChain either follows the allocation table or, when the chain-invalid flag
 * is set, treats the file as one contiguous run sized from its length. GetUsedSpace wraps that
 * chain in a mapped cluster space over the data space.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Common;

namespace NetFSTools.exFAT
{
    public class exFATFileNameInfo : IFileNameInfo, IFileAttributes
    {
        private ExFATFileEntry __FileEntry;
        private ExFATFileInfo __FileInfo;
        private string __FileName;
        private byte[] __Descriptor;
        private DateTime __AccessTime;
        private DateTime __CreateTime;
        private DateTime __ModifyTime;

        public exFATFileNameInfo(Segment entryData)
        {
            // At least one 32-byte entry is required, and it must have type 0x85.
            if (entryData == null) { throw new ArgumentNullException(); }
            if (entryData.Size < 32) { throw new ArgumentException("Entry data too short."); }
            byte entryType = Marshal.ReadByte(entryData.Data);
            if (entryType != 0x85) { throw new ArgumentException("Wrong entry type."); }
            var entrySegment = entryData.Slice(0, 32);
            __FileEntry = ParseFileEntry(entrySegment);
            // The number of secondary entries comes from the primary entry; each one is checked to
            // lie fully inside the input before it is read.
            var cNb = __FileEntry.continuations;
            UInt32 index = 32;
            __FileName = "";
            for (byte i = 0; i < cNb; i++, index += 32)
            {
                if (index + 32u > entryData.Size) { throw new ArgumentException("Entry data too short."); }
                var cEntryType = Marshal.ReadByte(entryData.Data, (int)index);
                var cEntrySegment = entryData.Slice(index, 32);
                // Only stream information (0xC0) and file name (0xC1) entries are used; any other
                // type is skipped.
                switch (cEntryType)
                {
                    case 0xC0:
                        __FileInfo = ParseFileInfo(cEntrySegment);
                        break;
                    case 0xC1:
                        // Name entries are joined in the order they appear; ParseFileName trims
                        // the last one using the name length from the stream information entry
                        // parsed earlier in this loop.
                        __FileName += ParseFileName(cEntrySegment);
                        break;
                }
            }
            __FileName = Helper.ConverInvalidFileNameCharacters(__FileName);
            // Copies the whole input, including any bytes after the entry set.
            __Descriptor = new byte[entryData.Size];
            Marshal.Copy(entryData.Data, __Descriptor, 0, __Descriptor.Length);
        }

        public ExtentList GetClusterChain(ExFATAllocationTable fatTable, IClusterSpace dataSpace, FSFileAbortToken abortHelper)
        {
            if (fatTable == null) { throw new ArgumentNullException(nameof(fatTable)); }
            // A clear chain-invalid flag means the clusters are found by following the allocation
            // table from the start cluster.
            if (IsFATChainValid) { return fatTable.GetChainForCluster(StartCluster, abortHelper); }
            // The heap cluster aleays start at 2 in exFAT, by convention. It is thus necessary to first
            // remove 2 from the cluster number to get a proper local offset index.
            UInt32 nbClusters = (UInt32)Math.Ceiling((double)__FileInfo.size / dataSpace.ClusterSize);
            ExtentList result = new ExtentList();
            result.AddMapping(0, StartCluster - 2u, nbClusters);
            return result;
        }

        public IClusterSpace GetUsedSpace(ExFATAllocationTable fatTable, IClusterSpace dataSpace)
        {
            var chain = GetClusterChain(fatTable, dataSpace, new FSFileAbortToken());
            return new MappedClusterSpace(dataSpace, chain);
        }

        /// <summary>
        /// Decodes the packed date and time fields: year from bits 15-9 plus 1980, month from bits
        /// 8-5, day from bits 4-0, hour from bits 15-11, minutes from bits 10-5, and seconds from
        /// bits 4-0 counted in 2-second steps.
        /// </summary>
        private DateTime ParseTime(UInt16 date, UInt16 time, byte centiseconds)
        {
            var year = 1980 + (date >> 9);
            var month = (date & 0x1E0) >> 5;
            var day = (date & 0x1F);
            var hour = (time >> 11);
            var minutes = (time & 0x7E0) >> 5;
            var seconds = (time & 0x1F) * 2;
            // Values of 100 or more carry into the seconds; for example a seconds field of 10 (20
            // s) with 150 centiseconds gives 21 s and 500 ms.
            if (centiseconds >= 100)
            {
                seconds += centiseconds / 100;
                centiseconds %= 100;
            }
            var milliseconds = centiseconds * 10;
            try
            {
                return new DateTime(year, month, day, hour, minutes, seconds, milliseconds);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Fields that do not form a valid date, such as a month or day of zero, give
                // DateTime.MinValue instead of an exception.
                return DateTime.MinValue;
            }
        }

        private ExFATFileEntry ParseFileEntry(Segment entryData)
        {
            var fileEntry = (ExFATFileEntry)Marshal.PtrToStructure(entryData.Data, typeof(ExFATFileEntry));
            // The access time field has no centisecond part, so it is parsed with zero.
            __AccessTime = ParseTime(fileEntry.accessDate, fileEntry.accessTime, 0);
            __CreateTime = ParseTime(fileEntry.createDate, fileEntry.createTime, fileEntry.createTimeCentiseconds);
            __ModifyTime = ParseTime(fileEntry.modifyDate, fileEntry.modifyTime, fileEntry.modifyTimeCentiseconds);
            return fileEntry;
        }

        private ExFATFileInfo ParseFileInfo(Segment entryData)
        {
            return (ExFATFileInfo)Marshal.PtrToStructure(entryData.Data, typeof(ExFATFileInfo));
        }

        private string ParseFileName(Segment entryData)
        {
            var data = new Byte[30];
            // Each name entry holds 15 UTF-16 characters, 30 bytes starting after its 2-byte
            // header.
            Marshal.Copy(new IntPtr(entryData.Data.ToInt64() + 2), data, 0, 30);
            var rawName = Encoding.Unicode.GetString(data);
            // Keeps only the characters still needed; with a name length of 20 and 15 already
            // read, the second entry keeps 5 characters.
            if (__FileInfo.nameLenght - __FileName.Length < rawName.Length)
            {
                rawName = rawName.Remove(__FileInfo.nameLenght - __FileName.Length);
            }
            return rawName;
        }

        /// <summary>
        /// No parent directory reference is kept, so reading this property always throws.
        /// </summary>
        public object ParentDirectoryDescriptor { get { throw new NotSupportedException(); } }
        public object Descriptor { get { return __Descriptor; } }
        public DateTime AccessTime { get { return __AccessTime; } }
        public DateTime CreateTime { get { return __CreateTime; } }
        public DateTime ModifyTime { get { return __ModifyTime; } }
        public FileAttributes Attributes
        {
            get
            {
                FileAttributes result = 0;
                if ((__FileEntry.attributes & (UInt16)ENTRYATTRIBUTES.ARCHIVE) == (UInt16)ENTRYATTRIBUTES.ARCHIVE) { result |= FileAttributes.Archive; }
                if ((__FileEntry.attributes & (UInt16)ENTRYATTRIBUTES.HIDDEN) == (UInt16)ENTRYATTRIBUTES.HIDDEN) { result |= FileAttributes.Hidden; }
                if ((__FileEntry.attributes & (UInt16)ENTRYATTRIBUTES.SYSTEM) == (UInt16)ENTRYATTRIBUTES.SYSTEM) { result |= FileAttributes.System; }
                if ((__FileEntry.attributes & (UInt16)ENTRYATTRIBUTES.READONLY) == (UInt16)ENTRYATTRIBUTES.READONLY) { result |= FileAttributes.ReadOnly; }
                return result;
            }
        }
        public string FileName { get { return __FileName; } }
        public bool IsAlias { get { return false; } }
        public bool IsDirectory { get { return (__FileEntry.attributes & (UInt16)ENTRYATTRIBUTES.DIRECTORY) == (UInt16)ENTRYATTRIBUTES.DIRECTORY; } }
        public ulong FileSize { get { return __FileInfo.size; } }
        public uint StartCluster { get { return __FileInfo.startCluster; } }
        public bool IsFATChainValid
        {
            get
            {
                // True when the chain-invalid flag bit is clear.
                return (__FileInfo.flags & (UInt16)FILEINFOFLAGS.FATCHAININVALID) != (UInt16)FILEINFOFLAGS.FATCHAININVALID;
            }
        }
    }
}

/*
 * Parses one exFAT file entry set, a 32-byte file entry followed by its secondary entries, into a
 * name, timestamps, attributes, size and start cluster. The constructor reads the file entry
 * first, then walks the secondary entries in order, taking the stream extension for size, name
 * length and flags and concatenating name entries. The full set is kept as a byte copy that serves
 * as the descriptor, which the file system turns back into file and directory objects. Cluster
 * chains come either from the FAT or, when the chain flag marks the FAT chain as invalid, from a
 * contiguous run.
 */
using System.Runtime.InteropServices;
using System.Text;

using NetFSTools.Space;

using Common;

namespace NetFSTools.exFAT;

public class ExFATFileNameInfo : IFileNameInfo, IFileAttributes
{
    private readonly ExFATFileEntry __FileEntry;

    private readonly ExFATFileInfo __FileInfo;

    private readonly byte[] __Descriptor;

    public object Descriptor => __Descriptor;

    public DateTime AccessTime { get; private set; }

    public DateTime CreateTime { get; private set; }

    public DateTime ModifyTime { get; private set; }

    public FileAttributes Attributes
    {
        get
        {
            FileAttributes result = 0;
            if ((__FileEntry.attributes & ExFATConstants.ATTRIB_ARCH) == ExFATConstants.ATTRIB_ARCH)
            {
                result |= FileAttributes.Archive;
            }
            if ((__FileEntry.attributes & ExFATConstants.ATTRIB_HIDDEN) == ExFATConstants.ATTRIB_HIDDEN)
            {
                result |= FileAttributes.Hidden;
            }
            if ((__FileEntry.attributes & ExFATConstants.ATTRIB_SYSTEM) == ExFATConstants.ATTRIB_SYSTEM)
            {
                result |= FileAttributes.System;
            }
            if ((__FileEntry.attributes & ExFATConstants.ATTRIB_RO) == ExFATConstants.ATTRIB_RO)
            {
                result |= FileAttributes.ReadOnly;
            }
            return result;
        }
    }

    public string FileName { get; }

    public bool IsAlias => false;

    public bool IsDirectory => (__FileEntry.attributes & ExFATConstants.ATTRIB_DIR) == ExFATConstants.ATTRIB_DIR;

    public ulong FileSize => __FileInfo.size;

    public uint StartCluster => __FileInfo.startCluster;

    public bool IsFATChainValid => !((__FileInfo.flags & ExFATConstants.FLAG_FAT_CHAIN_INVALID) == ExFATConstants.FLAG_FAT_CHAIN_INVALID);

    public ExFATFileNameInfo(Segment entryData)
    {
        if (entryData == null)
        {
            throw new ArgumentNullException();
        }
        if (Marshal.ReadByte(entryData.Data) != ExFATConstants.ENTRY_FILE)
        {
            throw new ArgumentException("Wrong entry type.");
        }
        if ((long)entryData.Size < 32L)
        {
            throw new ArgumentException("Entry data is too short.");
        }
        Segment fileEntryData = entryData.Slice(0ul, 32ul);
        __FileEntry = ParseFileEntry(fileEntryData);
        byte continuations = __FileEntry.continuations;
        // The secondary count is only known after parsing the file entry, so the length check is
        // repeated; a count of 2 needs at least 96 bytes.
        if ((long)entryData.Size < (continuations + 1) * 32L)
        {
            throw new ArgumentException("Entry data is too short.");
        }
        int entryOffset = 32;
        FileName = "";
        for (byte i = 0; i < continuations; entryOffset += 32, i++)
        {
            byte entryType = Marshal.ReadByte(entryData.Data, entryOffset);
            Segment auxData = entryData.Slice((uint)entryOffset, 32ul);
            // Stream extension entries and unknown types continue the loop; only name entries fall
            // through to the append below.
            switch (entryType)
            {
            case ExFATConstants.ENTRY_FILE_INFO:
                __FileInfo = ParseFileInfo(auxData);
                continue;
            case ExFATConstants.ENTRY_FILE_NAME:
                break;
            default:
                continue;
            }

            FileName += ParseFileName(auxData);
        }
        FileName = Helper.ConvertInvalidFileNameCharacters(FileName);
        __Descriptor = new byte[entryData.Size];
        Marshal.Copy(entryData.Data, __Descriptor, 0, __Descriptor.Length);
    }

    public ExtentList GetClusterChain(ExFATAllocationTable fatTable, IClusterSpace dataSpace, FSFileAbortToken abortHelper)
    {
        if (fatTable == null)
        {
            throw new ArgumentNullException("fatTable");
        }
        if (StartCluster == 0)
        {
            return new ExtentList();
        }
        if (IsFATChainValid)
        {
            return fatTable.GetChainForCluster(StartCluster, abortHelper);
        }
        // Without a FAT chain the file occupies contiguous clusters: a 10000-byte file on
        // 4096-byte clusters takes 3.
        uint clusterCount = (uint)Math.Ceiling(__FileInfo.size / (double)dataSpace.ClusterSize);
        ExtentList extentList = new ExtentList();
        // Data space clusters are numbered from zero while exFAT cluster numbers begin at 2, hence
        // the subtraction.
        extentList.AddMapping(0ul, StartCluster - 2, clusterCount);
        return extentList;
    }

    public IClusterSpace GetUsedSpace(ExFATAllocationTable fatTable, IClusterSpace dataSpace)
    {
        ExtentList usedClusters = GetClusterChain(fatTable, dataSpace, new FSFileAbortToken());
        return new MappedClusterSpace(dataSpace, usedClusters);
    }

    private DateTime ParseTime(ushort date, ushort time, byte centiseconds)
    {
        // Fields are packed: date bits 9-15 are years since 1980, bits 5-8 the month, bits 0-4 the
        // day; time bits 11-15 are hours, 5-10 minutes, 0-4 two-second units.
        int year = (date >> 9) + 1980;
        int month = (date & 480) >> 5;
        int day = date & 31;
        int hour = time >> 11;
        int minute = (time & 2016) >> 5;
        int second = (time & 31) * 2;
        // A value of 150 adds one second and leaves 50, which becomes 500 milliseconds.
        if (centiseconds >= 100)
        {
            second += centiseconds / 100;
            centiseconds = (byte)(centiseconds % 100);
        }
        int milliseconds = centiseconds * 10;
        try
        {
            return new DateTime(year, month, day, hour, minute, second, milliseconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return DateTime.MinValue;
        }
    }

    private ExFATFileEntry ParseFileEntry(Segment entryData)
    {
        ExFATFileEntry result = (ExFATFileEntry)Marshal.PtrToStructure(entryData.Data, typeof(ExFATFileEntry));
        AccessTime = ParseTime(result.accessDate, result.accessTime, 0);
        CreateTime = ParseTime(result.createDate, result.createTime, result.createTimeCentiseconds);
        ModifyTime = ParseTime(result.modifyDate, result.modifyTime, result.modifyTimeCentiseconds);
        return result;
    }

    private ExFATFileInfo ParseFileInfo(Segment entryData)
    {
        return (ExFATFileInfo)Marshal.PtrToStructure(entryData.Data, typeof(ExFATFileInfo));
    }

    private string ParseFileName(Segment entryData)
    {
        // Each name entry holds 15 UTF-16 characters in 30 bytes starting at offset 2.
        byte[] dataBytes = new byte[30];
        Marshal.Copy(entryData.Data + 2, dataBytes, 0, 30);
        string filename = Encoding.Unicode.GetString(dataBytes);
        // The last entry is cut to the name length from the stream extension: for a 20-character
        // name the second entry keeps 5 of its 15 characters.
        if (__FileInfo.nameLenght - FileName.Length < filename.Length)
        {
            filename = filename.Remove(__FileInfo.nameLenght - FileName.Length);
        }
        return filename;
    }
}

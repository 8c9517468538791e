/*
 * Parses one 32-byte FAT directory entry, plus any long-name entries before it, from a directory's
 * cluster space, and exposes names, size, times, attributes and a FATDescriptor that locates it.
 * The constructor reads the cluster holding the given byte offset, collects long-name parts, then
 * decodes the short entry. UsedOffset tells the caller how many bytes were consumed, so the next
 * entry can be read. Dates are unpacked from packed bit fields; invalid ones stay at
 * DateTime.MinValue.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.Space;

namespace NetFSTools.FAT
{
  /// <summary>
  /// Attributes, dates and tags for FAT files
  /// </summary>

  public class FATFileNameInfo : IFileNameInfo, IFileAttributes
  {
    private FATDescriptor __Descriptor;
    private string __FileName;
    private string __LongFileName;
    private DateTime __AccessTime;
    private DateTime __CreateTime;
    private DateTime __ModifyTime;
    private FATFileAttibutes __FATAttributes;
    private bool __IsDeleted;
    private ulong __UsedOffset;
    private ulong __FileSize;
    private FATDirectoryEntry __DirectoryEntry;
    /// <summary>
    /// Index of the directory-space cluster being read; it advances when long-name entries cross a
    /// cluster boundary.
    /// </summary>
    private ulong __LogicalClusterNumber;
    private readonly IClusterSpace __DirectoryInfoSpace;

    public FATFileNameInfo()
    {
    }

    public FATFileNameInfo(uint dirInfoClusterNumber, IClusterSpace dirInfoSpace, ulong offset, bool parentDirectoryIsDeleted)
    {
      __LongFileName = "";
      __IsDeleted = false;
      __DirectoryInfoSpace = dirInfoSpace ?? throw new ArgumentNullException($"FATFileNameInfo.IClusterSpace {dirInfoSpace}");
      // The field starts at 0, so this sets the index: offset 4160 in 4096-byte clusters gives
      // cluster 1 and in-cluster offset 64.
      __LogicalClusterNumber += offset / dirInfoSpace.ClusterSize;
      Segment clusterSegment = new Segment(dirInfoSpace.ClusterSize);
      ulong virtualOffset = offset % dirInfoSpace.ClusterSize;
      __DirectoryInfoSpace.ReadClusters(__LogicalClusterNumber, 1, clusterSegment);
      // Only when the caller passes uint.MaxValue as the directory cluster is an all-ones entry
      // turned into a placeholder, and parsing stops.
      if (dirInfoClusterNumber == uint.MaxValue && IsFilesystemCorrupted(clusterSegment, (int)virtualOffset))
        return;
      // An attribute byte of 0x0F marks long-name entries, which ReadLongName consumes; the
      // returned offset, possibly in the next cluster, points at the short entry.
      if (Marshal.ReadByte(clusterSegment.Data, (int)virtualOffset + 0x0b) == 0xf)
        virtualOffset = ReadLongName(virtualOffset, clusterSegment);

      IntPtr ptr = IntPtr.Add(clusterSegment.Data, (int)virtualOffset);
      __DirectoryEntry = (FATDirectoryEntry)Marshal.PtrToStructure(ptr, typeof(FATDirectoryEntry));
      virtualOffset += 32;
      __UsedOffset += 32;
      __FileName = new string(__DirectoryEntry.DIR_Name);
      __FATAttributes = (FATFileAttibutes)__DirectoryEntry.DIR_Attr;

      // A zero first byte leaves only the name and attributes set; FATDirectory stops on the
      // resulting zero name character.
      if (Marshal.ReadByte(clusterSegment.Data, (int)virtualOffset -32) == 0)
        return;

      if (Marshal.ReadByte(clusterSegment.Data, (int)virtualOffset - 32) == 0xE5 || Marshal.ReadByte(clusterSegment.Data, (int)virtualOffset - 32) == 0x05)
        __IsDeleted = true;
      // Without long-name entries the display name is built from the short name, so LongFileName
      // and HasLongFileName are set for ordinary entries too.
      if (string.IsNullOrEmpty(__LongFileName))
        ParseLongName();
      // The first entry of a deleted directory is rejected unless it is the dot entry or the
      // caller passed uint.MaxValue; FATDirectory catches this.
      if (__LogicalClusterNumber == 0 && offset == 0 && __LongFileName != "." && dirInfoClusterNumber != uint.MaxValue && parentDirectoryIsDeleted)
        throw new FATParseDirectoryInfoException(Str.Get("FATParseDirectoryInfoException_DirectoryEntryCannotBeParsed"));
      ParseCreateTime();
      ParseModifyTime();
      ParseAccessTime();
      __FileSize = __DirectoryEntry.DIR_FileSize;
      __Descriptor.ClusterNumber = __DirectoryEntry.DIR_FstClusHI;
      // The start cluster joins the high and low halves: HI 1 and LO 2 give 65538.
      __Descriptor.ClusterNumber = (__Descriptor.ClusterNumber * 65536) + __DirectoryEntry.DIR_FstClusLO;
      __Descriptor.ParentDirectoryClusterNumber = dirInfoClusterNumber;
      __Descriptor.DirectoryEntryOffset = (uint)offset;
      __Descriptor.FileNameInfo = this;
    }

    public ulong FileSize => __FileSize;

    public bool IsDeleted => __IsDeleted;

    public FATFileAttibutes FATAttributes => __FATAttributes;

    public string LongFileName => __LongFileName;

    public ulong UsedOffset => __UsedOffset;

    /// <summary>
    /// Matches an entry whose size, dates, times and high cluster word are all ones. It fills this
    /// object as a placeholder: no times, size 0, cluster 0, parent uint.MaxValue and entry offset
    /// 32.
    /// </summary>
    private bool IsFilesystemCorrupted(Segment segment, int offset)
    {
      __DirectoryEntry = (FATDirectoryEntry)Marshal.PtrToStructure(segment.Data + offset, typeof(FATDirectoryEntry));
      if (__DirectoryEntry.DIR_FileSize == 0xffffffff && __DirectoryEntry.DIR_WrtDate == 0xffff && __DirectoryEntry.DIR_WrtTime == 0xffff && __DirectoryEntry.DIR_FstClusHI == 0xffff
          && __DirectoryEntry.DIR_LstAccDate == 0xffff && __DirectoryEntry.DIR_CrtDate == 0xffff && __DirectoryEntry.DIR_CrtTime == 0xffff)
      {
        __UsedOffset += 32;
        __FileName = new string(__DirectoryEntry.DIR_Name);
        __FATAttributes = (FATFileAttibutes)__DirectoryEntry.DIR_Attr;
        if (String.IsNullOrEmpty(__LongFileName))
          ParseLongName();
        __CreateTime = DateTime.MinValue;
        __AccessTime = DateTime.MinValue;
        __ModifyTime = DateTime.MinValue;
        __FileSize = 0;
        __Descriptor.ClusterNumber = 0;
        __Descriptor.ParentDirectoryClusterNumber = uint.MaxValue;
        __Descriptor.DirectoryEntryOffset = 32;
        __Descriptor.FileNameInfo = this;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Times pack seconds/2 in bits 0-4, minutes in bits 5-10 and hours in bits 11-15, so 27594
    /// gives 13:30:20.
    /// </summary>
    private void ParseCreateTime()
    {
      try
      {
        // Dates pack the day in bits 0-4, the month in bits 5-8 and the years since 1980 in bits
        // 9-15, so 23150 gives day 14, month 3, year 2025.
        int month = GetDataFromBits(__DirectoryEntry.DIR_CrtDate, 5, 4); // биты 5..8
        int day = GetDataFromBits(__DirectoryEntry.DIR_CrtDate, 0, 5); // биты 0..4

        // A day or month of 0 leaves the time unset; other impossible values make DateTime throw,
        // and the empty catch swallows that.
        if (day > 0 && month > 0)
          __CreateTime = new DateTime(GetDataFromBits(__DirectoryEntry.DIR_CrtDate, 9, 7) + 1980, month, day,
                            GetDataFromBits(__DirectoryEntry.DIR_CrtTime, 11, 5),
                            GetDataFromBits(__DirectoryEntry.DIR_CrtTime, 5, 6),
                            GetDataFromBits(__DirectoryEntry.DIR_CrtTime, 0, 5) * 2,
                            __DirectoryEntry.DIR_CrtTimeTenth);
      }
      catch
      {
      }
    }

    private void ParseModifyTime()
    {
      try
      {

        int month = GetDataFromBits(__DirectoryEntry.DIR_WrtDate, 5, 4); // биты 5..8
        int day = GetDataFromBits(__DirectoryEntry.DIR_WrtDate, 0, 5); // биты 0..4
        if (day > 0 && month > 0)
          __ModifyTime = new DateTime(GetDataFromBits(__DirectoryEntry.DIR_WrtDate, 9, 7) + 1980, month, day,
                                          GetDataFromBits(__DirectoryEntry.DIR_WrtTime, 11, 5),
                                          GetDataFromBits(__DirectoryEntry.DIR_WrtTime, 5, 6),
                                          GetDataFromBits(__DirectoryEntry.DIR_WrtTime, 0, 5) * 2,
                                          __DirectoryEntry.DIR_CrtTimeTenth);
      }
      catch
      {
      }
    }

    private void ParseAccessTime()
    {
      try
      {
        int month = GetDataFromBits(__DirectoryEntry.DIR_LstAccDate, 5, 4); // биты 5..8
        int day = GetDataFromBits(__DirectoryEntry.DIR_LstAccDate, 0, 5); // биты 0..4
        // The access field holds only a date, so the result has midnight as its time.
        if (day > 0 && month > 0)
          __AccessTime = new DateTime(GetDataFromBits(__DirectoryEntry.DIR_LstAccDate, 9, 7) + 1980, month, day);

      }
      catch
      {
      }
    }

    /// <summary>
    /// Turns the space-padded 11-character short name into a display name, walking right to left.
    /// Spaces are dropped and a dot goes before a non-empty extension, so "README  TXT" becomes
    /// README.TXT; for a deleted entry the first character shows as ?.
    /// </summary>
    private void ParseLongName()
    {
      string name = "";
      for (int i = __FileName.Length - 1; i >= 0; i--)
      {
        if (__IsDeleted && i == 0)
          name = name.Insert(0, "?");
        else if (__FileName[i] != ' ')
          name = name.Insert(0, __FileName[i].ToString());
        if (i == 8 && name.Length > 0)
          name = name.Insert(0, ".");
      }
      __LongFileName = name;
    }

    /// <summary>
    /// Each long-name entry carries 13 UTF-16 characters at bytes 1-10, 14-25 and 28-31; 0xFFFF
    /// padding and 0 are dropped.
    /// </summary>
    private ulong ReadLongName(ulong currentOffset, Segment segment)
    {

      ulong offset = currentOffset;
      while (Marshal.ReadByte(segment.Data, (int)offset + 0xb) == 0xf)
      {
        string name = "";
        for (int i = 1; i < 11; i += 2)
        {
          ushort data = (ushort)Marshal.ReadInt16(segment.Data, (int)offset + i);
          if (data != 0xffff && data != 0)
            name += Convert.ToChar(data);
        }
        for (int i = 14; i < 26; i += 2)
        {
          ushort data = (ushort)Marshal.ReadInt16(segment.Data, (int)offset + i);
          if (data != 0xffff && data != 0)
            name += Convert.ToChar(data);
        }
        for (int i = 28; i < 32; i += 2)
        {
          ushort data = (ushort)Marshal.ReadInt16(segment.Data, (int)offset + i);
          if (data != 0xffff && data != 0)
            name += Convert.ToChar(data);
        }
        // Parts are stored last part first, so each new part is prepended.
        __LongFileName = __LongFileName.Insert(0, name);
        __UsedOffset += 32;

        offset += 32;
        // At the end of the cluster, the next logical cluster is read into the same segment, which
        // the constructor then uses for the short entry.
        if (offset == segment.Size)
        {
          __LogicalClusterNumber++;
          __DirectoryInfoSpace.ReadClusters(__LogicalClusterNumber, 1, segment);
          offset = 0;
        }
      }
      return offset;
    }

    private int GetDataFromBits(ushort data, int offset, int count)
    {
      // Extracts count bits starting at bit offset; for example, (23150 >> 9) & 127 = 45.
      return (data >> offset) & ((1 << count) - 1);
    }

    #region IFSFileNameInfo
    public object Descriptor => __Descriptor;

    public DateTime AccessTime => __AccessTime;

    public FileAttributes Attributes
    {
      get
      {
        // Only the archive, hidden, read-only and system flags plus the deleted state are mapped;
        // directory status is exposed through IsDirectory.
        FileAttributes sfa = (FileAttributes)0;
        if ((__FATAttributes & FATFileAttibutes.Archive) == FATFileAttibutes.Archive)
          sfa |= FileAttributes.Archive;
        if (IsDeleted)
          sfa |= FileAttributes.Deleted;
        if ((__FATAttributes & FATFileAttibutes.Hidden) == FATFileAttibutes.Hidden)
          sfa |= FileAttributes.Hidden;
        if ((__FATAttributes & FATFileAttibutes.ReadOnly) == FATFileAttibutes.ReadOnly)
          sfa |= FileAttributes.ReadOnly;
        if ((__FATAttributes & FATFileAttibutes.System) == FATFileAttibutes.System)
          sfa |= FileAttributes.System;
        return sfa;
      }
    }

    public DateTime CreateTime => __CreateTime;

    public string FileName
    {
      get
      {
        if (!String.IsNullOrEmpty(__LongFileName))
          return __LongFileName;

        return __FileName;
      }
    }

    public string ShortFileName => __FileName;

    public bool IsAlias => false;

    public bool IsDirectory => (__FATAttributes & FATFileAttibutes.Directory) == FATFileAttibutes.Directory;

    public DateTime ModifyTime => __ModifyTime;

    public bool HasLongFileName => !string.IsNullOrEmpty(LongFileName);
    #endregion IFileNameInfo
  }
}

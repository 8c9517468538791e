using System;
using System.Runtime.InteropServices;

namespace NetFSTools.FAT
{
  /// <summary>
  /// 32-byte short-name directory entry of FAT12/16/32.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct FATDirectoryEntry
  {
    /// <summary>
    /// The 8.3 name as stored; DIR_Name gives it one char a byte, so a deleted entry's 0xE5 stays
    /// one char (a char[] field would be decoded with the ANSI code page: UTF-8 under Mono).
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    public byte[] DIR_NameBytes;
    public byte DIR_Attr;
    public byte DIR_NTRes;
    public byte DIR_CrtTimeTenth;
    public ushort DIR_CrtTime;
    public ushort DIR_CrtDate;
    public ushort DIR_LstAccDate;
    public ushort DIR_FstClusHI;
    public ushort DIR_WrtTime;
    public ushort DIR_WrtDate;
    public ushort DIR_FstClusLO;
    public uint DIR_FileSize;

    public char[] DIR_Name => Array.ConvertAll(DIR_NameBytes, b => (char)b);
  }
}

/*
 * Decides whether a sector can be a FAT boot sector by reading little-endian parameter fields at
 * fixed offsets straight from the segment's unmanaged buffer, and rejects it as soon as a field is
 * impossible. If every check passes, it derives the number of data clusters and keeps it in a
 * protected field for derived classes. CheckBootSignature is a separate helper that derived
 * classes can call.
 */
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools.FAT
{
  /// <summary>
  /// Validation rules for FAT bootsector
  /// </summary>
  public abstract class FATBootSectorValidator : FSStructureValidator
  {
    /// <summary>
    /// Set by the last Validate call that passed every check; a call that returns Invalid leaves it
    /// unchanged.
    /// </summary>
    protected uint __FATClusters;
    public override EStructureClass Class => EStructureClass.PartitionFS;

    public override EStructureComplexity Complexity => EStructureComplexity.Hard;

    public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
    {
      if ((ushort)Marshal.ReadInt16(data.Data, 510) != 43605)
        return EStructureValidationStatus.Invalid;

      byte fats = Marshal.ReadByte(data.Data, 16);

      if (fats == 0)
        return EStructureValidationStatus.Invalid;

      uint bytesPerSector = (ushort)Marshal.ReadInt16(data.Data, 11);
      byte sectorsPerCluster = Marshal.ReadByte(data.Data, 13);

      // Zero sizes are rejected here because both values are used as divisors below; a cluster
      // larger than 65536 bytes is also refused.
      if (bytesPerSector * sectorsPerCluster > 65536 || bytesPerSector == 0 || sectorsPerCluster == 0)
        return EStructureValidationStatus.Invalid;

      // Root entries take 32 bytes each, rounded up to whole sectors: 512 entries with 512-byte
      // sectors give (16384 + 511) / 512 = 32.
      uint rootDirectorySectors = (uint)((ushort)Marshal.ReadInt16(data.Data, 17) * 32 + bytesPerSector - 1) / bytesPerSector;

      uint reservedSectorsCount = (ushort)Marshal.ReadInt16(data.Data, 14);

      uint totalSectors16 = (ushort)Marshal.ReadInt16(data.Data, 19);
      uint fatSize16 = (ushort)Marshal.ReadInt16(data.Data, 22);
      uint fatSize;

      if (fatSize16 != 0)
        fatSize = fatSize16;
      else
        fatSize = (uint)Marshal.ReadInt32(data.Data, 36);

      uint dataSectors;
      if (totalSectors16 != 0)
        dataSectors = totalSectors16;
      else
        dataSectors = (uint)Marshal.ReadInt32(data.Data, 32);
      // Example: 20000 sectors minus 1 reserved, 2 FATs of 20 and 32 root sectors leaves 19927,
      // which is 4981 clusters of 4 sectors.
      dataSectors = dataSectors - (reservedSectorsCount + fats * fatSize + rootDirectorySectors);
      __FATClusters = dataSectors / sectorsPerCluster;

      return EStructureValidationStatus.LooksLike;
    }

    protected bool CheckBootSignature(Segment segment)
    {
      // True when the byte at 0x26 or the byte at 0x42 equals 0x29, so a match at either position
      // is accepted.
      return Marshal.ReadByte(segment.Data, 0x42) == 0x29 || Marshal.ReadByte(segment.Data, 0x26) == 0x29;
    }
  }
}

/*
 * Runs a two-stage check of a FAT volume. It reads the boot sector from cluster 0 of the bound
 * space; if the FAT type can be determined, it reads the FAT copies at sampled positions and
 * compares them pairwise. Problems are reported as warnings through Emit and are not thrown.
 * Progress goes through SetupPercent. IsStopping is polled, so a stop request ends the job early
 * with no final report.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.Space;

namespace NetFSTools.FAT
{
  /// <summary>
  /// Диагностика файловой системы FAT
  /// </summary>
  [ManageableJobStopable]
  public class FATCheckerJob : BaseSpaceCheckerJob
  {
    /// <summary>
    /// Upper bound on the positions sampled; a larger FAT is read with a stride.
    /// </summary>
    private const int CHECK_MAX_FAT_SECTORS = 100;
    /// <summary>
    /// Minimum average number of equal copy pairs per sample below which the copies are reported as
    /// different.
    /// </summary>
    private const float MIN_FAT_EQUAL = 0.75f;

    public FATCheckerJob(IClusterSpace boundedSpace, int reportPeriod)
      : base(boundedSpace, 2, reportPeriod)
    { }

    protected override void JobProc(object context)
    {
      SetupActionAndIncrement(Str.Get("Diagnostics_FileSystems_FAT_CheckingBootSector"));
      Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_FileSystems_FAT_CheckingBootSector"));
      SetupPercent(0);
      FATType fatType = FATType.FAT12;

      Segment bootsectorSegment = new Segment(Space.ClusterSize);

      try
      {
        Space.ReadClusters(0, 1, bootsectorSegment);
      }
      catch
      {
        Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_FAT_BootSectorReadError"));
        return;
      }

      if (FATStruc.DetermineFatType(bootsectorSegment, ref fatType))
      {
        SetupActionAndIncrement(Str.Get("Diagnostics_FileSystems_FAT_CheckingMainStructures"));
        Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_FileSystems_FAT_CheckingMainStructures"));
        FATStruc.Sfat16BootSector bootsector16 = (FATStruc.Sfat16BootSector)Marshal.PtrToStructure(bootsectorSegment.Data, typeof(FATStruc.Sfat16BootSector));
        // The same buffer is viewed with the FAT32 layout too; that view is used only for the FAT
        // size when the 16-bit field is zero.
        FATStruc.Sfat32BootSector bootsector32 = (FATStruc.Sfat32BootSector)Marshal.PtrToStructure(bootsectorSegment.Data, typeof(FATStruc.Sfat32BootSector));
        if (bootsector16.bpb.fats != 0)
        {
          if (IsStopping)
          {
            return;
          }
          // Sector counts are scaled into 512-byte units: 4096-byte sectors give a factor of 8, so
          // a 10-sector FAT spans 80 units.
          int sectorCoef = bootsector16.bpb.bytes_per_sector / 512;
          int fatSize = bootsector16.bpb.sectors_per_fat * sectorCoef;
          if (fatSize == 0)
            fatSize = (int)bootsector32.ebpb.fat_size_in_sectors * sectorCoef;

          int step = 1;
          if (fatSize > CHECK_MAX_FAT_SECTORS)
            step = (fatSize - 1) / CHECK_MAX_FAT_SECTORS;

          int fatsCount = bootsector16.bpb.fats;
          int[] fatStart = new int[fatsCount];
          Segment[] fatSegment = new Segment[fatsCount];
          for (int idx = 0; idx < bootsector16.bpb.fats; idx++)
          {
            // The copies lie back to back after the reserved area, so copy idx starts at reserved
            // + idx * fatSize in the same units.
            fatStart[idx] = bootsector16.bpb.reserved_sectors * sectorCoef + idx * fatSize;
            fatSegment[idx] = new Segment(Space.ClusterSize);
          }

          int fatPosition = 0;
          float equalFats = 0;
          int checkCount = 0;
          bool fatError = false;

          while (fatPosition < fatSize)
          {
            if (IsStopping)
            {
              return;
            }
            // fatPosition * 100 / fatSize is the share of the FAT walked so far.
            SetupPercent((uint)((fatPosition * CHECK_MAX_FAT_SECTORS) / fatSize));
            for (int idx = 0; idx < fatsCount; idx++)
            {
              try
              {
                Space.ReadClusters((ulong)(fatStart[idx] + fatPosition), 1, fatSegment[idx]);
              }
              catch (Exception)
              {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_FAT_CopyReadErrorNumber", (idx + 1)));
                fatError = true;
                // A failed read skips the remaining copies at this position, but sampling goes on;
                // fatError later suppresses the copies-differ warning.
                break;
              }
            }
            // Every pair is compared, so with two copies a sample adds at most 1, and with three
            // copies at most 3.
            int equalPairs = 0;
            for (int idx = 0; idx < fatsCount - 1; idx++)
            {
              for (int j = idx + 1; j < fatsCount; j++)
              {
                if (fatSegment[idx].IsMemEqual(fatSegment[j]))
                  equalPairs++;
              }
            }
            equalFats += equalPairs;
            checkCount++;
            fatPosition += step;
          }
          // With two copies, 70 matching samples out of 100 give 0.7, which is below the
          // threshold, so the warning is emitted; a single copy is never judged.
          if (!fatError && fatsCount > 1 && equalFats / checkCount < MIN_FAT_EQUAL)
          {
            Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_FAT_CopiesDifferent"));
          }
        }
        if (bootsector16.bpb.fats == 1)
        {
          Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_FAT_Fat2IsNotExist"));
        }

        SetupPercent(100);
      }
      else
      {
        Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_FAT_InvalidBootSector"));
      }
    }
  }
}

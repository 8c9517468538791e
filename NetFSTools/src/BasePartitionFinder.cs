/*
 * Builds partition candidates from the MBR and NTFS boot-sector structures the scanner has already
 * classed as PartitionFS, reporting each one through NotifyFoundPartition. MBR structures yield
 * one candidate per usable primary entry. An entry of unknown type is upgraded when an NTFS boot
 * sector sits at its last sector and its MFT checks out. NTFS boot structures are matched with a
 * second boot sector at start plus NumberOfSectors. Failing that, the sector is tried as the end
 * copy of a volume that starts NumberOfSectors earlier. A shared sector buffer, allocated in
 * JobProc, is used by every read helper. A list of handled boot sectors keeps a matched end copy
 * from being reported again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.NTFS;

namespace NetFSTools
{
  [ManageableJobPausable]
  [ManageableJobStopable]
  public class BasePartitionFinder : PartitionFinder
  {
    /// <summary>
    /// Allocated in JobProc with the context's sector size before any read helper runs, and
    /// overwritten by every read.
    /// </summary>
    private Segment __TmpSectorBuffer;
    private Segment __TmpMFTBuffer = new Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
    private NTFSBootSectorValidator __NTFSBootSectorValidator = new NTFSBootSectorValidator();
    private readonly MBRValidator __MBRValidator = new MBRValidator();


    public BasePartitionFinder(FSScannerContext context, int reportingPeriod) : 
      base(context, 1, reportingPeriod)
    {
    }

    private bool ReadNTFSBootSector(ILinearSpace linearSpace, ulong absolutePosition, ref NTFSBootSector result)
    {
      try
      {
        linearSpace.ReadData(absolutePosition, 512, this.__TmpSectorBuffer);
        uint baseOffset = 0;
        // Any result other than NoMatch is accepted, so partial matches still produce a boot
        // sector.
        ValidationResult validationStatus = this.__NTFSBootSectorValidator.Validate(this.__TmpSectorBuffer, null, ref baseOffset);
        if (validationStatus != ValidationResult.NoMatch)
        {
          result = new NTFSBootSector(this.__TmpSectorBuffer);
          return true;
        }
        return false;
      }
      catch
      {
        return false;
      }
    }

    private bool ReadMBR(ILinearSpace linearSpace, ulong absolutePosition, ref MasterBootRecord result)
    {
      try
      {
        linearSpace.ReadData(absolutePosition, 512, this.__TmpSectorBuffer);
        uint baseOffset = 0;
        ValidationResult validationStatus = this.__MBRValidator.Validate(this.__TmpSectorBuffer, null, ref baseOffset);
        if (validationStatus != ValidationResult.NoMatch)
        {
          // Marshal.PtrToStructure copies the buffer bytes into a new MasterBootRecord value.
          result = (MasterBootRecord)Marshal.PtrToStructure(this.__TmpSectorBuffer.Data, typeof(MasterBootRecord));
          return true;
        }
        return false;
      }
      catch
      {
        return false;
      }
    }

    private bool CheckMFT(NTFSBootSector bootSector, ulong partitionStartSector, uint sectorSize, ILinearSpace linearSpace)
    {
      try
      {
        
        // MFT byte offset = MFTlcn * ClusterSize + partition start * sector size; for example 4 *
        // 4096 + 2048 * 512 = 1064960.
        linearSpace.ReadData((bootSector.MFTlcn * bootSector.ClusterSize) + (partitionStartSector * sectorSize),
          (uint)this.__TmpMFTBuffer.Size, this.__TmpMFTBuffer);
        NtfsFileEntry mft = new NtfsFileEntry(this.__TmpMFTBuffer, sectorSize, false, NetFSConstants.NTFS_MFT_REF_UNKNOWN, false);

        // The record is accepted when any of its file-name attributes is "$MFT".
        foreach (NTFSFileNameAttr fn in mft.EnumFileNames())
        {
          if (fn.FileName == "$MFT")
          {
            return true;
          }
        }
        return false;
      }
      catch
      {
        return false;
      }
    }

    protected override void JobProc(object context)
    {
      this.SetupActionAndIncrement(StringsHelper.GetResource("BasePartitionsFinder_SearchingPartitions"));
      uint sectorSize = this.Context.SectorSize;
      // Sector-to-structure lookup for checking whether something is already known at a given
      // sector; with duplicate sectors the last structure wins.
      Dictionary<uint, FSStructure> structBySector = new Dictionary<uint, FSStructure>();
      // Sectors already used as an NTFS boot sector or a matched end copy; later structures on
      // these sectors are skipped.
      List<uint> processedNTFSBoot = new List<uint>();
      if (this.Context.StructuresByClass.ContainsKey(EStructureClass.PartitionFS))
      {
        foreach (FSStructure s in this.Context.StructuresByClass[EStructureClass.PartitionFS].EnumItems())
        {
          structBySector[s.Sector] = s;
        }
      }
      else
      {
        // Without PartitionFS structures there is nothing to examine, so the job just completes.
        this.SetupPercent(100);
        return;
      }

      this.__TmpSectorBuffer = new Segment(sectorSize);
      ulong totalSectors = this.Context.Space.Size / sectorSize;
      uint totalStructs = (uint)this.Context.StructuresByClass[EStructureClass.PartitionFS].Count;
      uint progress = 0;

      foreach (FSStructure struc in this.Context.StructuresByClass[EStructureClass.PartitionFS].EnumItems())
      {
        // Percent is computed before progress is incremented, so the first structure reports 0.
        this.SetupPercent(100 * progress / totalStructs);
        if (this.IsStopping)
        {
          break;
        }
        this.EnterPausableSection();
        progress++;
        // A skipped structure must still leave the pausable section it entered, or the pause
        // handling would stay unbalanced.
        if (processedNTFSBoot.Contains(struc.Sector))
        {
          this.LeavePausableSection();
          if (this.IsStopping)
          {
            break;
          }
          continue;
        }
        // The MBR and NTFS checks are separate ifs, so a structure is tested against both
        // validators.
        if (struc.GetValidator(this.Context) is MBRValidator)
        {
          ulong hddPos = struc.Sector;
          hddPos *= sectorSize;
          MasterBootRecord MBR = new MasterBootRecord();

          if (this.ReadMBR(this.Context.Space, hddPos, ref MBR))
          {
            for (int entryNumber = 0; entryNumber < 4; entryNumber++)
            {
              byte partitionType = MBR.entries[entryNumber].partition_type;
              ulong sectorOffset = MBR.entries[entryNumber].starting_sector;
              ulong sectorCount = MBR.entries[entryNumber].sectors_count;
              //check for enormously large partitions, currently all partition sizes are limited by free space
              if (sectorCount < 16 || (sectorOffset + sectorCount) > totalSectors)
              {
                break;
              }
              // Entries of type 0x0E, 0x05 and 0x00 are skipped.
              if (partitionType != 0x0E && partitionType != 0x05 && partitionType != 0x00)
              {
                // Only the standard inactive (0x00) and active (0x80) boot flags are accepted.
                if (MBR.entries[entryNumber].boot_state == 0x00 || MBR.entries[entryNumber].boot_state == 0x80)
                {
                  // Entry start sectors are taken relative to the MBR's own sector; no candidate
                  // is made where a PartitionFS structure is already known.
                  if (!structBySector.ContainsKey(struc.Sector + MBR.entries[entryNumber].starting_sector))
                  {
                    PartitionInfo mbrInfo = new PartitionInfo();
                    mbrInfo.Status = EPartitionStatus.Poor;
                    mbrInfo.StartingSector = struc.Sector + MBR.entries[entryNumber].starting_sector;
                    mbrInfo.SectorCount = MBR.entries[entryNumber].sectors_count;
                    mbrInfo.PartitionType = EPartitionType.UnkPartition;
                    if (partitionType == 0x07)
                    {
                      mbrInfo.PartitionType = EPartitionType.NTFSPartition;
                    }
                    else
                    {
                      if (partitionType == 0x01)
                      {
                        mbrInfo.PartitionType = EPartitionType.FAT12Partition;
                      }
                      else
                      {
                        if (partitionType == 0x04 || partitionType == 0x06 || partitionType == 0x0E)
                        {
                          mbrInfo.PartitionType = EPartitionType.FAT16Partition;
                        }
                        else
                        {
                          if (partitionType == 0x0B || partitionType == 0x0C)
                          {
                            mbrInfo.PartitionType = EPartitionType.FAT32Partition;
                          }
                          else
                          {
                            if (partitionType == 0x83)
                            {
                              mbrInfo.PartitionType = EPartitionType.Ext2Partition;
                            }
                          }
                        }
                      }
                    }
                    //if MBR description does not tell its own type - check boot sector at the end of partition too
                    if (mbrInfo.PartitionType == EPartitionType.UnkPartition)
                    {
                      hddPos = mbrInfo.StartingSector + mbrInfo.SectorCount - 1;
                      hddPos *= sectorSize;
                      NTFSBootSector bootAtEnd = null;
                      if (this.ReadNTFSBootSector(this.Context.Space, hddPos, ref bootAtEnd))
                      {
                        mbrInfo.Status ++;
                        // The MFT is located using the end boot sector's geometry relative to the
                        // MBR-given start.
                        if (this.CheckMFT(bootAtEnd, mbrInfo.StartingSector, sectorSize, this.Context.Space))
                        {
                          mbrInfo.Status++;
                        }
                      }
                    }
                    this.NotifyFoundPartition(mbrInfo);
                  }
                }
              }
            }
          }
        }
        if (struc.GetValidator(this.Context) is NTFSBootSectorValidator)
        {
          ulong hddPos = struc.Sector;
          hddPos *= sectorSize;
          // Recorded before reading, so this sector is not processed again even if reading fails.
          processedNTFSBoot.Add(struc.Sector);
          NTFSBootSector bootAtStart = null;
          if (this.ReadNTFSBootSector(this.Context.Space, hddPos, ref bootAtStart))
          {
            PartitionInfo bootInfo = new PartitionInfo();
            bootInfo.PartitionType = EPartitionType.NTFSPartition;
            bootInfo.SectorCount = (uint)bootAtStart.NumberOfSectors;
            bootInfo.StartingSector = struc.Sector;
            bootInfo.Status = EPartitionStatus.Poor;

            bool alreadyProcessed = false;

            // The sector just past the described volume, where a matching second boot sector is
            // looked for; for example start 2048 and 204799 sectors give 206847.
            uint pointer = struc.Sector + (uint)bootAtStart.NumberOfSectors;
            
            if (structBySector.ContainsKey(pointer) && structBySector[pointer].GetValidator(this.Context) is NTFSBootSectorValidator)
            {
              hddPos = pointer;
              hddPos *= sectorSize;
              NTFSBootSector bootAtEnd = null;
              if (this.ReadNTFSBootSector(this.Context.Space, hddPos, ref bootAtEnd))
              {
                // Equal sector counts and volume serial numbers tie both boot sectors to one
                // volume; the second one is marked handled so it is not reported on its own.
                if (bootAtEnd != null && bootAtEnd.NumberOfSectors == bootAtStart.NumberOfSectors
                  && bootAtEnd.VolumeSerialNumber == bootAtStart.VolumeSerialNumber)
                {
                  bootInfo.Status = EPartitionStatus.LooksGood;
                  processedNTFSBoot.Add(pointer);
                }
              }
            }
            else
            {
              // No second boot sector follows, so this sector is tried as an end copy of a volume
              // starting NumberOfSectors earlier. The flag is set whether or not that MFT check
              // passes, so no start-relative MFT check follows.
              if (bootInfo.StartingSector > bootAtStart.NumberOfSectors)
              {
                if (this.CheckMFT(bootAtStart, bootInfo.StartingSector - bootAtStart.NumberOfSectors, sectorSize, this.Context.Space))
                {
                  bootInfo.StartingSector -= (uint)bootAtStart.NumberOfSectors;
                  bootInfo.Status = EPartitionStatus.LooksGood;
                }
                alreadyProcessed = true;
              }
            }

            if (!alreadyProcessed)
            {
              // A passing MFT check raises the status one step, including from LooksGood after a
              // matched second boot sector.
              if (this.CheckMFT(bootAtStart, bootInfo.StartingSector, sectorSize, this.Context.Space))
              {
                bootInfo.Status++;
              }
            }
            // The candidate is reported even when no check passed, with status Poor.
            this.NotifyFoundPartition(bootInfo);
          }
        }
        this.LeavePausableSection();
        if (this.IsStopping)
        {
          break;
        }
      }

      this.SetupPercent(100);
    }

    public override string AlgorithmName
    {
      get 
      {
        return StringsHelper.GetResource("BasePartitionsFinder_AdvancedPartitionsSearching");
      }
    }
  }
}

/*
 * Runs a background check of an exFAT volume's boot region, emitting a notice, then a warning for
 * each problem found, and finally setting progress to 100 percent. It treats each cluster of the
 * space as one 512-byte sector. The main boot region starts at sector 0 and its backup at sector
 * 12, and the two must match except for the fields the volume updates in place.
 */
using System.Runtime.InteropServices;

using NetFSTools.Space;

using Common;

namespace NetFSTools.exFAT;

[ManageableJobStopableAttribute]
[ManageableJobPausableAttribute]
public class exFATCheckerJob : BaseSpaceCheckerJob
{
    private const byte STANDART_SECTORS_COUNT_PER_BOOT = 12;

    private const int BYTES_PER_SECTOR = 512;

    private const int BOOT_SECTOR_SIZE = 6144;

    private const byte VOLUME_FLAGS_OFFSET = 106;

    private const byte VOLUME_FLAGS_SIZE = 2;

    private const byte PERCENT_IN_USE_OFFSET = 112;

    private const byte PERCENT_IN_USE_SIZE = 1;

    public exFATCheckerJob(IClusterSpace space, int reportPeriod)
        : base(space, 1u, reportPeriod)
    {
    }

    protected override void JobProc(object context)
    {
        Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_FileSystems_exFAT_CheckingMainBackupBootSectors"));

        if (!CheckIdentityMainAndBackupBootSectors())
        {
            Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_exFAT_MainBackupBootSectorsNotIdentity"));
        }

        CheckBootSector();

        SetupPercent(100u);
    }

    private bool CheckIdentityMainAndBackupBootSectors()
    {
        Segment mainBootSectorBytes = new Segment(BYTES_PER_SECTOR);
        Segment backupBootSectorBytes = new Segment(BYTES_PER_SECTOR);
        Space.ReadClusters(0ul, 1u, mainBootSectorBytes);
        Space.ReadClusters(STANDART_SECTORS_COUNT_PER_BOOT, 1u, backupBootSectorBytes);
        for (int i = 0; i < (int)mainBootSectorBytes.Size; i++)
        {
            // Bytes 106-107 (volume flags) and byte 112 (percent in use) are skipped, so only
            // differences outside those three bytes fail the check.
            if (Marshal.ReadByte(mainBootSectorBytes.Data, i) != Marshal.ReadByte(backupBootSectorBytes.Data, i)
                && (i < VOLUME_FLAGS_OFFSET || (i >= VOLUME_FLAGS_OFFSET + VOLUME_FLAGS_SIZE && i < PERCENT_IN_USE_OFFSET) || i >= PERCENT_IN_USE_OFFSET + PERCENT_IN_USE_SIZE))
            {
                return false;
            }
        }
        // 5632 bytes covers the 11 sectors after each boot sector, sectors 1-11 in the main region
        // and 13-23 in the backup, compared byte for byte.
        Segment bootSectorExtendedMain = new Segment(5632);
        Segment backupBootSectorExtended = new Segment(5632);
        Space.ReadClusters(1ul, 11u, bootSectorExtendedMain);
        Space.ReadClusters(13ul, 11u, backupBootSectorExtended);
        return bootSectorExtendedMain.IsMemEqual(backupBootSectorExtended);
    }

    private void CheckBootSector()
    {
        Segment bootSectorBytes = new Segment(BYTES_PER_SECTOR);
        Space.ReadClusters(0ul, 1u, bootSectorBytes);
        ExFATBootSector bootSector = Marshal.PtrToStructure<ExFATBootSector>(bootSectorBytes.Data);
        // Any nonzero byte in the must-be-zero range of the boot sector produces a single warning.
        if (bootSector.unused1.Any((byte value) => value != 0))
        {
            Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_exFAT_MustBeZeroIsNotZero"));
        }
        // A volume with two FATs is reported as TexFAT.
        if (bootSector.FATCount == 2)
        {
            Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_exFAT_TexFat"));
        }
    }
}

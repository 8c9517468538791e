/*
 * Runs a pausable, stoppable diagnostic job over a cluster space that should hold an APFS
 * container. It reports findings through Emit and progress through SetupPercent. JobProc first
 * checks the container superblock and its checkpoint descriptor area. Only if that succeeds and a
 * container object can be built does it walk each volume slot. Problems become warnings instead of
 * exceptions, so a bad structure ends one stage without aborting the job, and progress is set to
 * 100 at the end whatever the outcome.
 */
using System;
using System.Runtime.InteropServices;
using NetFSTools.APFS.DataStructures;
using NetFSTools.APFS.DataStructures.Native;
using NetFSTools.APFS.Exception;
using Common;
using NetFSTools.Space;

namespace NetFSTools.APFS
{
    [ManageableJobPausable]
    [ManageableJobStopable]
    public class APFSCheckerJob : BaseSpaceCheckerJob
    {
        public APFSCheckerJob(IClusterSpace space, int reportPeriod) : base(space, 1, reportPeriod)
        {
        }

        protected override void JobProc(object context)
        {
            ApfsContainer apfsContainer;

            // Volume checks need a built container; when the superblock stage fails the job goes
            // straight to reporting completion.
            if (CheckSuperBlock(out apfsContainer))
            {
                CheckVolumes(apfsContainer);
            }

            SetupPercent(100);
        }

        private bool CheckSuperBlock(out ApfsContainer apfsContainer)
        {
            apfsContainer = null;
            Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_FileSystems_APFS_CheckingContainerSuperblock"));
            APFS_Superblock superblock;

            try
            {
                // Reads the superblock over the whole space, cluster 0 to ClusterCount. The
                // bounded space and linearizer outputs are discarded because only the parsed
                // structure is used here.
                superblock = ApfsHelper.ReadSuperblock(Space, 0, Space.ClusterCount, out var _, out var _);
            }
            catch (ApfsException e)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, e.Message);
                return false;
            }

            SetupPercent(10);

            // A nonzero top bit in the descriptor base is reported but does not stop the check.
            if ((superblock.XpDescBase >> 63) != 0)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_APFS_ContainerSuperblockCheckpointDescriptorNotSupported"));
            }

            // More than 10000 descriptor blocks is treated as implausible, and the scan below is
            // skipped so that many blocks are never read.
            var tooManyDescriptors = superblock.XpDescBlocks > 10000;

            if (tooManyDescriptors)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_APFS_ContainerSuperblockTooManyDescriptors"));
            }

            Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_FileSystems_APFS_CheckingCheckpointDescriptors"));
            // Null either when the scan was skipped or when no copy in the descriptor area passed
            // the checks.
            var latestSuperBlock = tooManyDescriptors ? null : ReadLatestSuperBlock(superblock);

            if (latestSuperBlock != null)
            {
                // The newest checkpoint's next and current indices are positions inside the
                // descriptor area, so each must be below XpDescBlocks; with 8 descriptor blocks,
                // an index of 8 is reported.
                if ((latestSuperBlock.XpDescNext >= superblock.XpDescBlocks) || (latestSuperBlock.XpDescIndex >= superblock.XpDescBlocks))
                {
                    Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_APFS_OutOfRangeCheckpointDescriptors"));
                }
            }

            SetupPercent(20);

            try
            {
                // Building the container rereads the superblock and sets up the space manager,
                // object map and key manager; any exception from that work becomes a warning and
                // fails the stage.
                apfsContainer = ApfsContainer.Create(Space, 0, Space.ClusterCount, "");
            }
            catch (System.Exception e)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, e.Message);
                return false;
            }

            SetupPercent(30);

            return true;
        }

        /// <summary>
        /// Scans the checkpoint descriptor area block by block and returns the superblock copy with
        /// the highest transaction id whose magic matches and whose checksum verifies, or null. The
        /// scan stops at ClusterCount as well as at base plus count. A copy is only checksummed
        /// when its xid beats the best so far, so with xids 5, 7, 6 in that order, 7 is kept and 6
        /// is never verified.
        /// </summary>
        private APFS_Superblock ReadLatestSuperBlock(APFS_Superblock superblock)
        {
            APFS_Superblock retval = null;

            var xpDescBase   = superblock.XpDescBase;
            var descBlocks   = superblock.XpDescBlocks;
            // One block-sized buffer is reused for every read; each copy is marshalled out of it
            // into a new structure before the next read overwrites it.
            var data         = new Segment(superblock.BlockSize);
            var linearizer   = new ClusterLinearizer(Space);
            var latestXid = (ulong) 0;

            for (var offset = xpDescBase; offset < (xpDescBase + descBlocks) && offset < Space.ClusterCount; offset++)
            {
                // offset counts blocks, so it is scaled by the block size into a byte position for
                // the linearizer.
                linearizer.ReadData(offset * superblock.BlockSize, superblock.BlockSize, data);
                var testSuperblock = Marshal.PtrToStructure<APFS_Superblock>(data.Data);

                if ((BitConverter.ToInt32(testSuperblock.Magic, 0) != 0x4253584E) ||
                    (testSuperblock.Header.Xid <= latestXid))
                {
                    continue;
                }

                if (!ApfsHelper.VerifyBlock(data))
                {
                    Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("APFS_WrongChecksum", offset.ToString()));
                    continue;
                }

                latestXid = testSuperblock.Header.Xid;
                retval       = testSuperblock;
            }

            if (retval == null)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_APFS_NoValidSuperblock"));
            }

            return retval;
        }

        /// <summary>
        /// Tries each volume slot below MaxFileSystems. Empty slots throw ApfsValidationException
        /// and are skipped silently. Other APFS errors are reported with the slot's label and
        /// message, and the loop goes on. Any other exception type leaves the method.
        /// </summary>
        private void CheckVolumes(ApfsContainer container)
        {
            Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_FileSystems_APFS_CheckingVolumes"));

            for (var i = 0; i < container.MaxFileSystems; i++)
            {
                ApfsVolume volume = null;

                try
                {
                    volume = container.GetVolume(i);
                    // Progress is advanced only for slots that produced a volume; with
                    // MaxFileSystems 100, slot 10 sets 30 + 10 = 40.
                    SetupPercent(30 + (uint) ((i / (float) container.MaxFileSystems) * 100));
                }
                catch (ApfsValidationException)
                {
                }
                catch (ApfsException e)
                {
                    // GetVolume threw before the assignment, so volume is still null here and the
                    // label falls back to the slot index.
                    var partitionLabel = volume == null ? i.ToString() : volume.PartitionLabel;
                    Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_APFS_ErrorInVolume", partitionLabel));
                    Emit(ESpaceCheckerMessageType.FscmtWarning, e.Message);
                }
            }
        }
    }
}

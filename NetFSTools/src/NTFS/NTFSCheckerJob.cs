using Common;
using NetFSTools.Space;
using System;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Job that opens an NTFS volume and probes its boot sector, the root directory and the fixed
    /// metafiles, emitting warnings for anything that cannot be opened, read or named as expected.
    /// </summary>
    [ManageableJobPausable]
    [ManageableJobStopableAttribute]
    public class NTFSCheckerJob : BaseSpaceCheckerJob
    {
        /// <summary>
        /// The fixed 2 passed to the base matches the two SetupActionAndIncrement steps in JobProc:
        /// structures, then metafiles.
        /// </summary>
        public NTFSCheckerJob(IClusterSpace boundedSpace, int reportPeriod)
            : base(boundedSpace, 2, reportPeriod)
        {
        }


        /// <summary>
        /// Open, and read the first 64K to check there are no exception indicating corrupted stuff
        /// </summary>
        /// <param name="space"></param>
        void ReadFirstBlock(ILinearSpace space)
        {
            ulong size = space.Size;

            // At most 64K is read; this only proves the stream can be opened and its first block
            // read, not that all of it is readable.
            Segment sgFirstRead = new Segment(65536);

            ulong offsetFirstRead = 0;
            uint sizeFirstRead = (uint)sgFirstRead.Size;
            // Streams shorter than 64K are read only up to their size, so a stream of 1000 bytes
            // reads 1000 bytes and a reading past the end is avoided.
            if (sizeFirstRead > size)
                sizeFirstRead = (uint)size;

            space.ReadData(offsetFirstRead, sizeFirstRead, sgFirstRead);            
        }


        /// <summary>
        /// Reads all file streams in the file (to check for corrupted stuff)
        /// </summary>
        /// <param name="file"></param>
        /// <param name="volume"></param>
        void ReadAllFileStreams(NtfsFile file, NtfsFileSystem volume)
        {
            // Any exception from enumerating or reading a stream leaves this method and is caught
            // and reported by CheckFileRead.
            foreach (ILinearSpace sp in file.EnumDataStreams(volume.Space))
            {
                ReadFirstBlock(sp);

                if (IsStopping)
                    break;
            }
        }


        /// <summary>
        /// Reads all directory contents, to ensure there are no corrupted stuff
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="dir"></param>
        /// <param name="msgFailType"></param>
        /// <param name="message"></param>
        void CheckDirContents(NtfsFileSystem volume, NTFSDirectory dir, ESpaceCheckerMessageType msgFailType, string message)
        {
            // Entries are only enumerated, not inspected; the walk itself is the check, so a throw
            // at any point ends the walk with one warning.
            try
            {
                foreach (NTFSFileNameAttr fna in dir.EnumDirContents(volume.Space))
                {
                    // Stop is checked inside the pausable section, so a break leaves the loop
                    // without calling LeavePausableSection.
                    EnterPausableSection();

                    if (IsStopping)
                        break;

                    LeavePausableSection();
                }
            }
            catch (Exception ex)
            {
                Emit(msgFailType, Str.Get("NTFSCheck_Details", message, ex.Message));
            }
        }


        /// <summary>
        /// Check to read file contents
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="file"></param>
        /// <param name="msgFailType"></param>
        /// <param name="message"></param>
        void CheckFileRead(NtfsFileSystem volume, NtfsFile file, ESpaceCheckerMessageType msgFailType, string message)
        {
            try
            {
                ReadAllFileStreams(file, volume);
            }
            catch (Exception ex)
            {
                Emit(msgFailType, Str.Get("NTFSCheck_Details", message, ex.Message));
            }
        }


        /// <summary>
        /// Open and init directory
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="mftRef"></param>
        NTFSDirectory __OpenDirectory(NtfsFileSystem volume, ulong mftRef)
        {
            // Any failure while reading the MFT entry or building the directory is turned into
            // null, which the caller reports as an open failure.
            try
            {
                NTFSDirectory dir = new NTFSDirectory(volume.BootSector.IndexRecordSize, volume.SectorSize);

                dir.Initialize(volume.MFT.ReadMftEntry(mftRef), volume.Space, volume.MFT);
                return dir;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Open and init file
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="mftRef"></param>
        /// <returns></returns>
        NtfsFile __OpenFile(NtfsFileSystem volume, ulong mftRef)
        {
            // Same contract as __OpenDirectory: null means the entry could not be read or
            // initialized.
            try
            {
                NtfsFile file = new NtfsFile();

                file.Initialize(
                    volume.MFT.ReadMftEntry(mftRef),
                    volume.Space,
                    volume.MFT);

                return file;
            }
            catch 
            {
                return null;
            }
        }



        /// <summary>
        /// Checks a file
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="mftRef"></param>
        /// <param name="fileName"></param>
        /// <param name="isFile"></param>
        /// <param name="dataStreamsMustHave"></param>
        /// <returns></returns>
        NtfsFile CheckFile(NtfsFileSystem volume, ulong mftRef, string fileName, bool isFile, string[] dataStreamsMustHave)
        {
            NtfsFile file = null;

            // isFile selects between opening a plain file with its streams read and opening a
            // directory with its contents walked; both end in the same name and stream checks.
            if (isFile)
            {
                file = __OpenFile(volume, mftRef);

                if (file == null)
                {
                    Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("NTFSCheck_CannotOpenFile", fileName));
                }
                else
                {
                    // $BadClus is opened but its contents are not read.
                    if (fileName != "$BadClus")
                        CheckFileRead(volume, file, ESpaceCheckerMessageType.FscmtWarning, Str.Get("NTFSCheck_CannotReadContents", fileName));
                }
            }
            else
            {
                NTFSDirectory dir = __OpenDirectory(volume, mftRef);

                if (dir == null)
                {
                    Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("NTFSCheck_CannotOpenDir", fileName, mftRef));
                }
                else
                {
                    CheckDirContents(volume, dir, ESpaceCheckerMessageType.FscmtWarning, Str.Get("NTFSCheck_DirCreateError", fileName));
                }
                
                // An NTFSDirectory is used as an NtfsFile here, so the name and stream checks
                // below also apply to directories.
                file = dir;
            }

            // Has the correct file name?
            if (file == null)
                return null;

            // The MFT record must carry the expected name; a mismatch means the reference and the
            // record disagree.
            if (!file.HasFileName(fileName))
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("NTFSCheck_IncorrectFileName", fileName));
            }

            // Check all data streams appear (usually empty)
            foreach(string st in dataStreamsMustHave)
            {
                // Only the presence of each named stream descriptor is checked, not its size or
                // contents.
                if (!file.HasDataStreamDescriptor(st))
                    Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("NTFSCheck_NoDataStream", fileName, st));
            }

            return file;
        }


        /// <summary>
        /// Runs the checker job itself.
        /// </summary>
        /// <param name="context"></param>
        protected override void JobProc(object context)
        {
            // Try to read the boot sector...
            SetupActionAndIncrement(Str.Get("Diagnostics_NTFSChecker_CheckingNTFSStructures"));

            SetupPercent(0);
            NtfsFileSystem volume;
            try
            {
                ulong dosShift = 0;
                // The volume is opened at offset zero of Space and over all of its clusters.
                volume = new NtfsFileSystem(Space, dosShift, Space.ClusterCount ,String.Empty);
            }
            catch (Exception ex)
            {
                // Without a readable volume nothing else can be checked, so the job reports and
                // ends here.
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("NTFSCheck_Details", Str.Get("NTFSCheck_NTFSStructureError"), ex.Message));                
                SetupPercent(100);
                return;
            }
            SetupPercent(100);


            SetupActionAndIncrement(Str.Get("Diagnostics_NTFSChecker_CheckingMetaFiles"));
            // Each metafile is checked at its fixed MFT record number; a stop request ends the job
            // between steps.
            try
            {
                // First, we'll open the metafile for the listing of all files in the filesystem itself.
                SetupPercent(0);
                CheckFile(volume, 0, "$MFT", true, new string[] { NtfsFile.DefaultDataStreamSuffix });
                if (IsStopping)
                    return;

                // Then, I'll open the root directory, in which all metafiles are located as well
                // This is also necessary because otherwise I wouldn't be able to translate
                // metafile mft references into actual files.
                SetupPercent(10);
                CheckFile(volume, 5, ".", false, new string[] { });
                if (IsStopping)
                    return;

                // Checking of the metafiles..
                SetupPercent(20);
                CheckFile(volume, 6, "$Bitmap", true, new string[] { NtfsFile.DefaultDataStreamSuffix });
                if (IsStopping)
                    return;



                SetupPercent(30);
                CheckFile(volume, 2, "$LogFile", true,new string[] { NtfsFile.DefaultDataStreamSuffix });
                if (IsStopping)
                    return;



                SetupPercent(40);
                CheckFile(volume, 3, "$Volume", true, new string[] { NtfsFile.DefaultDataStreamSuffix });
                if (IsStopping)
                    return;



                SetupPercent(50);                
                CheckFile(volume, 4, "$AttrDef", true, new string[] { NtfsFile.DefaultDataStreamSuffix });
                if (IsStopping)
                    return;



                SetupPercent(60);
                CheckFile(volume, 7, "$Boot", true, new string[] { NtfsFile.DefaultDataStreamSuffix });
                if (IsStopping)
                    return;



                SetupPercent(70);
                // $BadClus must also carry a stream named "$Bad"; the file is kept for the size
                // check below.
                NtfsFile bad = CheckFile(volume, 8, "$BadClus", true, new string[] { NtfsFile.DefaultDataStreamSuffix, "$Bad" });
                if (IsStopping)
                    return;



                SetupPercent(80);
                CheckFile(volume, 10, "$UpCase", true, new string[] { NtfsFile.DefaultDataStreamSuffix });
                if (IsStopping)
                    return;


                SetupPercent(90);
                // A non-empty default stream in $BadClus is reported as a warning with its size.
                if (bad != null && bad.HasDefaultDataStream)
                {
                    ILinearSpace lsp = NtfsFile.DataStreamDescToLinearSpace(volume.Space, bad.DefaultDataStreamDescriptor);
                    if (lsp.Size > 0)
                    {
                        Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("NTFSCheck_BadClusNotEmpty", lsp.Size));
                    }
                }
            }
            catch (Exception ex)
            {
                // Report errors in here...
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("NTFSCheck_Details", Str.Get("Diagnostics_NTFSChecker_CheckingMetaFiles"), ex.Message));
            }
            SetupPercent(100);
        }
    }
}

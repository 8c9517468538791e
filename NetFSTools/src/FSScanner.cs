/*
 * Scans a linear space sector by sector for file-system structures, running as a reportable,
 * stoppable and pausable thread job. Start sizes the read buffer, creates a threaded reader over
 * the context's space and launches the job, whose JobProc takes filled buffers from the reader,
 * hands each to ProcessBlock and gives it back for refilling. ProcessBlock runs the registered
 * validators on each sector-sized slice and routes hits through AddStructure into the shared
 * FSScannerContext, which also owns the validator list whose indices are stored in each result.
 * Reader progress and read errors are forwarded as percent updates and OnScannerException calls.
 */
using System;
using Common;
using NetFSTools.Space;
using NetFSTools.FileValidators;

namespace NetFSTools
{    
    [ManageableJobStopable]
    [ManageableJobPausable]
    public class FSScanner : ReportableThreadJob
    {
        /// <summary>
        /// Created in Start; it runs the reading and supplies the buffers cycled between it and
        /// JobProc.
        /// </summary>
        private ThreadedSpaceReader __SpaceReader;
        private ILinearSpace __ScannedSpace;
        /// <summary>
        /// Counts only structures passed to the context's AddStructure, not file-signature or
        /// directory hits.
        /// </summary>
        private uint __StructuresFound;
        /// <summary>
        /// Equals the context's sector size; set in Start and used both as the slice length and as
        /// the divisor that turns byte offsets into sector numbers.
        /// </summary>
        private uint __Granularity;
        private FSScannerContext __ScannerContext;

        public delegate void OnScannerExceptionProc(FSScannerContext scannerContext, FSScanner scanner, ulong pos, Exception e);

        public event OnScannerExceptionProc OnScannerException;

        /// <summary>
        /// The base job is told there is exactly one action, matching the single
        /// SetupActionAndIncrement call in JobProc; a second such call would throw.
        /// </summary>
        public FSScanner(FSScannerContext context, int reportingPeriod)
            : base(1,reportingPeriod)
        {
            // The default handler does nothing, so read errors have no effect unless another
            // handler is added.
            OnScannerException = OnScanException;
            __ScannerContext = context;
            
        }

        
        public uint StructuresFound
        {
            get { return __StructuresFound; }
        }
        
        
        protected void OnScanException(FSScannerContext scannerContext, FSScanner scanner, ulong pos, Exception e)
        {

        }
        public ulong CurrentScannerPosition
        {
            // Only available after Start, which creates the reader.
            get { return __SpaceReader.CurrentReaderPosition; }
        }
        

        /// <summary>
        /// pos is the byte offset of buffer within the scanned space and i steps through the buffer
        /// one sector at a time, so pos + i is the absolute offset of each slice.
        /// </summary>
        private void ProcessBlock(Segment buffer, ulong pos)
        {
            EStructureComplexity besetValidatorComplexity;
            bool looksLikeFound;
            FSStructure bestStructure;
            EStructureValidationStatus validationFlag;
            uint tagValue;
            FSStructureValidator validator;
            uint i;
            Segment block;
            uint bufferSize;

            for(i = 0, bufferSize = (uint)buffer.Size; i < bufferSize; i += __Granularity)
            {
                if (IsStopping)
                    return;

                // The finally below leaves the pausable section even when continue or an exception
                // ends the iteration, so every enter is matched by a leave.
                EnterPausableSection();
                

                
                try
                {
                    block = buffer.Slice(i, __Granularity);
                    besetValidatorComplexity = EStructureComplexity.Simple;
                    looksLikeFound = false;
                    bestStructure = new FSStructure();

                    // Validators are tried in list order. The first Valid result is recorded at
                    // once and ends the search; a LooksLike result is kept only if its complexity
                    // is at least the best so far (starting at Simple), so on equal complexity a
                    // later validator replaces an earlier one.
                    for (int validatorIndex = 0; validatorIndex < __ScannerContext.Validators.Count; validatorIndex++)
                    {
                        validator = __ScannerContext.Validators[validatorIndex];
                        var currentComplexity = validator.Complexity;
                        tagValue = 0;
                        validationFlag = validator.Validate(block, __ScannerContext, ref tagValue);

                        if (validationFlag == EStructureValidationStatus.Valid)
                        {
                            // Sector number example: pos 5242880, i 1024 and granularity 512 give
                            // 5243904 / 512 = 10242.
                            AddStructure(new FSStructure((uint)((pos + i) / __Granularity), validatorIndex, tagValue));

                            // Clearing the flag keeps a Valid hit from also recording an earlier
                            // LooksLike candidate.
                            looksLikeFound = false;
                            break;
                        }
                        else
                        {
                            if (validationFlag == EStructureValidationStatus.LooksLike)
                            {
                                if (currentComplexity >= besetValidatorComplexity)
                                {
                                    bestStructure = new FSStructure((uint)((pos + i) / __Granularity), validatorIndex, tagValue);
                                    looksLikeFound = true;
                                    besetValidatorComplexity = currentComplexity;
                                }
                            }
                        }
                    }

                    // Only a LooksLike winner gets the file-information step; the provider is
                    // given the whole buffer and offset i, not just the slice.
                    if (looksLikeFound)
                    {
                        AddStructure(bestStructure);
                        if (bestStructure.GetValidator(__ScannerContext) is IFileInformationProvider)
                        {
                            IFileInformationProvider fp = (IFileInformationProvider)bestStructure.GetValidator(__ScannerContext);
                            bool isDir = false;
                            bool parentStructure = false;
                            string extension = null;
                            ulong fileLength = 0;
                            uint fileSignatureSector = 0;
                            uint granularity = __Granularity;
                            int validatorIndex = -1;

                            if(fp.GetFileBaseInformation(buffer, i, __ScannerContext, ref isDir, ref parentStructure,
                                ref extension, ref fileLength, ref fileSignatureSector, ref granularity, ref validatorIndex))
                            {
                                // Placement is recorded only for a non-parent structure with an
                                // extension, a non-zero signature sector and length, and a
                                // validator index the provider set.
                                if (extension != null && !parentStructure && fileSignatureSector != 0 && fileLength != 0 && validatorIndex >= 0)
                                {
                                    // The value passed is the file length in whole sectors, e.g.
                                    // 10000 bytes over 512-byte sectors gives 19. The continue
                                    // skips the directory check, and the finally still runs.
                                    if (!isDir && __ScannerContext.Validators[validatorIndex] is BaseFileSignatureValidator)
                                    {
                                        __AddFileInformation(validatorIndex, (uint)(fileLength / __ScannerContext.SectorSize));
                                        continue;
                                    }

                                    if (isDir && __ScannerContext.Validators[validatorIndex] is DirectoryValidator)
                                    {
                                        // Same length-in-sectors value, recorded when the provider
                                        // marks a directory and names a directory validator.
                                        AddDirectoryInformation(validatorIndex, (uint)(fileLength / __ScannerContext.SectorSize));
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    
                    LeavePausableSection();
                }
            }
        }

        protected override void DoOnPause(ManagableThreadJob job)
        {
            base.DoOnPause(job);
            // The reader is paused along with the scan so it stops reading while the job is
            // paused.
            __SpaceReader.Pause();
        }

        protected override void DoOnResume(ManagableThreadJob job)
        {
            base.DoOnResume(job);
            __SpaceReader.Resume();

        }

        protected override void JobProc(object context)
        {
            SetupActionAndIncrement(Common.Str.Get("ContextBuilder_ScanningDrives"));

            __SpaceReader.Start();

            for(; ; )
            {
                if(IsStopping)
                {
                    __SpaceReader.Stop();
                    break;
                }

                

                // Completion is sampled before the dequeue, so a buffer queued just before
                // completion is still taken on this or the next pass.
                bool readComplete = __SpaceReader.ReadComplete;
                // A null element means no filled buffer is ready now; the loop ends only if
                // reading was already complete, otherwise it polls again.
                ThreadedSpaceReader.SpaceReaderQueueElement element = __SpaceReader.DequeueReadyBuffer();

                if(element == null)
                {
                    if(readComplete)
                        break;
                    
                    continue;
                }
                
                ProcessBlock(element.Buffer, element.SpacePosition);                
                // The buffer goes back to the reader only after ProcessBlock has finished with it,
                // so the reader can refill it.
                __SpaceReader.EnqueueFreeBuffer(element.Buffer);
            }

            
            
            // Marks the single action complete whether the loop ended by a stop or by finished
            // reading.
            SetupPercent(100);


        }

        private void SpaceReader_OnReaderProgress(ThreadedSpaceReader reader, ulong bytesComplete)
        {
            ulong percent;
            
            // Multiplying before dividing keeps integer precision: 2621440 bytes of a 5242880-byte
            // space gives 262144000 / 5242880 = 50.
            percent = bytesComplete * 100;
            percent /= __ScannedSpace.Size;
            SetupPercent((uint)percent);
            
        }

        private void SpaceReader_OnReaderException(ThreadedSpaceReader reader, ulong pos, uint readSize, Exception innerException)
        {
            // Forwards the failing position and exception; readSize is not passed on.
            OnScannerException(__ScannerContext, this, pos, innerException);
        }


        internal void AddStructure(FSStructure struc)
        {
            // File-signature hits and directory hits go to their own context records and return
            // early, so only the remaining kinds reach AddStructure and the counter.
            if(struc.GetValidator(__ScannerContext) is BaseFileSignatureValidator)
            {
                 __ScannerContext.AddFileSignatureSector(struc.ValidatorIndex, struc.Sector);
                return;
            }

            if(struc.GetValidator(__ScannerContext) is DirectoryValidator)
            {
                __ScannerContext.AddDirectorySignature(struc.ValidatorIndex, struc.Sector, struc.Tag);
                return;
            }

            __ScannerContext.AddStructure(struc);
            __StructuresFound++;
        }

        

        internal void AddDirectoryInformation(int validatorIndex, uint startingSector)
        {
            __ScannerContext.AddDirectoryPlacement(validatorIndex, startingSector);
            
        }

        internal void __AddFileInformation(int validatorIndex, uint startingSector)
        {
            __ScannerContext.AddFilePlacement(validatorIndex, startingSector);            
        }
        


        public void Start()
        {
            // Fails before any reader or thread is created.
            if (__ScannerContext.Validators.Count == 0)
                throw new Exception("There no validators to start scan process");

            // A 5 MiB read buffer, rounded down to a whole number of sectors: with 520-byte
            // sectors, 5242880 % 520 = 240, giving 5242640.
            uint buffSize = 5242880;
            uint remainder = buffSize % __ScannerContext.SectorSize;
            if (remainder != 0)
                buffSize -= remainder;
            
            
            __ScannedSpace = __ScannerContext.Space;
            __Granularity = __ScannerContext.SectorSize;
            __SpaceReader = new ThreadedSpaceReader(__ScannedSpace, buffSize, 3);
            __SpaceReader.OnReaderProgress += SpaceReader_OnReaderProgress;
            __SpaceReader.OnReaderException += SpaceReader_OnReaderException;
            // Launches the base job, which runs JobProc.
            Start(null);
            
        }

        /// <summary>
        /// Validators must be registered before Start; their order sets the order ProcessBlock
        /// tries them and the indices stored in found structures.
        /// </summary>
        public void RegisterStructureValidator(FSStructureValidator validator)
        {
            __ScannerContext.AddStructureValidator(validator);
        }
    }
}

using System;
using System.Collections.Generic;
using Common;
using NetFSTools.FileValidators;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace NetFSTools.NTFS
    {
    /// <summary>
    /// NTFS Master File Table validator.
    /// </summary>
    [Serializable]
    public class MFTRecordValidator:FSStructureValidator,IFileInformationProvider
        {
        internal static Segment __StructureSegment=new Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);


        /// <summary>
        /// Constructs a new instance of NTFS MFT record validator.
        /// </summary>
        public MFTRecordValidator()
            { }

        /// <summary>
        /// Deserializer constructor.
        /// </summary>
        /// <param name="info">Info.</param>
        /// <param name="context">Context.</param>
        public MFTRecordValidator(SerializationInfo info,StreamingContext context)
            { }

        /// <summary>
        /// Gets structure class. In this case it is <b>NTFS</b>.
        /// </summary>
        public override EStructureClass Class => EStructureClass.NTFS;


        /// <summary>
        /// Structure complexity level: <b>Medium</b>.
        /// </summary>
        public override EStructureComplexity Complexity => EStructureComplexity.Medium;

        /// <summary>
        /// Validates input segment for being a NTFS MFT record.
        /// </summary>
        /// <param name="data">Data to be checked.</param>
        /// <param name="context">File system scan context.</param>
        /// <param name="tagValue">Tag value (unused here).</param>
        /// <returns>Validation status.</returns>
        public override EStructureValidationStatus Validate(Segment data,FSScannerContext context,ref uint tagValue)
            {
            NTFS_RECORD_TYPES magic=(NTFS_RECORD_TYPES)Marshal.ReadInt32(data.Data);
            if (!NtfsFileEntry.IsValidMftMagic(magic))
                {
                return EStructureValidationStatus.Invalid;
                }
            if ((magic==0) ||
                (magic==NTFS_RECORD_TYPES.magic_INDX))
                {
                return EStructureValidationStatus.Invalid;
                }
            //usa size must be divisible by 8
            if ((Marshal.ReadInt16(data.Data,20) & 0x07)!=0)
                {
                return EStructureValidationStatus.Invalid;
                }
            //attrsOffset must be aligned by 8
            if ((Marshal.ReadInt32(data.Data,24) & 0x07)!=0)
                {
                return EStructureValidationStatus.Invalid;
                }
            tagValue=(uint)Marshal.ReadInt16(data.Data,6);
            return EStructureValidationStatus.LooksLike;
            }


        /// <summary>
        /// Gets file information from a structure containing $MFT file entry.
        /// </summary>
        /// <param name="structureContainingBuffer">Segment containing whole buffer.</param>
        /// <param name="structureOffset">Structure starting absolute address (offset).</param>
        /// <param name="context">File system scanning context.</param>
        /// <param name="isDirectory">Will be set <b>true</b> if $MFT entry is a directory.</param>
        /// <param name="isDeleted">Will be set <b>true</b> if structure is deleted.</param>
        /// <param name="fileName">Will contain file/directory name (is structure has no $MFT entry).</param>
        /// <param name="fileStartAbsoluteAddress">Structure start address in KiBs.</param>
        /// <param name="clusterSize">Cluster size in bytes.</param>
        /// <param name="skipBytes">Skip at least these bytes.</param>
        /// <param name="preferredValidatorIndex">Preferred structure validator index for this structure (if any).</param>
        /// <returns><b>true</b> if file information gathering went ok, <b>false</b> if not.</returns>
        /// <remarks>
        /// Useful if FS technology does not provide file/dir name in file entry header/structure.
        /// This method is extracted of <see cref="IStructureValidator"></see> interface
        /// in order to make code a little bit more generic.
        /// </remarks>
        public bool GetFileBaseInformation(Segment structureContainingBuffer, uint structureOffset, FSScannerContext context, ref bool isDirectory,ref bool isDeleted,ref string fileName,ref ulong fileStartAbsoluteAddress,ref uint clusterSize,ref uint skipBytes,ref int preferredValidatorIndex)
            {

            IList<FSStructureValidator> validators = context.Validators;

            if ((structureOffset+NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE) <= structureContainingBuffer.Size)
                {
                bool retVal=true;
                try
                    {
                    structureContainingBuffer.ReadData(structureOffset,NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE,__StructureSegment);
                    NtfsFileEntry entry=new NtfsFileEntry(__StructureSegment,context.SectorSize,false, NetFSConstants.NTFS_MFT_REF_UNKNOWN);
                    skipBytes=NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE;
                    isDeleted=entry.IsDeleted;
                    isDirectory=entry.IsDirectoryEntry;
                    if (!isDeleted)
                        {
                        clusterSize=entry.DetermineClusterSize();
                        if (clusterSize!=NetFSConstants.CLUSTER_SIZE_UNKNOWN)
                            {
                            fileName=entry.DetermineFileName();
                            if (fileName!=null)
                                {
                                if (!isDirectory)
                                    {
                                    fileStartAbsoluteAddress=entry.DetermineDataStartCluster()*(ulong)clusterSize;
                                    for (int i=0; i<validators.Count; i++)
                                        {
                                        BaseFileSignatureValidator bfs=validators[i] as BaseFileSignatureValidator;
                                        if (bfs!=null)
                                            {
                                            if (bfs.CheckFileNameExtension(fileName))
                                                {
                                                preferredValidatorIndex=i;
                                                break;
                                                }
                                            }
                                        }
                                    }
                                else
                                    {
                                    fileStartAbsoluteAddress=entry.DetermineIndxStartCluster()*(ulong)clusterSize;
                                    for (int i=0; i<validators.Count; i++)
                                        {
                                        if (validators[i] is INDXRecordValidator)
                                            {
                                            preferredValidatorIndex=i;
                                            break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    GC.SuppressFinalize(entry);
                    }
                catch
                    {
                    retVal=false;
                    }
                return retVal;
                }
            return false;
            }



        }
    }

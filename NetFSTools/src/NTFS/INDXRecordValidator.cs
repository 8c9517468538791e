using System;
using Common;
using NetFSTools;
using NetFSTools.FileValidators;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace NetFSTools.NTFS
    {
    /// <summary>
    /// $INDX record (MFT index record) validator.
    /// </summary>
    [Serializable]
    public class INDXRecordValidator:DirectoryValidator
        {
        /// <summary>
        /// Builds a new instance of $INDX validator.
        /// </summary>
        public INDXRecordValidator()
            { }


        /// <summary>
        /// Deserializer constructor.
        /// </summary>
        /// <param name="info">Info.</param>
        /// <param name="context">Context.</param>
        public INDXRecordValidator(SerializationInfo info,StreamingContext context)
            { }
        /// <summary>
        /// Gets structure class. In this case it is <b>NTFS</b>.
        /// </summary>
        public override EStructureClass Class => EStructureClass.NTFS;


        /// <summary>
        /// Structure complexity level: <b>Hard</b>
        /// </summary>
        public override EStructureComplexity Complexity => EStructureComplexity.Hard;

        /// <summary>
        /// Validates a possible $INDX.
        /// </summary>
        /// <param name="data">Data to be checked.</param>
        /// <param name="context">File system scan context.</param>
        /// <param name="tagValue">Tag value (unused here).</param>
        /// <returns>Validation status.</returns>
        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
            {
            //"INDX" magic
            if (Marshal.ReadInt32(data.Data)!=(int)NTFS_RECORD_TYPES.magic_INDX)
                {
                return EStructureValidationStatus.Invalid;
                }

            //fixup entries offset must be divisible by 8
            if ((Marshal.ReadInt32(data.Data,24) & 0x07)!=0)
                {
                return EStructureValidationStatus.Invalid;
                }
            //usa size must be divisible by 8
            if ((Marshal.ReadInt32(data.Data,28) & 0x07)!=0)
                {
                return EStructureValidationStatus.Invalid;
                }
            //index header offset must be divisible by 8
            if ((Marshal.ReadInt32(data.Data,32) & 0x07)!=0)
                {
                return EStructureValidationStatus.Invalid;
                }
            tagValue=(uint)Marshal.ReadInt16(data.Data,6);
            return EStructureValidationStatus.LooksLike;
            }



        }


    }

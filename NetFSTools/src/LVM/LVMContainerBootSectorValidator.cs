/*
 * Recognizes an LVM physical volume label by the LABELONE signature at the start of the given
 * data, both as a structure validator and for FindBootSectorLBA.
 */
using System.Runtime.InteropServices;
using NetFSTools.LVM.Structures;

namespace NetFSTools.LVM
{
    public class LVMContainerBootSectorValidator : FSStructureValidator
    {
        public override EStructureClass Class => EStructureClass.LVM;
        public override EStructureComplexity Complexity => EStructureComplexity.Hard;
        /// <summary>
        /// Context and tagValue are not used; only the signature decides the result.
        /// </summary>
        public override EStructureValidationStatus Validate(Common.Segment data,FSScannerContext context,ref uint tagValue)
        {
            PVLabelHeader pvLabelHeader = Marshal.PtrToStructure<PVLabelHeader>(data.Data);
            if (pvLabelHeader.SignatureString == "LABELONE")
            {
                return EStructureValidationStatus.Valid;
            }
            return EStructureValidationStatus.Invalid;
        }
    }
}

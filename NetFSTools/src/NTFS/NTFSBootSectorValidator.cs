using Common;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Recognizes an NTFS boot sector (the one at the start of a volume or its copy at the end).
    /// </summary>
    public class NTFSBootSectorValidator : FSStructureValidator
    {
        public override EStructureClass Class => EStructureClass.NTFS;

        public override EStructureComplexity Complexity => EStructureComplexity.Hard;

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
            => NTFSBootSector.IsNTFSBootSector(data) ? EStructureValidationStatus.Valid : EStructureValidationStatus.Invalid;
    }
}

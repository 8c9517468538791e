/*
 * Recognises a BTRFS superblock for the structure scanner: Validate returns Valid exactly when
 * BTRFSSuperblock.IsBTRFSSuperBlock accepts the segment, and ignores context and tagValue.
 */
using NetFSTools.BTRFS.DataStructures;


namespace NetFSTools.BTRFS
{
    public class BTRFSBootSectorValidator : FSStructureValidator
    {
        public override EStructureClass Class => EStructureClass.BTRFS;

        public override EStructureComplexity Complexity => EStructureComplexity.Hard;

        public override EStructureValidationStatus Validate(Common.Segment data, FSScannerContext context, ref uint tagValue)
        => !BTRFSSuperblock.IsBTRFSSuperBlock(data) ? EStructureValidationStatus.Invalid : EStructureValidationStatus.Valid;
    }
}

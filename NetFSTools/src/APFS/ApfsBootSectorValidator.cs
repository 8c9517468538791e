/*
 * Decides whether a buffer starts with an APFS container superblock, as one of the scanner's
 * structure validators, rated hard. A block is accepted only when its object header has the
 * container-superblock type and the 32-bit value just past the header equals the container magic.
 * tagValue is left untouched.
 */
using System.Runtime.InteropServices;
using NetFSTools.APFS.DataStructures.Native;
using Common;

namespace NetFSTools.APFS
{
    public class ApfsBootSectorValidator : FSStructureValidator
    {
        public override EStructureComplexity Complexity => EStructureComplexity.Hard;

        public override EStructureClass Class => EStructureClass.Apfs;

        public override unsafe EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            // A buffer under 512 bytes is a caller error and throws instead of returning Invalid.
            if (data.Size < 512)
            {
                throw new System.Exception(Str.Get("Exception_InvalidValidatorUsage"));
            }

            // Verify nx_superblock_t header
            var apfsSuperblock = Marshal.PtrToStructure<APFS_BlockHeader>(data.Data);

            if (apfsSuperblock.HeaderType != APFS_BlockType.ContainerSuperBlock)
            {
                return EStructureValidationStatus.Invalid;
            }

            // Verify Magic value "NXSB"
            ulong readMagic;
            {
                uint readMagicOffset = 0;
                // The magic sits right after the object header, so its offset is the header size.
                readMagicOffset += (uint)sizeof(APFS_BlockHeader);
                readMagic       =  Marshal.PtrToStructure<uint>(data.Data + (int) readMagicOffset);
            }

            // The 32-bit value is widened to ulong before the comparison.
            if (readMagic != ApfsHelper.APFS_NX_MAGIC)
            {
                return EStructureValidationStatus.Invalid;
            }

            return EStructureValidationStatus.Valid;
        }
    }
}

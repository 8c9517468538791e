using Common;
using NetFSTools.HFS.Utils;

namespace NetFSTools.XFS.FileSystem
{
    /// <summary>
    /// Recognises an XFS superblock (the first sector of the volume): the "XFSB" magic number and
    /// block and sector sizes that agree with their logarithms.
    /// </summary>
    public class XFSBootSectorValidator : FSStructureValidator
    {
        private const uint XFS_MAGIC_NUMBER = 0x58465342; // "XFSB"

        public override EStructureClass Class => EStructureClass.XFS;

        public override EStructureComplexity Complexity => EStructureComplexity.Hard;

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
            => IsXFSBootSector(data) ? EStructureValidationStatus.Valid : EStructureValidationStatus.Invalid;

        public static bool IsXFSBootSector(Segment data)
        {
            if ((uint)CustomMarshaler.ReadInt32(data.Data, 0) != XFS_MAGIC_NUMBER)
                return false;

            XFSSuperblock superblock = (XFSSuperblock)CustomMarshaler.PtrToStructure(data, typeof(XFSSuperblock));
            return superblock.BlockLog < 32 && superblock.BlockSize == 1u << superblock.BlockLog
                && superblock.SectorLog < 16 && superblock.SectorSize == 1 << superblock.SectorLog;
        }
    }
}

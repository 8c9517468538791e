/*
 * Boot sector wrapper for FAT12. It ignores the segment it is given, and Initialize records a
 * sector count of zero.
 */
using Common;

namespace NetFSTools.FAT
{
    public class FAT12BootSector : FATBootSector
    {
        public FAT12BootSector(Segment bootSector) : base(FATType.FAT12)
        {
        }

        public override void Initialize()
        {
            SetGeneralParameters(0);
        }
    }
}

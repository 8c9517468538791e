using Common;
using NetFSTools.FAT;

namespace NetFSTools
{
    /// <summary>
    /// FAT12 boot sector. This class provides access to the FAT12 boot sector structure.
    /// </summary>
    public class FAT12BootSector : FATBootSector
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="bootSector">
        /// This is the <see cref="Common.Segment"/> object representing the boot sector data.
        /// </param>
        public FAT12BootSector(Common.Segment bootSector) : base(NetFSTools.FAT.FATType.FAT12)
        {
        }

        /// <summary>
        /// Passes zero as the sector count, so NumberOfSectors stays 0 for a FAT12 volume after
        /// Initialize.
        /// </summary>
        public override void Initialize()
        {
            SetGeneralParameters(0);
        }
    }
}

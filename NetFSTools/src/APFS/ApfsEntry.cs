/*
 * Base for APFS file objects, holding the owning volume, the name info passed in and the inode
 * number taken from it for derived classes to use.
 */
using Common;

namespace NetFSTools.APFS
{
    public class ApfsEntry
    {
        protected ulong            __Inode;

        // ReSharper disable once InconsistentNaming
        protected ApfsFileNameInfo __FileNameInfo;

        public ApfsEntry(ApfsVolume volume, ApfsFileNameInfo fileNameInfo)
        {
            __FileNameInfo = fileNameInfo;
            __Inode        = fileNameInfo.Inode;
            Volume         = volume;
        }

        protected ApfsVolume Volume { get; }
    }
}

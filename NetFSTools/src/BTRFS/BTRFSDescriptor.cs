/*
 * Identifies a BTRFS file by its inode number together with the object id of the root tree holding
 * it, so the same inode number in different roots stays distinct.
 */
namespace NetFSTools.BTRFS
{
    internal class BTRFSDescriptor
    {
        public ulong InodeNumber { get; }
        public ulong RootObjectId { get; }

        public BTRFSDescriptor(ulong inodeNumber, ulong rootObjectId)
        {
            InodeNumber = inodeNumber;
            RootObjectId = rootObjectId;
        }

        public override bool Equals(object obj)
        {
            return
                obj is BTRFSDescriptor other &&
                InodeNumber == other.InodeNumber &&
                RootObjectId == other.RootObjectId;
        }

        public override int GetHashCode()
        {
            // A plain sum, so swapped pairs share a hash, but Equals still tells them apart.
            return InodeNumber.GetHashCode() + RootObjectId.GetHashCode();
        }
    }
}

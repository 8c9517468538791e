using System.Collections;
using NetFSTools.BTRFS.DataStructures;

namespace NetFSTools.BTRFS
{
    /// <summary>
    /// The entries of a directory, one per item of the key range the path stands on.
    /// </summary>
    internal class BTRFSIterateDirCtrl : IEnumerable<BTRFSFileNameInfo>
    {
        private readonly BTRFSPath __Path;
        private readonly BTRFSInode __Directory;
        private readonly BTRFSKeyRange __Range;
        private readonly BTRFSFileSystem __FS;

        public BTRFSIterateDirCtrl(BTRFSPath path, BTRFSInode directory, BTRFSKeyRange range, BTRFSFileSystem fs)
        {
            __Path = path;
            __Directory = directory;
            __Range = range;
            __FS = fs;
        }

        public IEnumerator<BTRFSFileNameInfo> GetEnumerator()
        {
            do
            {
                BTRFSDirItem dirItem = __Path.GetStructure(0, data => new BTRFSDirItem(data.Data));
                yield return new BTRFSFileNameInfo(dirItem.GetInode(__FS, __Directory.Root.ObjectId), dirItem);
            } while (__Path.SearchKeysNext(__Range) == 0);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

using System;

namespace Common.Logical
{
    /// <summary>
    /// A directory of a logical image target, in which files and directories are made, opened and
    /// removed by their paths.
    /// </summary>
    public interface ILogicalImagingTargetContainer : IDisposable
    {
        IDataSourceHashSaver CreateFile(string path, EntryInfo entryInfo);

        ILogicalImagingTargetContainer CreateOrOpenDirectory(string path, EntryInfo entryInfo);

        IDataSourceHashSaver OpenFile(string path);

        void RemoveFile(IDataSourceHashSaver entry);
    }
}

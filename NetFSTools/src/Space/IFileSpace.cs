/*
 * Extends the cluster space with a sparse-file check and events for when the file vanishes or its
 * space closes.
 */
using System;
using Common;

namespace NetFSTools.Space
{
    public interface IFileSpace : IClusterSpace
    {
        event Action FileDisappeared;
        event Action FileSpaceClosed;

        bool IsInitialized { get; }
        bool CheckIfFileSparse();
    }
}

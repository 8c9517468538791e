/*
 * Holds one slice file, opened read-write as an existing OsFileSpace, together with the byte
 * bounds it covers in the sliced file. Dispose releases the space once and clears it, so later
 * calls and the finalizer return early.
 */
using System;

namespace NetFSTools.Space;

internal class SliceSpace : IDisposable
{
    internal SliceSpace(string fileName, uint clusterSize, long startLBA, long endLBA)
    {
        Space = new OsFileSpace(fileName, OsFileOpenMode.ReadWriteExisting, clusterSize);
        StartLBA = startLBA;
        EndLBA = endLBA;
    }

    ~SliceSpace()
    {
        Dispose();
    }

    internal long StartLBA { get; }

    internal long EndLBA { get; }

    internal OsFileSpace Space { get; private set; }

    #region Implementation of IDisposable

    public void Dispose()
    {
        if (Space == null)
            return;
        Space.Dispose();
        Space = null;
        GC.SuppressFinalize(this);
    }

    #endregion
}

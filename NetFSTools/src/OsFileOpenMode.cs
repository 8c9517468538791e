/*
 * File open modes: read-only, read-write on an existing file, or read-write creating a new one.
 */
namespace NetFSTools;

public enum OsFileOpenMode
{
    ReadOnly = 0,
    ReadWriteExisting = 1,
    ReadWriteCreateNew = 2
}

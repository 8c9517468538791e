/*
 * Read-only view of one entry's name, size, attribute flags, directory and alias state, and its
 * access, create and modify times.
 */
using System;

namespace NetFSTools;

public interface IFileAttributes
{
    DateTime AccessTime { get; }
    FileAttributes Attributes { get; }
    DateTime CreateTime { get; }
    string FileName { get; }
    bool IsAlias { get; }
    bool IsDirectory { get; }
    DateTime ModifyTime { get; }
    ulong FileSize { get; }
}

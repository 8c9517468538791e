using System;


namespace NetFSTools.NTFS
    {
    /// <summary>
    /// NTFS symbolic wrapper.
    /// </summary>
    /// <remarks>
    /// <b>Note:</b> This is not the same Reparse point data as on IO stack.
    /// This one contains less and mainly needed (and not for all symbolic link types).
    /// </remarks>
    internal class NTFSSymbolicLink
        {
        /// <summary>
        /// Is symbolic link on current file system?
        /// </summary>
        public bool IsOnCurrentFileSystem { get; }

        /// <summary>
        /// Get original symbolic link's path.
        /// </summary>
        public string OriginalPath { get; }

        /// <summary>
        /// Builds a new symbolic link from raw data found on file system.
        /// </summary>
        /// <param name="originalPath">Symbolic link path.</param>
        public NTFSSymbolicLink(string originalPath)
            {
            // Any ':' or a leading "//" marks the target as outside this file system. For example,
            // "C:\x" gives false and "..\x" gives true.
            IsOnCurrentFileSystem=!originalPath.Contains(':') && !originalPath.StartsWith("//");

            OriginalPath=originalPath;
            }
        }
    }

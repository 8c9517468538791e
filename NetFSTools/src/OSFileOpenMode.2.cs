namespace NetFSTools
{
    /// <summary>
    /// Used with OSFileHandler class and the functions.
    /// </summary>
    public enum OSFileOpenMode
    {
        ReadOnly = 0,                 /** Just read the file, no write. */
        /// <summary>
        /// Opens an existing file for reading and writing.
        /// </summary>
        ReadWriteExisting = 1,		/** Missing (f.i. CreateNew) or Existing file (Open) reads and writes. */
        /// <summary>
        /// Creates a handle for a file that does not yet exist.
        /// </summary>
        ReadWriteCreateNew = 2         /** Just create the Filehandle for a non existing file. The StreamView is always ReadWrite. */
    }
}

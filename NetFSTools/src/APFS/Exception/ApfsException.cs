namespace NetFSTools.APFS.Exception
{
    /// <summary>
    /// Raised for APFS structure errors: a block that fails its checksum or signature, a key that
    /// cannot be found.
    /// </summary>
    public class ApfsException : System.Exception
    {
        public ApfsException()
        {
        }

        public ApfsException(string message) : base(message)
        {
        }
    }
}

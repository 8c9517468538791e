namespace NetFSTools.APFS.Exception
{
    /// <summary>
    /// Raised when an object the container names is not in use or not of the expected kind, e.g. an
    /// empty volume slot.
    /// </summary>
    public class ApfsValidationException : ApfsException
    {
    }
}

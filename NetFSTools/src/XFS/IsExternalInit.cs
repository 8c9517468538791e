namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets net48 compile the init accessors and records of the XFS directory entries; newer
    /// frameworks declare this type themselves.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}

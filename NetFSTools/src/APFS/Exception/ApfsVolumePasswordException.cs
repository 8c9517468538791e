namespace NetFSTools.APFS.Exception
{
    /// <summary>
    /// Raised when the keybags hold no key that the given password opens for an encrypted volume.
    /// </summary>
    public class ApfsVolumePasswordException : ApfsException
    {
    }
}

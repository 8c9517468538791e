namespace NetFSTools.APFS;

/// <summary>
/// The IFileSystem members about descriptors and checks: a descriptor is an inode number, and the
/// root directory's is the root's parent (1), whose records name the volume's top directories.
/// </summary>
public partial class ApfsVolume
{
    public bool IsRootDirDescriptor(object descriptor)
    {
        return RootDirectory.Descriptor.Equals(descriptor);
    }

    public void Verify(VerifyLevel level)
    {
        throw new NotSupportedException();
    }
}

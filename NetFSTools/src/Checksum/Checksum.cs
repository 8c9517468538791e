/*
 * Abstract base for hash checksums that report a digest string and can export and reload their
 * running state as bytes.
 */
using Common.Hashing;

namespace NetFSTools.Checksum;

public abstract class Checksum
{
    public HashType HashType { get; }

    protected readonly object __LockObject = new object();

    protected Checksum(HashType hashType)
    {
        HashType = hashType;
    }

    public abstract string Digest();

    public abstract byte[] GetState();

    public abstract void SetState(byte[] state);
}

/*
 * Computes a hash checksum through a native hash object handle from WinHelpers, feeding it data
 * segment by segment. Every operation on the handle runs under the shared lock, so Update, Digest,
 * state transfer, Reset and Dispose never interleave. Running state crosses the native boundary
 * through one fixed 256-byte unmanaged buffer. Digest saves the state, finalizes, then restores
 * the state, so hashing can continue after it. The static helper hashes a whole OS file by
 * clusters and reports failure, cancellation or an empty file as an empty string.
 */
using System.Runtime.InteropServices;

using Common;
using Common.Hashing;

using NetFSTools.Space;

namespace NetFSTools.Checksum;

public class ClientChecksum : Checksum, IDisposable, IClientChecksum
{
    private const int MAX_BUFFER_SIZE = 256;
    /// <summary>
    /// Native handle; it is set to zero once destroyed, which makes repeated Dispose calls,
    /// including the finalizer's, do nothing.
    /// </summary>
    private IntPtr __HashObj = IntPtr.Zero;
    private readonly Segment __StateBuffer = new Segment(MAX_BUFFER_SIZE);

    public ClientChecksum(HashType hashType)
        : base(hashType)
    {
        __HashObj = WinHelpers.HashCreateObj(hashType);
    }

    ~ClientChecksum()
    {
        Dispose();
    }

    public void Dispose()
    {
        lock (__LockObject)
        {
            if (__HashObj != IntPtr.Zero)
            {
                WinHelpers.HashDestroyObj(__HashObj);
                __HashObj = IntPtr.Zero;
            }
        }
    }

    public void Update(Segment data, int dataLen)
    {
        lock (__LockObject)
        {
            WinHelpers.HashUpdate(__HashObj, data.Data, (ulong)dataLen);
        }
    }

    public static string CalcChecksumOfOsFile(string path, HashType hashType, CancellationToken token, Action<float> callBack = null)
    {
        try
        {
            OsFileSpace space = new OsFileSpace(path, OsFileOpenMode.ReadOnly);
            uint bufferSize = space.ClusterSize * 16;
            ClientChecksum checksum = new ClientChecksum(hashType);
            Segment buffer = new Segment(bufferSize);
            ulong clusterOffset = 0uL;
            ulong totalClusters = space.ClusterCount;
            while (clusterOffset < totalClusters)
            {
                if (token.IsCancellationRequested)
                {
                    return string.Empty;
                }
                if (callBack != null)
                {
                    callBack((float)clusterOffset / (float)totalClusters);
                }
                // Reads 16 clusters at a time and only the leftover count on the last pass; with
                // 40 clusters the passes are 16, 16 and 8.
                ulong numClusters = ((clusterOffset + 16 <= totalClusters) ? 16u : (totalClusters - clusterOffset));
                space.ReadClusters(clusterOffset, (uint)numClusters, buffer);
                checksum.Update(buffer, (int)(numClusters * space.ClusterSize));
                clusterOffset += numClusters;
            }
            // Bytes after the last whole cluster are hashed separately, reusing the same buffer.
            int numRemainderBytes = space.ReadRemainder(buffer);
            if (numRemainderBytes > 0)
            {
                checksum.Update(buffer, numRemainderBytes);
            }
            if (totalClusters == 0L && numRemainderBytes == 0)
            {
                return string.Empty;
            }
            return checksum.Digest();
        }
        catch
        {
            return string.Empty;
        }
    }

    public override string Digest()
    {
        lock (__LockObject)
        {
            // The state is captured before finalizing and restored after, so later Update calls
            // continue from the same point as if Digest had not run.
            byte[] state = GetState();
            string value = WinHelpers.HashGetFinalDigest(__HashObj);
            SetState(state);
            return value;
        }
    }

    public override byte[] GetState()
    {
        lock (__LockObject)
        {
            // Zeroing first means the returned array is always the full 256 bytes, with any tail
            // the native call did not write left as zero.
            __StateBuffer.FillZero();
            if (WinHelpers.HashSerializeStateToBuffer(HashType, __HashObj, __StateBuffer.Data, MAX_BUFFER_SIZE) != 0)
            {
                throw new Exception("Internal error: Checksum.GetState");
            }
            byte[] result = new byte[MAX_BUFFER_SIZE];
            for (int i = 0; i < MAX_BUFFER_SIZE; i++)
            {
                result[i] = Marshal.ReadByte(__StateBuffer.Data, i);
            }
            return result;
        }
    }

    public override void SetState(byte[] state)
    {
        lock (__LockObject)
        {
            // Arrays shorter than 256 bytes leave the rest of the buffer zero before the native
            // call reads all 256 bytes.
            __StateBuffer.FillZero();
            for (int i = 0; i < state.Length; i++)
            {
                Marshal.WriteByte(__StateBuffer.Data, i, state[i]);
            }
            if (WinHelpers.HashGetStateFromBuffer(HashType, __HashObj, __StateBuffer.Data, MAX_BUFFER_SIZE) != 0)
            {
                throw new Exception("Internal error: Checksum.SetState");
            }
        }
    }

    public void Reset()
    {
        lock (__LockObject)
        {
            WinHelpers.HashDestroyObj(__HashObj);
            __HashObj = WinHelpers.HashCreateObj(HashType);
        }
    }
}

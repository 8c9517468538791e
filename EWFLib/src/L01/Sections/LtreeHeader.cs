using System;
using System.Linq;
using Common;

namespace EWFLib.L01.Sections;

/// <summary>
/// The 48 bytes that open an ltree section after its descriptor: MD5 of the ltree data (16), data
/// size (8), Adler-32 of these 48 bytes taken with the checksum field zero (4), unknown (20).
/// The ltree data that follows is UTF-16LE text.
/// </summary>
internal class LtreeHeader
{
    public const HelperCharset CHARSET = HelperCharset.UTF16LE;
    public const int SIZE = 48;

    private const int HASH_SIZE = 16;
    private const int UNKNOWN_SIZE = 20;

    public LtreeHeader()
        : this(new byte[HASH_SIZE], 0, 0u, new byte[UNKNOWN_SIZE])
    {
    }

    public LtreeHeader(byte[] integrityHash, long dataSize, uint checksum, byte[] unknown)
    {
        IntegrityHash = integrityHash;
        DataSize = dataSize;
        Checksum = checksum;
        Unknown = unknown;
    }

    public byte[] IntegrityHash { get; }

    public long DataSize { get; }

    public uint Checksum { get; }

    public byte[] Unknown { get; }

    public static LtreeHeader Parse(Segment buffer)
    {
        var bytes = buffer.GetByteArray();
        return new LtreeHeader(
            bytes.Take(HASH_SIZE).ToArray(),
            BitConverter.ToInt64(bytes, HASH_SIZE),
            BitConverter.ToUInt32(bytes, HASH_SIZE + 8),
            bytes.Skip(HASH_SIZE + 12).Take(UNKNOWN_SIZE).ToArray());
    }

    /// <summary>
    /// The same header with its checksum computed.
    /// </summary>
    public LtreeHeader WithChecksum()
    {
        using var bytes = new Segment(SIZE);
        bytes.FillFrom(new LtreeHeader(IntegrityHash, DataSize, 0u, Unknown).Serialize());
        return new LtreeHeader(IntegrityHash, DataSize, new Zlib().Adler32(bytes), Unknown);
    }

    public byte[] Serialize()
    {
        return IntegrityHash
            .Concat(BitConverter.GetBytes(DataSize))
            .Concat(BitConverter.GetBytes(Checksum))
            .Concat(Unknown)
            .ToArray();
    }
}

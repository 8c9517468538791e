using System.Runtime.InteropServices;
using System.Text;
using Common;
using NetFSTools.APFS.DataStructures.Native;

namespace NetFSTools.APFS.BTree;

/// <summary>
/// The key of a directory record in a volume that hashes names: the header with the parent's id,
/// a 32-bit word with the name length (with its NUL) in the low 10 bits and the name hash above,
/// then the UTF-8 name. Records of one directory sort by hash, then name.
/// </summary>
internal class APFS_EntryKeyName : ApfsFsTreeKey<APFS_Name>
{
    private const uint NAME_LENGTH_MASK = 0x3FF;
    private const int HASH_SHIFT = 10;
    private const int NAME_OFFSET = sizeof(ulong) + sizeof(uint);

    public APFS_EntryKeyName(ulong inode, uint nameLength, uint hash, string name) : base(inode)
    {
        NameLength = nameLength;
        Hash = hash;
        Name = name;
    }

    public uint NameLength { get; }

    public uint Hash { get; }

    public string Name { get; }

    protected override int CompareRest(ApfsFsTreeKey<APFS_Name> other)
    {
        var otherKey = (APFS_EntryKeyName)other;
        var result = Hash.CompareTo(otherKey.Hash);
        return result != 0 ? result : string.CompareOrdinal(Name, otherKey.Name);
    }

    public override IApfsBTreeKey<APFS_Name> Parse(Segment s)
    {
        if (s == null)
        {
            return null;
        }

        // Records of other types are shorter: they keep an empty name.
        var lengthAndHash = s.Size >= NAME_OFFSET ? (uint)Marshal.ReadInt32(s.Data, sizeof(ulong)) : 0;
        var length = lengthAndHash & NAME_LENGTH_MASK;
        return new APFS_EntryKeyName(ReadHeader(s), length, lengthAndHash >> HASH_SHIFT, ReadName(s, NAME_OFFSET, length));
    }

    /// <summary>
    /// The name without its NUL, cut to the key's bytes.
    /// </summary>
    internal static string ReadName(Segment s, int offset, uint length)
    {
        var count = (int)Math.Min(length, s.Size > (ulong)offset ? s.Size - (ulong)offset : 0);
        var bytes = new byte[count];
        Marshal.Copy(s.Data + offset, bytes, 0, count);
        return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
    }
}

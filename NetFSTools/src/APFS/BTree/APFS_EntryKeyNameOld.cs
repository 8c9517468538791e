using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS.DataStructures.Native;

namespace NetFSTools.APFS.BTree;

/// <summary>
/// The key of a directory record in a volume that does not hash names: the header with the
/// parent's id, a 16-bit name length (with its NUL), then the UTF-8 name. Records of one
/// directory sort by name.
/// </summary>
internal class APFS_EntryKeyNameOld : ApfsFsTreeKey<APFS_Name>
{
    private const int NAME_OFFSET = sizeof(ulong) + sizeof(ushort);

    public APFS_EntryKeyNameOld(ulong inode, ushort nameLength, string name) : base(inode)
    {
        NameLength = nameLength;
        Name = name;
    }

    public ushort NameLength { get; }

    public string Name { get; }

    protected override int CompareRest(ApfsFsTreeKey<APFS_Name> other) =>
        string.CompareOrdinal(Name, ((APFS_EntryKeyNameOld)other).Name);

    public override IApfsBTreeKey<APFS_Name> Parse(Segment s)
    {
        if (s == null)
        {
            return null;
        }

        var length = s.Size >= NAME_OFFSET ? (ushort)Marshal.ReadInt16(s.Data, sizeof(ulong)) : (ushort)0;
        return new APFS_EntryKeyNameOld(ReadHeader(s), length, APFS_EntryKeyName.ReadName(s, NAME_OFFSET, length));
    }
}

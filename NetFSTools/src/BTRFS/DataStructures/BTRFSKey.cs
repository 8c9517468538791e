using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
/// struct btrfs_disk_key: 8 + 1 + 8 = 17 bytes packed. Keys sort by object id, then type, then offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly struct BTRFSKey : IComparable<BTRFSKey>
{
    public readonly ulong ObjectId;
    public readonly byte Type;
    public readonly ulong Offset;

    public BTRFSKey(ulong objectId, byte type, ulong offset)
    {
        ObjectId = objectId;
        Type = type;
        Offset = offset;
    }

    public int CompareTo(BTRFSKey other)
    {
        if (ObjectId != other.ObjectId)
            return ObjectId.CompareTo(other.ObjectId);
        if (Type != other.Type)
            return Type.CompareTo(other.Type);
        return Offset.CompareTo(other.Offset);
    }
}

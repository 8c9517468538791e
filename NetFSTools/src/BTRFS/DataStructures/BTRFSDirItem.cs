using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
/// struct btrfs_dir_item (30 bytes) followed by the name. Location is the entry's inode key, or the
/// ROOT_ITEM key of the subvolume the entry opens.
/// </summary>
internal class BTRFSDirItem
{
    public readonly BTRFSKey Location;
    public readonly ulong TransId;
    public readonly ushort DataLen;
    public readonly ushort NameLen;
    public readonly byte Type;
    public readonly string Name;

    public BTRFSDirItem(IntPtr data)
    {
        Location = Marshal.PtrToStructure<BTRFSKey>(data);
        TransId = (ulong)Marshal.ReadInt64(data + 17);
        DataLen = (ushort)Marshal.ReadInt16(data + 25);
        NameLen = (ushort)Marshal.ReadInt16(data + 27);
        Type = Marshal.ReadByte(data + 29);
        byte[] name = new byte[NameLen];
        Marshal.Copy(data + 30, name, 0, NameLen);
        Name = System.Text.Encoding.UTF8.GetString(name);
    }

    public BTRFSInode GetInode(BTRFSFileSystem fs, ulong rootObjectId)
    {
        if (Location.Type == BTRFSConstants.BTRFS_ROOT_ITEM_KEY)
        {
            BTRFSRoot subVolume = fs.ReadRoot(Location.ObjectId);
            return new BTRFSInode(subVolume, subVolume.RootDirId, Type);
        }
        return new BTRFSInode(fs.ReadRoot(rootObjectId), Location.ObjectId, Type);
    }
}

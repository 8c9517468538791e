/*
 * Numeric APFS block type codes, from the container superblock to the volume superblock, with
 * Unknown set to 0x11.
 */
namespace NetFSTools.APFS.DataStructures.Native;

public enum APFS_BlockType
{
    ContainerSuperBlock = 0x01,
    RootNode = 0x02,
    Node = 0x03,
    Spaceman = 0x05,
    BitmapIndexBlock = 0x06,
    AllocationInfoFile = 0x07,
    BTree = 0x0B,
    Checkpoint = 0x0C,
    VolumeSuperBlock = 0x0D,
    Unknown = 0x11,
}

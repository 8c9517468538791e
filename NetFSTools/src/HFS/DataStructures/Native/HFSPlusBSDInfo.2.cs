/*
 * Packed owner, group, flag and mode fields. HFSCatalogRecord.ParseFile masks fileMode with
 * HFSConstants.S_IFLNK to set IsLink.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct HFSPlusBSDInfo
    {
        public uint ownerID;
        public uint groupID;
        public byte adminFlags;
        public byte ownerFlags;
        public ushort fileMode;
        public uint iNodeNum;
    }
}

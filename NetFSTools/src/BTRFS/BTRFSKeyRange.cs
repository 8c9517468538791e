using NetFSTools.BTRFS.DataStructures;

namespace NetFSTools.BTRFS
{
    /// <summary>
    /// The keys of one object id with a type and an offset each within given bounds.
    /// </summary>
    internal class BTRFSKeyRange
    {
        public ulong ObjectId { get; }
        public byte MinType { get; }
        public byte MaxType { get; }
        public ulong MinOffset { get; }
        public ulong MaxOffset { get; }

        public BTRFSKeyRange(ulong objectId, byte minType, byte maxType, ulong minOffset, ulong maxOffset)
        {
            ObjectId = objectId;
            MinType = minType;
            MaxType = maxType;
            MinOffset = minOffset;
            MaxOffset = maxOffset;
        }

        public BTRFSKey First => new BTRFSKey(ObjectId, MinType, MinOffset);

        public bool Contains(BTRFSKey key)
        {
            return key.ObjectId == ObjectId && key.Type >= MinType && key.Type <= MaxType && key.Offset >= MinOffset && key.Offset <= MaxOffset;
        }
    }
}

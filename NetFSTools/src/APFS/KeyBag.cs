/*
 * Loads and searches an APFS key bag. Load reads the bag's blocks, decrypts them with XTS-AES
 * using the UUID as both keys, verifies the block checksum, and parses the entries that follow the
 * block header. FindKey then returns the first entry matching both a type and a UUID.
 */
using System.Linq;
using NetFSTools.APFS.DataStructures.Native;
using System.Runtime.InteropServices;
using Common;
using Common.Encryption.XTS_AES;
using NetFSTools.APFS.Exception;

namespace NetFSTools.APFS;

internal class KeyBag
{
    internal const uint KEY_BAG_TYPE_COMMON = 0x6B657973;
    internal const uint KEY_BAG_TYPE_SINGLE_KEY = 0x72656373;

    internal readonly List<KeyData> Keys;

    private KeyBag(Segment data)
    {
        var header = Marshal.PtrToStructure<KeyBagHeader>(data.Data);
        // Only version 2 key bags are accepted; any other version throws ApfsException.
        if (header.Version != 2)
        {
            throw new ApfsException();
        }

        Keys = new((int)header.NoOfKeys);

        Segment block = data.Slice(16,
            (ulong)(16 + header.NoOfBytes));
        // Entries follow the 16-byte header, each one a KeyHeader plus Length data bytes, padded
        // to a 16-byte boundary. Example: if header and data total 40 bytes, the next entry starts
        // 48 bytes on. When the step would reach or pass the end of the remaining slice, the slice
        // is not advanced.
        for (int i = 0; i < header.NoOfKeys; i++)
        {
            var keyHeader = Marshal.PtrToStructure<KeyHeader>(block.Data);
            var keyData = block.Slice((ulong)Marshal.SizeOf<KeyHeader>(), keyHeader.Length);
            Keys.Add(new() { Header = keyHeader, Data = keyData });
            int shift = (keyHeader.Length + Marshal.SizeOf<KeyHeader>() + 15) & ~15; //shift has to be 16 byte aligned
            if ((ulong)shift < block.Size)
            {
                block = block.Slice((uint)shift);
            }
        }
    }

    internal static KeyBag Load(ApfsContainer container, APFS_UUID uuid, ulong blockId, ulong blockCount)
    {
        Segment block = new((uint)blockCount * container.BlockSize);
        container.ReadBlocks(blockId, block, blockCount);
        var decryptor =
            XtsAes128.Create(uuid.UUID, uuid.UUID); // Not an error, should be the same for mainKeyBag and dataKeyBag;
        const int apfsBlockSize = 512;
        // The tweak starts at blockId times SectorsPerBlock in 512-byte units, the same scheme
        // ApfsVolume.ReadBlocks uses.
        decryptor.CreateDecryptor().TransformSegment(block, blockId * container.SectorsPerBlock, apfsBlockSize);
        if (!ApfsHelper.VerifyBlock(block))
        {
            throw new ApfsException();
        }

        return new(block.Slice((uint)Marshal.SizeOf<APFS_BlockHeader>()));
    }

    internal KeyData FindKey(APFS_UUID uuid, ushort type)
    {
        int index = Keys.FindIndex((keyData) =>
            keyData.Header.Type == type && uuid.UUID.SequenceEqual(keyData.Header.Uuid.UUID));
        return GetKey(index);
    }

    /// <summary>
    /// An index of -1, which FindIndex returns when no entry matches, or any other out-of-range
    /// index throws ApfsVolumePasswordException.
    /// </summary>
    internal KeyData GetKey(int keyIndex)
    {
        if (keyIndex < 0 || keyIndex >= Keys.Count)
        {
            throw new ApfsVolumePasswordException();
        }

        return Keys[keyIndex];
    }
}

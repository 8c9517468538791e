namespace NetFSTools.APFS;

using System.Linq;
using System.Security.Cryptography;
using Common;
using NetFSTools.APFS.DataStructures.Native;
using NetFSTools.APFS.Exception;

/// <summary>
/// Reads the container keybag (the keylocker) and the volume keybags it points to: a volume's key
/// is wrapped by a key-encryption key, which is wrapped by a key derived from the password.
/// </summary>
internal class KeyManager
{
    private const ushort KB_TAG_VOLUME_KEY = 2;
    private const ushort KB_TAG_VOLUME_UNLOCK_RECORDS = 3;
    private const ushort KB_TAG_VOLUME_PASSPHRASE_HINT = 4;
    private const int PASSWORD_KEY_LENGTH = 32;
    private const byte KEY_WRAP_IV = 0xA6;

    private readonly ApfsContainer __Container;
    private readonly APFS_UUID __ContainerUuid;
    private readonly ulong __KeyBagBlock;
    private readonly ulong __KeyBagBlockCount;

    internal KeyManager(ApfsContainer container, APFS_UUID containerUuid, ulong keyBagBlock, ulong keyBagBlockCount)
    {
        __Container = container;
        __ContainerUuid = containerUuid;
        __KeyBagBlock = keyBagBlock;
        __KeyBagBlockCount = keyBagBlockCount;
    }

    internal byte[] GetPasswordHint(APFS_UUID volumeUuid)
    {
        return LoadVolumeKeyBag(LoadContainerKeyBag(), volumeUuid).FindKey(volumeUuid, KB_TAG_VOLUME_PASSPHRASE_HINT).Data.GetByteArray();
    }

    /// <summary>
    /// Tries every unlock record of the volume with the password; throws ApfsVolumePasswordException
    /// when the keybags hold no key for the volume or the password opens none.
    /// </summary>
    internal byte[] GetVolumeKey(APFS_UUID volumeUuid, byte[] password)
    {
        var containerKeyBag = LoadContainerKeyBag();
        var volumeKeyBlob = ReadBlobFields(containerKeyBag.FindKey(volumeUuid, KB_TAG_VOLUME_KEY).Data.GetByteArray());
        var vek = new VekBlob { WrappedVek = volumeKeyBlob[3] };

        foreach (var record in LoadVolumeKeyBag(containerKeyBag, volumeUuid).Keys.Where(key => key.Header.Type == KB_TAG_VOLUME_UNLOCK_RECORDS))
        {
            var fields = ReadBlobFields(record.Data.GetByteArray());
            var kek = new KekBlob { WrappedKek = fields[3], Iterations = ReadInteger(fields[4]), Salt = fields[5] };
            var passwordKey = new Rfc2898DeriveBytes(password, kek.Salt, (int)kek.Iterations, HashAlgorithmName.SHA256).GetBytes(PASSWORD_KEY_LENGTH);

            if (TryUnwrapKey(passwordKey, kek.WrappedKek, out var kekKey) && TryUnwrapKey(kekKey, vek.WrappedVek, out var volumeKey))
            {
                return volumeKey;
            }
        }

        throw new ApfsVolumePasswordException();
    }

    private KeyBag LoadContainerKeyBag()
    {
        return KeyBag.Load(__Container, __ContainerUuid, __KeyBagBlock, __KeyBagBlockCount);
    }

    /// <summary>
    /// The container keybag's unlock-records entry for the volume gives the extent of its keybag.
    /// </summary>
    private KeyBag LoadVolumeKeyBag(KeyBag containerKeyBag, APFS_UUID volumeUuid)
    {
        var location = containerKeyBag.FindKey(volumeUuid, KB_TAG_VOLUME_UNLOCK_RECORDS).Data;
        var extent = System.Runtime.InteropServices.Marshal.PtrToStructure<KeyExtent>(location.Data);
        return KeyBag.Load(__Container, volumeUuid, extent.Block, extent.BlockCount);
    }

    /// <summary>
    /// A key blob is a DER sequence (version, HMAC, salt, then a constructed field); returns the
    /// fields of that last one by their context tag number (uuid 1, flags 2, wrapped key 3, and
    /// for a key-encryption key iterations 4 and salt 5).
    /// </summary>
    private static byte[][] ReadBlobFields(byte[] der)
    {
        int position = 0;
        var blob = ReadDerFields(ReadDerElement(der, ref position, out _));
        return ReadDerFields(blob[3]);
    }

    private static byte[][] ReadDerFields(byte[] content)
    {
        var fields = new byte[8][];
        for (int position = 0; position < content.Length;)
        {
            var value = ReadDerElement(content, ref position, out var tag);
            fields[tag & 0x7] = value;
        }

        return fields;
    }

    private static byte[] ReadDerElement(byte[] der, ref int position, out byte tag)
    {
        tag = der[position++];
        int length = der[position++];
        if ((length & 0x80) != 0)
        {
            int count = length & 0x7F;
            for (length = 0; count > 0; count--)
            {
                length = (length << 8) | der[position++];
            }
        }

        var value = new byte[length];
        Buffer.BlockCopy(der, position, value, 0, length);
        position += length;
        return value;
    }

    private static ulong ReadInteger(byte[] bigEndian)
    {
        return bigEndian.Aggregate(0UL, (value, b) => (value << 8) | b);
    }

    /// <summary>
    /// AES key unwrap (RFC 3394); false when the integrity value does not come out right, i.e. the
    /// wrapping key is wrong.
    /// </summary>
    private static bool TryUnwrapKey(byte[] wrappingKey, byte[] wrapped, out byte[] key)
    {
        int blocks = wrapped.Length / 8 - 1;
        var integrity = wrapped.Take(8).ToArray();
        key = wrapped.Skip(8).ToArray();
        var buffer = new byte[16];

        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var decryptor = aes.CreateDecryptor(wrappingKey, null);

        for (int j = 5; j >= 0; j--)
        {
            for (int i = blocks; i >= 1; i--)
            {
                var step = BitConverter.GetBytes((ulong)(blocks * j + i)).Reverse().ToArray();
                for (int k = 0; k < 8; k++)
                {
                    buffer[k] = (byte)(integrity[k] ^ step[k]);
                }

                Buffer.BlockCopy(key, (i - 1) * 8, buffer, 8, 8);
                decryptor.TransformBlock(buffer, 0, 16, buffer, 0);
                Buffer.BlockCopy(buffer, 0, integrity, 0, 8);
                Buffer.BlockCopy(buffer, 8, key, (i - 1) * 8, 8);
            }
        }

        return integrity.All(b => b == KEY_WRAP_IV);
    }
}

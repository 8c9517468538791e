using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NUnit.Framework;

namespace NetFSTools.Tests
{
    /// <summary>
    /// Makes APFS images with mkapfs (apfsprogs) and adds from bytes what mkapfs can't: a file's
    /// records in the volume's file-system tree, and an encrypted volume with a container keybag.
    /// </summary>
    internal static class ApfsImage
    {
        internal const int BlockSize = 4096;
        private const ulong TypeInode = 3, TypeExtent = 8, TypeDirRecord = 9;
        private const ulong ParentDirId = 2, FileId = 16, LeafOid = 5000;
        private const ushort Root = 1, Leaf = 2, Fixed = 4;
        private const int VolumeFlagsOffset = 264, ContainerKeylockerOffset = 1296;

        /// <summary>
        /// 128 MiB, the smallest container mkapfs makes; the file stays sparse.
        /// </summary>
        internal static string Make(string folder, string name, string label, string containerUuid, string volumeUuid) =>
            TestTools.MakeImage(Path.Combine(folder, name), 128L << 20, "mkapfs", $"-L {label} -U {containerUuid} -u {volumeUuid}", "apfsprogs");

        /// <summary>
        /// Puts a file in the root's "root" directory: its inode (with name and data-stream fields),
        /// its directory record and one extent, in the file-system tree, and its data at dataBlock.
        /// With twoLevels the tree's records go into two leaves (at the blocks after the data) under
        /// an index root, the first split records in the first, and the volume's object map places
        /// the leaves. parent is the folder whose record names the file; no inode is written for a
        /// parent other than the root's "root".
        /// </summary>
        internal static void AddFile(string image, string name, byte[] content, ulong dataBlock, bool twoLevels, int split = 1, ulong parent = ParentDirId)
        {
            using var stream = File.Open(image, FileMode.Open);
            ulong rootBlock = FindBlock(stream, 2, 0xE);
            byte[] root = Read(stream, rootBlock);
            var records = ReadNode(root);

            byte[] nameBytes = Encoding.UTF8.GetBytes(name + "\0");
            ulong allocated = (ulong)(content.Length + BlockSize - 1) / BlockSize * BlockSize;
            // The name hash is left 0: the directory holds this record only.
            records.Add((Key(parent, TypeDirRecord, BitConverter.GetBytes((uint)nameBytes.Length), nameBytes),
                         Concat(BitConverter.GetBytes(FileId), BitConverter.GetBytes(0UL), BitConverter.GetBytes((ushort)8))));
            byte[] paddedName = new byte[(nameBytes.Length + 7) / 8 * 8];
            nameBytes.CopyTo(paddedName, 0);
            byte[] inode = new byte[92];
            BitConverter.GetBytes(parent).CopyTo(inode, 0);
            BitConverter.GetBytes(FileId).CopyTo(inode, 8);
            BitConverter.GetBytes(1).CopyTo(inode, 56);
            BitConverter.GetBytes((ushort)0x81A4).CopyTo(inode, 80);
            records.Add((Key(FileId, TypeInode),
                         Concat(inode, BitConverter.GetBytes((ushort)2), BitConverter.GetBytes((ushort)(paddedName.Length + 40)),
                                new byte[] { 4, 2 }, BitConverter.GetBytes((ushort)nameBytes.Length),
                                new byte[] { 8, 0x20 }, BitConverter.GetBytes((ushort)40),
                                paddedName, BitConverter.GetBytes((ulong)content.Length), BitConverter.GetBytes(allocated), new byte[24])));
            records.Add((Key(FileId, TypeExtent, BitConverter.GetBytes(0UL)),
                         Concat(BitConverter.GetBytes(allocated), BitConverter.GetBytes(dataBlock), BitConverter.GetBytes(0UL))));
            records = records.OrderBy(r => BitConverter.ToUInt64(r.Key, 0) & 0x0FFFFFFFFFFFFFFF)
                             .ThenBy(r => BitConverter.ToUInt64(r.Key, 0) >> 60).ToList();

            byte[] info = root.Skip(BlockSize - 40).ToArray();
            BitConverter.GetBytes((uint)records.Max(r => r.Key.Length)).CopyTo(info, 16);
            BitConverter.GetBytes((uint)records.Max(r => r.Value.Length)).CopyTo(info, 20);
            BitConverter.GetBytes((ulong)records.Count).CopyTo(info, 24);
            BitConverter.GetBytes(twoLevels ? 3UL : 1UL).CopyTo(info, 32);
            byte[] rootHeader = root.Take(32).ToArray();
            if (!twoLevels)
            {
                Write(stream, rootBlock, Node(rootHeader, Root | Leaf, 0, records, info));
            }
            else
            {
                // With split 1, the root directory's two records land in different leaves.
                var leaves = new[] { records.Take(split).ToList(), records.Skip(split).ToList() };
                var index = new List<(byte[] Key, byte[] Value)>();
                ulong omapBlock = FindBlocks(stream, 0x40000002, 0xB).First(b => ReadNode(Read(stream, b)).Any(r => BitConverter.ToUInt64(r.Key, 0) == BitConverter.ToUInt64(rootHeader, 8)));
                byte[] omap = Read(stream, omapBlock);
                var mappings = ReadNode(omap);
                for (int i = 0; i < 2; i++)
                {
                    ulong oid = LeafOid + (ulong)i, block = dataBlock + 2 + (ulong)i;
                    Write(stream, block, Node(Concat(new byte[8], BitConverter.GetBytes(oid), BitConverter.GetBytes(1UL), BitConverter.GetBytes(3u), BitConverter.GetBytes(0xEu)), Leaf, 0, leaves[i], null));
                    index.Add((leaves[i][0].Key, BitConverter.GetBytes(oid)));
                    mappings.Add((Concat(BitConverter.GetBytes(oid), BitConverter.GetBytes(1UL)), Concat(BitConverter.GetBytes(0u), BitConverter.GetBytes((uint)BlockSize), BitConverter.GetBytes(block))));
                }
                Write(stream, rootBlock, Node(rootHeader, Root, 1, index, info));
                byte[] omapInfo = omap.Skip(BlockSize - 40).ToArray();
                BitConverter.GetBytes((ulong)mappings.Count).CopyTo(omapInfo, 24);
                Write(stream, omapBlock, Node(omap.Take(32).ToArray(), Root | Leaf | Fixed, 0, mappings, omapInfo));
            }
            stream.Position = (long)dataBlock * BlockSize;
            stream.Write(content, 0, content.Length);
        }

        /// <summary>
        /// Marks the volume encrypted and gives the container a keybag (encrypted with its UUID, as
        /// the keylocker is) that holds one volume key, for another volume.
        /// </summary>
        internal static void MakeEncrypted(string image, Guid containerUuid, Guid otherVolumeUuid, ulong keyBagBlock)
        {
            using var stream = File.Open(image, FileMode.Open);
            ulong volume = FindBlock(stream, type: 0xD, subtype: 0);
            byte[] block = Read(stream, volume);
            BitConverter.GetBytes(0UL).CopyTo(block, VolumeFlagsOffset);
            Write(stream, volume, block);

            byte[] uuid = containerUuid.ToByteArray();
            byte[] keyBag = new byte[BlockSize];
            BitConverter.GetBytes(keyBagBlock).CopyTo(keyBag, 8);
            BitConverter.GetBytes(0x6B657973u).CopyTo(keyBag, 24);
            Concat(BitConverter.GetBytes((ushort)2), BitConverter.GetBytes((ushort)1), BitConverter.GetBytes(32u), new byte[8],
                   otherVolumeUuid.ToByteArray(), BitConverter.GetBytes((ushort)2), BitConverter.GetBytes((ushort)8), new byte[12])
                .CopyTo(keyBag, 32);
            SetChecksum(keyBag);
            WriteRaw(stream, keyBagBlock, XtsEncrypt(keyBag, uuid, keyBagBlock * BlockSize / 512));

            block = Read(stream, 0);
            BitConverter.GetBytes(keyBagBlock).CopyTo(block, ContainerKeylockerOffset);
            BitConverter.GetBytes(1UL).CopyTo(block, ContainerKeylockerOffset + 8);
            Write(stream, 0, block);
        }

        /// <summary>
        /// The free-block count of the space manager's main device.
        /// </summary>
        internal static ulong FreeBlocks(string image)
        {
            using var stream = File.OpenRead(image);
            return BitConverter.ToUInt64(Read(stream, FindBlock(stream, 0x80000005, 0)), 48 + 24);
        }

        /// <summary>
        /// mkapfs writes the UUIDs as given; a Guid's bytes start with its first three fields
        /// little-endian, so the text is turned into the on-disk byte order.
        /// </summary>
        internal static Guid DiskGuid(string uuid) => new Guid(Enumerable.Range(0, 16).Select(i => Convert.ToByte(uuid.Replace("-", "").Substring(i * 2, 2), 16)).ToArray());

        private static IEnumerable<ulong> FindBlocks(FileStream stream, uint type, uint subtype)
        {
            for (ulong index = 0; index < (ulong)stream.Length / BlockSize; index++)
            {
                byte[] block = Read(stream, index);
                if (BitConverter.ToUInt32(block, 24) == type && BitConverter.ToUInt32(block, 28) == subtype)
                    yield return index;
            }
        }

        private static ulong FindBlock(FileStream stream, uint type, uint subtype) => FindBlocks(stream, type, subtype).First();

        /// <summary>
        /// The records of a root node, with a table of 8-byte entries or, for a fixed-size tree,
        /// 4-byte entries and 16-byte keys and values.
        /// </summary>
        private static List<(byte[] Key, byte[] Value)> ReadNode(byte[] block)
        {
            bool isFixed = (BitConverter.ToUInt16(block, 32) & Fixed) != 0;
            int count = BitConverter.ToInt32(block, 36), table = BitConverter.ToUInt16(block, 42);
            var records = new List<(byte[], byte[])>();
            for (int i = 0; i < count; i++)
            {
                int[] toc = Enumerable.Range(0, 4).Select(f => (int)BitConverter.ToUInt16(block, 56 + i * (isFixed ? 4 : 8) + f * 2)).ToArray();
                if (isFixed)
                    toc = new[] { toc[0], 16, toc[1], 16 };
                records.Add((block.Skip(56 + table + toc[0]).Take(toc[1]).ToArray(), block.Skip(BlockSize - 40 - toc[2]).Take(toc[3]).ToArray()));
            }
            return records;
        }

        /// <summary>
        /// A node with room for 16 entries in its table: keys follow the table, values grow back from
        /// the end, or from the tree info of a root node.
        /// </summary>
        private static byte[] Node(byte[] header, ushort flags, ushort level, List<(byte[] Key, byte[] Value)> records, byte[] info)
        {
            bool isFixed = (flags & Fixed) != 0;
            int table = 16 * (isFixed ? 4 : 8), end = info == null ? BlockSize : BlockSize - 40, keys = 0, values = 0;
            byte[] block = new byte[BlockSize];
            Concat(header, BitConverter.GetBytes(flags), BitConverter.GetBytes(level), BitConverter.GetBytes(records.Count),
                   BitConverter.GetBytes((ushort)0), BitConverter.GetBytes((ushort)table)).CopyTo(block, 0);
            for (int i = 0; i < records.Count; i++)
            {
                var (key, value) = records[i];
                values += value.Length;
                (isFixed ? Concat(BitConverter.GetBytes((ushort)keys), BitConverter.GetBytes((ushort)values))
                         : Concat(BitConverter.GetBytes((ushort)keys), BitConverter.GetBytes((ushort)key.Length),
                                  BitConverter.GetBytes((ushort)values), BitConverter.GetBytes((ushort)value.Length))).CopyTo(block, 56 + i * (isFixed ? 4 : 8));
                key.CopyTo(block, 56 + table + keys);
                value.CopyTo(block, end - values);
                keys += key.Length;
            }
            BitConverter.GetBytes((ushort)keys).CopyTo(block, 44);
            BitConverter.GetBytes((ushort)(end - 56 - table - keys - values)).CopyTo(block, 46);
            info?.CopyTo(block, end);
            return block;
        }

        private static byte[] Key(ulong id, ulong type, params byte[][] rest) => Concat(new[] { BitConverter.GetBytes(id | (type << 60)) }.Concat(rest).ToArray());

        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

        private static byte[] Read(FileStream stream, ulong block)
        {
            var bytes = new byte[BlockSize];
            stream.Position = (long)block * BlockSize;
            stream.Read(bytes, 0, BlockSize);
            return bytes;
        }

        /// <summary>
        /// Writes the block after setting its Fletcher-64 checksum.
        /// </summary>
        private static void Write(FileStream stream, ulong block, byte[] bytes)
        {
            SetChecksum(bytes);
            WriteRaw(stream, block, bytes);
        }

        private static void WriteRaw(FileStream stream, ulong block, byte[] bytes)
        {
            stream.Position = (long)block * BlockSize;
            stream.Write(bytes, 0, BlockSize);
        }

        private static void SetChecksum(byte[] bytes)
        {
            const ulong mod = 0xFFFFFFFF;
            ulong sum1 = 0, sum2 = 0;
            for (int i = 8; i < bytes.Length; i += 4)
            {
                sum1 = (sum1 + BitConverter.ToUInt32(bytes, i)) % mod;
                sum2 = (sum2 + sum1) % mod;
            }
            ulong check1 = mod - (sum1 + sum2) % mod, check2 = mod - (sum1 + check1) % mod;
            BitConverter.GetBytes((check2 << 32) | check1).CopyTo(bytes, 0);
        }

        /// <summary>
        /// XTS-AES-128 encryption by 512-byte sectors, the same key for data and tweak.
        /// </summary>
        private static byte[] XtsEncrypt(byte[] plain, byte[] key, ulong firstSector)
        {
            using var aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using var encryptor = aes.CreateEncryptor(key, null);
            var result = new byte[plain.Length];
            var tweak = new byte[16];
            var buffer = new byte[16];
            for (int offset = 0; offset < plain.Length; offset += 16)
            {
                if (offset % 512 == 0)
                {
                    Array.Clear(tweak, 0, 16);
                    BitConverter.GetBytes(firstSector + (ulong)(offset / 512)).CopyTo(tweak, 0);
                    encryptor.TransformBlock(tweak, 0, 16, tweak, 0);
                }
                for (int i = 0; i < 16; i++) buffer[i] = (byte)(plain[offset + i] ^ tweak[i]);
                encryptor.TransformBlock(buffer, 0, 16, buffer, 0);
                for (int i = 0; i < 16; i++) result[offset + i] = (byte)(buffer[i] ^ tweak[i]);
                int carry = 0;
                for (int i = 0; i < 16; i++)
                {
                    int next = tweak[i] >> 7;
                    tweak[i] = (byte)((tweak[i] << 1) | carry);
                    carry = next;
                }
                if (carry != 0) tweak[0] ^= 0x87;
            }
            return result;
        }
    }
}
